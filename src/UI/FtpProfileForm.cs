/*
 * Edits an FTP connection profile in a modal dialog. The constructor builds the controls, lays
 * them out, fills them from the given profile and wires up the buttons. Save starts disabled and
 * only a successful Test enables it; Test lists the server directory using the entered host, port,
 * passive mode and credentials. Save checks the fields again, writes them into _ftpProfile and
 * sets DialogResult to Ok, while any other way of closing leaves it at Cancel. The caller reads
 * DialogResult and the edited values in _ftpProfile after the dialog closes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;

using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Properties;

using Eto.Drawing;
using Eto.Forms;


namespace Ellalix.Cyrorel.Tools.AWI.UI
{
    public class FtpProfileForm : Dialog
    {
        #region Private working fields
        /// <summary>
        /// Holds the profile being edited; SetFields reads it to fill the controls and
        /// SaveButton_Click writes the entered values back into it.
        /// </summary>
        public FtpProfile _ftpProfile;

        ///controls
        private Label profileNameLabel;
        private TextBox profileNameField;
        private Label hostLabel;
        private TextBox hostField;
        private Label portNumberLabel;
        private NumericStepper portNumberField;
        private Label pathLabel;
        private TextBox pathField;
        private Label usernameLabel;
        private TextBox usernameField;
        private Label passiveLabel;
        private CheckBox passiveField;
        private Label allowFolderCreationLabel;
        private CheckBox allowFolderCreationField;
        private Label passwordLabel;
        private PasswordBox passwordField;
        private Button testButton;
        private Button saveButton;
        private Button cancelButton;
        #endregion

        public DialogResult DialogResult { get; private set; }

        public FtpProfileForm(FtpProfile profile)
        {
            //init controls
            profileNameLabel = new Label { Text = "Profile Name:" };
            profileNameField = new TextBox();
            hostLabel = new Label { Text = "Host:" };
            hostField = new TextBox();
            portNumberLabel = new Label { Text = "Port:" };
            // MinValue blocks negative ports. Zero passes here, but both Test and Save reject it,
            // so the starting value is the usual FTP control port 21.
            portNumberField = new NumericStepper { MinValue = 0, Value = 21 };
            pathLabel = new Label { Text = "Path:" };
            pathField = new TextBox();
            usernameLabel = new Label { Text = "Username:" };
            usernameField = new TextBox();
            passiveLabel = new Label { Text = "Username:" };
            passiveField = new CheckBox { Checked = true };
            allowFolderCreationLabel = new Label { Text = "Allow Folder Creation" };
            allowFolderCreationField = new CheckBox { Checked = false };
            passwordLabel = new Label { Text = "Password:" };
            passwordField = new PasswordBox();
            testButton = new Button { Text = "Test" };
            saveButton = new Button { Text = "Save" };
            cancelButton = new Button { Text = "&Cancel" };

            // InitializeComponent puts these controls into the layout, so every one of them must
            // exist before it runs.
            InitializeComponent();

            Icon = new Icon(GetType().Assembly.GetManifestResourceStream("Ellalix.Cyrorel.Tools.AWI.Resources.ellalix_a.ico"));

            // SetFields below reads _ftpProfile, so the field has to be assigned before that call.
            _ftpProfile = profile;

            testButton.Click += TestButton_Click;
            saveButton.Click += SaveButton_Click;
            cancelButton.Click += CancelButton_Click;

            // Starts as Cancel so that closing with Cancel, the abort key or the window frame
            // reports Cancel; only SaveButton_Click sets Ok.
            DialogResult = DialogResult.Cancel;

            SetFields();
            Topmost = true;
            DefaultButton = saveButton;
            AbortButton = cancelButton;
        }

        void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Replaces the constructor's placeholder texts with resource strings and disables Save, so
        /// nothing can be saved before a Test. When the profile already has a name it is treated as
        /// an existing profile and all its values are copied into the controls. Otherwise the
        /// defaults stay: port 21, passive on and folder creation off.
        /// </summary>
        void SetFields()
        {
            profileNameLabel.Text = Resources.Name;
            hostLabel.Text = Resources.Host;
            portNumberLabel.Text = Resources.Port;
            pathLabel.Text = Resources.Path;
            usernameLabel.Text = Resources.Username;
            passwordLabel.Text = Resources.Password;
            cancelButton.Text = Resources.Cancel;

            testButton.Text = Resources.Test;
            saveButton.Text = Resources.Save;

            passiveLabel.Text = Resources.UsePassive;
            passiveField.ToolTip = Resources.UsePassivelToolTip;
            passiveField.Checked = true;

            saveButton.Enabled = false;

            allowFolderCreationLabel.Text = Resources.AllowCreateFolder;

            if (!string.IsNullOrEmpty(_ftpProfile.Name))
            {
                profileNameField.Text = _ftpProfile.Name;
                hostField.Text = _ftpProfile.Host;
                portNumberField.Value = _ftpProfile.Port;
                pathField.Text = _ftpProfile.Path;
                usernameField.Text = _ftpProfile.UserName;
                passwordField.Text = _ftpProfile.Password;
                passiveField.Checked = _ftpProfile.Passive;
                allowFolderCreationField.Checked = _ftpProfile.AllowFolderCreation;
            }
        }

        /// <summary>
        /// Checks for a host, a non-zero port and a path, then sends one directory-listing request
        /// to the server root; the path is required but is not part of the request. Success enables
        /// Save and any failure disables it.
        /// </summary>
        void TestButton_Click(object sender, EventArgs e)
        {
            //validate input
            if (string.IsNullOrEmpty(hostField.Text))
            {
                MessageBox.Show(Resources.ProvideFtpProfileHost, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }

            var portnumber = Convert.ToInt32(portNumberField.Value);
            if (portnumber == 0)
            {
                MessageBox.Show(Resources.ProvideFtpProfilePort, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }

            if (string.IsNullOrEmpty(pathField.Text))
            {
                MessageBox.Show(Resources.ProvideFtpProfilePath, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }
            try
            {
                // All whitespace is removed from the host before it is joined to the port, so a
                // host typed as "my host" with port 2121 becomes the authority myhost:2121; Save
                // strips the host the same way.
                var request = (FtpWebRequest)WebRequest.Create(String.Concat("ftp://",Regex.Replace(hostField.Text, @"\s+", ""),":",portnumber));
                request.UsePassive = passiveField.Checked.Value;
                request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                request.Credentials = new NetworkCredential(usernameField.Text, passwordField.Text);
                // GetResponse throws on a connection, login or protocol failure, and the catch
                // blocks turn that into an error message. The response is closed straight away
                // because only success matters.
                var response = request.GetResponse();
                response.Close();

                MessageBox.Show(Resources.FtpConnectionSuccess, Resources.Success, MessageBoxButtons.OK, MessageBoxType.Information);
                saveButton.Enabled = true;

            }
            catch (UriFormatException)
            {
                MessageBox.Show(Resources.FtpConnectionError, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
                saveButton.Enabled = false;
            }
            catch (Exception)
            {
                MessageBox.Show(Resources.FtpConnectionError, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
                saveButton.Enabled = false;
            }
        }

        /// <summary>
        /// Repeats Test's host, port and path checks and also requires a profile name, stopping
        /// with a message at the first empty field.
        /// </summary>
        void SaveButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(profileNameField.Text))
            {
                MessageBox.Show(Resources.ProvideFtpProfileName, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }

            if(string.IsNullOrEmpty(hostField.Text))
            {
                MessageBox.Show(Resources.ProvideFtpProfileHost, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }

            if(Convert.ToInt32(portNumberField.Value) == 0)
            {
                MessageBox.Show(Resources.ProvideFtpProfilePort, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }

            if(string.IsNullOrEmpty(pathField.Text))
            {
                MessageBox.Show(Resources.ProvideFtpProfilePath, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }

            // Name, path and username are trimmed and the host loses all whitespace, which matches
            // what Test connected with.
            _ftpProfile.Name = profileNameField.Text.Trim();
            _ftpProfile.Host = Regex.Replace(hostField.Text, @"\s+", "");
            _ftpProfile.Port = (int)portNumberField.Value;
            _ftpProfile.Path = pathField.Text.Trim();
            _ftpProfile.UserName = usernameField.Text.Trim();
            // The password is stored as it was sent during Test, untrimmed.
            _ftpProfile.Password = passwordField.Text;
            // Links the profile to the current customer's subscriber, so
            // ApplicationContext.CurrentCustomerInfo must be set by the time Save is clicked.
            _ftpProfile.SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID;
            _ftpProfile.Passive = passiveField.Checked.Value;
            _ftpProfile.AllowFolderCreation = allowFolderCreationField.Checked.Value;

            // Ok is set before Close so the caller sees it once the dialog returns.
            DialogResult = DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Builds a label and field grid, then a filler row that takes the spare height, then a
        /// button strip whose leading null item stretches to push the buttons to the right. On GTK
        /// the client area is 40 pixels taller than on other platforms.
        /// </summary>
        void InitializeComponent()
        {
            TableLayout layout = new TableLayout
            {
                Rows =
                {
                    new TableLayout
                    {
                        Spacing = new Size(5, 5),
                        Padding = new Padding(10, 10, 10, 10),
                        Rows =
                        {
                            new TableRow(new TableCell(profileNameLabel,false),new TableCell(profileNameField,true)),
                            new TableRow(
                                new TableCell(hostLabel,false),
                                new TableCell(
                                    new StackLayout
                                    {
                                        Spacing = 5,
                                        Padding = new Padding(0, 0, 0, 0),
                                        Orientation = Orientation.Horizontal,
                                        Items =
                                        {
                                            new StackLayoutItem(hostField,true),
                                            new StackLayoutItem(portNumberLabel,false),
                                            new StackLayoutItem(portNumberField,true)
                                        }
                                    },
                                true)),
                            new TableRow(new TableCell(pathLabel,false),new TableCell(pathField,true)),
                                new TableRow(new TableCell(passiveLabel,false),new TableCell(passiveField,true)),
                                new TableRow(new TableCell(allowFolderCreationLabel,false),new TableCell(allowFolderCreationField,true)),
                            new TableRow(new TableCell(usernameLabel,false),new TableCell(usernameField,true)),
                            new TableRow(new TableCell(passwordLabel,false),new TableCell(passwordField,true))
                        }
                    },
                    new TableRow
                    {
                        ScaleHeight = true
                    },
                    new StackLayout
                    {
                        Spacing = 5,
                        Padding = new Padding(10, 10, 10, 10),
                        Orientation = Orientation.Horizontal,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Items =
                        {
                            new StackLayoutItem(null, true), // scaled
                            new StackLayoutItem(testButton,false),
                            new StackLayoutItem(saveButton,false),
                            new StackLayoutItem(cancelButton,false)
                        }
                    }
                }
            };

            Title = "AWI";
            Resizable = false;
            Maximizable = false;
            Minimizable = false;
            if (Application.Instance.Platform.IsGtk)
            {
                ClientSize = new Size(400, 280);
            }
            else
            {
                ClientSize = new Size(400, 240);
            }

            Content = layout;
        }
    }
}
