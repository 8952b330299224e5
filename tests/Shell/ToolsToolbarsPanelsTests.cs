/*
 * Fixture types and tests for the shell's plugins, tools, toolbars, panels, layout XML and
 * progress bar. Most tests make a shown shell with NewShell in a temp folder. They then create
 * tools in code or assign LayoutXml, pump messages with DoEvents, and find the resulting WinForms
 * controls through Ui.All to check text, docking, visibility and clicks. Handler calls are
 * recorded in static fields, so tests clear Handlers.LastForm before each click they check. Types
 * in layout strings are named with the Ns prefix plus ", Zallara.Tests", so they resolve to this
 * assembly.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Zallara.Windows.Shell;

namespace Zallara.Tests.Shell.Layouts
{
    /// <summary>A plugin for the try: one [Tool] menu whose item counts its clicks.</summary>
    [Plugin("TryPlugin")]
    public class TryPlugin : Component
    {
        /// <summary>
        /// Counts clicks on the Say item; one PerformClick in the plugin test must leave it at 1.
        /// </summary>
        public int Said;

        /// <summary>
        /// Builds the menu in the constructor, so the tool exists as soon as the plugin is created;
        /// the names TryMenu and TrySay are what the tools collection is checked for and what
        /// layout XML refers to.
        /// </summary>
        public TryPlugin()
        {
            Menu = new ToolStripMenuItem("Try") { Name = "TryMenu" };
            ToolStripMenuItem say = new ToolStripMenuItem("Say") { Name = "TrySay" };
            say.Click += delegate { Said++; };
            Menu.DropDownItems.Add(say);
        }

        /// <summary>
        /// Exposed as a [Tool] property; the test expects both this menu and its child TrySay to be
        /// registered as tools.
        /// </summary>
        [Tool]
        public ToolStripMenuItem Menu { get; private set; }
    }

    [Plugin]
    public class ThrowingPlugin : Component
    {
        /// <summary>
        /// Always throws with message "no"; tests expect the failure recorded under the full type
        /// name and a shell error ending "ThrowingPlugin: no".
        /// </summary>
        public ThrowingPlugin() { throw new InvalidOperationException("no"); }
    }

    /// <summary>A plain panel control; Caption is a saved panel property that may be null.</summary>
    public class TryPanel : UserControl
    {
        public string Caption { get; set; }

        /// <summary>
        /// An int, so the layout text "many" cannot be parsed into it and the value stays 0.
        /// </summary>
        public int Rows { get; set; }
    }

    /// <summary>A control whose constructor throws: the layout shows a placeholder for it.</summary>
    public class ThrowingPanel : UserControl
    {
        public ThrowingPanel() { throw new InvalidOperationException("no"); }
    }

    /// <summary>
    /// Targets for tool handler strings of the form "Type.Method[, Assembly]". Each method records
    /// the form it was passed and which kind ran. The fields are static and outlive each test, so
    /// tests reset LastForm before clicking.
    /// </summary>
    public class Handlers
    {
        public static object LastForm;
        public static string LastCall;

        public static void Static(object form) { LastForm = form; LastCall = "static"; }

        /// <summary>
        /// Not static, so the shell has to make a Handlers instance to call it; tests expect
        /// LastCall "instance".
        /// </summary>
        public void Instance(object form) { LastForm = form; LastCall = "instance"; }
    }

    public class ToolsToolbarsPanelsTests
    {
        /// <summary>
        /// The trailing dot lets names such as "Handlers.Static" or "TryPanel" be appended
        /// directly.
        /// </summary>
        private const string Ns = "Zallara.Tests.Shell.Layouts.";

        /// <summary>
        /// Sets IsMdiContainer before Show, then pumps messages so the window exists before tests
        /// query or change it; the caller disposes the form.
        /// </summary>
        private static ShellForm NewShell(TempFolder folder, bool mdi = false)
        {
            ShellForm form = new ShellForm(new string[0], folder.Combine("public"), folder.Combine("private"));
            form.IsMdiContainer = mdi;
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Returns the root element, since LayoutXml is assigned the &lt;layout&gt; element itself.
        /// </summary>
        private static XmlElement Xml(string text)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(text);
            return document.DocumentElement;
        }

        /// <summary>
        /// Single throws when no strip, or more than one, has the title, so the lookup also serves
        /// as an assertion.
        /// </summary>
        private static ToolStrip Strip(Control root, string title)
        {
            return Ui.All(root).OfType<ToolStrip>().Single(s => s.Text == title);
        }

        private static ToolStripItem Item(ToolStrip strip, string text)
        {
            return strip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        /// <summary>
        /// Tool names in toolbar order, used to compare two shells' toolbars.
        /// </summary>
        private static string[] Names(IToolbar toolbar)
        {
            return toolbar.Tools.Select(t => t.Name).ToArray();
        }

        [Fact]
        public void PluginsLoadFromFileMaskAndTypeInfoAreSitedAndGiveToolsFailuresRecorded()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                // Loading by file path returns false here, where the assembly holds
                // ThrowingPlugin; that failure is then found under its full name in FailedPlugins.
                Assert.False(form.Plugins.LoadPlugins(typeof(TryPlugin).Assembly.Location));

                TryPlugin plugin = (TryPlugin)form.Plugins.Find(typeof(TryPlugin));
                Assert.Same(plugin, form.Plugins["TryPlugin"]);
                // The plugin is sited, and its site supplies the shell itself as IShellForm.
                Assert.Same(form, plugin.Site.GetService(typeof(IShellForm)));
                Assert.Contains(Ns + "ThrowingPlugin", form.Plugins.FailedPlugins.Keys);
                Assert.True(form.Tools.Contains("TryMenu"));
                Assert.True(form.Tools.Contains("TrySay"));

                // The plugin's [Tool] item placed in the menu bar: a click runs the plugin's item.
                form.LayoutXml = Xml("<layout><toolbars><toolbar name='Menu'><tools><tool name='TryMenu'><tools><tool name='TrySay'/></tools></tool></tools></toolbar></toolbars></layout>");
                // Once the layout places TryMenu in the menu bar, its item is found there by its
                // text "Try".
                ToolStripMenuItem menu = (ToolStripMenuItem)Item(Ui.All(form).OfType<MenuStrip>().Single(), "Try");
                menu.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Say").PerformClick();
                Assert.Equal(1, plugin.Said);

                // By type info: a failing one is recorded and does not stop the next.
                Assert.False(form.Plugins.LoadPlugins(new[] { "Nowhere.Plugin, Nowhere", typeof(Handlers).FullName + "X, Zallara.Tests", typeof(LateTryPlugin).FullName + ", Zallara.Tests" }));
                Assert.NotNull(form.Plugins.Find(typeof(LateTryPlugin)));
                Assert.Contains("Nowhere.Plugin, Nowhere", form.Plugins.FailedPlugins.Keys);
                Assert.Contains(typeof(Handlers).FullName + "X, Zallara.Tests", form.Plugins.FailedPlugins.Keys);
            }
        }

        [Fact]
        public void ToolsMadeInCodeClickRunHandlerAndReadBackWhatTheUserChose()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                // The handler string names Handlers.Static in this assembly; a click must pass the
                // shell to it and also raise Click.
                IToolButton button = form.Tools.AddToolButton("TButton", "Try", "Button", null);
                button.Handler = Ns + "Handlers.Static, Zallara.Tests";
                button.Tooltip = "Runs it";
                button.Shortcut = Keys.Control | Keys.B;
                int clicks = 0;
                button.Click += delegate { clicks++; };
                // Both checks share group "grp" and One starts checked; clicking Two later must
                // uncheck One.
                IToolCheck one = form.Tools.AddToolCheck("TOne", "Try", "One", "grp", true);
                IToolCheck two = form.Tools.AddToolCheck("TTwo", "Try", "Two", "grp", false);
                // Items "a", "b", "c"; selecting index 2 on the strip must read back as "c".
                IToolComboBox combo = form.Tools.AddToolComboBox("TCombo", "Try", "Combo", false, "a", "b", "c");
                IToolTextBox text = form.Tools.AddToolTextBox("TText", "Try", "Text", "x");
                // The trailing "TButton" lists the parent's children, so its drop-down later shows
                // just "Button".
                form.Tools.AddToolParent("TParent", "Try", "Parent", null, "TButton");

                IToolbar toolbar = form.Toolbars.Add("Try");
                toolbar.Title = "Try";
                toolbar.Tools.Add("TButton", "TOne", "TTwo", "TCombo", "TText", "TParent");
                // Show returns the same toolbar object it shows.
                Assert.Same(toolbar, form.Toolbars.Show("Try"));
                Application.DoEvents();
                ToolStrip strip = Strip(form, "Try");
                Assert.True(strip.Visible);

                ToolStripItem buttonItem = Item(strip, "Button");
                // Contains rather than Equal, so extra text around the tooltip does not fail the
                // check.
                Assert.Contains("Runs it", buttonItem.ToolTipText);
                Handlers.LastForm = null;
                buttonItem.PerformClick();
                Assert.Same(form, Handlers.LastForm);
                Assert.Equal(1, clicks);

                Item(strip, "Two").PerformClick();
                Assert.True(two.Checked);
                Assert.False(one.Checked);

                strip.Items.OfType<ToolStripComboBox>().Single().SelectedIndex = 2;
                Assert.Equal("c", combo.SelectedItem);
                strip.Items.OfType<ToolStripTextBox>().Single().Text = "typed";
                Assert.Equal("typed", text.Text);

                ToolStripDropDownItem parent = (ToolStripDropDownItem)Item(strip, "Parent");
                Assert.Equal(new[] { "Button" }, parent.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));

                // Clear empties the toolbar's tool list.
                toolbar.Tools.Clear();
                Assert.Equal(0, toolbar.Tools.Count);
            }
        }

        [Fact]
        public void ToolbarsFromLayoutDockShowHideLockAndUseLargeImages()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(8, 8))
            using (System.IO.MemoryStream png = new System.IO.MemoryStream())
            {
                // An 8x8 PNG is written so its bytes can be put into tool B's image attribute as
                // base64.
                bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                // Side docks Left. A's customizedtitle "AA" overrides its title, and B's
                // break='True' puts a separator before it, giving items AA, separator, B. Off
                // starts hidden.
                form.LayoutXml = Xml(
                    "<layout uselargeimagesontoolbar='True'><tools><tool name='A' title='A'/><tool name='B' title='B' image='" + Convert.ToBase64String(png.ToArray()) + "'/></tools><toolbars>" +
                    "<toolbar name='Side' title='Side' dockstyle='Left' line='0'><tools><tool name='A' customizedtitle='AA'/><tool name='B' break='True'/></tools></toolbar>" +
                    "<toolbar name='Off' title='Off' visible='False'><tools><tool name='A'/></tools></toolbar>" +
                    "</toolbars></layout>");
                Application.DoEvents();

                IToolbar side = form.Toolbars["Side"];
                Assert.Equal(DockStyle.Left, side.DockStyle);
                ToolStrip strip = Strip(form, "Side");
                // Docking is applied to the strip's parent container, not to the strip.
                Assert.Equal(DockStyle.Left, strip.Parent.Dock);
                Assert.Equal(new[] { "AA", "", "B" }, strip.Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "" : i.Text));
                Assert.True(form.UseLargeToolbarToolImages);
                // Large images raise the strip's image scaling above 16 pixels.
                Assert.True(strip.ImageScalingSize.Width > 16);
                Assert.NotNull(strip.Items[2].Image);

                Assert.False(form.Toolbars["Off"].Visible);
                form.Toolbars.Show("Off");
                Assert.True(form.Toolbars["Off"].Visible);
                form.Toolbars.Hide("Side");
                Application.DoEvents();
                Assert.False(strip.Visible);

                // Locking the layout hides the grip on toolbars, including Off, which was shown
                // above.
                form.LayoutLocked = true;
                Assert.Equal(ToolStripGripStyle.Hidden, Strip(form, "Off").GripStyle);
            }
        }

        [Fact]
        public void PanelsFromLayoutArePluginBuiltOrPlaceholderAndDockFloatUnpinHide()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                // Adding the plugin first makes the layout entry naming its type use this same
                // instance; the Same check below depends on it.
                form.Plugins.Add(new PluginPanel());
                // Four panels: the plugin panel, a built TryPanel with a Caption property, an
                // unknown type and a type whose constructor throws.
                form.LayoutXml = Xml(
                    "<layout><panels>" +
                    "<panel control='" + Ns + "PluginPanel, Zallara.Tests' dockstyle='Right' size='150'/>" +
                    "<panel control='" + Ns + "TryPanel, Zallara.Tests' dockstyle='Left' size='120' title='Built'><property name='Caption' value='hi'/></panel>" +
                    "<panel control='Nowhere.Panel, Nowhere' dockstyle='Bottom' size='80' title='Gone'/>" +
                    "<panel control='" + Ns + "ThrowingPanel, Zallara.Tests' dockstyle='Top' size='80' title='Throws'/>" +
                    "</panels></layout>");
                Application.DoEvents();

                Assert.Equal(4, form.Panels.Count);
                Assert.Same(form.Plugins.Find(typeof(PluginPanel)), form.Panels[0].Control);
                Assert.Equal(DockStyle.Right, form.Panels[0].DockStyle);
                IPanel built = form.Panels.Single(p => p.Control is TryPanel);
                Assert.Equal("hi", ((TryPanel)built.Control).Caption);
                Assert.Equal("Built", built.Title);
                foreach (string missing in new[] { "Nowhere.Panel, Nowhere", Ns + "ThrowingPanel, Zallara.Tests" })
                {
                    // Both failing entries still get a panel, a MissingControlPanel whose child
                    // text contains the type info, so the count stays 4.
                    Control placeholder = form.Panels.Single(p => p.Control.GetType().Name == "MissingControlPanel" && Ui.All(p.Control).Any(c => c.Text.Contains(missing))).Control;
                    Assert.True(placeholder.Visible);
                }
                // The layout read back keeps the missing panel's own attributes, such as its
                // title.
                Assert.Equal("Gone", ((XmlElement)form.LayoutXml.SelectSingleNode("panels/panel[@control='Nowhere.Panel, Nowhere']")).GetAttribute("title"));

                // Floating sets DockStyle None; Dock then puts the panel back on the left; Unpin
                // and Pin toggle Pinned.
                built.Float();
                Assert.Equal(DockStyle.None, built.DockStyle);
                built.Dock(DockStyle.Left);
                Assert.Equal(DockStyle.Left, built.DockStyle);
                built.Unpin();
                Assert.False(built.Pinned);
                built.Pin();

                built.Hide();
                Application.DoEvents();
                Assert.False(built.Visible);
            }
        }

        [Fact]
        public void MdiShellOpensPanelsAsTabbedDocumentsInTabGroups()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder, true))
            {
                TryPanel first = new TryPanel(), second = new TryPanel();
                // In an MDI shell each added control is hosted in an MDI child form, and its panel
                // reports DockStyle Fill.
                form.Panels.Add(first);
                form.Panels.Add(second);
                Application.DoEvents();
                Assert.All(new Control[] { first, second }, c => Assert.True(form.MdiChildren.Contains(c.FindForm())));
                Assert.Equal(DockStyle.Fill, form.Panels.Get(first).DockStyle);

                // A split layout with a hidden panel: groups for the visible ones only.
                form.LayoutXml = Xml(
                    "<layout><panels><panel dockstyle='Fill'><panels layout='Vertical'>" +
                    "<panel control='" + Ns + "TryPanel, Zallara.Tests' size='200' title='One'/>" +
                    "<panel control='" + Ns + "TryPanel, Zallara.Tests' visible='False' title='Hidden'/>" +
                    "<panel control='" + Ns + "TryPanel, Zallara.Tests' size='300' title='Two'/>" +
                    "</panels></panel></panels></layout>");
                Application.DoEvents();
                Assert.Equal(2, form.Panels.Count(p => p.Visible));
                Assert.Equal(2, form.MdiChildren.Count(f => f.Visible));
                // Only 200 and 300 come back, so the hidden panel carries no size attribute in the
                // read-back layout.
                Assert.Equal(new[] { "200", "300" }, form.LayoutXml.SelectNodes("panels/panel/panels/panel/@size").Cast<XmlAttribute>().Select(a => a.Value));
            }
        }

        [Fact]
        public void LayoutRoundTripRebuildsToolsToolbarsAndPanelsAndRaisesLayoutChanged()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            using (ShellForm copy = NewShell(folder))
            {
                int changes = 0;
                form.LayoutChanged += delegate { changes++; };
                // The layout places Pick and Note but does not define them in its tools section,
                // so both shells make them in code first.
                foreach (ShellForm shell in new[] { form, copy })
                {
                    shell.Tools.AddToolComboBox("Pick", "Try", "Pick", false, "a", "b");
                    shell.Tools.AddToolTextBox("Note", "Try", "Note", "");
                }
                form.LayoutXml = Xml(
                    "<layout><tools><tool type='tool' name='Go' title='Go' handler='" + Ns + "Handlers.Static'/>" +
                    "<tool type='toolcheck' name='Opt' title='Opt' group='g' checked='True'/><tool type='toolparent' name='More' title='More'/></tools>" +
                    "<toolbars><toolbar name='Bar' title='Bar' dockstyle='Bottom' line='1'><tools><tool name='Go'/><tool name='Pick' width='140'/><tool name='Note' width='130'/>" +
                    "<tool name='More'><tools><tool name='Opt'/></tools></tool></tools></toolbar></toolbars>" +
                    "<panels><panel control='" + Ns + "TryPanel, Zallara.Tests' dockstyle='Left' size='100' title='P'><property name='Caption' value='kept'/></panel>" +
                    "<panel control='" + Ns + "TryPanel, Zallara.Tests' dockstyle='Right' size='90' title='Q'><property name='Caption'/></panel></panels></layout>");
                // Assigning a layout raises LayoutChanged at least once.
                Assert.True(changes > 0);
                ((TryPanel)form.Panels[1].Control).Caption = null;

                // The first shell's read-back layout alone must rebuild the same tools, widths,
                // toolbar docking and panels in the second shell.
                copy.LayoutXml = form.LayoutXml;
                Application.DoEvents();

                Assert.Equal(Names(form.Toolbars["Bar"]), Names(copy.Toolbars["Bar"]));
                Assert.Equal(new[] { "Go", "Pick", "Note", "More" }, Names(copy.Toolbars["Bar"]));
                Assert.Equal(DockStyle.Bottom, copy.Toolbars["Bar"].DockStyle);
                Assert.Equal(140, Strip(copy, "Bar").Items.OfType<ToolStripComboBox>().Single().Width);
                Assert.Equal(130, Strip(copy, "Bar").Items.OfType<ToolStripTextBox>().Single().Width);
                Assert.True(((IToolCheck)copy.Tools["Opt"]).Checked);
                Handlers.LastForm = null;
                Item(Strip(copy, "Bar"), "Go").PerformClick();
                // Go's handler names no assembly, and it still resolves and receives the copy
                // shell.
                Assert.Same(copy, Handlers.LastForm);
                Assert.Equal(new[] { "P", "Q" }, copy.Panels.Select(p => p.Title));
                Assert.Equal("kept", ((TryPanel)copy.Panels[0].Control).Caption);
                Assert.Equal(DockStyle.Left, copy.Panels[0].DockStyle);
                // Even with Caption set to null after loading, the copy's read-back XML must equal
                // the source's exactly.
                Assert.Equal(form.LayoutXml.OuterXml, copy.LayoutXml.OuterXml);

                // The counter is reset, so the check below counts only the docking change and the
                // large-image setting.
                changes = 0;
                form.Toolbars["Bar"].Dock(DockStyle.Top);
                form.UseLargeMenubarToolImages = true;
                Assert.True(changes > 0);
            }
        }

        [Fact]
        public void HandlerIsFoundStaticOrInstanceInTheNamedAssemblyOnlyAndClickStillRaised()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                form.LayoutXml = Xml(
                    "<layout><tools><tool name='S' title='S' handler='" + Ns + "Handlers.Static, Zallara.Tests'/>" +
                    "<tool name='I' title='I' handler='" + Ns + "Handlers.Instance'/>" +
                    "<tool name='W' title='W' handler='" + Ns + "Handlers.Static, mscorlib'/>" +
                    "<tool type='toolparent' name='M' title='M' handler='" + Ns + "Handlers.Instance, Zallara.Tests'/></tools>" +
                    "<toolbars><toolbar name='H' title='H'><tools><tool name='S'/><tool name='I'/><tool name='W'/></tools></toolbar></toolbars></layout>");
                // The handler string is kept exactly as given in the layout.
                Assert.Equal(Ns + "Handlers.Instance, Zallara.Tests", form.Tools["M"].Handler);
                ToolStrip strip = Strip(form, "H");
                foreach (string name in new[] { "S", "I" })
                {
                    Handlers.LastForm = null;
                    Item(strip, name).PerformClick();
                    Assert.Same(form, Handlers.LastForm);
                    Assert.Equal(name == "S" ? "static" : "instance", Handlers.LastCall);
                }
                int clicks = 0;
                form.Tools["W"].Click += delegate { clicks++; };
                Handlers.LastForm = null;
                // W's handler cannot be found, so Handlers is not called, but Click is still
                // raised once.
                Item(strip, "W").PerformClick();
                Assert.Null(Handlers.LastForm);
                Assert.Equal(1, clicks);
            }
        }

        [Fact]
        public void ContainerToolShowsItsControlAndProgressOnlyWhilePartlyDone()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                TextBox box = new TextBox();
                // A container tool hosts an ordinary control; once the toolbar is shown, the
                // TextBox is visible.
                form.Tools.AddToolContainer("TBox", "Try", "Box", box);
                form.Toolbars.Add("Try").Tools.Add("TBox");
                form.Toolbars.Show("Try");
                Application.DoEvents();
                Assert.True(box.Visible);

                // The status bar's progress tool, a container too, shows only while work is partly done.
                ProgressBar progress = Ui.All(form).OfType<ProgressBar>().Single();
                Assert.False(progress.Visible);
                // 3 of 10 is partly done, so the bar shows; 10 of 10 hides it again.
                form.ReportProgress(3, 10);
                Assert.True(progress.Visible);
                form.ReportProgress(10, 10);
                Assert.False(progress.Visible);
            }
        }

        [Fact]
        public void ListToolPlacedByLayoutDrawsOnlyItsListItems()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                form.Tools.AddToolButton("LA", "Try", "A", null);
                form.Tools.AddToolButton("LB", "Try", "B", null);
                // The list tool stands for LA and LB; only those two items are available on the
                // strip, not the list's own item.
                form.Tools.AddToolList("TList", "Try", "List", null, "LA", "LB");
                form.LayoutXml = Xml("<layout><toolbars><toolbar name='L' title='L'><tools><tool name='TList'/></tools></toolbar></toolbars></layout>");
                Application.DoEvents();
                Assert.Equal(new[] { "A", "B" }, Strip(form, "L").Items.Cast<ToolStripItem>().Where(i => i.Available).Select(i => i.Text));
            }
        }

        [Fact]
        public void ToolbarOnTheStatusBarRowIsOnTheFormWithAllItsTools()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                form.Tools.AddToolContainer("TBox", "Try", "Box", new TextBox { Text = "hosted box" });
                form.LayoutXml = Xml("<layout><tools><tool name='A' title='Alpha'/></tools><toolbars>" +
                    "<toolbar name='Low' title='Low' dockstyle='Bottom' line='0'><tools><tool name='TBox'/><tool name='A'/></tools></toolbar></toolbars></layout>");
                Application.DoEvents();
                ToolStrip strip = Strip(form, "Low");
                // The strip's bounds, mapped into form client coordinates, lie inside the client
                // area, and every item sits in Main placement, none in overflow.
                Assert.True(form.ClientRectangle.Contains(form.RectangleToClient(strip.RectangleToScreen(strip.ClientRectangle))));
                Assert.All(strip.Items.Cast<ToolStripItem>(), i => Assert.Equal(ToolStripItemPlacement.Main, i.Placement));
            }
        }

        [Fact]
        public void PanelPropertyTextTheTypeCannotParseIsSkipped()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                // "many" cannot be parsed for Rows, so that property is skipped while the Caption
                // after it is still applied.
                form.LayoutXml = Xml(
                    "<layout><panels><panel control='" + Ns + "TryPanel, Zallara.Tests' dockstyle='Left' size='100' title='P'>" +
                    "<property name='Rows' value='many'/><property name='Caption' value='kept'/></panel></panels></layout>");
                TryPanel panel = (TryPanel)form.Panels.Single().Control;
                Assert.Equal(0, panel.Rows);
                Assert.Equal("kept", panel.Caption);
            }
        }

        [Fact]
        public void LargeImagesLoadedFromLayoutCanBeTurnedOffAgain()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                // Attributes on the root element switch both large-image flags on; the setters
                // below must switch them off again.
                form.LayoutXml = Xml("<layout uselargeimagesonmenu='True' uselargeimagesontoolbar='True'/>");
                Assert.True(form.UseLargeMenubarToolImages);
                Assert.True(form.UseLargeToolbarToolImages);
                form.UseLargeMenubarToolImages = false;
                form.UseLargeToolbarToolImages = false;
                Assert.False(form.UseLargeMenubarToolImages);
                Assert.False(form.UseLargeToolbarToolImages);
            }
        }

        [Fact]
        public void NegativeProgressHidesTheBar()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                // A negative value reads back as 0 and leaves the bar hidden.
                form.ReportProgress(-1, 10);
                Assert.Equal(0, form.Progress);
                Assert.False(Ui.All(form).OfType<ProgressBar>().Single().Visible);
            }
        }

        [Fact]
        public void CheckToolFromAMenuItemTakesAGroupBeforeItHasAManager()
        {
            ToolStripMenuItem item = new ToolStripMenuItem("Opt") { Name = "TOpt", CheckOnClick = true };
            // ToolCheck's constructor is non-public and takes the menu item, so it is called
            // through reflection; the check belongs to no shell, yet Group must still be stored.
            IToolCheck check = (IToolCheck)Activator.CreateInstance(typeof(ToolCheck), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { item }, null);
            check.Group = "grp";
            Assert.Equal("grp", check.Group);
        }

        [Fact]
        public void ClosedPanelOfAPluginFormIgnoresTheFormsLaterText()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder))
            {
                // The panel takes its title from the form's Text. After the panel closes, a later
                // Text change must not fail, and the form is not disposed, so the test disposes it
                // itself.
                PluginForm plugin = new PluginForm { Text = "One" };
                form.Plugins.Add(plugin);
                IPanel panel = form.Panels.Add(plugin);
                Assert.Equal("One", panel.Title);
                panel.Close();
                plugin.Text = "Two";
                Assert.False(plugin.IsDisposed);
                plugin.Dispose();
            }
        }
    }

    /// <summary>
    /// A [Plugin] UserControl; once added as a plugin, the layout uses that instance as a panel
    /// control.
    /// </summary>
    [Plugin]
    public class PluginPanel : UserControl
    {
    }

    /// <summary>
    /// A [Plugin] Form, shown as a panel whose title comes from its Text.
    /// </summary>
    [Plugin]
    public class PluginForm : Form
    {
    }

    /// <summary>Not [Plugin]: loaded only by type info.</summary>
    public class LateTryPlugin : Component
    {
    }
}
