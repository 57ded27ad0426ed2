/*
 * Shows a modal sign-in form that checks credentials against a remote admin server on a background
 * worker, then stores the chosen account locally. The constructor builds the controls and restores
 * the most recent saved login from the local SQLite table. When Remember is on, it starts a
 * connection straight away. Connect copies the form values into fields and starts the worker.
 * worker_DoWork validates the login, picks or lists subscribers, authenticates and loads brand and
 * subscriber data into ApplicationContext. worker_RunWorkerCompleted then saves the customer
 * record and closes, or shows an error, or fills the domain drop-down so the user can choose and
 * connect again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using Ellalix.Cyrorel.Tools.AWI.Communication.Rest;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Eto.Drawing;
using Eto.Forms;
using Resources = Ellalix.Cyrorel.Tools.AWI.Properties.Resources;

namespace Ellalix.Cyrorel.Tools.AWI.UI
{
   public class LoginDialog : Dialog
   {
      #region Private Variables

      /// <summary>
      /// Runs the network calls off the UI thread. Its IsBusy flag also decides whether Connect may
      /// be enabled while text changes.
      /// </summary>
      private readonly BackgroundWorker _worker;
      private string _username;
      private string _password;
      /// <summary>
      /// Authentication failure text, set when the server returns no subscribers. When it is
      /// non-empty, the domain drop-down is not filled.
      /// </summary>
      private string _message;
      /// <summary>
      /// Selected subscriber id as a GUID string, where empty means none chosen. It is set from the
      /// saved record, the drop-down, or the only subscriber returned, and is parsed with
      /// Guid.Parse before use.
      /// </summary>
      private string _subscriberId;
      private string _urlDomain;
      private bool _loggedIn;
      /// <summary>
      /// Maps subscriber id to subscriber name. The worker fills it only when more than one
      /// subscriber comes back, and every connect clears it first.
      /// </summary>
      private readonly Dictionary<String, String> _domains;
      /// <summary>
      /// Last result of ValidateLogin. The completion handler reads it again to find the chosen
      /// subscriber's version.
      /// </summary>
      private AwiSubscribers subscribers;
      /// <summary>
      /// Exception message caught in the worker; empty means the last attempt raised nothing.
      /// </summary>
      private String _error;

      private readonly Label loginLabel;
      private readonly TextBox loginBox;
      private readonly Label passwordLabel;
      private readonly PasswordBox passwordBox;
      private readonly Label adminUrlLabel;
      private readonly TextBox adminUrlBox;
      private readonly Label domainLabel;
      private readonly DropDown domainOptions;
      private readonly CheckBox rememberMeCheck;
      private readonly Button connectButton;
      private readonly Button cancelButton;
      private readonly ProgressBar bar;

      #endregion

      #region Constructor

      public LoginDialog ()
      {
         _error = "";
         loginLabel = new Label { Text = "Login:" };
         loginBox = new TextBox ();
         passwordLabel = new Label { Text = "Password:" };
         passwordBox = new PasswordBox ();
         adminUrlLabel = new Label { Text = "Admin URL:" };
         adminUrlBox = new TextBox ();
         domainLabel = new Label { Text = "Domain:" };
         // These placeholder items are cleared later in the constructor, before anything reads
         // them.
         domainOptions = new DropDown {Items = {"a", "b", "c"}};
         rememberMeCheck = new CheckBox { Text = "&Remember" };
         connectButton = new Button { Text = "C&onnect" };
         cancelButton = new Button { Text = "&Cancel" };
         bar = new ProgressBar {Indeterminate = true};

         try
         {
            InitializeComponent ();

            Icon = new Icon (GetType ().Assembly.GetManifestResourceStream ("Ellalix.Cyrorel.Tools.AWI.Resources.ellalix_a.ico"));
            // Shared credentials are cleared on open so a previous login is not reused; Cancel
            // clears them again.
            ApplicationCredentials.Instance.Clear ();
            connectButton.Click += ConnectButton_Click;
            cancelButton.Click += CancelButton_Click;
            domainOptions.SelectedIndexChanged += DomainOptions_SelectedIndexChanged;
            _domains = new Dictionary<string, string> ();

            _worker = new BackgroundWorker {WorkerReportsProgress = true};
            _worker.DoWork += worker_DoWork;
            _worker.RunWorkerCompleted += worker_RunWorkerCompleted;

            // The bar stays still until Connect makes it indeterminate, and the completion handler
            // stops it again.
            bar.Indeterminate = false;

            // Connect stays disabled until both login and password are non-empty; the shared
            // TextChanged handler recomputes this for either box.
            connectButton.Enabled = false;
            loginBox.TextChanged += LoginBox_TextChanged;
            passwordBox.TextChanged += LoginBox_TextChanged;

            //Language Settings
            Title = Resources.CustomerCredentials;
            loginLabel.Text = Resources.Username;
            passwordLabel.Text = Resources.Password;
            domainLabel.Text = Resources.Domain;
            adminUrlLabel.Text = Resources.AdminURL;
            cancelButton.Text = Resources.Cancel;
            connectButton.Text = Resources.Connect;
            // An empty stored domain, or one whose lowercase text contains "admin.example", falls
            // back to the built-in URL; any other stored domain is shown as it is.
            adminUrlBox.Text = string.IsNullOrEmpty (Settings.Default.AdminDomain)? "https://admin.v6.example": Settings.Default.AdminDomain.ToLower().Contains("admin.example")? "https://admin.v6.example":Settings.Default.AdminDomain;
            rememberMeCheck.Text = Resources.Remember;
            rememberMeCheck.Checked = Settings.Default.RememberMe;
            domainOptions.Items.Clear ();
            passwordBox.MaxLength = 64;
            loginBox.MaxLength = 64;
            // Disabled until a login returns several subscribers and the completion handler fills
            // and enables it.
            domainOptions.Enabled = false;
            adminUrlBox.ToolTip=Resources.AdminURLTip;
            if (domainOptions.Items.Count > 0)
            {
               domainOptions.SelectedKey = Settings.Default.AdminDomain;
            }
            // Get the last user login / password
            ApplicationContext.CurrentCustomerInfo = SQLiteUtils.GetInstance ().Table<CustomerInfo> ().
                                                                ToArray ().
                                                                OrderByDescending (x => x.LastLogin).
                                                                FirstOrDefault ();
            DefaultButton = connectButton;
            AbortButton = cancelButton;
            // The record restored here is the one with the latest LastLogin, or null when the
            // table is empty. Fields are filled only when a record exists and Remember is checked.
            // If both login and password are then non-empty, the click handler is called directly
            // with null arguments, which it never reads.
            if (ApplicationContext.CurrentCustomerInfo!= null)
                if (rememberMeCheck.Checked != null && (bool) rememberMeCheck.Checked)
                {
                    loginBox.Text = ApplicationContext.CurrentCustomerInfo.Username;
                    passwordBox.Text = ApplicationContext.CurrentCustomerInfo.Password;
                    // Restoring the saved subscriber id lets the worker authenticate against that
                    // subscriber instead of the first one returned.
                    _subscriberId = ApplicationContext.CurrentCustomerInfo.SubscriberID;
                    if (!string.IsNullOrEmpty (ApplicationContext.CurrentCustomerInfo.CyrorelServer))
                    {
                       // A saved server overrides the URL chosen from settings above.
                       adminUrlBox.Text = ApplicationContext.CurrentCustomerInfo.CyrorelServer;
                    }

                    if (!string.IsNullOrEmpty (loginBox.Text) && !string.IsNullOrEmpty (passwordBox.Text))
                    {
                       if (rememberMeCheck.Checked != null && (bool) rememberMeCheck.Checked)
                       {
                          ConnectButton_Click (null, null);
                       }
                    }
                }
            // Hooked after the restore, so filling loginBox above cannot clear the restored
            // subscriber id.
            loginBox.LostFocus += LoginBox_LostFocus;
         }
         catch (Exception ex)
         {
            // Any failure during setup is shown as an information box, and the dialog still opens.
            MessageBox.Show (ex.Message, MessageBoxType.Information);
         }
      }

      #endregion

      #region Private Methods

      /// <summary>
      /// Forgets the subscriber id when there is no saved record or the typed username differs from
      /// the saved one. This stops a different user from authenticating against the saved user's
      /// subscriber.
      /// </summary>
      private void LoginBox_LostFocus (object sender, EventArgs e)
      {
         if (ApplicationContext.CurrentCustomerInfo==null)
         {
            _subscriberId = string.Empty;
            return;
         }

         if (loginBox.Text != ApplicationContext.CurrentCustomerInfo.Username)
            _subscriberId = string.Empty;

      }

      /// <summary>
      /// Shared by both text boxes; it also checks IsBusy, so typing during a connection cannot
      /// re-enable Connect.
      /// </summary>
      private void LoginBox_TextChanged (object sender, EventArgs e)
      {
         connectButton.Enabled = !_worker.IsBusy && !string.IsNullOrEmpty (loginBox.Text) && !string.IsNullOrEmpty (passwordBox.Text);
      }
      private void DomainOptions_SelectedIndexChanged (object sender, EventArgs e)
      {
         // SelectedKey is the subscriber id added as the item key, so choosing a name sets the id
         // used by the next connect.
         _subscriberId = ((DropDown) sender).SelectedKey;
      }

      private void CancelButton_Click (object sender, EventArgs e)
      {
         // Credentials are cleared before closing so callers see no login after a cancel.
         ApplicationCredentials.Instance.Clear ();
         Close ();
      }

      private void ConnectButton_Click (object sender, EventArgs e)
      {
         Settings.Default.AdminDomain = adminUrlBox.Text.ToLower().Contains("http") || adminUrlBox.Text.ToLower().Contains("https")?adminUrlBox.Text:"https://"+adminUrlBox.Text;
         Settings.Default.AdminDomain = Settings.Default.AdminDomain.EndsWith("/")
            ? Settings.Default.AdminDomain.Remove (Settings.Default.AdminDomain.Length - 1)
            : Settings.Default.AdminDomain;
         // Settings are saved before the worker runs, so the URL and Remember choice persist even
         // if the login fails.
         Settings.Default.RememberMe = rememberMeCheck.Checked != null && (bool) rememberMeCheck.Checked;
         Settings.Default.Save ();
         _username = loginBox.Text;
         _password = passwordBox.Text;
         _urlDomain = Settings.Default.AdminDomain;
         connectButton.Enabled = false;
         // Per-attempt results are reset so messages from a previous attempt are not shown again.
         _domains.Clear ();
         _error = "";
         _message = "";
         bar.Indeterminate = true;
         // Connect was disabled just above, which keeps RunWorkerAsync from being called while the
         // worker is busy.
         _worker.RunWorkerAsync ();
      }

      /// <summary>
      /// Runs after worker_DoWork and resets the bar and the Connect button whatever the outcome.
      /// </summary>
      private void worker_RunWorkerCompleted (object sender, RunWorkerCompletedEventArgs e)
      {
         bar.Indeterminate = false;
         connectButton.Enabled = true;
         bar.Value = 0;
         // On success it looks up the stored record for the authenticated subscriber id, which may
         // differ from the record restored at startup.
         if (_loggedIn)
         {
            // get's the default settings, to save the users login information
            ApplicationContext.CurrentCustomerInfo = SQLiteUtils.GetInstance ().Table<CustomerInfo> ().SingleOrDefault (x => x.SubscriberID == ApplicationCredentials.Instance.Credentials.SubscriberId.ToString ());

            // exists only to determine if the users is login into v5 or v6
            var subscriberVersion = subscribers.Subscribers.First (x => x.SubscriberId == Guid.Parse (_subscriberId)).Version;
                                                   
            // The version maps to V6 when it is greater than 5 and to V5 otherwise, so 6 gives V6
            // and 5 gives V5. The password is stored only when Remember is set. A new row is
            // inserted or the existing one updated, and the fresh LastLogin makes it the row
            // restored next time.
            if (ApplicationContext.CurrentCustomerInfo == null)
            {
               ApplicationContext.CurrentCustomerInfo = new CustomerInfo
                                                        {
                                                           Password = Settings.Default.RememberMe ? ApplicationCredentials.Instance.Credentials.Password : null,
                                                           Username = ApplicationCredentials.Instance.Credentials.UserName,
                                                           SubscriberID = ApplicationCredentials.Instance.Credentials.SubscriberId.ToString (),
                                                           CyrorelServer = ApplicationCredentials.Instance.Credentials.AdminDomain,
                                                           LastLogin = DateTime.UtcNow,
                                                           AppVersion = subscriberVersion>5? CyrorelVersion.V6:CyrorelVersion.V5
                                                        };
               SQLiteUtils.GetInstance ().Insert (ApplicationContext.CurrentCustomerInfo);
            }
            else
            {
               ApplicationContext.CurrentCustomerInfo.SubscriberID = ApplicationCredentials.Instance.Credentials.SubscriberId.ToString ();
               ApplicationContext.CurrentCustomerInfo.Password = Settings.Default.RememberMe ? ApplicationCredentials.Instance.Credentials.Password : null;
               ApplicationContext.CurrentCustomerInfo.Username = ApplicationCredentials.Instance.Credentials.UserName;
               ApplicationContext.CurrentCustomerInfo.CyrorelServer = ApplicationCredentials.Instance.Credentials.AdminDomain;
               ApplicationContext.CurrentCustomerInfo.AppVersion = subscriberVersion > 5 ? CyrorelVersion.V6 : CyrorelVersion.V5;
               ApplicationContext.CurrentCustomerInfo.LastLogin = DateTime.UtcNow;
               SQLiteUtils.GetInstance ().Update (ApplicationContext.CurrentCustomerInfo);

            }
            // Retrieves the user settings for this particular subscriber            
            ApplicationContext.CurrentSubscriberSettings = SQLiteUtils.GetInstance ().Table<SubscriberSettings> ().
                                                         SingleOrDefault (x => x.SubscriberID == ApplicationCredentials.Instance.Credentials.SubscriberId.ToString ());
            // Creates and inserts a default settings row the first time this subscriber signs in
            // on this machine.
            if (ApplicationContext.CurrentSubscriberSettings == null)
            {
               ApplicationContext.CurrentSubscriberSettings = new SubscriberSettings {SubscriberID = ApplicationCredentials.Instance.Credentials.SubscriberId.ToString ()};
                  SQLiteUtils.GetInstance ().Insert (ApplicationContext.CurrentSubscriberSettings);
            }
            // The dialog closes only after a successful login; any other outcome leaves it open
            // for another try.
            Close ();
         }
         else
         {
            if (!string.IsNullOrEmpty (_error))
            {
               // The error box comes first; the drop-down may still be filled afterwards from the
               // same attempt.
               MessageBox.Show (_error, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
            }
            // The drop-down is filled only when several subscribers were listed and no
            // authentication message was set.
            if (_domains.Count >= 1 && string.IsNullOrEmpty (_message))
            {
               var chosen = _subscriberId;
               domainOptions.Items.Clear ();
               foreach (var domain in _domains)
               {
                  // Each subscriber name is shown with its id as the item key.
                  domainOptions.Items.Add (domain.Value,domain.Key);
               }
               domainOptions.Enabled = true;
               // The previously chosen id is reselected. IndexOf returns -1 when that id is
               // absent, and Math.Max turns this into 0, so an empty choice selects the first
               // entry.
               domainOptions.SelectedIndex = Math.Max (0, _domains.Keys.ToList ().IndexOf (chosen));
            }
            else if (!string.IsNullOrEmpty (_message))
            {
               MessageBox.Show (_message, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
            }
         }
      }

      /// <summary>
      /// Runs on the worker thread and hands every outcome back through fields. With several
      /// subscribers it only lists them unless an id is already set, so a first connect lists three
      /// names, and a second connect after choosing one authenticates.
      /// </summary>
      private void worker_DoWork (object sender, DoWorkEventArgs e)
      {
         try
         {
            subscribers = CyrorelRestAPI.ValidateLogin (_username, _password, _urlDomain);
            _message = string.Empty;
            // The ids are recorded only when more than one subscriber is returned; a single
            // subscriber never reaches the drop-down.
            if (subscribers.Subscribers.Count > 1)
            {
               foreach (var subscriberData in subscribers.Subscribers)
               {
                  _domains.Add (subscriberData.SubscriberId.ToString (), subscriberData.SubscriberName);
               }
            }
            else
            {
               if (subscribers.Subscribers.Count == 0)
               {
                  // No subscribers means the credentials were rejected: the id is cleared so no
                  // authentication is tried, and the message is shown later.
                  _loggedIn = false;
                  _subscriberId = string.Empty;
                  _message = Resources.AuthenticationError;
               }
               else if (string.IsNullOrEmpty (_subscriberId))
               {
                  // The only subscriber is taken automatically when none was chosen or restored.
                  _subscriberId = subscribers.Subscribers.FirstOrDefault ().SubscriberId.ToString ();
               }
            }
            if (!string.IsNullOrEmpty (_subscriberId))
            {
               var result = CyrorelRestAPI.Authenticate (_username,_password,Guid.Parse (_subscriberId), _urlDomain);
               // Authenticate returns an empty string on success; any other text is thrown so it
               // ends up in _error.
               if (string.IsNullOrEmpty (result))
               {
                  ApplicationContext.BrandInfo = CyrorelRestAPI.GetBrandInfo (Guid.Parse (_subscriberId));

                  // The brand logo is downloaded to a temporary file under the admin domain path
                  // built from the brand id, read into a bitmap, and then deleted.
                  var tempFile = Path.GetTempFileName ();
                  using (var client = new WebClient ())
                     client.DownloadFile (string.Format ("{0}/files/brands/{1}/logo.png", Settings.Default.AdminDomain, ApplicationContext.BrandInfo.BrandId.ToString ()), tempFile);
                  
                  ApplicationContext.BrandLogo = new Bitmap (File.ReadAllBytes (tempFile));
                  File.Delete (tempFile);
                  ApplicationContext.CustomWorkflowStage = CyrorelRestAPI.GetCustomWorkflowStages (Guid.Parse (_subscriberId)); 
                  ApplicationContext.CurrentSubscriber = CyrorelRestAPI.GetSubscriberInfo (Guid.Parse (_subscriberId));
                  // Set last, after every call has returned, so an exception anywhere above skips
                  // it and goes to the catch.
                  _loggedIn = true;
               }
               else
               {
                  throw new Exception (result);
               }
            }
         }
         catch (Exception ex)
         {
            // Only the message is kept, and the completion handler shows it in an error box.
            _error = ex.Message;
         }
      }

      private void InitializeComponent ()
      {
         // The layout has four label and field rows, a flexible spacer row that takes extra
         // height, the progress bar, and a bottom row. In the bottom row, an expanding empty item
         // pushes the checkbox and buttons to the right.
         Content = new TableLayout
                   {
                      Rows =
                      {
                         new TableLayout
                         {
                            Spacing = new Size (5, 5),
                            Padding = new Padding (10, 10, 10, 10),
                            Rows =
                            {
                               new TableRow
                               (
                                  new TableCell (loginLabel, false),
                                  new TableCell (loginBox, true)
                                  ),
                               new TableRow
                               (
                                  new TableCell (passwordLabel, false),
                                  new TableCell (passwordBox, true)
                                  ),
                               new TableRow
                               (
                                  new TableCell (adminUrlLabel, false),
                                  new TableCell (adminUrlBox, true)
                                  ),
                               new TableRow
                               (
                                  new TableCell (domainLabel, false),
                                  new TableCell (domainOptions, true)
                                  )
                            }
                         },
                         new TableRow {ScaleHeight = true},
                         new TableLayout
                         {
                            Spacing = new Size (5, 5),
                            Padding = new Padding (10, 0, 10, 0),
                            Rows = {new TableRow (new TableCell (bar, true))}
                         },
                         new StackLayout
                         {
                            Spacing = 5,
                            Padding = new Padding (10, 10, 10, 10),
                            Orientation = Orientation.Horizontal,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Items =
                            {
                               new StackLayoutItem {Expand = true},
                               new StackLayoutItem (rememberMeCheck),
                               new StackLayoutItem (connectButton),
                               new StackLayoutItem (cancelButton)
                            }
                         }
                      }
                   };
         // The constructor replaces this title with the localized one after this method returns.
         Title = "AWI";
         Resizable = false;
         Maximizable = false;

         // Gtk gets 20 extra pixels of height, 450×220 instead of 450×200; other platforms use the
         // smaller size.
         if (!Application.Instance.Platform.IsGtk)
         {
            ClientSize = new Size (450, 200);
         }
         else
         {
            ClientSize = new Size (450, 220);
         }
      }

      #endregion
   }
}
