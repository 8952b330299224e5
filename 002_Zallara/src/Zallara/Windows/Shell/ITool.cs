/*
 * Declares the tool model of the shell's menus and toolbars. ITool carries what every tool has,
 * and the derived interfaces each add what one kind of tool needs: a checked state and group, list
 * entries, a hosted control, child tools, a tool list or text. IShellToolCollection registers each
 * tool under a name with a category and title. Toolbars, popup menus and parent tools then place
 * tools by those names through IToolbarToolCollection. IToolbarCollection holds the toolbars by
 * name, and each toolbar has its own dock state and tool list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Zallara.Windows.Shell
{
    /// <summary>
    /// A tool of the shell's menus and toolbars (implemented by <see cref="Tool"/>).
    /// </summary>
    public interface ITool
    {
        bool AllowCustomize { get; set; }
        bool Break { get; set; }
        string Category { get; set; }
        bool Enabled { get; set; }
        string Handler { get; set; }
        Image Image { get; set; }
        /// <summary>
        /// Index and Owner are read-only and tie the tool to the IToolCollection that holds it.
        /// </summary>
        int Index { get; }
        string Name { get; }
        IToolCollection Owner { get; }
        Keys Shortcut { get; set; }
        ToolStyle Style { get; set; }
        object Tag { get; set; }
        string Title { get; set; }
        string Tooltip { get; set; }
        bool Visible { get; set; }
        bool Fill { get; set; }
        event EventHandler Click;
    }

    /// <summary>
    /// Adds no members; it is the type that AddToolButton returns for a plain button tool.
    /// </summary>
    public interface IToolButton : ITool
    {
    }

    public interface IToolCheck : ITool
    {
        bool Checked { get; set; }
        string Group { get; set; }
    }

    public interface IToolComboBox : ITool
    {
        /// <summary>
        /// Items is replaced as a whole list, and SelectedItem and SelectedItemIndex give the
        /// selection as text and as a position.
        /// </summary>
        IList<string> Items { get; set; }
        string SelectedItem { get; set; }
        int SelectedItemIndex { get; set; }
    }

    public interface IToolContainer : ITool
    {
        /// <summary>
        /// Settable, so the hosted control can be replaced after AddToolContainer has created the
        /// tool.
        /// </summary>
        Control Control { get; set; }
    }

    public interface IToolList : ITool
    {
        /// <summary>
        /// Holds tool names and not ITool objects, the same form in which AddToolList takes its
        /// listTools.
        /// </summary>
        ICollection<string> ToolNames { get; set; }
    }

    public interface IToolParent : ITool
    {
        /// <summary>
        /// An IToolbarToolCollection, so a parent tool's children are added by name in the same way
        /// as a toolbar's tools.
        /// </summary>
        IToolbarToolCollection Tools { get; }
    }

    public interface IToolTextBox : ITool
    {
        string Text { get; set; }
        event EventHandler TextChanged;
    }

    /// <summary>
    /// Tools by index or name (implemented by <see cref="ToolCollection"/>).
    /// </summary>
    public interface IToolCollection : IEnumerable<ITool>
    {
        /// <summary>
        /// Tools are addressed either by position or by name, and Remove likewise takes either the
        /// tool or its name.
        /// </summary>
        void Clear();
        void Add(ITool tool);
        void Remove(ITool tool);
        void Remove(string name);
        bool Contains(string name);
        int Count { get; }
        ITool this[int index] { get; }
        ITool this[string name] { get; }
    }

    /// <summary>
    /// The tools placed on a toolbar or popup menu, by the names of registered tools.
    /// </summary>
    public interface IToolbarToolCollection : IToolCollection
    {
        /// <summary>
        /// The single-name Add and Insert return the ITool they place; the params form of Add
        /// returns nothing.
        /// </summary>
        ITool Add(string name);
        void Add(params string[] names);
        ITool Insert(int index, string name);
    }

    /// <summary>
    /// All tools registered with the shell (implemented by <see cref="ShellToolCollection"/>).
    /// </summary>
    public interface IShellToolCollection : IToolCollection
    {
        /// <summary>
        /// Each typed Add method takes a name, category and title plus the values its kind needs,
        /// and returns the matching typed interface; AddTools takes an untyped ICollection.
        /// </summary>
        void AddTools(ICollection tools);
        ITool AddTool(string name, string category, string title);
        IToolButton AddToolButton(string name, string category, string title, Image image);
        IToolCheck AddToolCheck(string name, string category, string title, string group, bool check);
        IToolComboBox AddToolComboBox(string name, string category, string title, bool editable, params string[] listEntries);
        IToolTextBox AddToolTextBox(string name, string category, string title, string text);
        IToolParent AddToolParent(string name, string category, string title, Image image, params string[] childTools);
        IToolContainer AddToolContainer(string name, string category, string title, Control control);
        IToolList AddToolList(string name, string category, string title, Image image, params string[] listTools);
    }

    /// <summary>
    /// A toolbar (implemented by <see cref="Toolbar"/>).
    /// </summary>
    public interface IToolbar
    {
        bool AllowCustomize { get; set; }
        bool AllowDockStyleBottom { get; set; }
        bool AllowDockStyleLeft { get; set; }
        bool AllowDockStyleRight { get; set; }
        bool AllowDockStyleTop { get; set; }
        bool AllowDockStyleNone { get; set; }
        /// <summary>
        /// DockStyle, DockLine and DockOffset are read-only and match the three arguments of the
        /// second Dock overload.
        /// </summary>
        DockStyle DockStyle { get; }
        int DockLine { get; }
        int DockOffset { get; }
        Point FloatingLocation { get; set; }
        Size FloatingSize { get; set; }
        string Name { get; }
        object Tag { get; set; }
        string Title { get; set; }
        IToolbarToolCollection Tools { get; }
        bool Visible { get; }
        bool Fill { get; set; }
        void Dock(DockStyle dockStyle);
        void Dock(DockStyle dockStyle, int dockLine, int dockOffset);
        void Float();
        void Hide();
        void Show();
    }

    /// <summary>
    /// The shell's toolbars (implemented by <see cref="ToolbarCollection"/>).
    /// </summary>
    public interface IToolbarCollection : IEnumerable<IToolbar>
    {
        /// <summary>
        /// Toolbars are keyed by name: Add, Remove, Contains, Show, Hide and the string indexer all
        /// take it.
        /// </summary>
        IToolbar Add(string name);
        void Remove(string name);
        void Clear();
        bool Contains(string name);
        int Count { get; }
        IToolbar this[int index] { get; }
        IToolbar this[string name] { get; }
        IToolbar Show(string name);
        void Hide(string name);
    }
}
