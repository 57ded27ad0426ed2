/*
 * Main window of an Eto.Forms desktop tool. It shows download rules, processed items and queued
 * items in three grids, runs processing on a background thread and writes progress to a console
 * text area. The constructor builds and wires the controls and creates a timer that starts
 * disabled. OnShown either opens a login dialog or calls LoadData directly. The dialog's close
 * handler subscribes to SignalR signals, loads data and arms the timer. ProcessItems is reached
 * from the Process button, the timer and SignalR signals, and its worker's status events are
 * marshalled back to the UI thread to refresh the grids. Rule edits, rule order and requeue flags
 * are written through SQLiteUtils.GetInstance(), and the grids are reloaded from it filtered by
 * the current subscriber.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Ellalix.Cyrorel.Tools.AWI.Communication.SignalR;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.UI.Controls;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Microsoft.AspNet.SignalR.Client;


namespace Ellalix.Cyrorel.Tools.AWI.UI
{
    /// <summary>
    /// MainForm from interface
    /// </summary>
    public class MainForm : Form
    {
        #region Fields

        #region Private Fields

        /// <summary>
        /// Grid for download rules; its toolbar buttons are wired to the add, edit, remove and move
        /// handlers in the constructor. The other two grids hide their toolbars.
        /// </summary>
        private readonly EnhancedGridView _rulesGridView = new EnhancedGridView();
        private readonly EnhancedGridView _processedItemsGridView = new EnhancedGridView(false);
        private readonly EnhancedGridView _queuedItemsGridView = new EnhancedGridView(false);
        /// <summary>
        /// Thread of the most recent ProcessItems call. Each call assigns a new thread here, so
        /// process_StatusChanged and KillApp only ever check the latest run's ThreadState.
        /// </summary>
        private Thread _processThread;
        /// <summary>
        /// Fires ProcessItems on the UI thread. It is created disabled and armed later through
        /// Change.
        /// </summary>
        private readonly System.Threading.Timer _timer;
        /// <summary>
        /// 1000 * 60 * 60 = 3,600,000 ms, one hour. Every Change call except the pause in
        /// ProcessItems uses it as both due time and period.
        /// </summary>
        private readonly int intervalInMiliseconds = 1000 * 60 * 60;

        /// <summary>
        /// Sort direction flags, one per grid. Each header click sorts with the current value and
        /// then flips it, so the first click sorts ascending and the second descending.
        /// </summary>
        public bool _ascendingRule = true;
        public bool _ascendingQueued = true;
        public bool _ascendingProcessed = true;

        #endregion Private Fields

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MainForm"/> class.
        /// </summary>
        /// <param name="helper">The helper.</param>
        public MainForm(IPlatformUtils helper = null)
        {
            // Must run first, because every later line uses controls that InitializeComponent
            // creates.
            InitializeComponent();
            // The helper is optional and may be null when the form is created with no argument.
            ApplicationContext.PlatformHelper = helper;

            //Set main title and icon
            Title = Resources.AWI + @" - V" + ApplicationContext.GetAppVersion();
            // Icon is read from an embedded manifest resource by its full resource name, so
            // renaming or moving the .ico changes the stream this returns.
            this.Icon = new Icon(this.GetType().Assembly.GetManifestResourceStream("Ellalix.Cyrorel.Tools.AWI.Resources.ellalix_a.ico"));

            //clear menu if our menu bar have a custom menu
            if (Platform.Instance.IsWpf || Platform.Instance.IsGtk)
            {
                // On WPF and GTK the menu items are removed. Only the Mac path keeps them, which
                // is why LoadResource touches Menu.Items[0] only on Mac.
                Menu.Items.Clear();
            }

            //Hide brand information until the data is loaded, except in GTK
            if (!Platform.Instance.IsGtk)
            {
                // Stays hidden until LoadData fills the brand labels and sets it visible; on GTK
                // it is shown from the start.
                brandInformationControl.Visible = false;
            }

            //Subscribe events
            this.Closed += QuitCommand_Executed;
            // Closing the window and the Close button both end in KillApp(true).
            closeButton.Click += QuitCommand_Executed;
            processButton.Click += ProcessButton_Click;

            #region Toolbar

            // add some columns for the GridView's columns collection
            _rulesGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.Name,
                DataCell = new TextBoxCell("Name")
            });
            // TextBoxCell binds by property name string, so each name must match a public property
            // of the row type shown in the grid; the compiler does not check it.
            _rulesGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.Type,
                DataCell = new TextBoxCell("Type")
            });
            _rulesGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.DestinationPath,
                DataCell = new TextBoxCell("DestinationPathShow")
            });

            // Double-clicking a cell edits the selected rule. The rules columns are not marked
            // Sortable and no header click handler is attached to this grid.
            _rulesGridView.GridView.CellDoubleClick += GridView_CellDoubleClick;
            _rulesGridView.AddEntryButton.Click += AddRuleButton_Click;
            _rulesGridView.EditEntryButton.Click += EditSelectedRuleButton_Click;
            _rulesGridView.RemoveEntryButton.Click += RemoveEntryButton_Click;
            _rulesGridView.MoveEntryUpButton.Click += MoveEntryUpButton_Click;
            _rulesGridView.MoveEntryDownButton.Click += MoveEntryDownButton_Click;

            // The rules grid becomes the whole content of its tab.
            rulesTabPage.Content = _rulesGridView;

            #endregion Toolbar

            #region queue

            queuedItemsTabPage.Content = _queuedItemsGridView;

            // The queued grid only displays rows; there are no add, edit or remove actions for it.
            _queuedItemsGridView.ShowToolBar = false;

            // These bindings match the properties of QueuedGrid, which refreshQueuedItems builds
            // for each row.
            _queuedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.Rule,
                DataCell = new TextBoxCell("RuleName"),
                Sortable = true
            });

            _queuedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.OrderNumber,
                DataCell = new TextBoxCell("OrderNumber"),
                Sortable = true
            });

            _queuedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.ItemSeq,
                DataCell = new TextBoxCell("OrderItemSeq"),
                Sortable = true
            });

            _queuedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.OrderDate,
                DataCell = new TextBoxCell("OrderDate"),
                Sortable = true
            });

            _queuedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.TotalQuantity,
                DataCell = new TextBoxCell("Quantity"),
                Sortable = true
            });

            _queuedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.ReleaseType,
                DataCell = new TextBoxCell("QueuType"),
                Sortable = true
            });

            _queuedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.QueuedDate,
                DataCell = new TextBoxCell("Date"),
                Sortable = true
            });

            // The queued header handler casts every DataCell to TextBoxCell, which holds because
            // each queued column added above uses one.
            _queuedItemsGridView.GridView.ColumnHeaderClick += GridView_ColumnHeaderQueuedClick;

            #endregion queue

            #region Processed Items

            processedItemsTabPage.Content = _processedItemsGridView;

            #region add columns

            // The only editable column. Its CheckBoxCell writes Requeue on the ProcessedItem, and
            // CellEdited/CellClick then persist the row. Header clicks on it do not sort, because
            // the handler only sorts TextBoxCell columns.
            _processedItemsGridView.GridView.Columns.Add(
                new GridColumn
                {
                    HeaderText = Resources.Requeue,
                    DataCell = new CheckBoxCell("Requeue"),
                    Editable = true
                });

            _processedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.ProcessingDate,
                DataCell = new TextBoxCell("Date"),
                Sortable = true
            });

            _processedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.OrderNumber,
                DataCell = new TextBoxCell("OrderNumber"),
                Sortable = true
            });

            _processedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.ItemSeq,
                DataCell = new TextBoxCell("ItemSequence"),
                Sortable = true
            });

            _processedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.OrderDate,
                DataCell = new TextBoxCell("OrderDate"),
                Sortable = true
            });

            _processedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.ProductName,
                DataCell = new TextBoxCell("ProductName"),
                Sortable = true
            });

            _processedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.ItemName,
                DataCell = new TextBoxCell("ItemName"),
                Sortable = true
            });

            _processedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.Rule,
                DataCell = new TextBoxCell("RuleName"),
                Sortable = true
            });

            _processedItemsGridView.GridView.Columns.Add(new GridColumn
            {
                HeaderText = Resources.DestinationPath,
                DataCell = new TextBoxCell("DownloadedToPath"),
                Sortable = true
            });

            // Both handlers write the selected ProcessedItem back to the database, so a ticked
            // Requeue box is saved right away and not only at the next run.
            _processedItemsGridView.GridView.CellEdited += GridView_CellEdited;
            _processedItemsGridView.GridView.CellClick += GridView_CellClick;

            // Sorting works only on the rows currently in DataStore, which refreshProcessedItems
            // replaces on every status change.
            _processedItemsGridView.GridView.ColumnHeaderClick += GridView_ColumnHeaderProcessedClick;

            #endregion add columns

            _processedItemsGridView.ShowToolBar = false;

            #endregion Processed Items

            #region Settings button

            // The settings dialog is opened modally; nothing is refreshed after it closes.
            settingsButton.Click += SettingsButton_Click;

            #endregion Settings button

            #region Interval polling

            // Replaces the English default texts set in InitializeComponent with localized
            // resource strings.
            LoadResource();

            //set current value
            pollingIntervalOptions.SelectedIndex = pollingIntervalOptions.Items.IndexOf(pollingIntervalOptions.Items.SingleOrDefault(x => x.Key == Settings.Default.PollInterval) ??
                                                       pollingIntervalOptions.Items.Last());
            // The saved PollInterval is matched against item keys. SingleOrDefault gives null when
            // nothing matches, for example when the setting is empty, and the last item ("240") is
            // used instead. The handler is subscribed after the initial selection, so setting that
            // selection does not save settings or reset the timer.
            pollingIntervalOptions.SelectedValueChanged += PollingIntervalOptions_SelectedValueChanged;

            #endregion Interval polling

            //Validate server certificates for secure buckets
            ServicePointManager.ServerCertificateValidationCallback +=
                (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            // Due time -1 keeps the timer off until Change is called from LoginDialog_Closed or
            // PollingIntervalOptions_SelectedValueChanged. The callback runs on a thread-pool
            // thread, so it invokes onto the UI thread, because ProcessItems reads the grid and
            // changes controls.
            _timer = new System.Threading.Timer(
                (state) =>
                {
                    // Invoke blocks the timer thread until ProcessItems returns. That is short,
                    // because ProcessItems only starts the worker thread.
                    Eto.Forms.Application.Instance.Invoke(
                    new Action(() =>
                    {
                        ProcessItems();
                    }));
                }, null, -1, intervalInMiliseconds);
        }

        #endregion Constructors

        /// <summary>
        /// Persists the clicked processed row. If the sender is not a GridView, it falls back to
        /// SaveRequeue, which writes every row whose Requeue flag is set.
        /// </summary>
        private void GridView_CellClick(object sender, GridCellMouseEventArgs e)
        {
            var gridView = sender as GridView;
            if (gridView != null)
            {
                var selectedItem = gridView.SelectedItem as ProcessedItem;
                if (selectedItem != null)
                {
                    SQLiteUtils.GetInstance().Update(selectedItem);
                }
            }
            else
            {
                SaveRequeue();
            }
        }

        /// <summary>
        /// The property name to sort by is read from the column's PropertyBinding&lt;string&gt;.
        /// Non-text columns such as the Requeue checkbox are skipped and leave the direction flag
        /// unchanged.
        /// </summary>
        private void GridView_ColumnHeaderProcessedClick(object sender, GridColumnEventArgs e)
        {
            var column = e.Column.DataCell as TextBoxCell;
            if (column != null)
            {
                _processedItemsGridView.SortData<ProcessedItem>((((PropertyBinding<string>) column.Binding).Property),
                    _ascendingProcessed);
                _ascendingProcessed = !_ascendingProcessed;
            }
        }

        /// <summary>
        /// Uses direct casts, so a column whose DataCell is not a TextBoxCell with a
        /// PropertyBinding&lt;string&gt; would throw here.
        /// </summary>
        private void GridView_ColumnHeaderQueuedClick(object sender, GridColumnEventArgs e)
        {
            _queuedItemsGridView.SortData<QueuedGrid>((((PropertyBinding<string>)((TextBoxCell)e.Column.DataCell).Binding).Property),
                    _ascendingQueued);
            _ascendingQueued = !_ascendingQueued;
        }

        /// <summary>
        /// Same sort pattern for rules, toggling _ascendingRule after each sort.
        /// </summary>
        private void GridView_ColumnHeaderClick(object sender, GridColumnEventArgs e)
        {
            _rulesGridView.SortData<Rule>((((PropertyBinding<string>) ((TextBoxCell) e.Column.DataCell).Binding).Property), _ascendingRule);
            _ascendingRule = !_ascendingRule;
        }

        /// <summary>
        /// Delegates to the edit handler only when at least one row is selected; that handler
        /// checks SelectedItem again.
        /// </summary>
        private void GridView_CellDoubleClick(object sender, GridCellMouseEventArgs e)
        {
            if (_rulesGridView.GridView.SelectedRows.Count() > 0)
            {
                EditSelectedRuleButton_Click(sender, e);
            }
        }

        #region Private Methods

        #region Events

        /// <summary>
        /// Loads the resource.
        /// </summary>
        private void LoadResource()
        {
            // Button, label and tab texts come from resources. The queued tab keeps the text set
            // in InitializeComponent.
            processButton.Text = Resources.Process;
            closeButton.Text = Resources.Close;
            minutesLabel.Text = Resources.Minutes;
            pollEveryLabel.Text = Resources.PollEvery;
            processedItemsTabPage.Text = Resources.ProcessedItems;
            rulesTabPage.Text = Resources.DownloadRules;

            if (Platform.Instance.IsMac)
            {
                // Expects the Mac menu to have at least one top-level item, because index 0 is
                // read without a check.
                Menu.Items[0].Text = Resources.File;
            }

            settingsButton.Text = Resources.Settings;
        }

        /// <summary>
        /// Saves the requeue.
        /// </summary>
        private void SaveRequeue()
        {
            // Walks the rows currently bound to the grid, which are the ProcessedItem objects from
            // the last refresh. Only rows with Requeue true are updated; unticked rows are not
            // written here.
            foreach (ProcessedItem item in _processedItemsGridView.GridView.DataStore)
            {
                if (item.Requeue)
                {
                    SQLiteUtils.GetInstance().Update(item);
                }
            }
        }

        /// <summary>
        /// Processes the status changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="StatusChangeEventArgs"/> instance containing the event data.</param>
        private void process_StatusChanged(object sender, StatusChangeEventArgs e)
        {
            // Runs on the worker thread through StatusChanged. Updates are skipped once the latest
            // process thread is being aborted or is aborted. A NullReferenceException raised while
            // invoking is caught and ignored.
            if (_processThread != null && _processThread.ThreadState != ThreadState.AbortRequested && _processThread.ThreadState != ThreadState.Aborted)
            {
                try
                {
                    Eto.Forms.Application.Instance.Invoke(new Action(() =>
                    {
                        // Every status change reloads both grids from the database, so processed
                        // and queued rows follow the run's progress.
                        refreshProcessedItems();
                        refreshQueuedItems();
                        //Append message on displayed console
                        if (!string.IsNullOrEmpty(e.Message))
                        {
                            consoleArea.Append(e.Message, true);
                        }

                        // Writing to the console log happens only when the subscriber's
                        // SaveConsole setting is on. Any exception from it is swallowed, so the
                        // on-screen console still updates.
                        if (ApplicationContext.CurrentSubscriberSettings.SaveConsole && !string.IsNullOrEmpty(e.Message))
                        {
                            try
                            {
                                //Append message on log
                                ApplicationContext.SaveConsoleLog(e.Message);
                            }
                            catch { }
                        }
                    }));
                }
                catch (NullReferenceException)
                {
                }
            }
        }

        /// <summary>
        /// ordernumber and orderItemSeq are passed unchanged to Core.ProcessItems.Process. signalR
        /// is true only for SignalR-triggered calls: those show no message box, leave the timer and
        /// Process button untouched, and skip the re-enabling in finally.
        /// </summary>
        private void ProcessItems(int? ordernumber = null, int? orderItemSeq = null, bool signalR = false)
        {
            // With no rules in the grid, nothing is started. Only button and timer runs show a
            // warning.
            if (_rulesGridView.GridView.DataStore.Count() == 0)
            {
                if (!signalR)
                {
                    //Show warning message
                    MessageBox.Show(this, Resources.NoRuleFound, Resources.Error,
                        MessageBoxButtons.OK);
                }

                return;
            }

            // Writes requeue flags ticked in the grid before the worker starts, so the run sees
            // them in the database.
            SaveRequeue();

            if (!signalR)
            {

                // Pauses the timer during a manual or timed run and blocks a second click. The
                // finally block restarts the timer through
                // PollingIntervalOptions_SelectedValueChanged, so the next timed run is one full
                // hour after this run ends.
                _timer.Change(-1, 99999999);
                processButton.Enabled = false;
            }
            //set thread
            _processThread = new Thread(() =>
            {
                try
                {
                    // A fresh processor per run. StatusChanged is subscribed before Process so the
                    // earliest messages reach the UI. Process runs synchronously on this worker
                    // thread.
                    var items = new Core.ProcessItems();
                    items.StatusChanged += process_StatusChanged;
                    items.Process(ordernumber, orderItemSeq, signalR);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // An error is reported only when the latest process thread is not being
                        // aborted. A TaskCanceledException raised by the invoke is ignored.
                        if (_processThread.ThreadState != ThreadState.AbortRequested &&
                            _processThread.ThreadState != ThreadState.Aborted)
                        {
                            try
                            {
                                Eto.Forms.Application.Instance.Invoke(new Action(() =>
                                    {
                                        // Builds a console line of the form "[short date HH:mm:ss]
                                        // " followed by the localized error text with ex.Message
                                        // and a CRLF, matching the other console lines in this
                                        // form.
                                        var message = "[" + DateTime.Now.ToShortDateString() + " " +
                                                      DateTime.Now.ToString("HH:mm:ss") + "] " +
                                                      string.Format(Resources.AnErrorHasOccurred, ex.Message) + "\r\n";

                                        if (this != null && consoleArea != null)
                                        {
                                            consoleArea.Append(message, true);
                                        }

                                        // Records the full exception; the console line shows only
                                        // its message.
                                        ApplicationContext.SaveError(ex);
                                    }
                                ));
                            }
                            catch (NullReferenceException)
                            {
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
                finally //reestable controls
                {
                    // Only non-SignalR runs disabled the button and paused the timer, so only they
                    // restore them.
                    if (!signalR)
                    {

                        try
                        {
                            Eto.Forms.Application.Instance.Invoke(new Action(() =>
                                {
                                    // Calling the dropdown handler with null arguments saves the
                                    // current interval, re-arms the timer for one hour and logs
                                    // the next run time.
                                    processButton.Enabled = true;
                                    //Set timer
                                    PollingIntervalOptions_SelectedValueChanged(null, null);
                                }
                            ));
                        }
                        catch (NullReferenceException)
                        {
                        }
                    }
                }
            });
            // Starts the worker; ProcessItems returns immediately after this line.
            _processThread.Start();
        }

        #endregion Events

        #region Methods

        /// <summary>
        /// Loads the form data.
        /// </summary>
        private void LoadData()
        {
            // Needed to build the embedded logo resource name from the assembly name.
            var assembly = typeof(MainForm).Assembly;

            //Default image for press ero
            if (ApplicationContext.BrandInfo.BrandId ==
                Guid.Parse("125B9B5E-C42A-4E7F-8BF7-1046C455800C"))
            {
                // For the brand with this fixed id, the logo comes from the embedded resource
                // "<assembly name>.Resources.cyrorelLogo.png". Every other brand uses
                // ApplicationContext.BrandLogo.
                var name = assembly.GetName().Name;
                brandLogo.Image = Bitmap.FromResource(name + ".Resources.cyrorelLogo.png");
            }
            else
            {
                brandLogo.Image = ApplicationContext.BrandLogo;
            }


            // Brand texts come from ApplicationContext.BrandInfo, which must be loaded before
            // LoadData runs.
            supportPhoneLabel.Text = ApplicationContext.BrandInfo.TechSupportPhone;
            supportEmailLabel.Text = ApplicationContext.BrandInfo.TechSupportEmail;
            brandLabel.Text = ApplicationContext.BrandInfo.BrandName;

            //adjust db tables
            ApplicationContext.AdjustDatabase();

            // Shown only after the labels are filled, because GTK does not update them through
            // binding.
            brandInformationControl.Visible = true;//GTK is not using binding correctly

            // AdjustDatabase runs before these queries so the tables match what they read. The
            // three grids are then loaded, and the call below arms the timer for one hour.
            refreshProcessedItems();
            refreshRules();
            refreshQueuedItems();

            PollingIntervalOptions_SelectedValueChanged(null, null);//set timer
        }

        /// <summary>
        /// Refreshes the rules.
        /// </summary>
        private void refreshRules()
        {
            // Shows only the current subscriber's rules, sorted by Order. ToList gives a
            // List<Rule>, which the move handlers rely on when they cast DataStore to IList<Rule>.
            _rulesGridView.GridView.DataStore =
                SQLiteUtils.GetInstance().Table<Rule>()
                    .Where(r => r.SubscriberID.Equals(ApplicationContext.CurrentCustomerInfo.SubscriberID))
                    .OrderBy(r => r.Order)
                    .ToList();
        }

        /// <summary>
        /// Refreshes the processed items.
        /// </summary>
        private void refreshProcessedItems()
        {
            // All matching rows are loaded by ToList, and then only the first maxRecords are
            // shown. The order is newest Date first, then OrderNumber, then ItemSequence.
            // DataStore receives the lazy Take sequence over that list.
            int maxRecords = Settings.Default.MaxNumberRecords;

            _processedItemsGridView.GridView.DataStore = SQLiteUtils.GetInstance()
                                                                    .Table<ProcessedItem>()
                                                                    .Where(i => i.SubscriberID == ApplicationContext.CurrentCustomerInfo.SubscriberID)
                                                                    .OrderByDescending(i => i.Date)
                                                                    .ThenBy(i => i.OrderNumber)
                                                                    .ThenBy(i => i.ItemSequence)
                                                                    .ToList().Take(maxRecords);
        }

        private void refreshQueuedItems()
        {
            // Pairs every pending item with every rule and keeps pairs where the item's RuleId
            // equals the rule's Id and the item belongs to the current subscriber, so items with
            // no matching rule are not listed. Rows are ordered newest first, then by order number
            // and item sequence. They become QueuedGrid objects in memory after AsEnumerable, with
            // QueuType taken from the rule's ReleaseType description.
            _queuedItemsGridView.GridView.DataStore = SQLiteUtils.GetInstance()
                .Table<PendingItem>()
                .SelectMany(i => (SQLiteUtils.GetInstance()
                .Table<Rule>()), (i, r) => new { i, r })
                .Where(a => a.i.SubscriberId == ApplicationContext.CurrentCustomerInfo.SubscriberID &&
                         a.i.RuleId == a.r.Id)
                         .OrderByDescending(a => a.i.Date)
                         .ThenBy(a => a.i.OrderNumber)
                         .ThenBy(a => a.i.OrderItemSeq)
                         .Select(s => new
                         {
                             RuleName = s.r.Name,
                             OrderNumber = s.i.OrderNumber,
                             OrderItemSeq = s.i.OrderItemSeq,
                             OrderDate = s.i.OrderDate,
                             Quantity = s.i.Quantity,
                             Date = s.i.Date,
                             QueuType = s.r.ReleaseType.GetDescription()
                         })
                         .AsEnumerable()
                         .Select(r =>
                     new QueuedGrid
                     {
                         RuleName = r.RuleName,
                         OrderNumber = r.OrderNumber,
                         OrderItemSeq = r.OrderItemSeq,
                         OrderDate = r.OrderDate,
                         Quantity = r.Quantity,
                         Date = r.Date,
                         QueuType = r.QueuType
                     }).ToList();
        }

        #endregion Methods

        #endregion Private Methods

        #region Overridden methods

        /// <summary>
        /// Raises the Shown event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected override void OnShown(EventArgs e)
        {         
            // An empty SubscriberId means no one is logged in. ShowModal blocks until the dialog
            // closes, and LoginDialog_Closed then either quits or loads data and starts the timer.
            // The dialog is disposed except on GTK, and any exception from showing it is ignored.
            if (ApplicationCredentials.Instance.Credentials.SubscriberId == Guid.Empty)
            {
                //Show login dialog to prevent trying load the main windows
                try
                {
                    var loginDialog = new LoginDialog();
                        loginDialog.Closed += LoginDialog_Closed;

                    loginDialog.ShowModal(this);

                    try
                    {
                        if(!Platform.Instance.IsGtk)
                            loginDialog.Dispose();

                    }
                    catch { }//Ignore losded controls

                }
                catch
                {
                }
            }
            else
            {
                // Already logged in: data is loaded directly. The SignalR subscriptions and timer
                // setup in LoginDialog_Closed do not run on this path; the timer is armed by
                // LoadData.
                LoadData();
            }

            base.OnShown(e);
        }

        /// <summary>
        /// Opens RuleForm on the selected Rule object itself. Only an Ok result is saved and the
        /// grid reloaded. The form is disposed except on GTK, and any failure shows a generic error
        /// and is logged.
        /// </summary>
        private void EditSelectedRuleButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_rulesGridView.GridView.SelectedItem != null)
                {
                    var selectedItem = _rulesGridView.GridView.SelectedItem as Rule;
                    var form = new RuleForm(selectedItem);
                    form.ShowModal(this);
                    if (form.DialogResult == DialogResult.Ok)
                    {
                        SQLiteUtils.GetInstance().Update(selectedItem);
                        refreshRules();
                    }

                    try
                    {
                        if (!Platform.Instance.IsGtk)
                            form.Dispose();

                    }
                    catch { }//Ignore losded controls
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Resources.GenericError, Resources.Error,
                    MessageBoxButtons.OK);
                ApplicationContext.SaveError(ex);
            }
        }

        private void AddRuleButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The new Rule is filled by RuleForm and inserted only on Ok. Its Order is
                // computed from every stored rule, not only the current subscriber's.
                var newRule = new Rule();
                var form = new RuleForm(newRule);
                form.ShowModal(this);
                if (DialogResult.Ok == form.DialogResult)
                {
                    // A new rule is appended after all existing rows. Order is one above the highest
                    // stored Order, for example 0 for the first rule and 3 when the highest is 2.
                    newRule.Order = SQLiteUtils.GetInstance().Table<Rule>().ToList().Select(r => r.Order + 1).DefaultIfEmpty(0).Max();
                    SQLiteUtils.GetInstance().Insert(newRule);
                    refreshRules();
                }

                try
                {
                    if (!Platform.Instance.IsGtk)
                        form.Dispose();

                }
                catch { }//Ignore losded controls
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Resources.GenericError, Resources.Error,
                    MessageBoxButtons.OK);
                ApplicationContext.SaveError(ex);
            }
        }

        /// <summary>
        /// Moves the selected rule one place down. The list is a copy of the grid's rules; after
        /// the move, every rule in it gets Order equal to its new index and is updated. Example:
        /// A(0), B(1), C(2) with B selected becomes A(0), C(1), B(2).
        /// </summary>
        private void MoveEntryDownButton_Click(object sender, EventArgs e)
        {
            try
            {

                if (_rulesGridView.GridView.SelectedItem != null)
                {
                    var selectedItem = _rulesGridView.GridView.SelectedItem as Rule;
                    if (selectedItem != null)
                    {
                        var rules = (_rulesGridView.GridView.DataStore as IList<Rule>).ToList();
                        var currentIndex = rules.IndexOf(selectedItem);

                        // The last row cannot move down; then nothing is written.
                        if (currentIndex < rules.Count() - 1)// the last item can not go down 
                        {
                            rules.RemoveAt(currentIndex);
                            rules.Insert(currentIndex + 1, selectedItem);

                            for (int i = 0; i < rules.Count(); i++)
                            {
                                rules[i].Order = i;
                                SQLiteUtils.GetInstance().Update(rules[i]);
                            }
                            refreshRules();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Resources.GenericError, Resources.Error,
                    MessageBoxButtons.OK);
                ApplicationContext.SaveError(ex);
            }
        }

        /// <summary>
        /// Moves the selected rule one place up with the same renumbering. Example: A(0), B(1),
        /// C(2) with C selected becomes A(0), C(1), B(2).
        /// </summary>
        private void MoveEntryUpButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_rulesGridView.GridView.SelectedItem != null)
                {
                    var selectedItem = _rulesGridView.GridView.SelectedItem as Rule;
                    if (selectedItem != null)
                    {
                        var rules = (_rulesGridView.GridView.DataStore as IList<Rule>).ToList();
                        var currentIndex = rules.IndexOf(selectedItem);

                        // The first row cannot move up; then nothing is written.
                        if (currentIndex > 0) // the first item can not go up 
                        {
                            rules.RemoveAt(currentIndex);
                            rules.Insert(currentIndex - 1, selectedItem);

                            for (int i = 0; i < rules.Count(); i++)
                            {
                                rules[i].Order = i;
                                SQLiteUtils.GetInstance().Update(rules[i]);
                            }
                            refreshRules();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Resources.GenericError, Resources.Error,
                    MessageBoxButtons.OK);
                ApplicationContext.SaveError(ex);
            }
        }

        /// <summary>
        /// Deletes the selected rule and reloads the grid. The remaining rules keep their Order
        /// values, so gaps can appear, but sorting by Order still keeps their relative order; the
        /// next move renumbers them to 0..n-1.
        /// </summary>
        private void RemoveEntryButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_rulesGridView.GridView.SelectedItem != null)
                {
                    var selectedItem = _rulesGridView.GridView.SelectedItem as Rule;

                    SQLiteUtils.GetInstance().Delete(selectedItem);
                    refreshRules();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Resources.GenericError, Resources.Error,
                    MessageBoxButtons.OK);
                ApplicationContext.SaveError(ex);
            }
        }

        /// <summary>
        /// A manual run: it warns when there are no rules, pauses the timer and disables this
        /// button until the run ends.
        /// </summary>
        private void ProcessButton_Click(object sender, EventArgs e)
        {
            ProcessItems();
        }

        /// <summary>
        /// Runs when the login dialog closes. An empty SubscriberId after closing means login was
        /// cancelled, and the app quits.
        /// </summary>
        private void LoginDialog_Closed(object sender, EventArgs e)
        {
            if (ApplicationCredentials.Instance.Credentials.SubscriberId == Guid.Empty)
            {
                //Cancel login
                KillApp(true);
            }
            else
            {
                // Only when the SignalR client is connected are order and order-item signals
                // routed to ProcessItems with signalR true. The console records whether real-time
                // mode is on or off.
                if (CyrorelSignalRClient.IsConnected)
                {
                    CyrorelSignalRClient.OnOrderSignalReceived += new CyrorelSignalRClient.OrderSignalReceived((signal, orderNumber) =>
                        ProcessItems(orderNumber, null, true));
                    CyrorelSignalRClient.OnOrderItemSignalReceived += new CyrorelSignalRClient.OrderItemSignalReceived((signal, orderNumber, orderItemSeq) =>
                        ProcessItems(orderNumber, orderItemSeq, true));

                    consoleArea.Append("[" + DateTime.Now.ToShortDateString() + " " +
                                       DateTime.Now.ToString("HH:mm:ss") + "] " + Resources.RealTimeON + "\r\n", true);
                }
                else
                {
                    consoleArea.Append("[" + DateTime.Now.ToShortDateString() + " " +
                                       DateTime.Now.ToString("HH:mm:ss") + "] " + Resources.RealTimeOFF + "\r\n", true);
                }

                //process data
                LoadData();

                //set timer
                if (!string.IsNullOrEmpty(Settings.Default.PollInterval))
                {
                    var minutes = long.Parse(Settings.Default.PollInterval);
                }

                // This Change runs after LoadData's and replaces it. With a due time of 0, an
                // automatic start runs processing at once and then hourly; otherwise the first run
                // comes after one hour.
                if (ApplicationContext.StartedAutomatically)
                {
                    _timer.Change(0, intervalInMiliseconds);
                }
                else
                {
                    _timer.Change(intervalInMiliseconds, intervalInMiliseconds);
                }
            }
        }

        /// <summary>
        /// Settings the button_ click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void SettingsButton_Click(object sender, EventArgs e)
        {
            // Opens settings modally and disposes the form except on GTK. Errors show a generic
            // message and are logged.
            try
            {
                var settingsForm = new SettingsForm();
                settingsForm.ShowModal(this);

                try
                {
                    if (!Platform.Instance.IsGtk)
                        settingsForm.Dispose();

                }
                catch { }//Ignore losded controls
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Resources.GenericError, Resources.Error,
                   MessageBoxButtons.OK);
                ApplicationContext.SaveError(ex);
            }
        }

        /// <summary>
        /// Pollings the interval options_ selected value changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void PollingIntervalOptions_SelectedValueChanged(object sender, EventArgs e)
        {
            //save settings
            Settings.Default.PollInterval = Convert.ToString(pollingIntervalOptions.SelectedValue);
            // Persists the setting right away so the next start selects the same dropdown item.
            Settings.Default.Save();

            if (!string.IsNullOrEmpty(Settings.Default.PollInterval))
            {
                var minutes = long.Parse(Settings.Default.PollInterval);
            }
            // Restarting the timer here means any dropdown change, or the end of a run, postpones
            // the next timed run to one hour from now.
            _timer.Change(intervalInMiliseconds, intervalInMiliseconds);
            // Logs the expected next run as the current time plus 3,600,000 ms.
            consoleArea.Append("[" + DateTime.Now.ToShortDateString() + " " +
                                       DateTime.Now.ToString("HH:mm:ss") + "] " +
                                       Resources.NextOn + DateTime.Now.AddMilliseconds(intervalInMiliseconds).ToString() + "\r\n", true);
        }

        /// <summary>
        /// Same persistence as GridView_CellClick, triggered after a cell edit such as toggling
        /// Requeue.
        /// </summary>
        private void GridView_CellEdited(object sender, GridViewCellEventArgs e)
        {
            var gridView = sender as GridView;
            if (gridView != null)
            {
                var selectedItem = gridView.SelectedItem as ProcessedItem;
                if (selectedItem != null)
                {
                    SQLiteUtils.GetInstance().Update(selectedItem);
                }
            }
            else
            {
                SaveRequeue();
            }
        }

        /// <summary>
        /// Quits the command_ executed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void QuitCommand_Executed(object sender, EventArgs e)
        {
            // Both window close and the Close button force a full shutdown.
            KillApp(true);
        }

        /// <summary>
        /// Kills the application.
        /// </summary>
        /// <param name="forceKill">if set to <c>true</c> [force kill].</param>
        private void KillApp(bool forceKill = false)
        {
            // Only a thread in exactly the Running state is aborted, and only on WPF. A thread
            // that is sleeping or waiting reports another state and is left alone. Exceptions from
            // Abort are ignored.
            if (_processThread != null && _processThread.ThreadState == ThreadState.Running)
            {
                if (Platform.Instance.IsWpf)
                {
                    //work of WPF
                    //don't work of GTK, GTK doesn't supported
                    try
                    {
                        _processThread.Abort();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Settings are saved before Quit, so the last poll interval is kept.
            Settings.Default.Save();
            Eto.Forms.Application.Instance.Quit();

            if (Platform.Instance.IsGtk && forceKill)
            {
                // On GTK with forceKill, the current thread is aborted after Quit. Both callers in
                // this form pass true.
                Eto.Threading.Thread.CurrentThread.Abort();//Kill all threads to prevent freeze problem
            }
        }

        #endregion Overridden methods

        #region Controls declaration

        #region Menu

        /// <summary>
        /// Holds the About and Quit commands. It is assigned to Menu in InitializeComponent, and
        /// the constructor may clear its items.
        /// </summary>
        private MenuBar menuBar;

        #endregion Menu

        #region BrandInformation

        /// <summary>
        /// Brand header controls. They are created empty in InitializeComponent and filled by
        /// LoadData.
        /// </summary>
        private ImageView brandLogo;
        private Label brandLabel;
        private Label supportEmailLabel;
        private Label supportPhoneLabel;
        private Control brandInformationControl;

        #endregion BrandInformation

        #region Main Tabs

        /// <summary>
        /// Three tabs whose contents are the rules, processed and queued grids set in the
        /// constructor.
        /// </summary>
        private TabControl mainTabControl;
        private TabPage rulesTabPage;
        private TabPage processedItemsTabPage;
        private TabPage queuedItemsTabPage;

        #endregion Main Tabs

        #region Output console

        /// <summary>
        /// Read-only log area. It receives status messages, errors, the real-time on/off line and
        /// next-run times, and each appended line ends with CRLF.
        /// </summary>
        private TextArea consoleArea;

        #endregion Output console

        #region Buttons controls

        #region Poll Interval

        private Label pollEveryLabel;
        /// <summary>
        /// Offers minute values "5" to "240". The selected value is saved as PollInterval, and the
        /// last item is the fallback when the saved value is missing.
        /// </summary>
        private DropDown pollingIntervalOptions;
        private Label minutesLabel;
        private Button settingsButton;

        #endregion Poll Interval

        #region Command Buttons

        /// <summary>
        /// Disabled while a manual or timed run is in progress and re-enabled from the worker's
        /// finally block.
        /// </summary>
        private Button processButton;
        private Button closeButton;

        #endregion Command Buttons

        #endregion Buttons controls

        #endregion Controls declaration

        #region Controls initialization

        /// <summary>
        /// Initialize controls
        /// </summary>
        private void InitializeComponent()
        {
            #region Controls

            #region Menu

            menuBar = new MenuBar();

            menuBar.ApplicationItems.Add(new AboutCommand(), 0);
            menuBar.ApplicationItems.Add(new QuitCommand(), 0);
            #endregion Menu


            #region BrandInformation

            brandLogo = new ImageView();
            brandLabel = new Label { Text = "" };
            brandLabel.Font = new Eto.Drawing.Font(brandLabel.Font.Family, 20, FontStyle.Bold);
            supportEmailLabel = new Label { Text = "" };
            supportPhoneLabel = new Label { Text = "" };

            brandInformationControl = new TableLayout
            {
                Rows = {
                    new TableRow(
                        new TableCell(brandLogo),
                        new TableCell(null, true),
                        new TableCell(
                            new StackLayout {
                                  Orientation = Orientation.Vertical,
                                Items = {null,null,supportEmailLabel,supportPhoneLabel,null}
                            }))
                }
                ,
                Spacing = new Size(10, 10)
            };

            #endregion BrandInformation

            #region Tabs

            #region Tab configuration

            mainTabControl = new TabControl
            {
                TabPosition = DockPosition.Top
            };
            rulesTabPage = new TabPage { Text = "Download Rules" };
            processedItemsTabPage = new TabPage { Text = "Processed Items" };
            queuedItemsTabPage = new TabPage { Text = "Queued Items" };

            mainTabControl.Pages.Add(rulesTabPage);
            mainTabControl.Pages.Add(processedItemsTabPage);
            mainTabControl.Pages.Add(queuedItemsTabPage);

            #endregion Tab configuration

            #endregion Tabs

            #region Output Console

            consoleArea = new TextArea { BackgroundColor = Color.FromArgb(207, 239, 254, 255), ReadOnly = true };
            consoleArea.TextColor = Color.Parse("black");
            consoleArea.Height = 200;
            consoleArea.Wrap = false;

            #endregion Output Console

            #region Button command

            #region Intervals (Polling)

            pollEveryLabel = new Label { Text = "Poll every" };
            pollingIntervalOptions = new DropDown
            {
                Items = {
                    "5", "10", "15", "30", "60", "120", "180", "240"
                }
            };
            minutesLabel = new Label { Text = "minutes" };
            settingsButton = new Button { Text = "Settings" };

            #endregion Intervals (Polling)

            #region Operation Buttons

            processButton = new Button { Text = "Process" };
            closeButton = new Button { Text = "Close" };

            #endregion Operation Buttons

            #endregion Button command

            #endregion Controls

            #region Order Controls

            Menu = menuBar;

            var content = new StackLayout
            {

                Spacing = 5,
                Padding = new Padding(10, 10, 10, 10),
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem { Control = brandInformationControl },
                    new StackLayoutItem {Control = mainTabControl, Expand = true},
                    new StackLayoutItem {Control = consoleArea},
                    new StackLayoutItem {Control =
                        new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 5,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Items =
                            {
                                new StackLayoutItem{Control= null,Expand=true},
                                new StackLayoutItem{Control= settingsButton},
                                new StackLayoutItem{Control= processButton},
                                new StackLayoutItem{Control= closeButton}
                            }
                        }
                    }
                }
            };

            #endregion Order Controls

            #region Control Settings

            brandLogo.Width = 300;
            brandLogo.Height = 68;


            #region Main Settings

            ClientSize = new Size(650, 600);
            MinimumSize = ClientSize;
            Content = content;

            #endregion Main Settings
            #endregion Control Settings
        }
        #endregion Controls initialization
    }
}
