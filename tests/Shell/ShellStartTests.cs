/*
 * Tests that start the shell window in two ways. The first builds a ShellForm directly, with temp
 * public and private folders, then checks its menu, its status bar and File > Exit. The second
 * calls the non-public static Program.Main through reflection with "--mdi" and the test assembly's
 * path. It does its work from an Application.Idle handler inside Main's own message loop, then
 * checks the panels, the recorded plugin error and the layout.xml saved on exit.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Zallara.Windows.Shell;

namespace Zallara.Tests.Shell
{
    public class ShellStartTests
    {
        [Fact]
        public void ShellShowsMenuAndStatusBarAndFileExitClosesIt()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = new ShellForm(new string[0], folder.Combine("public"), folder.Combine("private")))
            {
                form.Show();
                // Pumps pending window messages so the shown form has finished its setup before
                // its menus and status items are searched.
                Application.DoEvents();

                MenuStrip menu = Ui.All(form).OfType<MenuStrip>().Single();
                ToolStripMenuItem file = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "&File");
                StatusStrip status = Ui.All(form).OfType<StatusStrip>().Single();
                Assert.Contains(status.Items.Cast<ToolStripItem>(), i => i.Text == "Ready" && i.Visible);

                file.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "E&xit").PerformClick();
                Application.DoEvents();

                Assert.False(form.Visible);
            }
        }

        [Fact]
        public void StartWithMdiOpensPanelsAsTabsAndTellsWhyAPluginFailed()
        {
            using (TempFolder folder = new TempFolder())
            {
                string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                // Moves the config home into the temp folder so the layout.xml written on exit is
                // found there; the finally block restores the old value even if Main throws.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder.Combine("config"));
                ShellForm shell = null;
                bool tabbed = false;
                EventHandler idle = null;
                // Main returns only after the shell closes, so the work is done from the first
                // Idle event; the handler unsubscribes itself first so it runs once.
                idle = delegate
                {
                    Application.Idle -= idle;
                    shell = Application.OpenForms.OfType<ShellForm>().Last();
                    Layouts.TryPanel panel = new Layouts.TryPanel();
                    shell.Panels.Add(panel).Show();
                    shell.Panels.Add(new Layouts.TryPanel()).Show();
                    // True only when the first panel's hosting form is one of the shell's MDI
                    // children, that is, a tabbed document.
                    tabbed = shell.MdiChildren.Contains(panel.FindForm());
                    shell.Close();
                };
                Application.Idle += idle;
                try
                {
                    // Main is static and non-public, so it is invoked with a null target; the
                    // arguments ask for MDI mode and load the test assembly, whose ThrowingPlugin
                    // throws "no".
                    typeof(ShellForm).Assembly.GetType("Zallara.Windows.Shell.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                        .Invoke(null, new object[] { new[] { "--mdi", typeof(Layouts.ThrowingPlugin).Assembly.Location } });
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
                }
                Assert.True(tabbed);
                Assert.Contains(shell.Errors, e => e.EndsWith("ThrowingPlugin: no"));
                // The layout saved on exit holds the documents, as the next --mdi start opens them.
                XmlDocument saved = new XmlDocument();
                saved.Load(Directory.GetFiles(folder.Combine("config"), "layout.xml", SearchOption.AllDirectories).Single());
                // The XPath finds TryPanel entries at any depth under a panel docked Fill; both
                // added panels must be there.
                Assert.Equal(2, saved.SelectNodes("//panel[@dockstyle='Fill']//panel[contains(@control,'TryPanel')]").Count);
            }
        }
    }
}
