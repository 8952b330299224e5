using System;
using System.Collections.Generic;
using Infragistics.Win.UltraWinToolbars;
using Infragistics.Shared;
namespace Zallara.Windows.Shell
{
    /// <summary>
    /// Represents a collection of tool objects.
    /// </summary>
	public abstract class ToolCollection : IToolCollection, IEnumerable<ITool>
	{
        /// <summary>
        /// Infragistics tool collection this instance mirrors; shellTools holds one Tool wrapper
        /// per entry, kept in the same order by SyncWithToolbar.
        /// </summary>
        private ToolsCollectionBase syncedTools;
        private List<Tool> shellTools = new List<Tool>();
        /// <summary>
        /// Set while SyncWithToolbar runs so change events raised during the resync do not start a
        /// nested resync.
        /// </summary>
        private bool selfEvent;

        /// <summary>
        /// Removes tools from the tool collection.
        /// </summary>
        public abstract void Clear();

        /// <summary>
        /// initializes a ToolCollection
        /// </summary>
        /// <param name="syncedTools">ToolsCollectionBase.</param>
        /// <param name="triggerTools">ToolsCollectionBase.</param>
        internal ToolCollection(ToolsCollectionBase syncedTools, ToolsCollectionBase triggerTools)
        {
            this.syncedTools = syncedTools;
            // Any sub-object property change on triggerTools triggers a full resync against
            // syncedTools, so tools added or removed directly on the toolbar manager still get
            // wrappers.
            triggerTools.SubObjectPropChanged +=new SubObjectPropChangeEventHandler(syncedTools_PropertyChanged);
        }

        #region IToolCollection Members
        /// <summary>
        /// Gets an enumerator that iterates through the tools in the tool collection.
        /// </summary>
		public IEnumerator<ITool> GetEnumerator()
		{
            foreach(ITool tool in shellTools)
			{
				yield return tool;
			}
		}

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)shellTools).GetEnumerator();
        }

        /// <summary>
        /// Adds the specified tool to the end of the tool collection.
        /// </summary>
        public void Add(ITool tool)
		{
            // A name already present in the toolbar is ignored, so adding a duplicate never throws
            // and never creates a second wrapper.
            if (!syncedTools.Exists(tool.Name))
            {
                // The argument must be a Tool; any other ITool implementation yields null here and
                // fails on the next line.
                Tool shellTool = tool as Tool;
                shellTool.Owner = this;
                if (Tracing.TraceSwitch.TraceInfo)
                    Tracing.TraceCall(System.Diagnostics.TraceLevel.Info, "name={0} type={1}",
                            tool.Name, tool.GetType().Name);
                // The wrapper is added before the Infragistics tool so that, when the resulting
                // change event fires, counts already match and SyncWithToolbar leaves the list
                // alone.
                shellTools.Add(shellTool);
                syncedTools.Add(shellTool.UltraTool);
            }
		}

        /// <summary>
        /// Removes the specified tool from the tool collection.
        /// </summary>
        /// <param name="tool">ITool.</param>
        public void Remove(ITool tool)
		{
            if (Tracing.TraceSwitch.TraceInfo)
                Tracing.TraceCall(System.Diagnostics.TraceLevel.Info, "name={0} type={1}",
                            tool.Name, tool.GetType().Name);
            Tool shellTool = tool as Tool;
            // Only the toolbar entry is removed here; the wrapper leaves shellTools when the
            // change event drives SyncWithToolbar and its trailing-removal loop.
            syncedTools.Remove(shellTool.UltraTool);
		}

        /// <summary>
        /// Removes a tool having the specified name from the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        public void Remove(string name)
        {
            // An unknown name gives a negative index and the call does nothing.
            int pos = syncedTools.IndexOf(name); 
            if(pos >= 0)
            {
                if (Tracing.TraceSwitch.TraceInfo)
                    Tracing.TraceCall(System.Diagnostics.TraceLevel.Info, "name={0} type={1}",
                            name, syncedTools[pos].GetType().Name);
                syncedTools.RemoveAt(pos);
            }
        }

        /// <summary>
        /// Determines whether a tool having the specified name is contained in the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        public bool Contains(string name)
        {
            return (syncedTools.Exists(name));
        }

        /// <summary>
        /// Gets the number of tools in the tool collection.
        /// </summary>
        public int Count
        {
            get 
            {
                // Counts wrappers, which can briefly differ from the toolbar's count until the
                // next sync.
                return shellTools.Count; 
            }
        }

        /// <summary>
        /// Gets a tool based on the specified tool index position in the collection.
        /// </summary>
        /// <param name="index">Tool index.</param>
        public ITool this[int index]
        {
            get
            {
                Tool tool = null;
                // Out-of-range indexes return null rather than throwing.
                if (index >= 0 && index < shellTools.Count)
                {
                    tool = shellTools[index]; 
                }
                return tool; 
            }
        }

        /// <summary>
        /// Gets the tool with the specified name from the tool collection.
        /// </summary>
        /// <param name="name">Tool name.</param>
        public ITool this[string name]
        {
            get
            {
                Tool tool = null;
                foreach (Tool shellTool in shellTools)
                {
                    // Matches on the Infragistics key and returns the first match, or null when no
                    // wrapper has that key.
                    if (shellTool.UltraTool.Key == name)
                    {
                        tool = shellTool;
                        break;
                    }
                }
                return tool;
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Appends a new wrapper for a toolbar tool that sits past the end of shellTools.
        /// </summary>
        void AddShellTool(ToolBase subObject)
        {
            Tool tool = Tool.CreateInstance(subObject);
            tool.Owner = this;
            if (Tracing.TraceSwitch.TraceVerbose)
                Tracing.TraceCall(System.Diagnostics.TraceLevel.Verbose, "name={0} type={1}",
                                        tool.Name, tool.GetType().Name);
            shellTools.Add(tool);
        }

        private void InsertShellTool(int index, Tool tool)
        {
            tool.Owner = this;
            if (Tracing.TraceSwitch.TraceVerbose)
                Tracing.TraceCall(System.Diagnostics.TraceLevel.Verbose, "name={0} type={1}",
                                        tool.Name, tool.GetType().Name);
            shellTools.Insert(index, tool);
        }

        private void RemoveShellTool(int index)
        {
            Tool tool = shellTools[index];
            // Detaching the owner marks the wrapper as no longer belonging to this collection.
            tool.Owner = null;
            if (Tracing.TraceSwitch.TraceVerbose)
                Tracing.TraceCall(System.Diagnostics.TraceLevel.Verbose, "name={0} type={1}",
                                        tool.Name, tool.GetType().Name);
            shellTools.RemoveAt(index);
        }

        /// <summary>
        /// Rebuilds shellTools so that position i wraps syncedTools[i]. It only runs when the
        /// counts differ, so a reorder with unchanged count is not picked up.
        /// </summary>
        internal void SyncWithToolbar()
        {
            if (syncedTools.Count != shellTools.Count && !selfEvent)
            {
                selfEvent = true;
                for (int i = 0; i < syncedTools.Count; i++)
                {
                    ToolBase subObject = syncedTools[i];
                    if (i >= shellTools.Count)
                        AddShellTool(subObject);
                    else if (shellTools[i].UltraTool != subObject)
                    {
                        bool found = false;
                        for (int j = i + 1; j < shellTools.Count; j++)
                        {
                            Tool tool = shellTools[j];
                            if (tool.UltraTool == subObject)
                            {
                                shellTools.Remove(tool);
                                shellTools.Insert(i, tool);
                                found = true;
                                break;
                            }
                        }
                        // No wrapper exists for this toolbar tool, so a new one is inserted at
                        // position i. For example, with toolbar [A,B,C] and wrappers [A,C], B is
                        // inserted at index 1.
                        if (!found)
                            InsertShellTool(i, Tool.CreateInstance(subObject));
                    }
                }
                
                // After the loop the first syncedTools.Count wrappers match; anything beyond them
                // wraps tools no longer in the toolbar and is dropped from the end.
                while (shellTools.Count > syncedTools.Count)
                    RemoveShellTool(shellTools.Count - 1);

                selfEvent = false;
            }
        }

        private void syncedTools_PropertyChanged(PropChangeInfo changeInfo)
        {
            SyncWithToolbar(); 
        }
        #endregion
	}
}
