/*
 * Wraps one Infragistics dockable pane as a shell panel and turns its docking, pinning and
 * visibility into simpler DockStyle-based properties and commands. Dock, Pin and Unpin briefly
 * show a hidden pane, change it inside a suspended layout batch, and then hide it again. Show and
 * Hide raise a cancellable VisibleChanging first. VisibleChanged comes from the pane's
 * property-change notifications each time its docked state changes, and that same handler caches
 * the pinned state, hooks the MDI child form's closing, and disposes the panel through Close when
 * a pane is closed outside Hide. MDI-child panels are put back into their former tab group using a
 * layout path kept in the hidden tab's tag. Close disposes the pane and nulls the field, after
 * which members that reach the pane can no longer be used.
 */
namespace Zallara.Windows.Shell
{
    #region Using Directives

    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using Infragistics.Shared;
    using Infragistics.Win;
    using Infragistics.Win.UltraWinDock;
    using Infragistics.Win.UltraWinTabbedMdi;

    #endregion

    /// <summary>
    /// Represents a rectangular, dockable task panel that contains (but is not limited to) tool windows.
    /// </summary>
    public sealed class Panel : IPanel
    {
        /// <summary>
        /// The wrapped docking pane. Close sets it to null, and IsClosed reports exactly that.
        /// Nearly every member dereferences it, so they must only be used while the panel is open.
        /// </summary>
        private DockableControlPane controlPane;
        /// <summary>
        /// True only while Hide is closing the pane. It makes Visible report false during that
        /// call, stops Hide from running again while nested, and tells the DockedState handler that
        /// this closing is a hide, not a dispose.
        /// </summary>
        private bool isHiding;
        /// <summary>
        /// True for the duration of Close. form_FormClosing and the DockedState handler check it,
        /// so the closing that Close itself triggers is neither cancelled nor turned into a second
        /// Close.
        /// </summary>
        private bool isClosing;
        /// <summary>
        /// Last pinned state seen while the pane was in view or visible, kept by the Pinned
        /// property-change handler. Pinned reads it while the panel is hidden, and Show uses it to
        /// decide whether to reopen the pane unpinned.
        /// </summary>
        private bool pinned = true;
        private object tag;

        /// <summary>
        /// Hooks two handlers that live as long as the panel. The form text is mirrored into Title,
        /// and pane property changes go to controlPane_SubObjectPropChanged, which drives pinned
        /// caching, the MDI closing hook and VisibleChanged. controlPane must be non-null.
        /// </summary>
        internal Panel(DockableControlPane controlPane)
        {
            this.controlPane = controlPane;

            // Keep the panel title in sync with the form's text
            Form form = controlPane.Control as Form;

            // Only a Form control has its text mirrored. Any other control keeps whatever Title is
            // set explicitly.
            if (form != null)
            {
                form.TextChanged += this.Form_TextChanged;
            }

            // monitor property changes
            controlPane.SubObjectPropChanged += this.controlPane_SubObjectPropChanged;
        }

        /// <summary>
        /// Occurs after the <see cref="Visible"/> property has changed.
        /// </summary>
        public event EventHandler VisibleChanged;

        /// <summary>
        /// Occurs before the <see cref="Visible"/> property changes.
        /// </summary>
        public event CancelEventHandler VisibleChanging;

        /// <summary>
        /// Gets whether the panel can be docked to the bottom edge of the shell window's client area.
        /// </summary>
        public bool AllowDockStyleBottom
        {
            get
            {
                // Reads the resolved setting, so an inherited Default counts as allowed and only
                // an explicit False gives false. The other AllowDockStyle properties follow the
                // same rule.
                return this.controlPane.SettingsResolved.AllowDockBottom != DefaultableBoolean.False;
            }

            set
            {
                // Writes an explicit True or False, never Default, so this pane no longer inherits
                // the setting from its parents.
                this.controlPane.Settings.AllowDockBottom = value ? DefaultableBoolean.True : DefaultableBoolean.False;
            }
        }

        /// <summary>
        /// Gets whether the panel can be docked to the remaining empty space on a container or the client area of the shell window.
        /// </summary>
        public bool AllowDockStyleFill
        {
            get
            {
                // Fill maps to the pane's allow-dock-as-tab setting, not to MDI docking.
                // Dock(DockStyle.Fill) does not consult this value.
                return this.controlPane.SettingsResolved.AllowDockAsTab != DefaultableBoolean.False;
            }

            set
            {
                this.controlPane.Settings.AllowDockAsTab = value ? DefaultableBoolean.True : DefaultableBoolean.False;
            }
        }

        /// <summary>
        /// Gets whether the panel can be docked to the left edge of the shell window's client area.
        /// </summary>
        public bool AllowDockStyleLeft
        {
            get
            {
                return this.controlPane.SettingsResolved.AllowDockLeft != DefaultableBoolean.False;
            }

            set
            {
                this.controlPane.Settings.AllowDockLeft = value ? DefaultableBoolean.True : DefaultableBoolean.False;
            }
        }

        /// <summary>
        /// Gets whether the panel can be floated to a discrete position.
        /// </summary>
        public bool AllowDockStyleNone
        {
            get
            {
                // None maps to the floating permission, matching Dock(DockStyle.None), which
                // floats the pane.
                return this.controlPane.SettingsResolved.AllowFloating != DefaultableBoolean.False;
            }

            set
            {
                this.controlPane.Settings.AllowFloating = value ? DefaultableBoolean.True : DefaultableBoolean.False;
            }
        }

        /// <summary>
        /// Gets whether the panel can be docked to the right edge of the shell window's client area.
        /// </summary>
        public bool AllowDockStyleRight
        {
            get
            {
                return this.controlPane.SettingsResolved.AllowDockRight != DefaultableBoolean.False;
            }

            set
            {
                this.controlPane.Settings.AllowDockRight = value ? DefaultableBoolean.True : DefaultableBoolean.False;
            }
        }

        /// <summary>
        /// Gets whether the panel can be docked to the top edge of the shell window's client area.
        /// </summary>
        public bool AllowDockStyleTop
        {
            get
            {
                return this.controlPane.SettingsResolved.AllowDockTop != DefaultableBoolean.False;
            }

            set
            {
                this.controlPane.Settings.AllowDockTop = value ? DefaultableBoolean.True : DefaultableBoolean.False;
            }
        }

        /// <summary>
        /// Gets the control associated with this panel.
        /// </summary>
        public Control Control
        {
            get
            {
                return this.controlPane.Control;
            }
        }

        /// <summary>
        /// Gets or sets how the panel is to be docked.
        /// </summary>
        public DockStyle DockStyle
        {
            get
            {
                DockStyle retValue;

                // The checks run in order. An MDI child reports Fill whatever its docked state is,
                // a floating pane reports None, and only after that is the dock area's edge
                // consulted.
                if (this.controlPane.IsMdiChild)
                {
                    retValue = DockStyle.Fill;
                }
                else if (this.controlPane.DockedState == DockedState.Floating)
                {
                    retValue = DockStyle.None;
                }
                else
                {
                    switch (this.controlPane.DockAreaPane.DockedLocation)
                    {
                        case DockedLocation.DockedTop:
                            retValue = DockStyle.Top;
                            break;

                        case DockedLocation.DockedBottom:
                            retValue = DockStyle.Bottom;
                            break;

                        case DockedLocation.DockedLeft:
                            retValue = DockStyle.Left;
                            break;

                        // Any location not matched above, DockedRight included, is reported as
                        // Right.
                        default:
                            retValue = DockStyle.Right;
                            break;
                    }
                }

                return retValue;
            }
        }

        /// <summary>
        /// Gets or sets the coordinates of the upper-left corner of the floating panel, in pixels.
        /// </summary>
        public Point FloatingLocation
        {
            get
            {
                // With no dock area there is no floating position, so the origin is returned. The
                // setter then ignores the value.
                if (this.controlPane.DockAreaPane == null)
                {
                    return new Point(0, 0);
                }

                return this.controlPane.DockAreaPane.FloatingLocation;
            }

            set
            {
                if (this.controlPane.DockAreaPane != null)
                {
                    this.controlPane.DockAreaPane.FloatingLocation = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the width and height of the panel, in pixels.
        /// </summary>
        public Size FloatingSize
        {
            get
            {
                // When the dock area is missing or not floating, the pane's own Size is returned
                // unchanged.
                Size result = this.controlPane.Size;

                if (this.controlPane.DockAreaPane != null)
                {
                    DockedLocation location = this.controlPane.DockAreaPane.DockedLocation;

                    if (location == DockedLocation.Floating)
                    {
                        result = this.controlPane.DockAreaPane.Size;
                        // The floating dock area's height includes the space above the parent's
                        // display rectangle. Subtracting DisplayRectangle.Top gives the content
                        // height, for example 300 - 20 = 280. The setter adds the same offset
                        // back, so a get followed by a set keeps the area at 300.
                        result.Height = result.Height - this.controlPane.Control.Parent.DisplayRectangle.Top;
                    }
                }

                return result;
            }

            set
            {
                if (this.controlPane.DockAreaPane != null)
                {
                    DockedLocation location = this.controlPane.DockAreaPane.DockedLocation;

                    // Sizes set while the panel is docked are ignored. Use Size for docked panels.
                    if (location != DockedLocation.Floating)
                    {
                        return;
                    }

                    // Reverses the getter's adjustment. value is a copy of the struct, so changing
                    // its Height here does not touch the caller's Size.
                    value.Height = value.Height + this.controlPane.Control.Parent.DisplayRectangle.Top;
                    this.controlPane.DockAreaPane.Size = value;
                }
            }
        }

        /// <summary>
        /// Gest or sets the icon for the panel.
        /// </summary>
        public Icon Icon
        {
            get
            {
                return this.controlPane.MdiChildIcon;
            }

            set
            {
                // The icon goes both to the MDI tab and, as a bitmap made from it, to the pane's
                // appearance image. null clears both.
                this.controlPane.MdiChildIcon = value;
                this.controlPane.Settings.Appearance.Image = value == null ? null : value.ToBitmap();
            }
        }

        /// <summary>
        /// Gets whether the panel has been closed.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                return this.controlPane == null;
            }
        }

        /// <summary>
        /// Gets or sets wheter the panel is always displayed in an expanded form.
        /// </summary>
        public bool Pinned
        {
            get
            {
                // A hidden pane's own Pinned value is not kept up to date by the change handler,
                // so the cached value stands in until the panel is shown again.
                if (!this.Visible)
                {
                    return this.pinned;
                }

                return this.controlPane.Pinned;
            }
        }

        /// <summary>
        /// Gets or sets the width or height of the panel, in pixels.
        /// </summary>
        public int Size
        {
            get
            {
                // Size delegates to GetSize and SetSize, which walk up the pane tree to the pane
                // whose size actually governs this panel.
                return this.GetSize(this.controlPane);
            }

            set
            {
                this.SetSize(this.controlPane, value);
            }
        }

        /// <summary>
        /// Gets or sets a tag object for the panel.
        /// </summary>
        /// <remarks>You can use this property to store additional data about the panel.</remarks>
        public object Tag
        {
            get
            {
                return this.tag;
            }

            set
            {
                this.tag = value;
            }
        }

        /// <summary>
        /// Gets or sets the text for the tab that represents the panel.
        /// </summary>
        /// <remarks>If there are multiple panels within a tab group, the tab group is given the last title value set by one of the member panels.</remarks>
        public string Title
        {
            get
            {
                // The getter reads the resolved tab text while the setter writes Text, so the
                // value read back is what the tab shows.
                return this.controlPane.TextTabResolved;
            }

            set
            {
                this.controlPane.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the panel's title is visible.
        /// </summary>
        public bool TitleVisible
        {
            get
            {
                return this.controlPane.SettingsResolved.ShowCaption != DefaultableBoolean.False;
            }

            set
            {
                // True writes Default rather than True, so the caption falls back to the inherited
                // setting and TitleVisible may still read false if a parent setting is False.
                this.controlPane.Settings.ShowCaption = value ? DefaultableBoolean.Default : DefaultableBoolean.False;
            }
        }

        /// <summary>
        /// Gets whether the panel is visible.
        /// </summary>
        public bool Visible
        {
            get
            {
                if (this.controlPane.IsMdiChild)
                {
                    // An MDI child's control sits inside an MDI child form, its parent's parent,
                    // and that form's visibility decides.
                    return !this.isHiding && this.controlPane.Control.Parent.Parent.Visible;
                }

                // A docked pane counts as visible when it is in view, visible, or unpinned, since
                // an unpinned pane is collapsed at the edge but still present. isHiding forces
                // false while Hide runs, so handlers see the target state.
                return !this.isHiding && (this.controlPane.IsInView || this.controlPane.IsVisible || !this.controlPane.Pinned);
            }
        }

        /// <summary>
        /// Closes the panel.
        /// </summary>
        public void Close()
        {
            // Set first, so the FormClosing and DockedState handlers fired by closing the tab and
            // pane below neither cancel the close nor call Close again.
            this.isClosing = true;

            // form is also used below for Plugins, whether or not the pane is an MDI child.
            ShellForm form = this.controlPane.Manager.HostControl as ShellForm;

            // The MDI tab is found through the child form that hosts the control, which is the
            // control's parent's parent.
            if (this.controlPane.IsMdiChild && form.MdiManager != null)
            {
                Form mdiChild = this.controlPane.Control.Parent.Parent as Form;

                MdiTab tab = form.MdiManager.TabFromForm(mdiChild);

                // Close the MDI child tab
                tab.Close();
            }

            // A form's text no longer feeds the title once the pane is gone.
            Form controlForm = this.controlPane.Control as Form;
            if (controlForm != null)
            {
                controlForm.TextChanged -= this.Form_TextChanged;
            }

            // A control that is one of the plugin components is swapped for a throwaway Label. The
            // Dispose calls below then hit the Label, and the plugin component is not disposed
            // here.
            foreach (IComponent component in form.Plugins.Components)
            {
                if (component == this.controlPane.Control)
                {
                    this.controlPane.Control = new Label();
                    break;
                }
            }

            // The control is disposed before the pane. Nulling the field makes IsClosed true and
            // ends the panel's usable life.
            this.controlPane.Control.Dispose();
            this.controlPane.Dispose();
            this.controlPane = null;

            this.isClosing = false;
        }

        /// <summary>
        /// Docks the panel to the specified side of the shell window.
        /// </summary>
        /// <param name="dockStyle">The side to which the panel is to be docked.</param>
        public void Dock(DockStyle dockStyle)
        {
            // Fill means becoming an MDI child, which the host form only supports when it is an
            // MDI container. Any other host throws NotSupportedException.
            if (dockStyle == DockStyle.Fill && !(this.controlPane.Manager.HostControl as Form).IsMdiContainer)
            {
                throw new NotSupportedException();
            }

            // Layout is suspended and updates are batched, so the temporary show, move and hide
            // reach the screen as one change. Both are resumed at the end.
            this.controlPane.Manager.SuspendLayout();
            this.controlPane.Manager.BeginUpdate();

            // A hidden panel is shown so the pane is open while it is moved, and it is hidden
            // again afterwards so the caller's visibility is kept. Show and Hide raise
            // VisibleChanging, so handlers also see, and can cancel, these temporary transitions.
            bool visible = this.Visible;

            if (!visible)
            {
                this.Show();
            }

            // Fill only sets IsMdiChild. Every other case first clears IsMdiChild to take the pane
            // out of the MDI tabs, and pins it if it is unpinned, so it leaves the collapsed
            // auto-hide state before floating or docking to an edge.
            switch (dockStyle)
            {
                case DockStyle.Fill:
                    this.controlPane.IsMdiChild = true;
                    break;

                case DockStyle.None:
                    this.controlPane.IsMdiChild = false;

                    if (!this.controlPane.Pinned)
                    {
                        this.controlPane.Pin();
                    }

                    this.controlPane.Float(true);

                    break;

                case DockStyle.Top:
                    this.controlPane.IsMdiChild = false;

                    if (!this.controlPane.Pinned)
                    {
                        this.controlPane.Pin();
                    }

                    this.controlPane.Dock(DockedSide.Top);
                    break;

                case DockStyle.Bottom:
                    this.controlPane.IsMdiChild = false;

                    if (!this.controlPane.Pinned)
                    {
                        this.controlPane.Pin();
                    }

                    this.controlPane.Dock(DockedSide.Bottom);
                    break;

                case DockStyle.Left:
                    this.controlPane.IsMdiChild = false;

                    if (!this.controlPane.Pinned)
                    {
                        this.controlPane.Pin();
                    }

                    this.controlPane.Dock(DockedSide.Left);
                    break;

                case DockStyle.Right:
                    this.controlPane.IsMdiChild = false;

                    if (!this.controlPane.Pinned)
                    {
                        this.controlPane.Pin();
                    }

                    this.controlPane.Dock(DockedSide.Right);
                    break;
            }

            if (!visible)
            {
                this.Hide();
            }

            this.controlPane.Manager.ResumeLayout();
            this.controlPane.Manager.EndUpdate();
        }

        /// <summary>
        /// Floats the window at its current position.
        /// </summary>
        /// <remarks>Calling this method is the same as calling <see cref="Dock"/> with <see cref="DockStyle.None"/></remarks>
        public void Float()
        {
            this.Dock(DockStyle.None);
        }

        /// <summary>
        /// Hides the panel.
        /// </summary>
        public void Hide()
        {
            // VisibleChanging is raised before anything happens, and a handler setting Cancel
            // stops the hide. The event is raised even when a hide is already in progress.
            CancelEventArgs args = new CancelEventArgs(false);
            this.OnVisibleChanging(args);

            if (!args.Cancel && !this.isHiding)
            {
                // Guards against re-entry while closing the pane raises notifications. It also
                // tells the DockedState handler this is a hide, so the panel is not disposed.
                this.isHiding = true;

                // Hiding closes the pane without disposing it. Show reopens the same pane later.
                this.controlPane.Close();

                this.isHiding = false;
            }
        }

        /// <summary>
        /// Pins the panel so that it appears as an expaned panel.
        /// </summary>
        public void Pin()
        {
            // Uses the same show, change, hide pattern as Dock. The pane is taken out of MDI and
            // docked if it is not docked already, then pinned.
            this.controlPane.Manager.SuspendLayout();
            this.controlPane.Manager.BeginUpdate();

            bool visible = this.Visible;

            if (!visible)
            {
                this.Show();
            }

            this.controlPane.IsMdiChild = false;

            if (this.controlPane.DockedState != DockedState.Docked)
            {
                this.controlPane.Dock(true);
            }

            this.controlPane.Pin();

            if (!visible)
            {
                this.Hide();
            }

            this.controlPane.Manager.ResumeLayout();
            this.controlPane.Manager.EndUpdate();
        }

        /// <summary>
        /// Displays the panel.
        /// </summary>
        public void Show()
        {
            CancelEventArgs args = new CancelEventArgs(false);
            // Cancellable like Hide, but Show has no re-entry guard.
            this.OnVisibleChanging(args);

            if (!args.Cancel)
            {
                if (this.controlPane.IsMdiChild)
                {
                    // MDI children go through ShowMdiChild, which reopens the hidden tab and
                    // restores its position, or just selects the tab if it is already open.
                    this.ShowMdiChild();
                    return;
                }

                // The cached pinned state decides. An unpinned panel is reopened and then put back
                // into auto-hide: it is taken out of MDI, docked if needed and unpinned, all under
                // suspended layout.
                if (this.pinned)
                {
                    this.controlPane.Show();
                    this.controlPane.IsSelectedTab = true;
                }
                else
                {
                    this.controlPane.Manager.SuspendLayout();
                    this.controlPane.Manager.BeginUpdate();

                    this.controlPane.Show();
                    this.controlPane.IsSelectedTab = true;

                    this.controlPane.IsMdiChild = false;

                    if (this.controlPane.DockedState != DockedState.Docked)
                    {
                        this.controlPane.Dock(true);
                    }

                    this.controlPane.Unpin();

                    this.controlPane.Manager.ResumeLayout();
                    this.controlPane.Manager.EndUpdate();
                }
            }
        }

        /// <summary>
        /// Unpins the panel so that it appears collapsed.
        /// </summary>
        public void Unpin()
        {
            // Mirrors Pin: the panel is shown temporarily if hidden, taken out of MDI, docked if
            // needed, unpinned, then hidden again.
            this.controlPane.Manager.SuspendLayout();
            this.controlPane.Manager.BeginUpdate();

            bool visible = this.Visible;

            if (!visible)
            {
                this.Show();
            }

            this.controlPane.IsMdiChild = false;

            if (this.controlPane.DockedState != DockedState.Docked)
            {
                this.controlPane.Dock(true);
            }

            this.controlPane.Unpin();

            if (!visible)
            {
                this.Hide();
            }

            this.controlPane.Manager.ResumeLayout();
            this.controlPane.Manager.EndUpdate();
        }

        /// <summary>
        /// Returns null once Close has run.
        /// </summary>
        internal DockableControlPane ControlPane
        {
            get
            {
                return this.controlPane;
            }
        }

        internal bool IsHiding
        {
            get
            {
                return this.isHiding;
            }
        }

        internal bool IsClosing
        {
            get
            {
                return this.isClosing;
            }
        }

        internal bool DisposeOnClose
        {
            get
            {
                // A control that does not implement IPanelControl is always disposed when closed
                // by the user. One that does decides through its own DisposeOnClose. The
                // DockedState handler uses this.
                return !(this.controlPane.Control is IPanelControl) || ((IPanelControl)this.controlPane.Control).DisposeOnClose;
            }
        }

        private void OnVisibleChanged(EventArgs e)
        {
            if (this.VisibleChanged != null)
            {
                this.VisibleChanged(this, e);
            }
        }

        private void OnVisibleChanging(CancelEventArgs e)
        {
            if (this.VisibleChanging != null)
            {
                this.VisibleChanging(this, e);
            }
        }

        /// <summary>
        /// Looks among the hidden MDI tabs for the one whose MdiChildForm belongs to this pane. It
        /// reopens that tab and, when the tab's tag holds a layout path, moves the tab back to its
        /// recorded group and position. If no hidden tab matches, the tab is already shown and is
        /// only selected.
        /// </summary>
        private void ShowMdiChild()
        {
            ShellForm form = (ShellForm)this.controlPane.Manager.HostControl;

            bool initialized = false;

            foreach (MdiTab tab in form.MdiManager.HiddenTabs)
            {
                MdiChildForm child = tab.Form as MdiChildForm;

                if (child != null && child.Pane == this.controlPane)
                {
                    // Suspend updates until tab group has been set.
                    form.SuspendLayout();

                    this.controlPane.Show();
                    initialized = true;

                    // A non-empty tag must contain ':'. The text before the first ':' is a path of
                    // levels split by '/', each level listing group tags split by '+'. The rest is
                    // ':'-separated tab positions. For "A+B/C:x:y", the levels are ["A+B","C"],
                    // the target group tag is "C" and the positions are ["x","y"].
                    string tabValue = tab.Tag as string;

                    if (!string.IsNullOrEmpty(tabValue))
                    {
                        // The tab tag holds the path to the target tab group container, followed by the tab positions.
                        string verticalPath = tabValue.Substring(0, tabValue.IndexOf(":", StringComparison.OrdinalIgnoreCase));
                        string[] verticalElements = verticalPath.Split('/');

                        string[] horizontalElements = verticalElements[verticalElements.Length - 1].Split('+');
                        verticalPath = horizontalElements[horizontalElements.Length - 1];

                        // Searches the whole group tree for a group whose tag equals the last name
                        // of the last level.
                        MdiTabGroup tabGroup = this.GetTabGroup(form.MdiManager.TabGroups, verticalPath);

                        if (tabGroup != null)
                        {
                            tabValue = tabValue.Substring(tabValue.IndexOf(":", StringComparison.OrdinalIgnoreCase) + 1);
                            string[] horizontalPaths = tabValue.Split(':');

                            tabValue = horizontalPaths[horizontalPaths.Length - 1];

                            bool success = false;

                            // Walks the group's tabs in order. The first index with no recorded
                            // position, a non-string tag, or a tag not ending with the recorded
                            // element is where this tab goes. With positions ["x","y","z"] and
                            // tabs tagged "…x","…q", index 0 matches and index 1 fails, so the tab
                            // moves to index 1.
                            for (int i = 0; i < tabGroup.Tabs.Count; i++)
                            {
                                MdiTab tabItem = tabGroup.Tabs[i];

                                if (i >= horizontalPaths.Length || !(tabItem.Tag is string) || !(tabItem.Tag as string).EndsWith(horizontalPaths[i], StringComparison.OrdinalIgnoreCase))
                                {
                                    // Place the tab at the first position that no longer matches the source order
                                    tab.MoveToGroup(tabGroup, i);
                                    success = true;
                                    break;
                                }
                            }

                            if (!success)
                            {
                                // Every existing tab matched its recorded position, so the tab is
                                // appended at the end of the group.
                                tab.MoveToGroup(tabGroup);
                            }
                        }
                        else
                        {
                            RelativePosition relativePosition;
                            // The target group no longer exists. The path levels are matched
                            // against the current tree to find the nearest group, and a new group
                            // is created before or after it.
                            tabGroup = this.GetTabGroup(form.MdiManager.TabGroups, verticalElements, 0, out relativePosition);
                            tab.MoveToNewGroup(tabGroup, relativePosition);

                            // A new group holding only this tab and no sub-groups is tagged with
                            // the target name, so later restores find it through the tag search.
                            if (tab.TabGroup.TabGroups.Count == 0 && tab.TabGroup.Tabs.Count == 1)
                            {
                                tab.TabGroup.Tag = verticalPath;
                            }
                        }
                    }

                    // Pairs with the SuspendLayout above, so layout resumes only after the tab has
                    // been placed in its group.
                    form.ResumeLayout();
                    break;
                }
            }

            if (!initialized)
            {
                // The pane was not among the hidden tabs, so its open tab is found anywhere in the
                // tree and selected. Nothing happens if none is found.
                MdiTab tab = this.GetTab(form.MdiManager.TabGroups);

                if (tab != null)
                {
                    tab.TabGroup.SelectedTab = tab;
                }
            }
        }

        /// <summary>
        /// Matches path level current, split by '+', against tabGroups in order. At the first
        /// mismatch it returns the previous group with After, or the first group with Before if
        /// index 0 fails. Expected ["A","B"] against groups A, X returns A with After. If more
        /// names are expected than groups exist, it returns the last group with After, or null when
        /// the collection is empty.
        /// </summary>
        private MdiTabGroup GetTabGroup(MdiTabGroupsCollection tabGroups, string[] elements, int current, out RelativePosition relativePosition)
        {
            string[] verticalElements = elements[current].Split('+');

            if (verticalElements.Length <= tabGroups.Count)
            {
                for (int tabGroupsIndex = 0; tabGroupsIndex < tabGroups.Count; tabGroupsIndex++)
                {
                    if (tabGroupsIndex >= verticalElements.Length)
                    {
                        break;
                    }

                    MdiTabGroup target = tabGroups[tabGroupsIndex];

                    if (!(target.Tag is string) || (string)target.Tag != verticalElements[tabGroupsIndex])
                    {
                        relativePosition = tabGroupsIndex > 0 ? RelativePosition.After : RelativePosition.Before;
                        return tabGroupsIndex > 0 ? tabGroups[tabGroupsIndex - 1] : target;
                    }
                }

                // All expected names matched. With ["A","B"] against groups A, B, C, this is B.
                MdiTabGroup lastMatchedGroup = tabGroups[verticalElements.Length - 1];

                if (lastMatchedGroup.HasTabGroups && current + 1 < elements.Length)
                {
                    // Descends one level only when the matched group has sub-groups and the path
                    // has another level. A null result, from an empty sub-collection, falls back
                    // to the matched group with After.
                    MdiTabGroup found = this.GetTabGroup(lastMatchedGroup.TabGroups, elements, current + 1, out relativePosition);

                    if (found != null)
                    {
                        return found;
                    }
                }

                relativePosition = RelativePosition.After;
                return lastMatchedGroup;
            }

            relativePosition = RelativePosition.After;

            if (tabGroups.Count > 0)
            {
                return tabGroups[tabGroups.Count - 1];
            }

            return null;
        }

        /// <summary>
        /// Depth-first search for the first group whose string tag equals tag exactly,
        /// case-sensitive. A group's own tag is checked before its sub-groups, and null means no
        /// match.
        /// </summary>
        private MdiTabGroup GetTabGroup(MdiTabGroupsCollection tabGroups, string tag)
        {
            MdiTabGroup value = null;

            foreach (MdiTabGroup tabGroup in tabGroups)
            {
                if (tabGroup.Tag is string && (string)tabGroup.Tag == tag)
                {
                    value = tabGroup;
                    break;
                }

                if (tabGroup.HasTabGroups)
                {
                    value = this.GetTabGroup(tabGroup.TabGroups, tag);

                    if (value != null)
                    {
                        break;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Depth-first search for the tab whose MdiChildForm belongs to this pane. A group with
        /// tabs is scanned directly, a group without tabs is searched through its sub-groups, and
        /// null is returned if none is found.
        /// </summary>
        private MdiTab GetTab(MdiTabGroupsCollection tabGroups)
        {
            MdiTab value = null;

            foreach (MdiTabGroup tabGroup in tabGroups)
            {
                if (tabGroup.HasTabs)
                {
                    foreach (MdiTab tab in tabGroup.Tabs)
                    {
                        MdiChildForm child = tab.Form as MdiChildForm;

                        if (child != null && child.Pane == this.controlPane)
                        {
                            value = tab;
                            break;
                        }
                    }
                }
                else if (tabGroup.HasTabGroups)
                {
                    value = this.GetTab(tabGroup.TabGroups);
                }

                if (value != null)
                {
                    break;
                }
            }

            return value;
        }

        /// <summary>
        /// Returns the panel's size along its resizable axis, or -1 when there is none. A top-level
        /// pane gives the dock area's width for left and right docking, its height for top and
        /// bottom, and -1 for a fill pane or any other location such as floating.
        /// </summary>
        private int GetSize(DockablePaneBase controlPane)
        {
            if (controlPane.Parent == null)
            {
                if (controlPane.DockAreaPane.IsFillPane)
                {
                    return -1;
                }

                switch (controlPane.DockAreaPane.DockedLocation)
                {
                    default:
                        return -1;

                    case DockedLocation.DockedLeft:
                    case DockedLocation.DockedRight:
                        return controlPane.DockAreaPane.Size.Width;

                    case DockedLocation.DockedTop:
                    case DockedLocation.DockedBottom:
                        return controlPane.DockAreaPane.Size.Height;
                }
            }
            else
            {
                // Among several split siblings, the pane's own extent counts: height for
                // VerticalSplit, width for HorizontalSplit. A lone child or a tab group shares its
                // parent's size, so the parent is asked instead.
                if (controlPane.Parent.Panes.Count > 1 && controlPane.Parent.ChildPaneStyle != ChildPaneStyle.TabGroup)
                {
                    switch (controlPane.Parent.ChildPaneStyle)
                    {
                        case ChildPaneStyle.VerticalSplit:
                            return controlPane.ActualSize.Height;

                        case ChildPaneStyle.HorizontalSplit:
                            return controlPane.ActualSize.Width;
                    }
                }
                else
                {
                    return this.GetSize(controlPane.Parent);
                }
            }

            return -1;
        }

        /// <summary>
        /// Mirrors GetSize. A top-level pane resizes its dock area along the docked axis, a fill
        /// pane or other location ignores the value, and a lone child or tab-group member resizes
        /// its parent.
        /// </summary>
        private void SetSize(DockablePaneBase controlPane, int size)
        {
            if (controlPane.Parent == null)
            {
                if (controlPane.DockAreaPane.IsFillPane)
                {
                    return;
                }

                switch (controlPane.DockAreaPane.DockedLocation)
                {
                    case DockedLocation.DockedLeft:
                    case DockedLocation.DockedRight:
                        controlPane.DockAreaPane.Size = new Size(size, controlPane.DockAreaPane.Size.Height);
                        break;

                    case DockedLocation.DockedTop:
                    case DockedLocation.DockedBottom:
                        controlPane.DockAreaPane.Size = new Size(controlPane.DockAreaPane.Size.Width, size);
                        break;
                }
            }
            else if (controlPane.Parent.Panes.Count > 1 && controlPane.Parent.ChildPaneStyle != ChildPaneStyle.TabGroup)
            {
                controlPane.Manager.SuspendLayout();

                switch (controlPane.Parent.ChildPaneStyle)
                {
                    case ChildPaneStyle.VerticalSplit:
                        // The pane takes the new size and the change is spread over its siblings.
                        // Count > 1 here, so paneCount is at least 1 and the division is safe.
                        // With height 100, size 70 and 3 panes: area = 31, paneCount = 2, share =
                        // 15.
                        int areaHeight = controlPane.ActualSize.Height - size + 1;
                        int paneCount = controlPane.Parent.Panes.Count - 1;
                        int paneHeight = areaHeight / paneCount;

                        foreach (DockablePaneBase pane in controlPane.Parent.Panes)
                        {
                            if (pane == controlPane)
                            {
                                pane.Size = new Size(pane.Size.Width, size);
                            }
                            else
                            {
                                // Each sibling but the last gets the even share, and the last gets
                                // what remains. Continuing the example, the first sibling gets +15
                                // and the second gets the leftover +16, so none of the difference
                                // is lost to integer division.
                                pane.Size = new Size(pane.Size.Width, pane.ActualSize.Height + (paneCount == 1 ? areaHeight : paneHeight));

                                areaHeight = areaHeight - paneHeight;
                                paneCount--;
                            }
                        }

                        break;

                    case ChildPaneStyle.HorizontalSplit:
                        // Same spreading as the vertical case, applied to widths. Growing the pane
                        // gives a negative area, and each sibling shrinks by its share.
                        int areaWidth = controlPane.ActualSize.Width - size + 1;
                        paneCount = controlPane.Parent.Panes.Count - 1;
                        int paneWidth = areaWidth / paneCount;

                        foreach (DockablePaneBase pane in controlPane.Parent.Panes)
                        {
                            if (pane == controlPane)
                            {
                                pane.Size = new Size(size, pane.Size.Height);
                            }
                            else
                            {
                                pane.Size = new Size(pane.ActualSize.Width + (paneCount == 1 ? areaWidth : paneWidth), pane.Size.Height);

                                areaWidth = areaWidth - paneWidth;
                                paneCount--;
                            }
                        }

                        break;
                }

                // Pairs with the SuspendLayout above, so all siblings are resized in one layout
                // pass.
                controlPane.Manager.ResumeLayout();
            }
            else
            {
                this.SetSize(controlPane.Parent, size);
            }
        }

        private void Form_TextChanged(object sender, EventArgs e)
        {
            Form form = sender as Form;

            if (form != null)
            {
                // Writes through Title, which sets the pane's Text, keeping the tab caption in
                // line with the form.
                this.Title = form.Text;
            }
        }

        private void form_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Registered when the pane becomes an MDI child. A user closing the child form is
            // cancelled and turned into closing the pane, so the DockedState handler decides
            // between hiding and disposing. This is skipped while Close runs or when the whole MDI
            // parent is closing.
            if (this.controlPane.IsMdiChild && !this.IsClosing && e.CloseReason != CloseReason.MdiFormClosing)
            {
                e.Cancel = true;
                this.controlPane.Close();
            }
        }

        private void controlPane_SubObjectPropChanged(PropChangeInfo propChange)
        {
            switch ((PropertyIds)propChange.PropId)
            {
                case PropertyIds.IsMdiChild:
                    // Each time the pane turns into an MDI child, the hosting form, the control's
                    // parent's parent, gets the FormClosing handler.
                    if (this.controlPane.IsMdiChild)
                    {
                        Form form = (Form)this.controlPane.Control.Parent.Parent;
                        form.FormClosing += this.form_FormClosing;
                    }

                    break;

                case PropertyIds.Pinned:
                    // Pinned changes are only cached while the pane is shown. Changes made while
                    // it is hidden or closing do not overwrite the state Show restores.
                    if (this.controlPane.IsInView || this.controlPane.IsVisible)
                    {
                        this.pinned = this.controlPane.Pinned;
                    }
                    break;

                case PropertyIds.DockedState:
                    {
                        // Every docked-state change raises VisibleChanged, including those caused
                        // by Hide, Close and the temporary show and hide in Dock, Pin and Unpin.
                        this.OnVisibleChanged(new EventArgs());

                        if (this.controlPane.Closed)
                        {
                            // A close that comes neither from Hide nor from Close, such as the
                            // user closing the pane, disposes the panel when DisposeOnClose allows
                            // it.
                            if (!this.IsHiding && !this.IsClosing && this.DisposeOnClose)
                            {
                                this.Close();
                            }
                            else
                            {
                                // Otherwise the pane is only hidden. A hidden MDI child asks the
                                // shell's panel collection to resync its tab groups.
                                if (this.controlPane.IsMdiChild && this.controlPane.Control != null && this.controlPane.Control.Parent != null)
                                {
                                    Form form = (Form)this.controlPane.Control.Parent.Parent;
                                    ShellForm shellForm = (ShellForm)this.controlPane.Manager.HostControl;
                                    PanelCollection panels = (PanelCollection)shellForm.Panels;

                                    panels.SyncTabGroups();
                                }
                            }
                        }
                    }

                    break;
            }
        }
    }
}
