/*
 * A modal settings dialog that reads application-wide settings, per-subscriber settings and stored
 * login details into its controls, and writes them back when the user saves. It also manages the
 * current subscriber's integration and FTP profile records in the SQLite store through two grids.
 * Each grid row is edited in a child form that changes the entity object in place. The handler
 * then inserts, updates or deletes that object and reloads the grid. The constructor must build
 * the layout first, then bind the grid columns and handlers, then load control values and grid
 * data, so that nothing is filled before its control is placed.
 */
namespace Ellalix.Cyrorel.Tools.AWI.UI
{
    using System;
    using System.Linq;
    using Eto.Drawing;
    using Eto.Forms;
    using UI.Controls;
    using Entities;
    using Util;
    using Core;
    using System.Reflection;
    using Resources = Ellalix.Cyrorel.Tools.AWI.Properties.Resources;
    using Settings = Ellalix.Cyrorel.Tools.AWI.Properties.Settings;

    /// <summary>
    /// Save and Cancel both call Close, so the dialog never hands a result back to its caller; all
    /// persistence happens inside the Save handler itself.
    /// </summary>
    public class SettingsForm : Dialog
    {
        /// <summary>
        /// These two grids fill the Integration and FTP Profiles tabs. Each one offers add, edit
        /// and remove buttons, which the constructor wires to the handlers below.
        /// </summary>
        readonly EnhancedGridView _integrationsGridView = new EnhancedGridView(false);
        readonly EnhancedGridView _ftpProfilesGridView = new EnhancedGridView(false);

        #region Controls

        /// <summary>
        /// The hard-coded captions on these controls are only initial values; LoadResources
        /// replaces most of them with localized resource strings.
        /// </summary>
        TabPage generalTab = new TabPage {Text = "General"};

        Label numberOfDaysToSearchLabel = new Label {Text = "Number of days to search"};
        /// <summary>
        /// The stepper keeps user entry between 1 and 120; on save its double value is cast to int
        /// for NumberOfDaysToQuery.
        /// </summary>
        NumericStepper numberOfDaysToSearchField = new NumericStepper() { MinValue = 1, MaxValue = 120 };
        Label numberOfOrdersToRetrieveLabel = new Label { Text = "Maximum number of orders to retrieve" };
        NumericStepper numberOfOrdersToRetrieveField = new NumericStepper() { MinValue = 1, MaxValue = 500 };
        Label adminUrlLabel = new Label {Text = "Admin URL"};
        /// <summary>
        /// LoadResources overwrites this default text with the stored AdminDomain and hides the
        /// field, but SaveButton_Click still writes its text back to settings.
        /// </summary>
        TextBox adminUrlField = new TextBox {Text = "admin.webportal.example", ToolTip = "Enter the URL (without the http:// or https://) that you use to login to the admin interface." };

        Label tucannaSecretKeyLabel= new Label {Text = "Tucanna Secret Key"};
        /// <summary>
        /// This value is stored in the per-subscriber settings row, not in Settings.Default, so
        /// each subscriber keeps its own key.
        /// </summary>
        TextBox tucannaSecretKeyField = new TextBox { ToolTip = "If you will be integrating with the Tucanna tFlow Approval system, enter the secret key provided by Tucanna here." };
        
        CheckBox saveConsoleLog = new CheckBox { Text = "Save Console Log" };

        Label maxConnexionPoolSizeLabel = new Label { Text = "Max Connection Pool Size", ToolTip = "The max number of connections to stay open with the Cyrorel webserver" };
        /// <summary>
        /// The initial 50 is replaced by Settings.Default.MaxHttpConn in LoadResources. The field
        /// is then hidden, so on save it writes back the loaded value unchanged.
        /// </summary>
        NumericStepper maxConnexionPoolSizeField = new NumericStepper { MinValue = 20, MaxValue = 999, Value = 50, Width = 50 };

        Label maxItemsGridLabel = new Label { Text = "Max Number of Records", ToolTip = "The max number of records to be shown on the Processed Items Tab. Changing this configuration may impact the application performance" };
        /// <summary>
        /// The 100–30000 range bounds how many records the user can ask for; the stored
        /// MaxNumberRecords replaces the initial 1000 when the form loads.
        /// </summary>
        NumericStepper maxItemsGridField = new NumericStepper { MinValue = 100, MaxValue = 30000, Value = 1000, Width = 50 , ToolTip = "The max number of records to be shown on the Processed Items Tab. Changing this configuration may impact the application performance"};
        
        TabPage loginTab = new TabPage { Text = "Login" };
        /// <summary>
        /// LoadResources replaces this text with the EnterLoginInformation resource, formatted with
        /// the current brand name as its first argument.
        /// </summary>
        Label loginInstructionsLabel = new Label { Text = "Please enter the login and password for {Brand Name}, click the 'Save Password' checkbox if you do not want to enter the password again next time you login.", TextAlignment = TextAlignment.Left };
        Label usernameLabel = new Label { Text = "Login" };
        TextBox usernameField = new TextBox();
        Label passwordLabel = new Label { Text = "Password" };
        /// <summary>
        /// LoadResources fills this box with the password held in CurrentCustomerInfo.
        /// </summary>
        PasswordBox passwordField = new PasswordBox();
        CheckBox savePasswordField = new CheckBox { Text = "Save Password" };

        TabPage integrationsTab = new TabPage { Text = "Integration" };
        TabPage ftpProfilesTab = new TabPage { Text = "FTP Profiles" };

        Button saveButton = new Button { Text = "&Save" };
        Button cancelButton = new Button { Text = "&Cancel" };

        #endregion

        public SettingsForm()
        {
            // The layout must exist before the tab contents and columns below are set, because
            // InitializeComponent places these tab pages inside the tab control.
            InitializeComponent();
            // The window icon comes from a resource embedded in this assembly and is looked up by
            // its full manifest name.
            Icon = new Icon(GetType().Assembly.GetManifestResourceStream("Ellalix.Cyrorel.Tools.AWI.Resources.ellalix_a.ico"));
            integrationsTab.Content = _integrationsGridView;
            // Each TextBoxCell binds to an entity property by name, so renaming Type,
            // DestinationPath or FilenamePattern on Integration leaves that column blank without a
            // compile error.
            _integrationsGridView.GridView.Columns.Add(new GridColumn()
            {
                HeaderText = Resources.Type,
                DataCell = new TextBoxCell("Type"),
            });
            _integrationsGridView.GridView.Columns.Add(new GridColumn()
            {
                HeaderText = Resources.DestinationPath,
                DataCell = new TextBoxCell("DestinationPath"),
            });
            _integrationsGridView.GridView.Columns.Add(new GridColumn()
            {
                HeaderText = Resources.FormatFilename,
                DataCell = new TextBoxCell("FilenamePattern")
            });
            _integrationsGridView.AddEntryButton.Click += AddIntegrationButton_Click;
            _integrationsGridView.EditEntryButton.Click += EditIntegrationButton_Click;
            _integrationsGridView.RemoveEntryButton.Click += RemoveIntegrationButton_Click;
            _integrationsGridView.GridView.CellDoubleClick += IntegrationsGridView_CellDoubleClick;
            ftpProfilesTab.Content = _ftpProfilesGridView;
            // The FTP columns bind Name, Host and Passive of FtpProfile by property name in the
            // same way.
            _ftpProfilesGridView.GridView.Columns.Add(new GridColumn()
            {
                HeaderText = Resources.Name,
                DataCell = new TextBoxCell("Name"),
            });
            _ftpProfilesGridView.GridView.Columns.Add(new GridColumn()
            {
                HeaderText = Resources.Host,
                DataCell = new TextBoxCell("Host"),
            });
            _ftpProfilesGridView.GridView.Columns.Add(new GridColumn()
            {
                HeaderText = Resources.UsePassive,
                DataCell = new TextBoxCell("Passive"),
            });
            _ftpProfilesGridView.AddEntryButton.Click += AddFtpProfileButton_Click;
            _ftpProfilesGridView.EditEntryButton.Click += EditFtpProfileButton_Click;
            _ftpProfilesGridView.RemoveEntryButton.Click += RemoveFtpProfileButton_Click;
            _ftpProfilesGridView.GridView.CellDoubleClick += FtpProfilesGridView_CellDoubleClick;
            cancelButton.Click += CancelButton_Click;
            saveButton.Click += SaveButton_Click;
            // Values load only after the layout and columns exist. Loading the grids last means
            // each starts with a fresh snapshot of the current subscriber's rows.
            LoadResources();
            RefreshIntegrations();
            RefreshFTPProfiles();
            // DefaultButton and AbortButton let Enter trigger Save and Escape trigger Cancel.
            DefaultButton = saveButton;
            AbortButton = cancelButton;
        }

        void FtpProfilesGridView_CellDoubleClick(object sender, GridCellMouseEventArgs e)
        {
            // A double-click acts as Edit only when a row is selected; the mouse event args pass
            // on as plain EventArgs.
            if (_ftpProfilesGridView.GridView.SelectedRows.Count() > 0)
            {
                EditFtpProfileButton_Click(sender, e);
            }
        }

        void IntegrationsGridView_CellDoubleClick(object sender, GridCellMouseEventArgs e)
        {
            if (_integrationsGridView.GridView.SelectedRows.Count() > 0)
            {
                EditIntegrationButton_Click(sender, e);
            }
        }

        /// <summary>
        /// Reads the whole Integration table into memory and keeps rows whose SubscriberID equals
        /// the current customer's. It sorts them by the description of their Type and assigns an
        /// array snapshot, so the grid changes only when this method runs again.
        /// </summary>
        void RefreshIntegrations()
        {
            _integrationsGridView.GridView.DataStore = SQLiteUtils.GetInstance().Table<Integration>().ToList().Where(r => r.SubscriberID.Equals(ApplicationContext.CurrentCustomerInfo.SubscriberID)).OrderBy(r => r.Type.GetDescription()).ToArray();
        }

        /// <summary>
        /// Same pattern as RefreshIntegrations for FTP profiles, ordered by Name; every add, edit
        /// or delete calls it to show the new state.
        /// </summary>
        void RefreshFTPProfiles()
        {
            _ftpProfilesGridView.GridView.DataStore = SQLiteUtils.GetInstance().Table<FtpProfile>().ToList().Where(r => r.SubscriberID.Equals(ApplicationContext.CurrentCustomerInfo.SubscriberID)).OrderBy(r => r.Name).ToArray();
        }

        /// <summary>
        /// Sets localized captions and copies stored values into the controls. Values come from
        /// three sources: Settings.Default, ApplicationContext.CurrentSubscriberSettings, and
        /// ApplicationContext.CurrentCustomerInfo.
        /// </summary>
        void LoadResources()
        {
            Title = Resources.Settings;
            numberOfDaysToSearchLabel.Text = Resources.NumberOfDaysToSearch;
            numberOfDaysToSearchField.Value = Settings.Default.NumberOfDaysToQuery;
            adminUrlLabel.Text = Resources.AdminURL;
            adminUrlField.Text = Settings.Default.AdminDomain;
                // Admin URL, order count and pool size are hidden here, yet their loaded values
                // are still saved; a stored value passes through unchanged unless code elsewhere
                // makes the field visible.
                adminUrlField.Visible = false;
                adminUrlLabel.Visible = false;
            tucannaSecretKeyLabel.Text = Resources.TucannaSecretKey;
            tucannaSecretKeyField.Text = ApplicationContext.CurrentSubscriberSettings.TucannaSecretKey;
            integrationsTab.Text = Resources.Integrations;
            ftpProfilesTab.Text = Resources.FTPProfiles;
            generalTab.Text = Resources.GeneralTab;
            loginTab.Text = Resources.LoginTab;
            cancelButton.Text = Resources.Cancel;
            saveButton.Text = Resources.Save;
            saveConsoleLog.Text = Resources.SaveLogConsole;
            numberOfOrdersToRetrieveLabel.Text = Resources.NumberOfOrdersToRetrieve;
            numberOfOrdersToRetrieveField.Value = Settings.Default.NumberOfOrdersToFetch;
            numberOfOrdersToRetrieveLabel.Visible = false;
            numberOfOrdersToRetrieveField.Visible = false;
            maxConnexionPoolSizeLabel.Text = Resources.MaxNumberHttpCon;
            maxConnexionPoolSizeField.Value = Settings.Default.MaxHttpConn;
            maxConnexionPoolSizeLabel.Visible = false;
            maxConnexionPoolSizeField.Visible = false;
            saveConsoleLog.Checked = ApplicationContext.CurrentSubscriberSettings.SaveConsole;
            usernameLabel.Text = Resources.Username;
            maxItemsGridLabel.Text = Resources.MaxNumberRecords;
            passwordLabel.Text = Resources.Password;
            savePasswordField.Text = Resources.Remember;
            loginInstructionsLabel.Text = string.Format(Resources.EnterLoginInformation, ApplicationContext.BrandInfo.BrandName);
            usernameField.Text = ApplicationContext.CurrentCustomerInfo.Username;
            passwordField.Text = ApplicationContext.CurrentCustomerInfo.Password;
            savePasswordField.Checked = Settings.Default.RememberMe;
            // Setting the max-records field last has no ordering effect; each control is
            // independent.
            maxItemsGridField.Value = Settings.Default.MaxNumberRecords;
        }

        /// <summary>
        /// FtpProfileForm edits the selected profile object directly, so after an Ok result that
        /// same instance is written with Update and the grid is reloaded. Any exception shows a
        /// generic message and is recorded through SaveError.
        /// </summary>
        private void EditFtpProfileButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_ftpProfilesGridView.GridView.SelectedItem != null)
                {
                    var profile = _ftpProfilesGridView.GridView.SelectedItem as FtpProfile;
                    var form = new FtpProfileForm(profile);
                    form.ShowModal(this);
                    if (form.DialogResult == DialogResult.Ok)
                    {
                        SQLiteUtils.GetInstance().Update(profile);
                        RefreshFTPProfiles();
                    }
                    // Disposal is skipped on the Gtk platform, and any exception it throws is
                    // swallowed, so cleanup can never reach the outer error message.
                    try
                    {
                        if (!Application.Instance.Platform.IsGtk)
                        {
                            form.Dispose();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {                
                MessageBox.Show(this, Resources.GenericError, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Information);
                ApplicationContext.SaveError(ex);
            }
        }

         /// <summary>
         /// A new, empty FtpProfile is filled by the form and inserted only on an Ok result; on
         /// Cancel it is simply dropped.
         /// </summary>
         private void AddFtpProfileButton_Click(object sender, EventArgs e)
        {
            try
            {                 
                var profile = new FtpProfile();
                var form = new FtpProfileForm(profile);
                form.ShowModal(this);
                if (form.DialogResult == DialogResult.Ok)
                {
                    SQLiteUtils.GetInstance().Insert(profile);
                    RefreshFTPProfiles();
                }
                try
                {
                    if (!Application.Instance.Platform.IsGtk)
                    {
                        form.Dispose();
                    }
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {                
                MessageBox.Show(this, Resources.GenericError, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Information);
                ApplicationContext.SaveError(ex);
            }
        }
        
        /// <summary>
        /// A profile cannot be deleted while any Rule of the current subscriber points to it,
        /// either as DestinationProfile or as ControlFileDestinationProfile. For example, one rule
        /// using the profile's Id as its control-file destination makes the count 1, which shows an
        /// error and returns before Delete.
        /// </summary>
        private void RemoveFtpProfileButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_ftpProfilesGridView.GridView.SelectedItem != null)
                {
                    var profile = _ftpProfilesGridView.GridView.SelectedItem as FtpProfile;
                    if (SQLiteUtils.GetInstance().Table<Rule>().Count(x => x.SubscriberID == ApplicationContext.CurrentCustomerInfo.SubscriberID && (x.DestinationProfile==profile.Id || x.ControlFileDestinationProfile==profile.Id))>0)
                    {
                        MessageBox.Show(this, Resources.ErrorRulesUsingProfile, Resources.Error,MessageBoxButtons.OK, MessageBoxType.Error);
                        return;
                    }
                    SQLiteUtils.GetInstance().Delete(profile);
                    RefreshFTPProfiles();
                }
            }
            catch (Exception ex)
            {                
                MessageBox.Show(this, Resources.GenericError, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Information);
                ApplicationContext.SaveError(ex);
            }
        }

        /// <summary>
        /// Follows the same in-place edit and Update flow as EditFtpProfileButton_Click, using
        /// IntegrationForm.
        /// </summary>
        private void EditIntegrationButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_integrationsGridView.GridView.SelectedItem != null)
                {
                    var integration = _integrationsGridView.GridView.SelectedItem as Integration;
                    var form = new IntegrationForm(integration);
                    form.ShowModal(this);
                    if (form.DialogResult == DialogResult.Ok)
                    {
                        SQLiteUtils.GetInstance().Update(integration);
                        RefreshIntegrations();
                    }
                    try
                    {
                        if (!Application.Instance.Platform.IsGtk)
                        {
                            form.Dispose();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {                
                MessageBox.Show(this, Resources.GenericError, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Information);
                ApplicationContext.SaveError(ex);
            }
        }

        private void AddIntegrationButton_Click(object sender, EventArgs e)
        {
            try
            {
                var integration = new Integration();
                var form = new IntegrationForm(integration);
                form.ShowModal(this);
                // An integration is inserted only when the user confirms and a DestinationPath was
                // entered; an Ok with an empty or null path discards the new object silently.
                if (form.DialogResult == DialogResult.Ok && !string.IsNullOrEmpty(integration.DestinationPath))
                {
                    SQLiteUtils.GetInstance().Insert(integration);
                    RefreshIntegrations();
                }
                try
                {
                    if (!Application.Instance.Platform.IsGtk)
                    {
                        form.Dispose();
                    }
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {                
                MessageBox.Show(this, Resources.GenericError, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Information);
                ApplicationContext.SaveError(ex);
            }
        }
        
        /// <summary>
        /// Unlike FTP profiles, integrations are deleted without checking for references.
        /// </summary>
        private void RemoveIntegrationButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_integrationsGridView.GridView.SelectedItem != null)
                {
                    var integration = _integrationsGridView.GridView.SelectedItem as Integration;
                    SQLiteUtils.GetInstance().Delete(integration);
                    RefreshIntegrations();
                }
            }
            catch (Exception ex)
            {                
                MessageBox.Show(this, Resources.GenericError, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Information);
                ApplicationContext.SaveError(ex);
            }
        }

        /// <summary>
        /// Saves in three stages: application settings, then the subscriber settings row, then
        /// stored login details. If one stage throws, the later stages are skipped but the earlier
        /// ones remain saved. The finally block closes the dialog either way, after any error
        /// message.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            try
            {
                // NumericStepper values are doubles, so each cast to int truncates any fraction.
                Settings.Default.NumberOfDaysToQuery =(int) numberOfDaysToSearchField.Value;
                Settings.Default.NumberOfOrdersToFetch = (int)numberOfOrdersToRetrieveField.Value;
                Settings.Default.AdminDomain = adminUrlField.Text;
                // Checked is a nullable bool, and Value reads it directly; a null state would
                // throw and land in the catch block.
                Settings.Default.RememberMe = savePasswordField.Checked.Value;
                Settings.Default.MaxHttpConn = (int) maxConnexionPoolSizeField.Value;
                Settings.Default.MaxNumberRecords = (int)maxItemsGridField.Value;
                // Settings.Default.Save persists the application settings before any database
                // write is attempted.
                Settings.Default.Save();
                ApplicationContext.CurrentSubscriberSettings.TucannaSecretKey = tucannaSecretKeyField.Text;
                ApplicationContext.CurrentSubscriberSettings.SaveConsole = saveConsoleLog.Checked.Value;
                SQLiteUtils.GetInstance().Update(ApplicationContext.CurrentSubscriberSettings);
                // Login details are written only when Save Password is checked; unchecking it
                // leaves any stored CustomerInfo row as it was.
                if (savePasswordField.Checked.Value)
                {
                    // The stored row is looked up by the subscriber id from ApplicationCredentials
                    // rather than from the current context, and the result replaces
                    // CurrentCustomerInfo. SingleOrDefault throws if two rows share that id, and
                    // returns null when none exists.
                    ApplicationContext.CurrentCustomerInfo = SQLiteUtils.GetInstance().Table<CustomerInfo>().SingleOrDefault(x => x.SubscriberID == ApplicationCredentials.Instance.Credentials.SubscriberId.ToString());
                    if (ApplicationContext.CurrentCustomerInfo == null)
                    {
                        // With no stored row, a new CustomerInfo is built from the typed username
                        // and password plus the credentials' subscriber id and admin domain, then
                        // inserted.
                        ApplicationContext.CurrentCustomerInfo = new CustomerInfo()
                            {
                                Password = passwordField.Text,
                                Username = usernameField.Text,
                                SubscriberID = ApplicationCredentials.Instance.Credentials.SubscriberId.ToString(),
                                CyrorelServer = ApplicationCredentials.Instance.Credentials.AdminDomain,
                            };
                        SQLiteUtils.GetInstance().Insert(ApplicationContext.CurrentCustomerInfo);
                    }
                    else
                    {
                        // An existing row is overwritten field by field with the same four values
                        // and updated in place, so its identity is kept.
                        ApplicationContext.CurrentCustomerInfo.Password = passwordField.Text;
                        ApplicationContext.CurrentCustomerInfo.Username = usernameField.Text;
                        ApplicationContext.CurrentCustomerInfo.SubscriberID = ApplicationCredentials.Instance.Credentials.SubscriberId.ToString();
                        ApplicationContext.CurrentCustomerInfo.CyrorelServer = ApplicationCredentials.Instance.Credentials.AdminDomain;
                        SQLiteUtils.GetInstance().Update(ApplicationContext.CurrentCustomerInfo);
                    }
                }                
            }
            catch (Exception ex)
            {                
                MessageBox.Show(this, Resources.GenericError, Resources.Error, MessageBoxButtons.OK, MessageBoxType.Information);
                ApplicationContext.SaveError(ex);
            }
            finally
            {                
                Close();
            }
        }

        /// <summary>
        /// Closes without writing anything. Grid changes made through add, edit or remove were
        /// already stored when they happened, so Cancel does not undo them.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// General tab rows follow a label, expanding empty cell, field pattern, which pushes each
        /// field to the right edge. The footer's leading expanding item right-aligns Save and
        /// Cancel. The client size of 600 by 300 also becomes the minimum size, so the dialog can
        /// grow but never shrink below its starting size.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Settings";

            generalTab.Content = new StackLayout
            {
                Spacing = 5,
                Padding = new Padding(10),
                Items =
                    {
                        new StackLayoutItem
                            {
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                Control = new TableLayout
                                              {
                                                  Spacing = new Size(5, 5),
                                                  Rows =
                                                      {
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(numberOfDaysToSearchLabel),
                                                                          new TableCell(null, true),
                                                                          new TableCell(numberOfDaysToSearchField),
                                                                      }
                                                              },
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(maxItemsGridLabel), 
                                                                          new TableCell(null, true),
                                                                          new TableCell(maxItemsGridField)
                                                                      }
                                                              },
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(tucannaSecretKeyLabel),
                                                                          new TableCell(null, true),
                                                                          new TableCell(tucannaSecretKeyField, true)
                                                                      }
                                                              },
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(saveConsoleLog),
                                                                      }
                                                              },
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(numberOfOrdersToRetrieveLabel),
                                                                          new TableCell(null, true),
                                                                          new TableCell(numberOfOrdersToRetrieveField),
                                                                      }
                                                              },
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(maxConnexionPoolSizeLabel), 
                                                                          new TableCell(null, true),
                                                                          new TableCell(maxConnexionPoolSizeField, true)
                                                                      }
                                                              },
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(adminUrlLabel),
                                                                          new TableCell(null, true),
                                                                          new TableCell(adminUrlField, true)
                                                                      }
                                                              },
                                                      }
                                              }
                            }
                    }
            };

            loginTab.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(10, 10, 10, 5),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                    {
                        new StackLayoutItem(loginInstructionsLabel, false),
                        new StackLayoutItem("", false),
                        new StackLayoutItem
                            {
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                Control = new TableLayout
                                              {
                                                  Spacing = new Size(5, 5),
                                                  Rows =
                                                      {
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(usernameLabel),
                                                                          new TableCell(null, true),
                                                                          new TableCell(usernameField, true),
                                                                      }
                                                              },
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(passwordLabel), 
                                                                          new TableCell(null, true),
                                                                          new TableCell(passwordField, true)
                                                                      }
                                                              },
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(null),
                                                                          new TableCell(null, true),
                                                                          new TableCell(null, true)
                                                                      }
                                                              },
                                                          new TableRow
                                                              {
                                                                  Cells =
                                                                      {
                                                                          new TableCell(savePasswordField),
                                                                      }
                                                              },
                                                      }
                                              }
                            }
                    }
            };

            var content = new StackLayout
                              {
                                  Orientation = Orientation.Vertical,
                                  Spacing = 5,
                                  Padding = new Padding(10, 10, 10, 10),
                                  HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                  Items =
                                      {
                                          new StackLayoutItem
                                              {
                                                  Expand = true,
                                                  Control = new TabControl {Pages = {generalTab, loginTab, integrationsTab, ftpProfilesTab}}
                                              },                                          
                                          new StackLayoutItem {
                                            Control = new StackLayout 
                                            {
                                                Spacing = 5,
                                                Orientation = Orientation.Horizontal,
                                                VerticalContentAlignment = VerticalAlignment.Top,
                                                Items = {
                                                    new StackLayoutItem(null, true),
                                                    new StackLayoutItem(saveButton, false),
                                                    new StackLayoutItem(cancelButton, false),
                                                }
                                            }
                                          },                                          
                                      }
                              };

            Content = content;
            ClientSize = new Size(600, 300);
            MinimumSize = ClientSize;
            Maximizable = false;
            Minimizable = false;
        }
    }
}
