/*
 * Shows an exception to the user in a Windows Forms dialog and builds an indented XML report of
 * the process, product and shell versions, OS, culture, UTC time and the exception with up to five
 * nested inner exceptions. The report fills a read-only details pane, which the Details button
 * hides or shows together with a comments box, changing the window height and its size limits.
 * When a report URL is given, Send passes the XML and comments to a nested SOAP client whose call
 * runs on a worker thread while the UI thread keeps pumping messages for up to 60 seconds.
 * Failures appear in a message box and reveal the support link when an address was supplied.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Security.Permissions;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using System.Xml;

namespace ErrorDialogs
{
	internal class ExceptionDialog : Form
	{

        /// <summary>
        /// Height of the details area, measured each time the pane collapses and added back when it
        /// expands.
        /// </summary>
        int _detailHeight = 0;
        Exception _exception;
        string _reportUrl;

        private Button _ok;
        private Button _details;
        private Panel _headerContainer;
        private Label _header;
        private Label _messageLabel;
        private Label _headerBorder;
        private Button _send;
        private Label _message;
        private Button _terminate;
        private ProgressBar _sendProgress;
        private SplitContainer _splitContainer;
        private TextBox _messageDetails;
        private TextBox _comments;
        private Label _commentsLabel;
        private LinkLabel _link;
        private Label _linkLabel;

        /// <summary>
        /// A null or empty reportUrl hides Send, and a null supportEmail becomes empty link text;
        /// InitializeComponent must run first because the steps below set text and visibility on
        /// the controls it creates.
        /// </summary>
        public ExceptionDialog(Exception exception, string reportUrl, string supportEmail)
        {
            _exception = exception;
            _reportUrl = reportUrl;
            InitializeComponent();

            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("exception"));

            XmlElement element = doc.CreateElement("process");
            element.InnerText = Application.ExecutablePath;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("productname");
            element.InnerText = Application.ProductName;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("productversion");
            element.InnerText = Application.ProductVersion;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("shellversion");
            // Version of the assembly that contains this dialog, written with all four parts.
            element.InnerText = GetType().Assembly.GetName().Version.ToString(4);
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("osversion");
            element.InnerText = Environment.OSVersion.Version.ToString(4);
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("culture");
            element.InnerText = Application.CurrentCulture.IetfLanguageTag;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("utctime");
            // A fixed pattern with the invariant culture keeps the timestamp format the same
            // whatever the user's culture, with seven fractional-second digits.
            element.InnerText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("type");
            element.InnerText = _exception.GetType().FullName;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("message");
            element.InnerText = _exception.Message;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("source");
            element.InnerText = _exception.Source;
            doc.DocumentElement.AppendChild(element);

            element = doc.CreateElement("stack");
            element.InnerText = _exception.StackTrace;
            doc.DocumentElement.AppendChild(element);

            // Each inner exception is nested inside the previous one's element, so the chain
            // becomes a nested tree; deep caps it, so a chain of seven inner exceptions records
            // only the first five.
            Exception inner = exception.InnerException;
            XmlElement parent = doc.DocumentElement;
            for (int deep = 5; inner != null && deep > 0; deep--)
            {
                XmlElement item = doc.CreateElement("innerexception");
                parent.AppendChild(item);

                element = doc.CreateElement("type");
                element.InnerText = inner.GetType().FullName;
                item.AppendChild(element);

                element = doc.CreateElement("message");
                element.InnerText = inner.Message;
                item.AppendChild(element);

                element = doc.CreateElement("source");
                element.InnerText = inner.Source;
                item.AppendChild(element);

                element = doc.CreateElement("stack");
                element.InnerText = inner.StackTrace;
                item.AppendChild(element);
                inner = inner.InnerException;
                parent = item;
            }

            // The header shows only the top-level message; the full XML goes to the details box.
            _message.Text = exception.Message;
            // Disposing the XML writer before reading the StringWriter makes sure all output has
            // been written into it.
            using (StringWriter writer = new StringWriter(CultureInfo.CurrentUICulture))
            {
                using (XmlTextWriter text = new XmlTextWriter(writer))
                {
                    text.Formatting = Formatting.Indented;
                    doc.Save(text);
                }
                _messageDetails.Text = writer.ToString();
            }

            _send.Visible = !string.IsNullOrEmpty(reportUrl);
            _linkLabel.Visible = false;
            _link.Text = (supportEmail == null) ? string.Empty : supportEmail;
            _link.Visible = false;
            // The form is not yet visible here, so this call always collapses the pane and records
            // its height from the designer layout.
            ToggleDetails();
        }

        /// <summary>
        /// While collapsed the height stays pinned to the minimum, so the user can only change the
        /// width.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_messageDetails.Visible == false)
            {
                Height = MinimumSize.Height;
            }
        }

        void DetailsHandler(object sender, EventArgs e)
        {
            ToggleDetails();
        }

        void ToggleDetails()
        {
            // Requiring Visible makes any toggle before the form is shown a collapse.
            _messageDetails.Visible = !_messageDetails.Visible && Visible;
            _commentsLabel.Visible = _messageDetails.Visible;
            _comments.Visible = _messageDetails.Visible;
            Size size = ClientSize;
            if (_messageDetails.Visible)
            {
                // A zero size lifts the maximum size limit, so the expanded dialog can be resized
                // freely.
                // Mono lowers MinimumSize to the new maximum; the collapsed height needs it kept.
                Size minimumSize = MinimumSize;
                MaximumSize = new Size(0, 0);
                MinimumSize = minimumSize;
                // Only the arrow marks in the localized button text change, so the rest of the
                // caption is kept.
                _details.Text = _details.Text.Replace(">>", "<<");
                size.Height += _detailHeight;
            }
            else
            {
                _details.Text = _details.Text.Replace("<<", ">>");
                // Measured before shrinking: a client height of 400 with the split container at
                // 150 gives 250, the dialog collapses to 150, and a later expand adds the 250
                // back.
                _detailHeight = ClientSize.Height - _splitContainer.Top;
                size.Height -= _detailHeight;
                // Width may grow up to the screen at the form's location while height is held at
                // the minimum.
                MaximumSize = new Size(Screen.GetBounds(this.Location).Width, MinimumSize.Height);
            }
            this.ClientSize = size;
        }

        void SendReportHandler(object sender, EventArgs e)
        {
            // Sending locks the send controls and shows the marquee; they are unlocked only if the
            // send does not complete.
            _send.Enabled = false;
            _commentsLabel.Enabled = false;
            _comments.ReadOnly = true;
            _linkLabel.Visible = false;
            _link.Visible = false;
            _sendProgress.Visible = true;

            Exception error = null;
            bool completed = false;

            try
            {
                ExceptionService service = new ExceptionService(_reportUrl);
                completed = service.Report(_messageDetails.Text, _comments.Text, 60);// , override any timeout issues because IIS 'blocks' for various reasons
            }
            catch (UriFormatException ex)
            {
                error = ex;
            }
            catch (SoapException ex)
            {
                error = ex;
            }
            catch (WebException ex)
            {
                error = ex;
            }
            // An address that answers with an ordinary web page fails discovery with this
            // exception, whose type is not public, so it is matched by name.
            catch (Exception ex) when (ex.GetType().Name == "InvalidContentTypeException")
            {
                error = ex;
            }

            _sendProgress.Visible = false;

            // Covers both a timeout and a caught error; after a successful send, Send stays
            // disabled and the comments stay read-only.
            if (!completed)
            {
                _send.Enabled = true;
                _commentsLabel.Enabled = true;
                _comments.ReadOnly = false;
            }
            
            if (error != null)
            {
                // The support link appears only when an address was supplied.
                _linkLabel.Visible = _link.Text.Length > 0;
                _link.Visible = _link.Text.Length > 0;
                string message = error.Message;
                if (error.InnerException != null)
                {
                    // An inner exception's message is appended on a new line in parentheses.
                    message += "\n(" + error.InnerException.Message + ")";
                }
                MessageBox.Show(message);
            }
        }

        /// <summary>
        /// Creates every control and applies localized layout and text from the form's resources,
        /// with layout suspended until all controls are added.
        /// </summary>
        void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ExceptionDialog));
            _splitContainer = new SplitContainer();
            _messageDetails = new TextBox();
            _comments = new TextBox();
            _commentsLabel = new Label();
            _ok = new Button();
            _details = new Button();
            _headerContainer = new Panel();
            _message = new Label();
            _header = new Label();
            _messageLabel = new Label();
            _headerBorder = new Label();
            _send = new Button();
            _terminate = new Button();
            _sendProgress = new ProgressBar();
            _link = new LinkLabel();
            _linkLabel = new Label();
            _splitContainer.Panel1.SuspendLayout();
            _splitContainer.Panel2.SuspendLayout();
            _splitContainer.SuspendLayout();
            _headerContainer.SuspendLayout();
            SuspendLayout();
            // 
            // _splitContainer
            // 
            resources.ApplyResources(_splitContainer, "_splitContainer");
            _splitContainer.Name = "_splitContainer";
            _splitContainer.Panel1.Controls.Add(_messageDetails);
            _splitContainer.Panel2.Controls.Add(_comments);
            _splitContainer.Panel2.Controls.Add(_commentsLabel);
            // 
            // _messageDetails
            // 
            _messageDetails.BackColor = SystemColors.Control;
            resources.ApplyResources(_messageDetails, "_messageDetails");
            _messageDetails.Name = "_messageDetails";
            _messageDetails.ReadOnly = true;
            _messageDetails.TabStop = false;
            // 
            // _comments
            // 
            resources.ApplyResources(_comments, "_comments");
            _comments.Name = "_comments";
            // 
            // _commentsLabel
            // 
            resources.ApplyResources(_commentsLabel, "_commentsLabel");
            _commentsLabel.FlatStyle = FlatStyle.System;
            _commentsLabel.Name = "_commentsLabel";
            // 
            // _ok
            // 
            resources.ApplyResources(_ok, "_ok");
            _ok.DialogResult = DialogResult.OK;
            _ok.Name = "_ok";
            // 
            // _details
            // 
            resources.ApplyResources(_details, "_details");
            _details.Name = "_details";
            _details.Click += new EventHandler(DetailsHandler);
            // 
            // _headerContainer
            // 
            _headerContainer.BackColor = SystemColors.Window;
            _headerContainer.Controls.Add(_message);
            _headerContainer.Controls.Add(_header);
            resources.ApplyResources(_headerContainer, "_headerContainer");
            _headerContainer.Name = "_headerContainer";
            // 
            // _message
            // 
            resources.ApplyResources(_message, "_message");
            _message.AutoEllipsis = true;
            _message.FlatStyle = FlatStyle.System;
            _message.Name = "_message";
            // 
            // _header
            // 
            _header.FlatStyle = FlatStyle.System;
            resources.ApplyResources(_header, "_header");
            _header.Name = "_header";
            // 
            // _messageLabel
            // 
            resources.ApplyResources(_messageLabel, "_messageLabel");
            _messageLabel.FlatStyle = FlatStyle.System;
            _messageLabel.Name = "_messageLabel";
            // 
            // _headerBorder
            // 
            _headerBorder.BackColor = SystemColors.Window;
            _headerBorder.BorderStyle = BorderStyle.Fixed3D;
            resources.ApplyResources(_headerBorder, "_headerBorder");
            _headerBorder.Name = "_headerBorder";
            // 
            // _send
            // 
            resources.ApplyResources(_send, "_send");
            _send.Name = "_send";
            _send.Click += new EventHandler(SendReportHandler);
            // 
            // _terminate
            // 
            resources.ApplyResources(_terminate, "_terminate");
            _terminate.DialogResult = DialogResult.Cancel;
            _terminate.Name = "_terminate";
            _terminate.UseVisualStyleBackColor = true;
            // 
            // _sendProgress
            // 
            resources.ApplyResources(_sendProgress, "_sendProgress");
            _sendProgress.Name = "_sendProgress";
            _sendProgress.Style = ProgressBarStyle.Marquee;
            // 
            // _link
            // 
            resources.ApplyResources(_link, "_link");
            _link.Name = "_link";
            _link.TabStop = true;
            // 
            // _linkLabel
            // 
            resources.ApplyResources(_linkLabel, "_linkLabel");
            _linkLabel.FlatStyle = FlatStyle.System;
            _linkLabel.Name = "_linkLabel";
            // 
            // ExceptionDialog
            // 
            resources.ApplyResources(this, "$this");
            Controls.Add(_link);
            Controls.Add(_linkLabel);
            Controls.Add(_splitContainer);
            Controls.Add(_sendProgress);
            Controls.Add(_terminate);
            Controls.Add(_send);
            Controls.Add(_headerBorder);
            Controls.Add(_messageLabel);
            Controls.Add(_headerContainer);
            Controls.Add(_details);
            Controls.Add(_ok);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ExceptionDetail";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            _splitContainer.Panel1.ResumeLayout(false);
            _splitContainer.Panel1.PerformLayout();
            _splitContainer.Panel2.ResumeLayout(false);
            _splitContainer.Panel2.PerformLayout();
            _splitContainer.ResumeLayout(false);
            _headerContainer.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// SOAP client proxy for the report service, nested so only this dialog uses it.
        /// </summary>
        [System.Web.Services.WebServiceBindingAttribute(Name = "ExceptionServiceSoap", Namespace = "http://www.zallara.com/services/exceptionservice")]
        class ExceptionService : SoapHttpClientProtocol
        {

            /// <summary>
            /// Sets the address and uses the current user's default credentials for both the server
            /// and the default proxy before discovery runs.
            /// </summary>
            public ExceptionService(string url)
            {
                Url = url;
                UseDefaultCredentials = true;
                AllowAutoRedirect = true;
                Proxy = WebRequest.DefaultWebProxy;
                Proxy.Credentials = CredentialCache.DefaultCredentials;
              
                // Discover runs here on the UI thread, so its URL, SOAP, web and content type
                // errors reach the catch blocks in SendReportHandler.
                Discover();
            }

            /// <summary>
            /// Synchronous SOAP call; returns the first result as a string, which the waiting
            /// overload below discards.
            /// </summary>
            [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.zallara.com/services/exceptionservice/Report", RequestNamespace = "http://www.zallara.com/services/exceptionservice", ResponseNamespace = "http://www.zallara.com/services/exceptionservice", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
            public string Report(string key, string details, string comments)
            {
                object[] results = Invoke("Report", new object[] { key, details, comments });
                return ((string)(results[0]));
            }

            /// <summary>
            /// Returns true only if the worker finished before waitSeconds passed; on a timeout it
            /// returns false and the worker is left running.
            /// </summary>
            public bool Report(string details, string comments, int waitSeconds)
            {
                Thread worker;
                // The key sent with each report is the string form of this assembly's strong-name
                // public key.
                StrongNamePublicKeyBlob assemblyKey = new StrongNamePublicKeyBlob(GetType().Assembly.GetName().GetPublicKey());
                Exception failure = null;
                worker = new Thread((ThreadStart)delegate
                {
                    // A failed call is handed back to the UI thread, which shows it; left on the
                    // worker it would end the process.
                    try { Report(assemblyKey.ToString(), details, comments); }
                    catch (Exception error) { failure = error; }
                });
                worker.Start();
                bool completed = false;
                // Deadline in local time; the loop ends as soon as the worker joins or this time
                // passes.
                DateTime expires = DateTime.Now.AddSeconds(waitSeconds);
                while (!completed && expires > DateTime.Now)
                {
                    // Join(0) only checks whether the worker has finished, so the UI thread never
                    // blocks here.
                    completed = worker.Join(0);
                    if (!completed)
                    {
                        // Pumping messages keeps the dialog painted and the marquee moving; Send
                        // was already disabled by the handler, so a second click cannot start
                        // another send.
                        Application.DoEvents();
                    }
                }
                // The worker's exception is rethrown on the UI thread, where the handler's catch
                // blocks can handle it; if the deadline passed first, failure may still be null
                // and false is returned.
                if (failure != null)
                {
                    throw failure;
                }
                return completed;
            }
        }
    }
}
