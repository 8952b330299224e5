/*
 * Presents the toolbars of an UltraToolbarsManager as IToolbar wrappers, and saves or restores
 * their layout and tool customizations as XML. toolbarMap holds one Toolbar wrapper per manager
 * toolbar, in the same order. SyncMap rebuilds that list at construction and whenever the
 * manager's Toolbars collection raises SubObjectPropChanged, and Count and both indexers read that
 * list rather than the manager. Add, Show, Remove and Clear change only the manager's collection
 * and depend on that event to refresh the list. The Xml property runs GetXml or SetXml, which walk
 * toolbars, their tools and nested popup menus recursively, using toolCollection to find the
 * shell-side tool for each key.
 */
namespace Zallara.Windows.Shell
{
    using Infragistics.Win;
    using Infragistics.Win.UltraWinToolbars;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Xml;

    /// <summary>
    /// Encapsulates the collection of toolbars.
    /// </summary>
    public sealed class ToolbarCollection : IToolbarCollection, System.Collections.Generic.IEnumerable<IToolbar>
    {
        /// <summary>
        /// The manager that owns the toolbars and tools; the list and the XML are both read from it
        /// and written back to it.
        /// </summary>
        private UltraToolbarsManager toolbarManager;
        /// <summary>
        /// Shell-side tools looked up by the same keys as the manager's tools; used to read
        /// ClearAction and ToolList.ToolCount.
        /// </summary>
        private ShellToolCollection toolCollection;
        /// <summary>
        /// Wrappers kept in the same order as toolbarManager.Toolbars; only SyncMap adds, moves or
        /// removes entries.
        /// </summary>
        private List<Toolbar> toolbarMap = new List<Toolbar>();

        /// <summary>
        /// Subscribes before the first SyncMap, so every later change to the manager's toolbars
        /// keeps the list current.
        /// </summary>
        internal ToolbarCollection(UltraToolbarsManager toolbarManager, ShellToolCollection tools)
        {
            this.toolbarManager = toolbarManager;
            this.toolCollection = tools;
            //
            this.toolbarManager.Toolbars.SubObjectPropChanged += this.ToolbarsCollection_SubObjectPropChanged;
            //
            this.SyncMap();
        }

        /// <summary>
        /// Yields the list's wrappers, so the order is that of the manager's Toolbars as of the
        /// last SyncMap.
        /// </summary>
        public IEnumerator<IToolbar> GetEnumerator()
        {
            foreach (Toolbar theToolbar in this.toolbarMap)
            {
                yield return theToolbar;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)this.toolbarMap).GetEnumerator();
        }

        /// <summary>
        /// Adds a toolbar into the toolbar collection.
        /// </summary>
        /// <param name="name">The name of the toolbar.</param>
        /// <returns>If the toolbar is added successfully, it returns the toolbar instance; otherwise, it returns null.</returns>
        public IToolbar Add(string name)
        {
            // An existing name returns its wrapper unchanged, visible or hidden, and nothing is
            // added.
            IToolbar theResult = this[name];
            //
            if (theResult == null)
            {
                // New toolbars start hidden; Show is the call that makes one visible.
                UltraToolbar theToolbar = new UltraToolbar(name);
                //
                theToolbar.Visible = false;
                //
                this.toolbarManager.Toolbars.Add(theToolbar);
                // The new wrapper can only be found if the manager's Add raised
                // SubObjectPropChanged, because SyncMap is the only code that fills the list;
                // otherwise the result is null.
                theResult = this[name];
            }
            //
            return theResult;
        }

        /// <summary>
        /// Removes a toolbar as specified.
        /// </summary>
        /// <param name="name">The name of the toolbar to be removed.</param>
        /// <remarks>All of the tools in the toolbar will be removed together.</remarks>
        public void Remove(string name)
        {
            // An unknown name gives -1, and the call does nothing.
            int theIndex = this.toolbarManager.Toolbars.IndexOf(name);
            //
            if (theIndex >= 0)
            {
                // A toolbar whose Tag is the manager's DockWithinContainer is never removed here;
                // the call returns without any signal.
                UltraToolbar theToolbar = this.toolbarManager.Toolbars[theIndex];
                //
                if (theToolbar.Tag != this.toolbarManager.DockWithinContainer)
                {
                    this.toolbarManager.Toolbars.RemoveAt(theIndex);
                }
            }
        }

        /// <summary>
        /// Removes all the toolbars.
        /// </summary>
        public void Clear()
        {
            // The index advances only past toolbars that stay, because a removal shifts the next
            // toolbar into the same index. Example: with A (tagged, kept) and B (emptied), index 0
            // keeps A and moves to 1, then B is removed, Count drops to 1 and the loop ends.
            for (Int32 theIndex = 0; theIndex < this.toolbarManager.Toolbars.Count; )
            {
                // Tools are stripped first, so a toolbar is dropped only if it is not the
                // DockWithinContainer-tagged one and all of its tools were removable.
                UltraToolbar theToolbar = this.toolbarManager.Toolbars[theIndex];
                //
                this.RemoveTools(theToolbar.Tools);
                //
                if (theToolbar.Tag == this.toolbarManager.DockWithinContainer || theToolbar.Tools.Count > 0)
                {
                    theIndex += 1;
                }
                else
                {
                    this.toolbarManager.Toolbars.Remove(theToolbar);
                }
            }
        }

        /// <summary>
        /// Determines whether the collection contains the toolbar as specified.
        /// </summary>
        /// <param name="name">The name of the toolbar.</param>
        /// <returns>It returns true if the toolbar is in the collection; otherwise, it returns false.</returns>
        public Boolean Contains(string name)
        {
            // Asks the manager rather than the list; the two agree once SyncMap has run.
            return this.toolbarManager.Toolbars.Exists(name);
        }

        /// <summary>
        /// Gets the count of toolbars in the collection.
        /// </summary>
        public Int32 Count
        {
            get
            {
                // Counts wrappers in the list, which matches the manager's Toolbars after SyncMap.
                return this.toolbarMap.Count;
            }
        }

        /// <summary>
        /// Gets the toolbar with the specified index.
        /// </summary>
        public IToolbar this[Int32 index]
        {
            get
            {
                // An index out of range returns null instead of throwing.
                Toolbar theToolbar = null;
                //
                if (index >= 0 && index < this.toolbarMap.Count)
                {
                    theToolbar = this.toolbarMap[index];
                }
                //
                return theToolbar;
            }
        }

        /// <summary>
        /// Gets the toolbar with the specified name.
        /// </summary>
        public IToolbar this[string name]
        {
            get
            {
                // Linear search by Key using ordinal, case-sensitive string equality; the first
                // match wins, and null means no toolbar has that key.
                Toolbar theResult = null;
                //
                foreach (Toolbar theToolbar in this.toolbarMap)
                {
                    if (theToolbar.UltraToolbar.Key == name)
                    {
                        theResult = theToolbar;
                        //
                        break;
                    }
                }
                //
                return theResult;
            }
        }

        /// <summary>
        /// Shows a toolbar as specified.
        /// </summary>
        /// <param name="name">The Name of the toolbar to be shown.</param>
        /// <returns>It returns the toolbar that is shown successfully; otherwise, it return null.</returns>
        /// <remarks>If the toolbar has not been registered, this method will do the registration first.</remarks>
        public IToolbar Show(string name)
        {
            // Unlike Add, a toolbar created here is not hidden first, and Show is called on both
            // new and existing toolbars.
            IToolbar theResult = this[name];
            //
            if (theResult == null)
            {
                this.toolbarManager.Toolbars.Add(new UltraToolbar(name));
                theResult = this[name];
            }
            // An existing (e.g. hidden) toolbar is shown too.
            theResult.Show();
            //
            return theResult;
        }

        /// <summary>
        /// Hides a toolbar.
        /// </summary>
        /// <param name="name">The name of the toolbar to be hidden.</param>
        public void Hide(string name)
        {
            // Unknown names are ignored.
            IToolbar theToolbar = this[name];
            //
            if (theToolbar != null)
            {
                theToolbar.Hide();
            }
        }

        /// <summary>
        /// The getter builds a new document on each read. The setter clears the current toolbars
        /// and tools before loading, so a null or wrongly named element leaves only what Clear
        /// keeps.
        /// </summary>
        internal XmlElement Xml
        {
            get
            {
                return this.GetXml();
            }
            set
            {
                this.SetXml(value);
            }
        }

        /// <summary>
        /// Empties a tools collection recursively according to each shell tool's ClearAction. Tools
        /// marked Leave stay, as do popup menus that still hold children after their own recursive
        /// clear. Every other tool is removed at the current index, which then holds the next tool,
        /// so the index advances only past kept tools.
        /// </summary>
        private void RemoveTools(ToolsCollection tools)
        {
            for (Int32 theIndex = 0; theIndex < tools.Count; )
            {
                ToolBase theTool = tools[theIndex];
                //
                PopupMenuTool thePopupTool = theTool as PopupMenuTool;
                if (thePopupTool != null)
                {
                    this.RemoveTools(thePopupTool.Tools);
                }
                //
                Tool theHolder = (Tool)this.toolCollection[theTool.Key];
                if (theHolder.ClearAction == Tool.ToolClearAction.Leave ||
                    (thePopupTool != null && thePopupTool.Tools.Count > 0))
                {
                    theIndex += 1;
                }
                else
                {
                    tools.RemoveAt(theIndex);
                }
            }
        }

        /// <summary>
        /// Rebuilds toolbars from a &lt;toolbars&gt; element. Each &lt;toolbar&gt; child is matched
        /// by name to a manager toolbar or created, then gets its title and tools and, unless it is
        /// the main menu bar, its dock position and visibility. Toolbars missing from the XML are
        /// left as Clear left them.
        /// </summary>
        private void SetXml(XmlElement value)
        {
            // Because Clear runs first, loading replays tools onto whatever Clear kept, and the
            // tools overload reuses matching tools by position.
            this.Clear();
            //
            if (value != null && value.Name == "toolbars")
            {
                // Load the toolbar structure.
                foreach (XmlElement theToolbarDefinition in value.SelectNodes("toolbar"))
                {
                    // Give the data item default values.
                    String theName = theToolbarDefinition.GetAttribute("name");
                    String theTitle = theToolbarDefinition.GetAttribute("title");
                    Boolean theVisible = Zallara.Windows.Shell.Utility.Parse.ToBoolean(theToolbarDefinition.GetAttribute("visible"), true);
                    Int32 theLine = Zallara.Windows.Shell.Utility.Parse.ToInt(theToolbarDefinition.GetAttribute("line"), 0);
                    Int32 theOffset = Zallara.Windows.Shell.Utility.Parse.ToInt(theToolbarDefinition.GetAttribute("offset"), 0);
                    Int32 theTop = Zallara.Windows.Shell.Utility.Parse.ToInt(theToolbarDefinition.GetAttribute("top"), 0);
                    Int32 theLeft = Zallara.Windows.Shell.Utility.Parse.ToInt(theToolbarDefinition.GetAttribute("left"), 0);
                    Int32 theWidth = Zallara.Windows.Shell.Utility.Parse.ToInt(theToolbarDefinition.GetAttribute("width"), 100);
                    Int32 theHeight = Zallara.Windows.Shell.Utility.Parse.ToInt(theToolbarDefinition.GetAttribute("height"), 100);
                    // A dockstyle that parses to Fill matches no case below, so the dock position
                    // stays unchanged but visibility is still applied.
                    DockStyle theDockStyle = (DockStyle)Zallara.Windows.Shell.Utility.Parse.ToEnum(theToolbarDefinition.GetAttribute("dockstyle"), DockStyle.Top);
                    //
                    UltraToolbar theToolbar;
                    // Existing toolbars, including those kept by Clear, are reused rather than
                    // added twice under the same key.
                    if (this.toolbarManager.Toolbars.Exists(theName))
                    {
                        theToolbar = this.toolbarManager.Toolbars[theName];
                    }
                    else
                    {
                        theToolbar = new UltraToolbar(theName);
                        this.toolbarManager.Toolbars.Add(theToolbar);
                    }
                    // The title and tools load for every toolbar, including the main menu bar, but
                    // the position and visibility below are skipped for it.
                    theToolbar.Text = theTitle;
                    //
                    this.SetXml(theToolbar.Tools, theToolbarDefinition);
                    //
                    if (!theToolbar.IsMainMenuBar)
                    {
                        // DockStyle.None means floating at (left, top) with size width×height; the
                        // other four styles use line as DockedRow and offset as DockedColumn.
                        // Example: dockstyle=None, left=40, top=60 and no size give a 100×100
                        // floating toolbar at (40, 60).
                        switch (theDockStyle)
                        {
                            case DockStyle.None:
                                theToolbar.FloatingLocation = new Point(theLeft, theTop);
                                theToolbar.FloatingSize = new Size(theWidth, theHeight);
                                theToolbar.DockedPosition = DockedPosition.Floating;
                                break;

                            case DockStyle.Bottom:
                                theToolbar.DockedRow = theLine;
                                theToolbar.DockedColumn = theOffset;
                                theToolbar.DockedPosition = DockedPosition.Bottom;
                                break;

                            case DockStyle.Left:
                                theToolbar.DockedRow = theLine;
                                theToolbar.DockedColumn = theOffset;
                                theToolbar.DockedPosition = DockedPosition.Left;
                                break;

                            case DockStyle.Right:
                                theToolbar.DockedRow = theLine;
                                theToolbar.DockedColumn = theOffset;
                                theToolbar.DockedPosition = DockedPosition.Right;
                                break;

                            case DockStyle.Top:
                                theToolbar.DockedRow = theLine;
                                theToolbar.DockedColumn = theOffset;
                                theToolbar.DockedPosition = DockedPosition.Top;
                                break;
                        }
                        //
                        theToolbar.Visible = theVisible;
                    }
                }
            }
        }

        /// <summary>
        /// Merges &lt;tools/tool&gt; children into a tools collection by position. index is the
        /// slot where the next listed tool should sit: the tool already there is reused if its key
        /// matches, a new one is inserted if not, and one is appended past the end. Names unknown
        /// to the manager are skipped without advancing index.
        /// </summary>
        private void SetXml(ToolsCollection tools, XmlElement toolbarDefinition)
        {
            XmlNodeList theTools = toolbarDefinition.SelectNodes("tools/tool");
            Int32 index = 0;
            //
            foreach (XmlElement toolDescription in theTools)
            {
                String theName = toolDescription.GetAttribute("name");
                //
                if (this.toolbarManager.Tools.Exists(theName))
                {
                    ToolBase theTool;
                    //
                    if (index < tools.Count)
                    {
                        if (tools[index].Key != theName)
                        {
                            // A key that does not match inserts a new instance in front of the
                            // existing one instead of replacing it, so tools kept by Clear shift
                            // right.
                            theTool = tools.InsertTool(index, theName);
                        }
                        else
                        {
                            theTool = tools[index];
                        }
                    }
                    else
                    {
                        theTool = tools.AddTool(theName);
                    }
                    //
                    theTool.InstanceProps.Visible = DefaultableBoolean.True;
                    theTool.InstanceProps.IsFirstInGroup = Zallara.Windows.Shell.Utility.Parse.ToBoolean(toolDescription.GetAttribute("break"), false);
                    //
                    if (toolDescription.HasAttribute("customizedtitle"))
                    {
                        theTool.CustomizedCaption = toolDescription.GetAttribute("customizedtitle");
                    }
                    if (toolDescription.HasAttribute("customizedshortcut"))
                    {
                        // Shortcut text that does not parse falls back to Shortcut.None.
                        theTool.SharedProps.CustomizedShortcut = (Shortcut)Zallara.Windows.Shell.Utility.Parse.ToEnum(toolDescription.GetAttribute("customizedshortcut"), Shortcut.None);
                    }
                    // Only an explicit false hides the tool; a missing value defaults to true and
                    // leaves CustomizedVisible untouched.
                    if (!Zallara.Windows.Shell.Utility.Parse.ToBoolean(toolDescription.GetAttribute("customizedvisible"), true))
                    {
                        theTool.CustomizedVisible = DefaultableBoolean.False;
                    }
                    if (toolDescription.HasAttribute("customizedimage"))
                    {
                        try
                        {
                            // Decodes the base64 PNG bytes written by GetXml. Bad base64 raises
                            // FormatException and unreadable image data raises ArgumentException;
                            // either way the tool keeps its current image.
                            theTool.CustomizedImage = System.Drawing.Image.FromStream(new System.IO.MemoryStream(Convert.FromBase64String(toolDescription.GetAttribute("customizedimage")), false));
                        }
                        catch (FormatException theException)
                        {
                            if (Tracing.TraceSwitch.TraceError)
                            {
                                Tracing.TraceCall(TraceLevel.Error, theException.Message);
                            }
                            //
                            // If it is bad encoding made by accident, just do nothing.
                        }
                        catch (ArgumentException theException)
                        {
                            if (Tracing.TraceSwitch.TraceError)
                            {
                                Tracing.TraceCall(TraceLevel.Error, theException.Message);
                            }
                            //
                            // If it is bad encoding made by accident, just do nothing.
                        }
                    }
                    if (toolDescription.HasAttribute("customizedstyle"))
                    {
                        // Maps the stored ToolStyle back: Default becomes ImageAndText, ImageOnly
                        // becomes TextOnlyInMenus, and anything else, including text that falls
                        // back to TextOnly, becomes TextOnlyAlways.
                        switch ((ToolStyle)Zallara.Windows.Shell.Utility.Parse.ToEnum(toolDescription.GetAttribute("customizedstyle"), ToolStyle.TextOnly))
                        {
                            case ToolStyle.Default:
                                theTool.CustomizedDisplayStyle = ToolDisplayStyle.ImageAndText;
                                break;

                            case ToolStyle.ImageOnly:
                                theTool.CustomizedDisplayStyle = ToolDisplayStyle.TextOnlyInMenus;
                                break;

                            default:
                                theTool.CustomizedDisplayStyle = ToolDisplayStyle.TextOnlyAlways;
                                break;
                        }
                    }
                    //
                    if (theTool is TextBoxTool || theTool is ComboBoxTool)
                    {
                        if (toolDescription.HasAttribute("width"))
                        {
                            // A width that does not parse becomes -1, which GetXml then does not
                            // write out again.
                            theTool.InstanceProps.Width = Zallara.Windows.Shell.Utility.Parse.ToInt(toolDescription.GetAttribute("width"), -1);
                        }
                    }
                    else
                    {
                        // After a ToolList, index skips ToolCount extra slots, matching GetXml,
                        // which writes the list tool and passes over the next ToolCount entries.
                        // Example: a list of 3 at slot 2 gives 2+3=5, then +1, so the next listed
                        // tool targets slot 6.
                        ToolList theToolList = this.toolCollection[theTool.Key] as ToolList;
                        if (theToolList != null)
                        {
                            index = index + theToolList.ToolCount;
                        }
                    }
                    //
                    index += 1;
                    //
                    PopupMenuTool thePopupTool = theTool as PopupMenuTool;
                    if (thePopupTool != null)
                    {
                        // A popup menu reads its nested <tools> from inside its own <tool>
                        // element, with its own index starting at 0.
                        this.SetXml(thePopupTool.Tools, toolDescription);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new document whose &lt;toolbars&gt; root has one &lt;toolbar&gt; per manager
        /// toolbar, in manager order. A toolbar tagged with DockWithinContainer is skipped unless
        /// it is the main menu bar.
        /// </summary>
        private XmlElement GetXml()
        {
            XmlDocument theDoc = new XmlDocument();
            XmlElement theRootNode = theDoc.CreateElement("toolbars");
            //
            theDoc.AppendChild(theRootNode);
            //
            foreach (UltraToolbar theToolbar in this.toolbarManager.Toolbars)
            {
                if (theToolbar.Tag != this.toolbarManager.DockWithinContainer || theToolbar.IsMainMenuBar)
                {
                    XmlElement theEntry = theDoc.CreateElement("toolbar");
                    //
                    theRootNode.AppendChild(theEntry);
                    //
                    theEntry.SetAttribute("name", theToolbar.Key);
                    theEntry.SetAttribute("title", theToolbar.Text);
                    //
                    if (!theToolbar.Visible)
                    {
                        // Visibility is written only when false, which pairs with SetXml's default
                        // of true.
                        theEntry.SetAttribute("visible", false.ToString());
                    }
                    //
                    switch (theToolbar.DockedPosition)
                    {
                        // Each case writes exactly the attributes SetXml reads for that dock
                        // style, as invariant-culture digits so the file loads the same under any
                        // culture.
                        case DockedPosition.Floating:
                            theEntry.SetAttribute("dockstyle", DockStyle.None.ToString());
                            theEntry.SetAttribute("top", theToolbar.FloatingLocation.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            theEntry.SetAttribute("left", theToolbar.FloatingLocation.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            theEntry.SetAttribute("width", theToolbar.FloatingSize.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            theEntry.SetAttribute("height", theToolbar.FloatingSize.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            break;

                        case DockedPosition.Bottom:
                            theEntry.SetAttribute("dockstyle", DockStyle.Bottom.ToString());
                            theEntry.SetAttribute("line", theToolbar.DockedRow.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            theEntry.SetAttribute("offset", theToolbar.DockedColumn.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            break;

                        case DockedPosition.Left:
                            theEntry.SetAttribute("dockstyle", DockStyle.Left.ToString());
                            theEntry.SetAttribute("line", theToolbar.DockedRow.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            theEntry.SetAttribute("offset", theToolbar.DockedColumn.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            break;

                        case DockedPosition.Right:
                            theEntry.SetAttribute("dockstyle", DockStyle.Right.ToString());
                            theEntry.SetAttribute("line", theToolbar.DockedRow.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            theEntry.SetAttribute("offset", theToolbar.DockedColumn.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            break;

                        case DockedPosition.Top:
                            theEntry.SetAttribute("dockstyle", DockStyle.Top.ToString());
                            theEntry.SetAttribute("line", theToolbar.DockedRow.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            theEntry.SetAttribute("offset", theToolbar.DockedColumn.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            break;
                    }
                    //
                    this.GetXml(theToolbar.Tools, theEntry);
                }
            }
            //
            return theRootNode;
        }

        /// <summary>
        /// Writes a &lt;tools&gt; element of &lt;tool&gt; children under parent. index counts
        /// entries still to skip: a ToolList sets it to its ToolCount, and that many following
        /// entries only decrement it. Example: ToolCount 2 sets index 2, the next two tools are
        /// passed over, and the third is written.
        /// </summary>
        private void GetXml(ToolsCollection tools, XmlElement parent)
        {
            // Create toolbars node.
            XmlElement theToolEntries = parent.OwnerDocument.CreateElement("tools");
            //
            Int32 index = 0;
            foreach (ToolBase toolEntry in tools)
            {
                if (index > 0)
                {
                    index--;
                    continue;
                }
                //
                ITool theOriginalTool = this.toolCollection[toolEntry.Key];
                //
                XmlElement theToolEntry = parent.OwnerDocument.CreateElement("tool");
                theToolEntries.AppendChild(theToolEntry);
                //
                theToolEntry.SetAttribute("name", toolEntry.Key);
                //
                if (toolEntry.IsFirstInGroupResolved)
                {
                    theToolEntry.SetAttribute("break", true.ToString());
                }
                //
                if (toolEntry is TextBoxTool || toolEntry is ComboBoxTool)
                {
                    if (toolEntry.InstanceProps.Width >= 0)
                    {
                        theToolEntry.SetAttribute("width", toolEntry.InstanceProps.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                // Each customization below is stored only when it differs from the shared value,
                // so a tool with no user changes writes just its name and, if set, break and
                // width.
                if (!String.IsNullOrEmpty(toolEntry.CustomizedCaption) &&
                    toolEntry.CustomizedCaption != toolEntry.SharedProps.Caption)
                {
                    theToolEntry.SetAttribute("customizedtitle", toolEntry.CustomizedCaption);
                }
                //
                if (toolEntry.ShortcutResolved != toolEntry.SharedProps.Shortcut)
                {
                    theToolEntry.SetAttribute("customizedshortcut", toolEntry.SharedProps.CustomizedShortcut.ToString());
                }
                //
                if (toolEntry.CustomizedVisible != DefaultableBoolean.Default &&
                    (toolEntry.CustomizedVisible == DefaultableBoolean.True) != toolEntry.SharedProps.Visible)
                {
                    // Default is never written, and a True or False that matches the shared
                    // visibility is also left out.
                    theToolEntry.SetAttribute("customizedvisible", toolEntry.CustomizedVisible.ToString());
                }
                //
                if (toolEntry.CustomizedImage != null)
                {
                    try
                    {
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                        {
                            // Saved as PNG and base64-encoded, the form SetXml decodes with
                            // Image.FromStream.
                            toolEntry.CustomizedImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            theToolEntry.SetAttribute("customizedimage", Convert.ToBase64String(stream.ToArray()));
                        }
                    }
                    catch (System.Runtime.InteropServices.ExternalException theException)
                    {
                        if (Tracing.TraceSwitch.TraceError)
                        {
                            Tracing.TraceCall(TraceLevel.Error, theException.Message);
                        }
                        //
                        // Ignore the image if the image is corrupt.
                    }
                    catch (ArgumentException theException)
                    {
                        if (Tracing.TraceSwitch.TraceError)
                        {
                            Tracing.TraceCall(TraceLevel.Error, theException.Message);
                        }
                        //
                        // Ignore the image if the image is corrupt.
                    }
                }
                if (toolEntry.CustomizedDisplayStyle != ToolDisplayStyle.Default)
                {
                    ToolStyle theStyle;
                    // Round trips through this mapping and SetXml's: TextOnlyAlways → TextOnly →
                    // TextOnlyAlways; ImageAndText → Default → ImageAndText; ImageOnlyOnToolbars →
                    // Default → ImageAndText; TextOnlyInMenus → ImageOnly → TextOnlyInMenus.
                    switch(toolEntry.CustomizedDisplayStyle)
                    {
                    case ToolDisplayStyle.TextOnlyAlways:
                        theStyle = ToolStyle.TextOnly;
                        break;
                    case ToolDisplayStyle.ImageAndText:
                    case ToolDisplayStyle.ImageOnlyOnToolbars:
                        theStyle = ToolStyle.Default;
                        break;
                    default:
                        theStyle = ToolStyle.ImageOnly;
                        break;
                    }
                    theToolEntry.SetAttribute("customizedstyle", theStyle.ToString());
                }
                //
                ToolList theGroup = theOriginalTool as ToolList;
                // A popup that is also a shell ToolList takes this branch, so only popups that are
                // not lists get nested <tools>.
                if (theGroup != null)
                {
                    index = theGroup.ToolCount;
                }
                else
                {
                    PopupMenuTool thePopupTool = toolEntry as PopupMenuTool;
                    if (thePopupTool != null)
                    {
                        this.GetXml(thePopupTool.Tools, theToolEntry);
                    }
                }
            }
            //
            if (theToolEntries.ChildNodes.Count > 0)
            {                
                // An empty collection adds no <tools> element, and SetXml then finds no tool nodes
                // for it.
                parent.AppendChild(theToolEntries);
            }
        }

        /// <summary>
        /// Makes toolbarMap mirror toolbarManager.Toolbars, and returns at once when the counts
        /// already match. For each manager position i it adds a new wrapper past the end of the
        /// list, keeps a matching wrapper, pulls a later matching wrapper forward, or inserts a new
        /// one; extra wrappers are then cut from the end. Example: list [A,B,C] with manager [A,C]
        /// gives [A,C,B], then B is trimmed.
        /// </summary>
        private void SyncMap()
        {
            if (this.toolbarManager.Toolbars.Count != this.toolbarMap.Count)
            {
                for (Int32 i = 0; i < this.toolbarManager.Toolbars.Count; i++)
                {
                    UltraToolbar theSyncedToolbar = this.toolbarManager.Toolbars[i];

                    if (i >= this.toolbarMap.Count)
                    {
                        // A new wrapper's toolbar shows in the toolbar list only while the manager
                        // does not lock toolbars.
                        Toolbar theNewToolbar = new Toolbar(theSyncedToolbar);
                        if (Tracing.TraceSwitch.TraceVerbose)
                        {
                            Tracing.TraceCall(TraceLevel.Verbose, "name={0}", theNewToolbar.Name);
                        }
                        this.toolbarMap.Add(theNewToolbar);
                        //
                        theSyncedToolbar.ShowInToolbarList = !this.toolbarManager.LockToolbars;
                    }
                    // synced can absolutely not be null.
                    else if (this.toolbarMap[i].UltraToolbar != theSyncedToolbar)
                    {
                        Boolean newMapNeeded = true;

                        // search remaining toolbars
                        for (Int32 remainIndex = (i + 1); remainIndex < this.toolbarMap.Count; remainIndex++)
                        {
                            Toolbar remainToolbar = this.toolbarMap[remainIndex];

                            if (remainToolbar.UltraToolbar == theSyncedToolbar)
                            {
                                // Moving the wrapper rather than recreating it keeps the same
                                // wrapper instance for that toolbar.
                                this.toolbarMap.Remove(remainToolbar);
                                this.toolbarMap.Insert(i, remainToolbar);

                                newMapNeeded = false;
                                break;
                            }
                        }

                        // new insert
                        if (newMapNeeded)
                        {
                            // No later wrapper matched, so this toolbar is new to the list and
                            // goes in at i, pushing the rest right.
                            Toolbar theNewToolbar = new Toolbar(theSyncedToolbar);
                            if (Tracing.TraceSwitch.TraceVerbose)
                            {
                                Tracing.TraceCall(TraceLevel.Verbose, "name={0}", theNewToolbar.Name);
                            }
                            this.toolbarMap.Insert(i, theNewToolbar);
                            //
                            theSyncedToolbar.ShowInToolbarList = !this.toolbarManager.LockToolbars;
                        }
                    }
                }

                // removing
                while (this.toolbarMap.Count > this.toolbarManager.Toolbars.Count)
                {
                    if (Tracing.TraceSwitch.TraceVerbose)
                    {
                        Tracing.TraceCall(TraceLevel.Verbose, "name={0}", this.toolbarMap[this.toolbarMap.Count - 1].Name);
                    }
                    // After the loop, the first Count entries match the manager one for one, so
                    // only wrappers for removed toolbars remain beyond them.
                    this.toolbarMap.RemoveAt(this.toolbarMap.Count - 1);
                }
            }
        }

        /// <summary>
        /// Every property change reported for the Toolbars collection triggers a resync; SyncMap
        /// returns at once unless the counts differ.
        /// </summary>
        private void ToolbarsCollection_SubObjectPropChanged(Infragistics.Shared.PropChangeInfo changeInfo)
        {
            this.SyncMap();
        }
    }
}
