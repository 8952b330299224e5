namespace Zallara.Windows.Shell
{
    using Infragistics.Win.UltraWinToolbars;
    using System;

    /// <summary>
    /// Encapsulates the collection of tools in a toolbar.
    /// </summary>
    public sealed class ToolbarToolCollection : ToolCollection, IToolbarToolCollection
    {
        private ToolsCollection toolsCollection;

        /// <summary>
        /// For a popup that has a root tool, the base class works on the root popup's tools while
        /// Add and Insert act on the instance's own tools.
        /// </summary>
        internal ToolbarToolCollection(ToolsCollection syncedTools)
            : base(syncedTools, syncedTools.Owner is PopupMenuTool && ((PopupMenuTool)syncedTools.Owner).SharedProps.RootTool != null ?
                                        ((PopupMenuTool)((PopupMenuTool)syncedTools.Owner).SharedProps.RootTool).Tools :
                                        syncedTools)
        {
            this.toolsCollection = syncedTools;
            //
            this.SyncWithToolbar();
        }

        /// <summary>
        /// Adds a tool into the tool collection.
        /// </summary>
        /// <param name="name">The name of the tool.</param>
        /// <returns>If the tool is added successfully, it returns the tool instance; otherwise, it returns null.</returns>
        /// <remarks>The tool will be added after all existed tools.</remarks>
        public ITool Add(string name)
        {
            ITool theResult = null;
            //
            if (this.toolsCollection.ToolbarsManager.Tools.Exists(name))
            {
                // Returns null when the manager has no tool of that name; no tool is created in
                // that case.
                Int32 theIndex = this.toolsCollection.AddTool(name).Index;
                theResult = this[theIndex];
            }
            //
            return theResult;
        }

        /// <summary>
        /// Adds a group of tools into the tool collection.
        /// </summary>
        /// <param name="names">The names of the tools to be added.</param>
        /// <remarks>The tool will be added after all existed tools.</remarks>
        public void Add(params string[] names)
        {
            foreach (String theName in names)
            {
                this.Add(theName);
            }
        }

        /// <summary>
        /// Inserts a tool into the tool collection at the specified position.
        /// </summary>
        /// <param name="index">The zero-based position of the tool.</param>
        /// <param name="name">The name of the tool to be inserted.</param>
        /// <returns>If the tool is inserted at the specified position, it returns the tool instance; otherwise, it returns null.</returns>
        public ITool Insert(Int32 index, string name)
        {
            ITool theResult = null;
            //
            if (this.toolsCollection.ToolbarsManager.Tools.Exists(name))
            {
                // Out-of-range positions are clamped. For example, with 3 tools, an index of -2
                // becomes 0 and an index of 9 becomes 3.
                if (index < 0)
                {
                    index = 0;
                }
                else if (index > this.Count)
                {
                    index = this.Count;
                }
                //
                this.toolsCollection.InsertTool(index, name);
                theResult = this[index];
            }
            //
            return theResult;
        }

        /// <summary>
        /// Clears all the tools in the tool collection.
        /// </summary>
        public override void Clear()
        {
            // The index never advances, because each Remove shifts the next tool into position 0.
            for (Int32 theIndex = 0; theIndex < this.Count; )
            {
                ITool theTool = this[theIndex];
                this.Remove(theTool);
            }
        }
    }    
}
