// Stand-in for the Infragistics.Shared and Infragistics.Win base API (sub-objects with change
// notification, keyed sub-objects, resource customizer, appearances, value lists, common enums),
// written on plain .NET from the calls the Zallara shell makes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Infragistics.Shared
{
    /// <summary>Handler for a change of a sub-object's property.</summary>
    public delegate void SubObjectPropChangeEventHandler(PropChangeInfo propChange);

    /// <summary>Describes one property change.</summary>
    public class PropChangeInfo
    {
        public PropChangeInfo(object propId)
        {
            PropId = propId;
        }

        public object PropId { get; private set; }

        /// <summary>The change if it has the given id, else null.</summary>
        public PropChange FindPropId(object propId)
        {
            return Equals(PropId, propId) ? new PropChange() : null;
        }

        /// <summary>One found change.</summary>
        public sealed class PropChange
        {
            internal PropChange()
            {
            }
        }
    }

    /// <summary>Object that reports changes of its properties.</summary>
    public abstract class SubObjectBase
    {
        public event SubObjectPropChangeEventHandler SubObjectPropChanged;

        public object Tag { get; set; }

        protected internal void NotifyPropChange(object propId)
        {
            SubObjectPropChangeEventHandler handler = SubObjectPropChanged;
            if (handler != null)
                handler(new PropChangeInfo(propId));
        }
    }

    /// <summary>Sub-object identified by a key.</summary>
    public abstract class KeyedSubObjectBase : SubObjectBase
    {
        protected KeyedSubObjectBase(string key)
        {
            Key = key;
        }

        public string Key { get; internal set; }
    }

    /// <summary>Replaces built-in strings by id.</summary>
    public class ResourceCustomizer
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public void SetCustomizedString(string id, string text)
        {
            strings[id] = text;
        }

        /// <summary>The customized string, or the fallback when none was set.</summary>
        internal string Get(string id, string fallback)
        {
            string text;
            return strings.TryGetValue(id, out text) && !string.IsNullOrEmpty(text) ? text : fallback;
        }
    }
}

namespace Infragistics.Win
{
    public enum DefaultableBoolean { Default, True, False }

    /// <summary>
    /// Only Default and Left exist here, while the library's HAlign also has Center and Right.
    /// </summary>
    public enum HAlign { Default, Left }

    public enum DropDownStyle { Default, DropDown, DropDownList }

    /// <summary>
    /// Only Default and RaisedSoft exist here, while the library's UIElementBorderStyle offers many
    /// more border styles.
    /// </summary>
    public enum UIElementBorderStyle { Default, RaisedSoft }

    internal static class Defaultable
    {
        internal static bool Resolve(DefaultableBoolean value, bool fallback)
        {
            return value == DefaultableBoolean.Default ? fallback : value == DefaultableBoolean.True;
        }

        internal static bool Resolve(DefaultableBoolean value, DefaultableBoolean parent, bool fallback)
        {
            return Resolve(value != DefaultableBoolean.Default ? value : parent, fallback);
        }
    }

    /// <summary>Visual attributes of an object. Image holds an Image (or any object given).</summary>
    public class Appearance
    {
        private object image;
        private HAlign textHAlign;

        internal event EventHandler Changed;

        public object Image
        {
            get { return image; }
            set { image = value; OnChanged(); }
        }

        public HAlign TextHAlign
        {
            get { return textHAlign; }
            set { textHAlign = value; OnChanged(); }
        }

        private void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }

    public delegate void PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e);

    /// <summary>Arguments of a component's PropertyChanged event.</summary>
    public class PropertyChangedEventArgs : EventArgs
    {
        public PropertyChangedEventArgs(Infragistics.Shared.PropChangeInfo changeInfo)
        {
            ChangeInfo = changeInfo;
        }

        public Infragistics.Shared.PropChangeInfo ChangeInfo { get; private set; }
    }

    /// <summary>An entry of a value list; DisplayText falls back to the value's text.</summary>
    public class ValueListItem
    {
        private string displayText;

        public ValueListItem(object dataValue, string displayText)
        {
            DataValue = dataValue;
            this.displayText = displayText;
        }

        public object DataValue { get; set; }

        /// <summary>
        /// DisplayText can only be read in this stub, while the library's ValueListItem also lets
        /// it be set.
        /// </summary>
        public string DisplayText
        {
            get { return displayText ?? (DataValue == null ? string.Empty : DataValue.ToString()); }
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }

    /// <summary>Ordered list of value-list items.</summary>
    public class ValueListItemsCollection : IEnumerable
    {
        private readonly List<ValueListItem> items = new List<ValueListItem>();

        internal event EventHandler Changed;

        public int Count
        {
            get { return items.Count; }
        }

        public ValueListItem this[int index]
        {
            get { return items[index]; }
        }

        public ValueListItem Add(object dataValue)
        {
            return Add(dataValue, null);
        }

        public ValueListItem Add(object dataValue, string displayText)
        {
            return Insert(items.Count, dataValue, displayText);
        }

        public ValueListItem Insert(int index, object dataValue, string displayText)
        {
            ValueListItem item = new ValueListItem(dataValue, displayText);
            items.Insert(index, item);
            OnChanged();
            return item;
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
            OnChanged();
        }

        public void Clear()
        {
            items.Clear();
            OnChanged();
        }

        internal int IndexOfValue(object value)
        {
            for (int i = 0; i < items.Count; i++)
                if (Equals(items[i].DataValue, value))
                    return i;
            return -1;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        private void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }

    /// <summary>List of values shown by a combo.</summary>
    public class ValueList
    {
        private readonly ValueListItemsCollection items = new ValueListItemsCollection();

        public ValueListItemsCollection ValueListItems
        {
            get { return items; }
        }

        public void ResetValueListItems()
        {
            items.Clear();
        }
    }
}

namespace Infragistics.Win.UltraWinTabs
{
    /// <summary>
    /// Only Default and VisualStudio2005 exist here, while the library's TabStyle offers many more
    /// tab styles.
    /// </summary>
    public enum TabStyle { Default, VisualStudio2005 }
}
