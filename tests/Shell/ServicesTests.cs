/*
 * Windows Forms tests for the shell's services: layered XML settings in ConfigurationService, the
 * scope menus added by ConfigurationServiceExtender, status, progress and error reporting on
 * ShellForm, MessageDialog queries with "do not show again", and the crash dialog of
 * ExceptionService posting SOAP reports to a local HttpListener. Because the code under test opens
 * modal dialogs on the UI thread, OnForm arms a Windows Forms timer before the call that opens the
 * dialog; the timer then runs inside the dialog's message loop and drives it. The small component
 * classes at the top supply attributed properties and a constructor that throws, and
 * ReportListener plays the report service on a free loopback port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Zallara.Windows.Shell;
using Zallara.Windows.Shell.Forms;
using Zallara.Windows.Shell.Services;
using Timer = System.Windows.Forms.Timer;

namespace Zallara.Tests.Shell.Services
{
    /// <summary>A plugin with one configured property, as a host would load it.</summary>
    [Plugin("Settings")]
    public class SettingsPlugin : Component, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at 100, matching the DefaultValue, until the settings service assigns a stored
        /// value.
        /// </summary>
        private int _width = 100;
        public event PropertyChangedEventHandler PropertyChanged;

        [Property, DefaultValue(100)]
        public int Width
        {
            get { return _width; }
            set
            {
                _width = value;
                // The event names the property as the type's full name plus ".Width", which is the
                // key the setting is stored under.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(GetType().FullName + ".Width"));
            }
        }
    }

    /// <summary>A component whose setting is declared machine-wide.</summary>
    public class PublicSetting : Component
    {
        /// <summary>
        /// Gives the key "Ui.Width" explicitly and declares it machine-wide by default; the
        /// scope-menu test relies on this declared scope.
        /// </summary>
        [Property("Ui.Width", DefaultScope = PropertyScope.Public), DefaultValue(100)]
        public int Width { get; set; }
    }

    /// <summary>A component whose setting has no default value.</summary>
    public class NoteSetting : Component
    {
        /// <summary>
        /// A null default means Ui.Note has no value until one is set, so changing its scope has no
        /// value to move.
        /// </summary>
        [Property("Ui.Note"), DefaultValue(null)]
        public string Note { get; set; }
    }

    /// <summary>A type whose constructor fails.</summary>
    public class FailingConstruction
    {
        public FailingConstruction()
        {
            // Always throws, so anything that constructs this type sees the constructor fail.
            throw new InvalidOperationException("Not now");
        }
    }

    /// <summary>An exception whose type name holds generic arguments.</summary>
    public class GenericError<T> : Exception
    {
    }

    public class ServicesTests
    {
        /// <summary>
        /// Name of the root element in every settings file the tests write.
        /// </summary>
        private const string Root = "zallara.windows.shell";

        /// <summary>Acts on the first visible form that match picks, from a UI timer; closes modal forms after 10 s.</summary>
        private static void OnForm(Func<Form, bool> match, Action<Form> act)
        {
            // A Windows Forms timer ticks only while a message loop runs, such as a modal dialog's
            // loop or Application.DoEvents, so the action runs on the UI thread.
            Timer timer = new Timer { Interval = 100 };
            // Deadline after which the timer gives up and closes any modal forms, so a test whose
            // dialog never appears does not hang forever.
            DateTime end = DateTime.Now.AddSeconds(10);
            timer.Tick += delegate
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form != null)
                {
                    // The timer stops before the action runs, so the action runs only once even if
                    // it opens another modal window.
                    timer.Stop();
                    act(form);
                }
                else if (DateTime.Now > end)
                {
                    timer.Stop();
                    // ToList takes a snapshot first, because closing a form changes
                    // Application.OpenForms while it is being enumerated.
                    foreach (Form modal in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        modal.Close();
                }
            };
            timer.Start();
        }

        private static T Find<T>(Control root, string name) where T : Control
        {
            // Searches the whole control tree for the first control of type T with that name;
            // First throws if there is none.
            return Ui.All(root).OfType<T>().First(c => c.Name == name);
        }

        private static ShellForm NewShell(TempFolder folder, ConfigurationService configuration)
        {
            // A shell with no command-line arguments, whose public and private folders sit in the
            // temp folder.
            ShellForm form = new ShellForm(new string[0], folder.Combine("public"), folder.Combine("private"));
            // The settings service is added as a plugin first, so plugins added later can be
            // configured from it.
            if (configuration != null)
                form.Plugins.Add(configuration);
            return form;
        }

        // Job 1 -------------------------------------------------------------------------------

        [Fact]
        public void PluginSettingChangedAtRunTimeIsSavedPerUserAndReadBackNextTime()
        {
            using (TempFolder folder = new TempFolder())
            {
                string user = folder.Combine("user", "user.config"), machine = folder.Combine("machine", "user.config");
                // The first argument is null; the machine and user files are given as paths, and
                // neither exists yet.
                ConfigurationService settings = new ConfigurationService(null, machine, user);
                using (ShellForm form = NewShell(folder, settings))
                {
                    SettingsPlugin plugin = new SettingsPlugin();
                    form.Plugins.Add(plugin);
                    // No file exists yet, so the plugin keeps its declared default of 100.
                    Assert.Equal(100, plugin.Width);
                    plugin.Width = 250;
                }
                // Save is called after the form is disposed; the service still holds the value set
                // at run time.
                Assert.True(settings.Save());
                // The setting has the default private scope, so only the user file is written and
                // the machine file is never created.
                Assert.False(File.Exists(machine));
                Assert.Contains("value=\"250\"", File.ReadAllText(user));

                using (ShellForm form = NewShell(folder, new ConfigurationService(null, machine, user)))
                {
                    SettingsPlugin plugin = new SettingsPlugin();
                    form.Plugins.Add(plugin);
                    // A new service over the same files gives the new plugin the saved 250.
                    Assert.Equal(250, plugin.Width);
                }
            }
        }

        [Fact]
        public void ScopesChooseTheLayerAndOnlyAnAdministratorWritesTheMachineFile()
        {
            using (TempFolder folder = new TempFolder())
            {
                string user = folder.Combine("user.config"), machine = folder.Combine("machine.config");
                // The alias names (Machine, Application) in the files are the scopes Public and System.
                File.WriteAllText(machine, "<" + Root + "><shared scope=\"Machine\"><size value=\"7\"/></shared>" +
                    "<plain><name value=\"machine\"/></plain></" + Root + ">");
                File.WriteAllText(user, "<" + Root + "><plain><name value=\"user\"/></plain></" + Root + ">");
                // The application layer is given as XML text rather than as a path.
                string application = "<" + Root + "><fixed scope=\"Application\"><mode value=\"app\"/></fixed></" + Root + ">";
                ConfigurationService settings = new ConfigurationService(null, machine, user, application);

                // User and Private are the same scope value under two names, as are Machine and
                // Public, and System and Application.
                Assert.Equal(PropertyScope.User, PropertyScope.Private);
                Assert.Equal(PropertyScope.Machine, settings.GetScope("Shared.Size"));
                Assert.Equal(PropertyScope.System, settings.GetScope("Fixed.Mode"));
                Assert.Equal(PropertyScope.Private, settings.GetScope("Plain.Name"));
                Assert.Equal("user", settings.GetValue("Plain.Name", ""));
                Assert.Equal(7, settings.GetValue("Shared.Size", 0));

                // Application values can be read but never set; machine values only by an administrator.
                settings.SetValue("Fixed.Mode", "other");
                // Both writes are ignored without an error: the application value is fixed, and
                // the machine value needs administrator rights.
                settings.SetValue("Shared.Size", 8);
                Assert.Equal("app", settings.GetValue("Fixed.Mode", ""));
                Assert.Equal(7, settings.GetValue("Shared.Size", 0));
                Assert.False(settings.CanSetValue("Shared.Size"));

                settings.IsAdministrator = true;
                settings.SetValue("Shared.Size", 9);
                // Moves Plain.Name to the machine layer; its user value is not what the new
                // service below reads.
                settings.SetScope("Plain.Name", PropertyScope.Public);
                Assert.True(settings.Save());
                string written = File.ReadAllText(machine);
                Assert.Contains("value=\"9\"", written);
                // Now Public, Plain.Name reads the machine value under the user's.
                Assert.Equal("machine", new ConfigurationService(null, machine, user, application).GetValue("Plain.Name", ""));

                // Without administrator rights a pending machine change is kept but not written.
                ConfigurationService plainUser = new ConfigurationService(null, machine, user, application);
                // The change is queued while the service is marked administrator, then the flag is
                // cleared before Save.
                plainUser.IsAdministrator = true;
                plainUser.SetValue("Shared.Size", 10);
                plainUser.IsAdministrator = false;
                plainUser.Save();
                // The machine file is byte for byte what it was after the earlier save.
                Assert.Equal(written, File.ReadAllText(machine));
            }
        }

        [Fact]
        public void EachRollbackReturnsToTheValuesAtBeginTransaction()
        {
            using (TempFolder folder = new TempFolder())
            {
                string user = folder.Combine("user.config");
                File.WriteAllText(user, "<" + Root + "><ui><width value=\"300\"/></ui></" + Root + ">");
                ConfigurationService settings = new ConfigurationService(null, folder.Combine("machine.config"), user);
                // A single BeginTransaction marks the state that every later Rollback returns to.
                settings.BeginTransaction();
                settings.SetValue("Ui.Width", 400);
                settings.Rollback();
                Assert.Equal(300, settings.GetValue("Ui.Width", 0));
                // A second change without a new BeginTransaction is still rolled back to 300, not
                // to the state after the first rollback.
                settings.SetValue("Ui.Width", 500);
                settings.Rollback();
                Assert.Equal(300, settings.GetValue("Ui.Width", 0));
            }
        }

        // Job 2 -------------------------------------------------------------------------------

        private static ToolStripItem[] OpenScopeMenu(Control control)
        {
            // Mono sets the source control only on a real right-click; .NET's Show(control, point) sets it.
            typeof(ContextMenuStrip).GetMethod("SetSourceControl", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(control.ContextMenuStrip, new object[] { control });
            // Point.Empty places the menu at the control's corner; showing it lets the extender
            // build its items for this control.
            control.ContextMenuStrip.Show(control, Point.Empty);
            // Processes pending messages so the menu finishes opening before its items are read.
            Application.DoEvents();
            return control.ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray();
        }

        [Fact]
        public void ScopeContextMenuShowsThreeScopesAndApplyMovesTheValueToTheChosenScope()
        {
            using (TempFolder folder = new TempFolder())
            using (Form options = new Form())
            using (ConfigurationServiceExtender extender = new ConfigurationServiceExtender())
            {
                string user = folder.Combine("user.config"), machine = folder.Combine("machine.config");
                File.WriteAllText(user, "<" + Root + "><ui><width value=\"300\"/></ui></" + Root + ">");
                // Administrator rights are needed so the machine-wide choice can be applied and
                // saved.
                ConfigurationService settings = new ConfigurationService(null, machine, user) { IsAdministrator = true };
                Label width = new Label { Text = "Width" };
                options.Controls.Add(width);
                extender.ConfigurationService = settings;
                // Ties the label to the setting key; this gives the label the scope context menu
                // used below.
                extender.SetConfiguredPropertyName(width, "Ui.Width");
                // The form must be shown so the context menu can open over the label.
                options.Show();

                ToolStripItem[] items = OpenScopeMenu(width);
                Assert.Equal(new[] { "Private (this user)", "Public (all users)", "Application (fixed)" }, items.Select(i => i.Text));
                Assert.All(items, i => Assert.NotNull(i.Image));
                // Private is checked because the user file holds the current value.
                Assert.True(((ToolStripMenuItem)items[0]).Checked);
                // The application layer can never be written, so its item is disabled.
                Assert.False(items[2].Enabled);

                // Clicking Public only records a pending choice; the scope stays User until Apply.
                items[1].PerformClick();
                width.ContextMenuStrip.Close();
                Assert.Equal(PropertyScope.User, settings.GetScope("Ui.Width"));
                extender.Apply();
                // Apply moves both the scope and the value: 300 now lives in the machine file and
                // is removed from the user file.
                Assert.Equal(PropertyScope.Machine, settings.GetScope("Ui.Width"));
                Assert.Equal(300, settings.GetValue("Ui.Width", 0));
                Assert.True(settings.Save());
                Assert.Contains("value=\"300\"", File.ReadAllText(machine));
                Assert.DoesNotContain("300", File.ReadAllText(user));

                // A user who is not an administrator can't set a machine value: its control is disabled.
                settings.IsAdministrator = false;
                // Registering the control again after rights drop re-evaluates it, and a machine
                // setting then disables the control.
                extender.SetConfiguredPropertyName(width, "Ui.Width");
                Assert.False(width.Enabled);
            }
        }

        [Fact]
        public void PrivateChosenForASettingDeclaredPublicIsStoredPerUserAndReadsBackPrivate()
        {
            using (TempFolder folder = new TempFolder())
            using (Form options = new Form())
            using (ConfigurationServiceExtender extender = new ConfigurationServiceExtender())
            using (Container container = new Container())
            {
                string user = folder.Combine("user.config"), machine = folder.Combine("machine.config");
                File.WriteAllText(machine, "<" + Root + "><ui><width value=\"300\"/></ui></" + Root + ">");
                ConfigurationService settings = new ConfigurationService(null, machine, user) { IsAdministrator = true };
                // The setting components and the service share one container; the test relies on
                // Ui.Width being declared Public and Ui.Note having no value.
                container.Add(new PublicSetting());
                container.Add(new NoteSetting());
                container.Add(settings);
                Label width = new Label { Text = "Width" }, note = new Label { Text = "Note" };
                options.Controls.Add(width);
                options.Controls.Add(note);
                extender.ConfigurationService = settings;
                extender.SetConfiguredPropertyName(width, "Ui.Width");
                extender.SetConfiguredPropertyName(note, "Ui.Note");
                options.Show();

                // Item 0 is Private, overriding the Public scope that PublicSetting declares for
                // Ui.Width.
                OpenScopeMenu(width)[0].PerformClick();
                width.ContextMenuStrip.Close();
                // A setting with no value yet only moves its scope.
                OpenScopeMenu(note)[1].PerformClick();
                note.ContextMenuStrip.Close();
                extender.Apply();
                Assert.Equal(PropertyScope.Private, settings.GetScope("Ui.Width"));
                Assert.Equal(PropertyScope.Public, settings.GetScope("Ui.Note"));
                // The value read from the machine file survives the move and is saved to the user
                // file only.
                Assert.Equal(300, settings.GetValue("Ui.Width", 0));
                Assert.True(settings.Save());
                Assert.Contains("value=\"300\"", File.ReadAllText(user));
                Assert.DoesNotContain("300", File.ReadAllText(machine));
            }
        }

        // Job 3 -------------------------------------------------------------------------------

        [Fact]
        public void StatusProgressAndErrorsShowInTheStatusBarAndTheErrorListOpensOnClick()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder, null))
            {
                form.Show();
                Application.DoEvents();
                // The test assumes the shell has exactly one status strip.
                StatusStrip status = Ui.All(form).OfType<StatusStrip>().Single();
                // True when a visible status item shows exactly the given text.
                Func<string, bool> shows = text => status.Items.Cast<ToolStripItem>().Any(i => i.Visible && i.Text == text);

                // Statuses nest like a stack: the newest one shows, and disposing it brings back
                // the one before.
                IDisposable outer = form.ReportStatus("Loading {0}", "a");
                IDisposable inner = form.ReportStatus("Reading {0}", "b");
                Assert.True(shows("Reading b"));
                inner.Dispose();
                Assert.True(shows("Loading a"));
                // Disposing a scope also removes the statuses reported after it.
                IDisposable later = form.ReportStatus("Later");
                // Disposing the outer scope also clears the later status, leaving the status
                // empty.
                outer.Dispose();
                Assert.Equal("", form.Status);

                ProgressBar bar = Ui.All(form).OfType<ProgressBar>().Single();
                // 3 of 4 sets the bar value to 3 and reports 3 * 100 / 4 = 75 percent.
                form.ReportProgress(3, 4);
                Assert.True(bar.Visible);
                Assert.Equal(3, bar.Value);
                Assert.Equal(75, form.Progress);
                // Reaching the total hides the bar.
                form.ReportProgress(4, 4);
                Assert.False(bar.Visible);

                form.ReportError("Disk {0} full", "C");
                form.ReportError(new InvalidOperationException("Outer", new IOException("Cause")));
                ToolStripItem indicator = status.Items.Cast<ToolStripItem>().Single(i => i.Text == "Errors");
                Assert.True(indicator.Visible);
                // The tooltip counts both reported errors, the formatted message and the
                // exception.
                Assert.Equal("2 error(s); click to see them", indicator.ToolTipText);

                string shown = null;
                // Armed before the click, because clicking the indicator opens the error dialog
                // modally.
                OnForm(f => f.Name == "ErrorDetail", dialog =>
                {
                    // The dialog opens on the newest error; "_previous" steps back to the older
                    // one.
                    shown = Find<TextBox>(dialog, "_error").Text;
                    Find<Button>(dialog, "_previous").PerformClick();
                    shown += "|" + Find<TextBox>(dialog, "_error").Text;
                    dialog.Close();
                });
                indicator.PerformClick();
                // The newest error shows its message, a blank line and its inner exception's
                // message; the older error is the formatted "Disk C full". Line endings are
                // normalised before comparing.
                Assert.Equal("Outer" + Environment.NewLine + Environment.NewLine + "Cause|Disk C full", shown.Replace("\r\n", Environment.NewLine));
                // Viewing the errors clears the list and hides the indicator.
                Assert.Empty(form.Errors);
                Assert.False(indicator.Visible);
            }
        }

        [Fact]
        public void ProgressAboveTheTotalFillsTheBar()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder, null))
            {
                form.Show();
                // 25 of 20 is clamped: the progress reads 100 percent and the bar value stops at
                // its total of 20.
                form.ReportProgress(25, 20);
                Assert.Equal(100, form.Progress);
                Assert.Equal(20, Ui.All(form).OfType<ProgressBar>().Single().Value);
            }
        }

        // Job 4 -------------------------------------------------------------------------------

        [Fact]
        public void MessageDialogReturnsTheButtonPressedAndHonoursDoNotShowAgain()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder, new ConfigurationService(null, folder.Combine("m.config"), folder.Combine("u.config"))))
            {
                form.Show();
                string[] visible = null;
                OnForm(f => f is MessageDialog, dialog =>
                {
                    // Collects the names of the visible buttons, sorted, so the check does not
                    // depend on their layout.
                    visible = Ui.All(dialog).OfType<Button>().Where(b => b.Visible).Select(b => b.Name).OrderBy(n => n).ToArray();
                    Find<Button>(dialog, "_no").PerformClick();
                });
                // YesNoCancel shows all three buttons, and the call returns the button the timer
                // clicked.
                Assert.Equal(DialogResult.No, form.ShowQuery(MessageBoxButtons.YesNoCancel, "Save {0}?", "it"));
                Assert.Equal(new[] { "_cancel", "_no", "_yes" }, visible);

                int shown = 0;
                OnForm(f => f is MessageDialog, dialog =>
                {
                    shown++;
                    // Ticking the box before OK suppresses later dialogs for this exception type.
                    Find<CheckBox>(dialog, "_dontShowAgain").Checked = true;
                    Find<Button>(dialog, "_ok").PerformClick();
                });
                form.ShowError(new InvalidOperationException("First"));
                // A second watcher counts the dialog if the next ShowError opens one.
                OnForm(f => f is MessageDialog, dialog => { shown++; dialog.Close(); });
                form.ShowError(new InvalidOperationException("Second"));
                // Processing pending messages gives that watcher a chance to see a dialog before
                // the count is checked.
                Application.DoEvents();
                Assert.Equal(1, shown);
                // A suppressed dialog still records the error, and the error indicator remains
                // visible.
                Assert.Equal(2, form.Errors.Count);
                Assert.True(Ui.All(form).OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == "Errors").Visible);

                // The static helper shows the system message box and returns its button.
                OnForm(f => !(f is ShellForm), box => Ui.All(box).OfType<Button>().First(b => b.Text.Replace("&", "") == "No").PerformClick());
                Assert.Equal(DialogResult.No, MessageDialog.Query("Caption", MessageBoxButtons.YesNo, "Proceed {0}?", 1));
            }
        }

        [Fact]
        public void DoNotShowAgainSilencesAGenericExceptionType()
        {
            using (TempFolder folder = new TempFolder())
            using (ShellForm form = NewShell(folder, new ConfigurationService(null, folder.Combine("m.config"), folder.Combine("u.config"))))
            {
                form.Show();
                int shown = 0;
                OnForm(f => f is MessageDialog, dialog =>
                {
                    shown++;
                    Find<CheckBox>(dialog, "_dontShowAgain").Checked = true;
                    Find<Button>(dialog, "_ok").PerformClick();
                });
                // The type's name holds generic arguments, yet "do not show again" must still
                // recognise it on the next error.
                form.ShowError(new GenericError<int>());
                // A second dialog, if shown, is closed by a timer that stops with the test.
                using (Timer close = new Timer { Interval = 100, Enabled = true })
                {
                    close.Tick += delegate { foreach (Form dialog in Application.OpenForms.OfType<MessageDialog>().ToList()) { shown++; dialog.Close(); } };
                    form.ShowError(new GenericError<int>());
                }
                Assert.Equal(1, shown);
            }
        }

        // Job 5 -------------------------------------------------------------------------------

        /// <summary>Answers discovery and Report on loopback like the report service; keeps each posted body.</summary>
        private sealed class ReportListener : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly List<string> Posts = new List<string>();
            public bool Fail, Html;
            public string Url { get; }

            public ReportListener()
            {
                // Binding to port 0 lets the system choose a free port, which is read and then
                // released for HttpListener to use.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://localhost:" + port + "/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // A background thread does not keep the process alive after the tests finish.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                const string ns = "http://www.zallara.com/services/exceptionservice";
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends the thread.
                    try { context = _listener.GetContext(); } catch (Exception) { return; }
                    string reply;
                    // In Html mode every request, discovery or post, gets an ordinary web page
                    // instead of a service reply.
                    if (Html)
                    {
                        reply = "<html><body>An ordinary page</body></html>";
                    }
                    else if (context.Request.HttpMethod == "GET")
                    {
                        // A GET is treated as discovery: the reply names this listener's own URL
                        // as the SOAP address of the report service.
                        reply = "<discovery xmlns=\"http://schemas.xmlsoap.org/disco/\"><soap address=\"" + Url + "\" xmlns:q1=\"" + ns +
                            "\" binding=\"q1:ExceptionServiceSoap\" xmlns=\"http://schemas.xmlsoap.org/disco/soap/\" /></discovery>";
                    }
                    else
                    {
                        using (StreamReader reader = new StreamReader(context.Request.InputStream))
                            lock (Posts) Posts.Add(reader.ReadToEnd());
                        string body = Fail
                            ? "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Refused</faultstring></soap:Fault>"
                            : "<ReportResponse xmlns=\"" + ns + "\"><ReportResult>ok</ReportResult></ReportResponse>";
                        reply = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>";
                        // A fault is sent with status 500; a normal reply with 200.
                        context.Response.StatusCode = Fail ? 500 : 200;
                    }
                    byte[] data = Encoding.UTF8.GetBytes(reply);
                    context.Response.ContentType = Html ? "text/html" : "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }

        private static Exception Chain(int depth)
        {
            Exception error = null;
            // Builds from the inside out: depth 7 makes eight exceptions, "Level 7" innermost and
            // "Level 0" outermost.
            for (int level = depth; level >= 0; level--)
                error = new InvalidOperationException("Level " + level, error);
            return error;
        }

        [Fact]
        public void UiThreadExceptionOpensTheCrashDialogWhoseSendPostsTheReport()
        {
            using (ReportListener service = new ReportListener())
            using (ExceptionService exceptions = new ExceptionService { ReportUrl = service.Url })
            {
                string details = null;
                // Armed before OnThreadException, which opens the crash dialog modally.
                OnForm(f => f.Name == "ExceptionDetail", dialog =>
                {
                    // The dialog's height is measured collapsed; the details button expands it,
                    // clicking again collapses it to the same height, and a third click expands it
                    // again before sending.
                    int collapsed = dialog.Height;
                    Find<Button>(dialog, "_details").PerformClick();
                    details = Find<TextBox>(dialog, "_messageDetails").Text;
                    Find<Button>(dialog, "_details").PerformClick();
                    Assert.Equal(collapsed, dialog.Height);
                    Find<Button>(dialog, "_details").PerformClick();
                    Find<TextBox>(dialog, "_comments").Text = "while testing";
                    Find<Button>(dialog, "_send").PerformClick();
                    Find<Button>(dialog, "_ok").PerformClick();
                });
                // Raises the exception as an unhandled UI-thread exception, which opens the crash
                // dialog.
                Application.OnThreadException(Chain(7));

                XmlDocument report = new XmlDocument();
                report.LoadXml(details);
                XmlElement root = report.DocumentElement;
                Assert.Equal("exception", root.Name);
                // The report's top-level elements must appear in exactly this order.
                Assert.Equal(new[] { "process", "productname", "productversion", "shellversion", "osversion", "culture", "utctime", "type", "message", "source", "stack", "innerexception" },
                    root.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
                Assert.Equal("System.InvalidOperationException", root["type"].InnerText);
                // The report's top level describes the outermost exception, "Level 0".
                Assert.Equal("Level 0", root["message"].InnerText);
                // Five inner exceptions, each inside the one before; deeper causes are dropped.
                Assert.Equal("Level 5", root.SelectSingleNode("innerexception/innerexception/innerexception/innerexception/innerexception/message").InnerText);
                // No sixth nested level exists, so Level 6 and Level 7 are left out of the report.
                Assert.Null(root.SelectSingleNode("//innerexception/innerexception/innerexception/innerexception/innerexception/innerexception"));

                XmlDocument posted = new XmlDocument();
                posted.LoadXml(service.Posts.Single());
                XmlNamespaceManager names = new XmlNamespaceManager(posted.NameTable);
                names.AddNamespace("r", "http://www.zallara.com/services/exceptionservice");
                XmlNode call = posted.SelectSingleNode("//r:Report", names);
                // The posted Report call carries a key, the same details text that the dialog
                // showed, and the user's comments.
                Assert.NotNull(call.SelectSingleNode("r:key", names));
                Assert.Equal(details, call.SelectSingleNode("r:details", names).InnerText.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
                Assert.Equal("while testing", call.SelectSingleNode("r:comments", names).InnerText);
            }
        }

        [Fact]
        public void FailedSendShowsItsErrorAndLeavesTheDialogOpen()
        {
            using (ReportListener service = new ReportListener { Fail = true })
            using (ExceptionService exceptions = new ExceptionService { ReportUrl = service.Url })
            {
                string error = null;
                bool sendEnabled = false;
                OnForm(f => f.Name == "ExceptionDetail", dialog =>
                {
                    // Armed from inside the dialog action, so this second timer runs in the
                    // dialog's message loop and catches the error box that the failed send opens.
                    OnForm(f => f != dialog && f.Modal, box =>
                    {
                        // Mono's message box draws its text; it is kept in a field.
                        error = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box) as string
                            ?? string.Join(" ", Ui.All(box).Select(c => c.Text));
                        box.Close();
                    });
                    Find<Button>(dialog, "_send").PerformClick();
                    // After the failure the send button is still enabled, so the user can try
                    // again.
                    sendEnabled = Find<Button>(dialog, "_send").Enabled;
                    Find<Button>(dialog, "_ok").PerformClick();
                });
                Application.OnThreadException(new InvalidOperationException("Broken"));

                // The listener received exactly one post, which it answered with a fault.
                Assert.Single(service.Posts);
                Assert.Contains("Refused", error);
                Assert.True(sendEnabled);
            }
        }

        [Fact]
        public void SendToAnOrdinaryWebPageShowsTheFailureAndLeavesTheDialogOpen()
        {
            using (ReportListener service = new ReportListener { Html = true })
            using (ExceptionService exceptions = new ExceptionService { ReportUrl = service.Url })
            {
                bool failureShown = false, sendEnabled = false;
                OnForm(f => f.Name == "ExceptionDetail", dialog =>
                {
                    // Any other modal form appearing after the click counts as the failure being
                    // shown.
                    OnForm(f => f != dialog && f.Modal, box => { failureShown = true; box.Close(); });
                    Find<Button>(dialog, "_send").PerformClick();
                    sendEnabled = Find<Button>(dialog, "_send").Enabled;
                    Find<Button>(dialog, "_ok").PerformClick();
                });
                Application.OnThreadException(new InvalidOperationException("Broken"));
                Assert.True(failureShown);
                Assert.True(sendEnabled);
            }
        }

        [Fact]
        public void GenericConstructGivesNullWhenTheConstructorFails()
        {
            // The type is given by full name and assembly name; its constructor throws, and
            // Construct returns null instead of passing the exception on.
            Assert.Null(Zallara.Windows.Shell.Utility.Construct.FromTypeInfo<FailingConstruction>(typeof(FailingConstruction).FullName + ", Zallara.Tests"));
        }
    }
}
