/*
 * Edits one rule object in a tabbed modal dialog: General, Download, Control Files, Queuing,
 * Status, Options and Reports. The constructor first builds the layout, then attaches the change
 * handlers, then fills every list from enums, stored FTP profiles and the current application
 * context. Last, it copies an existing rule's values into the controls. The selection handlers
 * show, hide, enable or clear dependent controls while the user edits. Save checks the input and
 * writes every tab back into the same rule instance it was given. It sets DialogResult to Ok only
 * when every check passes, so callers read the rule only after an Ok result.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using System.Text.RegularExpressions;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Ellalix.Cyrorel.Tools.AWI.Core;
using System.Collections.Generic;
using System.Globalization;

namespace Ellalix.Cyrorel.Tools.AWI.UI
{
    /// <summary>
    /// Dialog for one rule. The caller owns the Rule passed to the constructor, and Save writes
    /// straight into it, with no copy. Every control is a field because the handlers, LoadData,
    /// LoadRule and SaveButton_Click all reach the same instances.
    /// </summary>
    public class RuleForm : Dialog
    {
        #region Attributes

        /// <summary>
        /// The rule being edited. LoadRule reads from it and SaveButton_Click writes into it.
        /// </summary>
        readonly Rule _rule;
        /// <summary>
        /// FTP profiles for the current subscriber, set by GetFptProfile. The three destination
        /// lists and their handlers use it to turn a selected key back into a profile path, so it
        /// must be filled before any of those lists get items.
        /// </summary>
        IList<FtpProfile> profiles;

        #endregion

        #region Controls

        #region General Tab

        /// <summary>
        /// The starting texts of the tab pages, labels and drop-down items in this region are
        /// replaced in LoadData with resource strings and real list entries.
        /// </summary>
        TabPage generalTab = new TabPage { Text = "General" };
        Label generalTabWarningLabel = new Label { Text = "WARNING", TextAlignment = TextAlignment.Left };
        Label ruleNameLabel = new Label { Text = "Rule Name", VerticalAlignment = VerticalAlignment.Center };
        TextBox ruleNameField = new TextBox();
        Label allowedExtensionsLabel = new Label { Text = "Allowed Extensions", VerticalAlignment = VerticalAlignment.Center };
        TextBox allowedExtensionsField = new TextBox();
        Label ruleTypeLabel = new Label { Text = "Rule Type", VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// These starting items are removed by Items.Clear in LoadData and replaced with one entry
        /// per RuleType. Each entry's key is the enum member name, which the handler and Save rely
        /// on.
        /// </summary>
        DropDown ruleTypeField = new DropDown { Items = { "A", "B", "C" }, SelectedIndex = 0 };
        Label valueMatchesLabel = new Label { Text = "Value Matches", VerticalAlignment = VerticalAlignment.Center };
        TextBox valueMatchesField = new TextBox();
        Label keyMatchesLabel = new Label { Text = "Key Matches", VerticalAlignment = VerticalAlignment.Center };
        TextBox keyMatchesField = new TextBox();
        CheckBox allowSubsequentRulesToProcessField = new CheckBox { Text = "Allow Subsequent rules to Process" };

        #endregion

        #region Download Tab

        TabPage downloadTab = new TabPage { Text = "Download" };
        Label downloadTabWarningLabel = new Label { Text = "WARNING", TextAlignment = TextAlignment.Left };
        CheckBox downloadFilesField = new CheckBox { Text = "Download Files", Checked = true };
        Label downloadToLabel = new Label { Text = "Download to", VerticalAlignment = VerticalAlignment.Center };
        DropDown downloadToOptionField = new DropDown { Items = { "AAAAA", "BBBBBB", "CCCCCC" } };
        TextBox downloadToPathField = new TextBox();
        Button downloadToPathButton = new Button { Text = "..." };

        #endregion

        #region Control Files Tab

        TabPage controlFilesTab = new TabPage { Text = "Control Files" };
        Label controlFilesTabWarningLabel = new Label { Text = "WARNING", TextAlignment = TextAlignment.Left };
        CheckBox generateControlFileField = new CheckBox { Text = "Generate Control File" };
        Label controlFileTypeLabel = new Label { Text = "ABC", VerticalAlignment = VerticalAlignment.Center };
        DropDown controlFileTypeOptionsField = new DropDown();
        Label controlFileTypeDestPathLabel = new Label { Text = "Generate to", VerticalAlignment = VerticalAlignment.Center };
        DropDown controlFileTypeDestTypesField = new DropDown { Items = { "AAAAA", "BBBBBB", "CCCCCC" } };
        TextBox controlFileTypeDestPathField = new TextBox();
        Button controlFileTypeDestPathButton = new Button { Text = "..." };
        Label controlFilesOptionsLabel = new Label { Text = "Control Options", TextAlignment = TextAlignment.Left };
        TextBox controlFileOptionsField = new TextBox();
        Label controlFileOrderNameLabel = new Label { Text = "Order Name", TextAlignment = TextAlignment.Left };
        TextBox controlFileOrderNameField = new TextBox();
        /// <summary>
        /// Rows kept as fields so ControlFileTypeOptionsField_SelectedIndexChanged can toggle the
        /// visibility of each row's label and field cells. They are created in InitializeComponent,
        /// so that method must run before any handler fires.
        /// </summary>
        TableRow controlFileOptions;
        TableRow controlFileOrderNameOptions;
        TableRow controlFileOrderParameters;

        #endregion

        #region Queuing Tab

        TabPage queuingTab = new TabPage { Text = "Queueing" };
        Label queuingTabWarningLabel = new Label { Text = "WARNING", TextAlignment = TextAlignment.Left };
        CheckBox queuingEnableQueueingField = new CheckBox { Text = "Enable Queueing", Checked = true };
        Label queuingReleaseTypeLabel = new Label { Text = "Download to", VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Items given as text and key pairs. LoadData clears them and adds one entry per
        /// QueuingReleaseType, keyed by enum name.
        /// </summary>
        DropDown queuingReleaseTypeField = new DropDown { Items = { { "AAAAA", "A" }, { "BBBBBB", "B" }, { "CCCCCC", "C" } }, SelectedIndex = 0 };
        Label queuingMinimumThresholdLabel = new Label { Text = "Minimum Threshold", VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// The threshold stepper accepts 1 to 1,000,000, and Save casts its double value to int.
        /// </summary>
        NumericStepper queuingMinimumThresholdField = new NumericStepper { MinValue = 1, MaxValue = 1000000 };
        Label queuingMaxHoldHoursLabel = new Label { Text = "Max. Hold Hours", VerticalAlignment = VerticalAlignment.Center };
        NumericStepper queuingMaxHoldHoursField = new NumericStepper { MaxValue = 999, MinValue = 1 };
        readonly Label queuingDayOfTheWeekLabel = new Label { Text = "Day of Week", VerticalAlignment = VerticalAlignment.Center };
        DropDown queuingDayOfTheWeekOption = new DropDown();
        Label queuingTimePickerLabel = new Label { Text = "Time Picker", VerticalAlignment = VerticalAlignment.Center };
        ComboBox queuingTimePickerOption = new ComboBox { ReadOnly = true };
        Label queuingDayPickerLabel = new Label { Text = "Day Picker (1 to 31)", VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Zero decimal places and a range of 1 to 31, so Save's int cast holds a whole day of the
        /// month.
        /// </summary>
        NumericStepper queuingDayPickerField = new NumericStepper { MinValue = 1, MaxValue = 31, MaximumDecimalPlaces = 0 };
        /// <summary>
        /// Five optional queuing rows. QueuingReleaseTypeField_SelectedIndexChanged shows only the
        /// ones the chosen release type needs.
        /// </summary>
        TableRow queuingThreshold;
        TableRow queuingMaxHoldHours;
        TableRow queuingTimerPicker;
        TableRow queuingDayOfTheWeek;
        TableRow queuingDayPicker;

        #endregion

        #region Status Tab

        TabPage statusTab = new TabPage { Text = "Status" };
        Label statusTabWarningLabel = new Label { Text = "WARNING", TextAlignment = TextAlignment.Left };
        CheckBox enableStatusChangeField = new CheckBox { Text = "Enable Status Change", Checked = false };
        Label changeToStatusLabel = new Label { Text = "Change to", VerticalAlignment = VerticalAlignment.Center };
        DropDown changeToStatusField = new DropDown { Items = { { "AAAAA", "A" }, { "BBBBBB", "B" }, { "CCCCCC", "C" } }, SelectedIndex = 0 };
        /// <summary>
        /// Disabled and hidden at first. It only becomes usable when changeToStatusField is at
        /// index 7 and at least one custom workflow stage was loaded.
        /// </summary>
        readonly DropDown changeToCustomStatusField = new DropDown { Items = { { "AAAAA", "A" }, { "BBBBBB", "B" }, { "CCCCCC", "C" } }, Enabled = false, SelectedIndex = 0 };

        #endregion

        #region Options tab

        TabPage optionsTab = new TabPage { Text = "Options" };
        Label optionsTabWarningLabel = new Label { Text = "WARNING", TextAlignment = TextAlignment.Left };
        /// <summary>
        /// Grid bound to an array of OptionsAttribute. The first two elements of its DataStore
        /// decide in CheckItems whether the filename pattern can be edited.
        /// </summary>
        GridView optionsGrid = new GridView();
        Label formatFilenameLabel = new Label { Text = "Format Filename", VerticalAlignment = VerticalAlignment.Center };
        TextBox formatFilenameField = new TextBox();

        #endregion

        #region Reports Tab

        TabPage reportsTab = new TabPage { Text = "Reports" };
        Label reportsTabWarningLabel = new Label { Text = "WARNING", TextAlignment = TextAlignment.Left };
        CheckBox orderDetailReportField = new CheckBox { Text = "Order Detail", Checked = false };
        CheckBox orderDetailCompactReportField = new CheckBox { Text = "Order Detail", Checked = false };
        CheckBox itemDetailReportField = new CheckBox { Text = "Item Detail", Checked = false };
        CheckBox pickListReportField = new CheckBox { Text = "Pick List", Checked = false };
        CheckBox orderSummaryReportField = new CheckBox { Text = "Order Summary", Checked = false };
        CheckBox orderSummaryCompactReportField = new CheckBox { Text = "Order Detail", Checked = false };
        /// <summary>
        /// Shown only while status change is enabled. See EnableStatusChangeField_CheckedChanged
        /// and LoadRule.
        /// </summary>
        CheckBox changeItemsStatusNoFile = new CheckBox { Text = "Only if Order Has at least one downloaded file", Checked = false };
        Label reportsDestPathLabel = new Label { Text = "Download to", VerticalAlignment = VerticalAlignment.Center };
        DropDown reportsDestTypesField = new DropDown { Items = { "AAAAA", "BBBBBB", "CCCCCC" } };
        TextBox reportsDestPathField = new TextBox();
        Button reportsDestPathButton = new Button { Text = "..." };
        /// <summary>
        /// Shown only for the ImpoStrip control file types, and its value is saved only for those
        /// types.
        /// </summary>
        CheckBox jobIDOrderNumber = new CheckBox { Text = "Use Order Number + Item ID as Job ID", Checked = false };

        #endregion

        #region Action buttons

        Button saveButton = new Button { Text = "&Save" };
        Button cancelButton = new Button { Text = "&Cancel" };

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Set to Cancel in the constructor and to Ok only at the very end of a successful save, so
        /// a caller can tell a save from a cancel or a window close.
        /// </summary>
        public DialogResult DialogResult { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Keeps the "only if order has a downloaded file" option visible only while status change
        /// is ticked. Checked is a nullable bool, and .Value assumes the check box is never in the
        /// indeterminate state.
        /// </summary>
        private void EnableStatusChangeField_CheckedChanged(object sender, EventArgs e)
        {
            changeItemsStatusNoFile.Visible = enableStatusChangeField.Checked.Value;
        }

        /// <summary>
        /// Shapes the Control Files tab for the chosen control file type, keyed by enum member
        /// name. It sets the visibility of the options row, the order name row and the job ID check
        /// box, and relabels the options field. A key with no case of its own, None included, hides
        /// all of them.
        /// </summary>
        private void ControlFileTypeOptionsField_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (((DropDown)sender).SelectedKey)
            {
                #region TucannaApproval

                case "TucannaApproval":

                    controlFileOptions.Cells[0].Control.Visible = true;
                    controlFileOptions.Cells[1].Control.Visible = true;
                    controlFileOrderNameOptions.Cells[0].Control.Visible = true;
                    controlFileOrderNameOptions.Cells[1].Control.Visible = true;

                    // For this type both text rows are shown, so both labels get their own
                    // resource text.
                    controlFilesOptionsLabel.Text = Resources.JobName;
                    controlFileOrderNameLabel.Text = Resources.OrderName;

                    jobIDOrderNumber.Visible = false;

                    break;

                #endregion

                #region ImpoStrip - ImpoStripBatched

                // Only these two types use the order number plus item ID job ID option.
                // SaveButton_Click keeps that value for these types and stores false for all
                // others.
                case "ImpoStrip":
                case "ImpoStripBatched":

                    controlFileOptions.Cells[0].Control.Visible = false;
                    controlFileOptions.Cells[1].Control.Visible = false;
                    controlFileOrderNameOptions.Cells[0].Control.Visible = false;
                    controlFileOrderNameOptions.Cells[1].Control.Visible = false;

                    jobIDOrderNumber.Visible = true;

                    break;

                #endregion

                #region CanonPrismaSync - EFIFieryJMF

                // One options field is shown, relabelled as a JMF URL, and the order name row is
                // hidden.
                case "CanonPrismaSync":
                case "EFIFieryJMF":

                    controlFileOptions.Cells[0].Control.Visible = true;
                    controlFileOptions.Cells[1].Control.Visible = true;
                    controlFileOrderNameOptions.Cells[0].Control.Visible = false;
                    controlFileOrderNameOptions.Cells[1].Control.Visible = false;

                    controlFilesOptionsLabel.Text = Resources.JmfUrl;

                    jobIDOrderNumber.Visible = false;

                    break;

                #endregion

                #region OnyxXML                    

                // Same layout as the JMF types, but the options field is labelled as an Onyx RIP
                // URL.
                case "OnyxXML":

                    controlFileOptions.Cells[0].Control.Visible = true;
                    controlFileOptions.Cells[1].Control.Visible = true;
                    controlFileOrderNameOptions.Cells[0].Control.Visible = false;
                    controlFileOrderNameOptions.Cells[1].Control.Visible = false;

                    controlFilesOptionsLabel.Text = Resources.OnyxRipUrl;

                    jobIDOrderNumber.Visible = false;

                    break;

                #endregion

                #region Default / Other / None

                // None and any other type hide every optional control on the tab.
                default:
                    controlFileOptions.Cells[0].Control.Visible = false;
                    controlFileOptions.Cells[1].Control.Visible = false;
                    controlFileOrderNameOptions.Cells[0].Control.Visible = false;
                    controlFileOrderNameOptions.Cells[1].Control.Visible = false;

                    jobIDOrderNumber.Visible = false;

                    break;

                    #endregion
            }
        }

        /// <summary>
        /// Rechecks whether the filename field may be edited each time it gains focus, because a
        /// grid change may not have raised an edit event yet.
        /// </summary>
        private void FormatFilenameField_GotFocus(object sender, EventArgs e)
        {
            CheckItems();
        }

        /// <summary>
        /// Both grid editing events rerun the same check so the filename field follows the option
        /// check boxes.
        /// </summary>
        private void OptionsGrid_CellEdited(object sender, GridViewCellEventArgs e)
        {
            CheckItems();
        }

        private void OptionsGrid_CellEditing(object sender, GridViewCellEventArgs e)
        {
            CheckItems();
        }

        /// <summary>
        /// Makes the filename pattern editable only when neither of the first two option rows is
        /// ticked. If either one is ticked, the field becomes read-only and is cleared. The rows
        /// come from RuleAttribute values in ascending numeric order, so these are the two
        /// lowest-valued attributes. Casting DataStore to OptionsAttribute and taking ElementAt(0)
        /// and (1) needs at least two rows in the grid.
        /// </summary>
        private void CheckItems()
        {
            if (!((OptionsAttribute)optionsGrid.DataStore.ElementAt(0)).Check && !((OptionsAttribute)optionsGrid.DataStore.ElementAt(1)).Check)
            {
                formatFilenameField.ReadOnly = false;
                return;
            }

            // Clearing the text here means SaveButton_Click, which calls this first, stores an
            // empty FilenamePattern whenever one of those two options is ticked.
            formatFilenameField.ReadOnly = true;
            formatFilenameField.Text = string.Empty;
        }

        /// <summary>
        /// Sets which match fields apply to the chosen rule type, keyed by RuleType member name.
        /// Save stores a match field's text only while that field is enabled, so disabling a field
        /// here also drops its value from the rule.
        /// </summary>
        void RuleTypeField_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (((DropDown)sender).SelectedKey)
            {
                // A catch-all rule matches on nothing, so both fields are disabled and emptied.
                case "CatchAll":
                    valueMatchesField.Enabled = false;
                    keyMatchesField.Enabled = false;
                    valueMatchesField.Text = string.Empty;
                    keyMatchesField.Text = string.Empty;
                    break;
                // Attribute key match types need both a key pattern and a value pattern. Both
                // fields are cleared when the type changes, so patterns from an earlier type do
                // not carry over.
                case "ProductAttributeKeyMatches":
                case "UserProfileAttributeKeyMatches":
                    valueMatchesField.Enabled = true;
                    keyMatchesField.Enabled = true;
                    valueMatchesField.Text = string.Empty;
                    keyMatchesField.Text = string.Empty;
                    break;
                // Every other type matches on the value only. The value text is kept, and the key
                // field is disabled and emptied.
                default:
                    valueMatchesField.Enabled = true;
                    keyMatchesField.Enabled = false;
                    keyMatchesField.Text = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Shows the custom status list only when the main status list is at index 7 and custom
        /// stages exist. If index 7 is chosen with no custom stages, a warning is shown and the
        /// selection is reset to index 0.
        /// </summary>
        void ChangeToStatusField_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Returns early while the dialog is not yet shown. That way the selections made by
            // LoadData and LoadRule never show the warning box, and LoadRule sets the custom
            // list's visibility itself.
            if (!this.Visible)
                return;

            // Index 7 is compared as a plain position in the list, so it depends on the ordering
            // of the WorkFlowStatus entries filled in LoadData.
            if (((DropDown)sender).SelectedIndex == 7)
            {
                if (changeToCustomStatusField.DataStore.Count() > 0)
                {
                    changeToCustomStatusField.Visible = (((DropDown)sender).SelectedIndex == 7);
                    changeToCustomStatusField.Enabled = true;
                }
                else
                {
                    // No custom stages exist, so the custom list stays hidden and disabled.
                    changeToCustomStatusField.Visible = false;
                    changeToCustomStatusField.Enabled = false;
                    if (((DropDown)sender).SelectedIndex == 7 && changeToCustomStatusField.DataStore.Count() == 0)
                    { //Error Message if is user select custom status and it doesn't exitst
                        // The selection goes back to the first entry so that a status with no
                        // usable custom stage is not left selected.
                        MessageBox.Show(this, Resources.CustomStatusNotAvaliable, Resources.Error, MessageBoxType.Warning);
                        ((DropDown)sender).SelectedIndex = 0;
                    }
                }
            }
            else
            {
                changeToCustomStatusField.Visible = false;
                changeToCustomStatusField.Enabled = false;
            }
        }

        /// <summary>
        /// Index 0 is the local system path entry. It enables the folder button and clears the
        /// path, so the user has to browse again. Any other index is an FTP profile whose key is
        /// its Id as text. The profile's path is shown and browsing is disabled.
        /// </summary>
        private void ReportsDestTypesField_SelectedIndexChanged(object sender, EventArgs e)
        {
            // "<= 0" also covers -1, which is the index a cleared list reports.
            if (((DropDown)sender).SelectedIndex <= 0)
            {
                reportsDestPathButton.Enabled = true;
                reportsDestPathField.Text = string.Empty;

                return;
            }

            reportsDestPathButton.Enabled = false;
            // The key is parsed back to an int to look up the profile in the list loaded by
            // GetFptProfile. For example, key "12" selects the profile with Id 12.
            var profile = profiles.FirstOrDefault(p => p.Id == Int32.Parse(((DropDown)sender).SelectedKey));
            reportsDestPathField.Text = profile.Path;
        }

        /// <summary>
        /// Same pattern as the reports destination: index 0 is a local folder chosen through the
        /// browse button, and other entries show the chosen FTP profile's path.
        /// </summary>
        private void DownloadToOptionField_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (((DropDown)sender).SelectedIndex <= 0)
            {
                downloadToPathButton.Enabled = true;
                downloadToPathField.Text = string.Empty;

                return;
            }

            // The path box itself stays disabled (see LoadData), so this text is for display only.
            // A profile destination is saved by Id, not by this path.
            downloadToPathButton.Enabled = false;
            var profile = profiles.FirstOrDefault(p => p.Id == Int32.Parse(((DropDown)sender).SelectedKey));
            downloadToPathField.Text = profile.Path;
        }

        /// <summary>
        /// Same destination pattern, applied to where control files are written.
        /// </summary>
        private void ControlFileTypeDestTypesField_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (((DropDown)sender).SelectedIndex <= 0)
            {
                controlFileTypeDestPathButton.Enabled = true;
                controlFileTypeDestPathField.Text = string.Empty;

                return;
            }

            controlFileTypeDestPathButton.Enabled = false;
            var profile = profiles.FirstOrDefault(p => p.Id == Int32.Parse(((DropDown)sender).SelectedKey));
            controlFileTypeDestPathField.Text = profile.Path;
        }

        /// <summary>
        /// Shows only the queuing rows that apply to the chosen release type, keyed by
        /// QueuingReleaseType member name. A key with no case leaves every row as it was. Save
        /// stores all queuing values, including those in hidden rows.
        /// </summary>
        private void QueuingReleaseTypeField_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (((DropDown)sender).SelectedKey)
            {
                // Count-based release types use both a threshold and a maximum hold time.
                case "NumberOfUniqueJobs":
                case "TotalQuantity":
                    queuingThreshold.Cells[0].Control.Visible = true;
                    queuingThreshold.Cells[1].Control.Visible = true;
                    queuingMaxHoldHours.Cells[0].Control.Visible = true;
                    queuingMaxHoldHours.Cells[1].Control.Visible = true;
                    queuingTimerPicker.Cells[0].Control.Visible = false;
                    queuingTimerPicker.Cells[1].Control.Visible = false;
                    queuingDayOfTheWeek.Cells[0].Control.Visible = false;
                    queuingDayOfTheWeek.Cells[1].Control.Visible = false;
                    queuingDayPicker.Cells[0].Control.Visible = false;
                    queuingDayPicker.Cells[1].Control.Visible = false;
                    break;
                // Release after a number of hours uses only the maximum hold hours.
                case "Hours":
                    queuingThreshold.Cells[0].Control.Visible = false;
                    queuingThreshold.Cells[1].Control.Visible = false;
                    queuingMaxHoldHours.Cells[0].Control.Visible = true;
                    queuingMaxHoldHours.Cells[1].Control.Visible = true;
                    queuingTimerPicker.Cells[0].Control.Visible = false;
                    queuingTimerPicker.Cells[1].Control.Visible = false;
                    queuingDayOfTheWeek.Cells[0].Control.Visible = false;
                    queuingDayOfTheWeek.Cells[1].Control.Visible = false;
                    queuingDayPicker.Cells[0].Control.Visible = false;
                    queuingDayPicker.Cells[1].Control.Visible = false;
                    break;
                // Daily release needs only a time of day.
                case "Daily":
                    queuingThreshold.Cells[0].Control.Visible = false;
                    queuingThreshold.Cells[1].Control.Visible = false;
                    queuingMaxHoldHours.Cells[0].Control.Visible = false;
                    queuingMaxHoldHours.Cells[1].Control.Visible = false;
                    queuingTimerPicker.Cells[0].Control.Visible = true;
                    queuingTimerPicker.Cells[1].Control.Visible = true;
                    queuingDayOfTheWeek.Cells[0].Control.Visible = false;
                    queuingDayOfTheWeek.Cells[1].Control.Visible = false;
                    queuingDayPicker.Cells[0].Control.Visible = false;
                    queuingDayPicker.Cells[1].Control.Visible = false;
                    break;
                // Weekly release needs a time of day and a weekday.
                case "Weekly":
                    queuingThreshold.Cells[0].Control.Visible = false;
                    queuingThreshold.Cells[1].Control.Visible = false;
                    queuingMaxHoldHours.Cells[0].Control.Visible = false;
                    queuingMaxHoldHours.Cells[1].Control.Visible = false;
                    queuingTimerPicker.Cells[0].Control.Visible = true;
                    queuingTimerPicker.Cells[1].Control.Visible = true;
                    queuingDayOfTheWeek.Cells[0].Control.Visible = true;
                    queuingDayOfTheWeek.Cells[1].Control.Visible = true;
                    queuingDayPicker.Cells[0].Control.Visible = false;
                    queuingDayPicker.Cells[1].Control.Visible = false;
                    break;
                // Monthly release needs a time of day and a day of the month (1 to 31).
                case "Monthly":
                    queuingThreshold.Cells[0].Control.Visible = false;
                    queuingThreshold.Cells[1].Control.Visible = false;
                    queuingMaxHoldHours.Cells[0].Control.Visible = false;
                    queuingMaxHoldHours.Cells[1].Control.Visible = false;
                    queuingTimerPicker.Cells[0].Control.Visible = true;
                    queuingTimerPicker.Cells[1].Control.Visible = true;
                    queuingDayOfTheWeek.Cells[0].Control.Visible = false;
                    queuingDayOfTheWeek.Cells[1].Control.Visible = false;
                    queuingDayPicker.Cells[0].Control.Visible = true;
                    queuingDayPicker.Cells[1].Control.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// Puts the chosen folder into the reports path. Cancelling the folder dialog returns an
        /// empty string, which clears the path.
        /// </summary>
        private void ReportsDestPathButton_Click(object sender, EventArgs e)
        {
            reportsDestPathField.Text = SelectPath();
        }

        /// <summary>
        /// Closes without changing DialogResult, so it stays Cancel. Fields written into the rule
        /// by an earlier, failed save attempt stay written.
        /// </summary>
        void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Checks the input and copies every tab into _rule in tab order. Each failed check shows
        /// an error box and returns early, leaving the dialog open with DialogResult unchanged. The
        /// destination checks come after some fields are already written, so the rule can hold part
        /// of the new values when a later check fails. DialogResult becomes Ok and the dialog
        /// closes only when the end is reached.
        /// </summary>
        void SaveButton_Click(object sender, EventArgs e)
        {
            // Runs first so a filename pattern that the options no longer allow is cleared before
            // FilenamePattern is stored.
            CheckItems();
            // Validations
            #region Validations / General

            if (string.IsNullOrEmpty(ruleNameField.Text))
            {
                // A rule name is required. LoadRule also treats an empty name as "new rule" and
                // loads nothing.
                MessageBox.Show(this, Resources.ProvideRuleName,
                    Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);

                return;
            }

            #endregion

            // Store values
            #region Store values / General

            _rule.Name = ruleNameField.Text;
            // The selected key is the RuleType member name, so it parses back to the enum. The
            // ignoreCase flag is set to true.
            _rule.Type = (RuleType)Enum.Parse(typeof(RuleType), ruleTypeField.SelectedKey, true);
            // Disabled match fields store empty strings. For example, a CatchAll rule always saves
            // "" for both, whatever text was typed earlier.
            _rule.ValueMatches = (valueMatchesField.Enabled ? valueMatchesField.Text : string.Empty);
            _rule.KeyMatches = (keyMatchesField.Enabled ? keyMatchesField.Text : string.Empty);
            _rule.AllowedExtensions = allowedExtensionsField.Text;
            _rule.AllowSubsequetRules = allowSubsequentRulesToProcessField.Checked.Value;

            #endregion

            #region Store values / Download

            // The download flag is stored before the destination check, so it is already set if
            // the check fails.
            _rule.DownloadFile = downloadFilesField.Checked.Value;
            if (downloadFilesField.Checked.Value)
            {
                // Index 0 is the local system path entry, which needs a non-empty folder. A
                // profile entry stores its Id and nulls the path, so exactly one of the two is
                // set.
                if (downloadToOptionField.SelectedIndex == 0)
                {
                    if (string.IsNullOrEmpty(downloadToPathField.Text))
                    {
                        MessageBox.Show(this, Resources.ValidDestinationPathForDownload,
                            Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);

                        return;
                    }

                    // The local path and the profile reference exclude each other, so a local path
                    // clears the profile.
                    _rule.DestinationPath = downloadToPathField.Text;
                    _rule.DestinationProfile = null;
                }
                else
                {
                    _rule.DestinationPath = null;
                    // The key is the profile Id as text. For example, "12" becomes
                    // DestinationProfile 12.
                    _rule.DestinationProfile = Convert.ToInt32(downloadToOptionField.SelectedKey);
                }
            }
            else
            {
                // With download off, both the path and the profile are cleared.
                _rule.DestinationPath = null;
                _rule.DestinationProfile = null;
            }

            #endregion

            #region Store values / Control Files

            // The control file type is stored even when generating control files is off.
            _rule.GenerateControlFile = generateControlFileField.Checked.Value;
            _rule.ControlFileType = (ControlFileType)Enum.Parse(typeof(ControlFileType), controlFileTypeOptionsField.SelectedKey, true);

            // The job ID option is kept only for the two ImpoStrip types, the same types for which
            // the options handler shows the check box. Any other type saves false.
            if (_rule.ControlFileType == ControlFileType.ImpoStrip
                || _rule.ControlFileType == ControlFileType.ImpoStripBatched) {
                _rule.UserOrderNumberSeqJobID = jobIDOrderNumber.Checked.Value;
            } else {
                _rule.UserOrderNumberSeqJobID = false;
            }

            // Same destination rules as for downloads, with an extra step for the options text.
            if (generateControlFileField.Checked.Value)
            {
                if (controlFileTypeDestTypesField.SelectedIndex == 0)
                {
                    if (string.IsNullOrEmpty(controlFileTypeDestPathField.Text))
                    {
                        MessageBox.Show(this, Resources.ProvideDestinationFileControlFiles,
                            Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);

                        return;
                    }

                    _rule.ControlFilePath = controlFileTypeDestPathField.Text;
                    _rule.ControlFileDestinationProfile = null;

                    // The options and order name texts are kept only for the four types whose
                    // handler shows an options row. TucannaApproval is the only one of these whose
                    // handler also shows the order name row, but the order name text is still
                    // saved for the other three.
                    if (_rule.ControlFileType == ControlFileType.TucannaApproval
                        || _rule.ControlFileType == ControlFileType.EFIFieryJMF
                        || _rule.ControlFileType == ControlFileType.CanonPrismaSync
                        || _rule.ControlFileType == ControlFileType.OnyxXML)
                    {
                        _rule.ControlFileOptions = controlFileOptionsField.Text;
                        _rule.ControlFileOrderName = controlFileOrderNameField.Text;
                    }
                    else
                    {
                        _rule.ControlFileOptions = string.Empty;
                        _rule.ControlFileOrderName = string.Empty;
                    }

                }
                else
                {
                    // With a profile destination, the options and order name are emptied even for
                    // the four types above.
                    _rule.ControlFilePath = null;
                    _rule.ControlFileDestinationProfile = Convert.ToInt32(controlFileTypeDestTypesField.SelectedKey);
                    _rule.ControlFileOptions = string.Empty;
                    _rule.ControlFileOrderName = string.Empty;
                }
            }
            else
            {
                // With generation off, only the destination is cleared. The options and order name
                // keep their earlier values.
                _rule.ControlFilePath = null;
                _rule.ControlFileDestinationProfile = null;
            }

            #endregion

            #region Store values / Queuing

            // All queuing values are stored whatever the release type, including values from rows
            // the release type handler hid.
            _rule.EnableQueuing = queuingEnableQueueingField.Checked.Value;
            _rule.ReleaseType = (QueuingReleaseType)Enum.Parse(typeof(QueuingReleaseType), queuingReleaseTypeField.SelectedKey, true);
            _rule.MininumThreshold = (int)queuingMinimumThresholdField.Value;
            _rule.MaxHoldHours = (int)queuingMaxHoldHoursField.Value;
            // The time text is parsed back into a date and only its time of day is kept, as ticks.
            // For example, "06:15" becomes 6.25 h × 3,600 s × 10,000,000 = 225,000,000,000 ticks.
            // LoadRule turns these ticks back into the same short time text.
            _rule.TimePicker = Convert.ToDateTime(queuingTimePickerOption.SelectedValue.ToString()).TimeOfDay.Ticks;
            // The weekday key is a member name, parsed back to the enum with ignoreCase set to
            // true.
            _rule.DayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), queuingDayOfTheWeekOption.SelectedKey, true);
            _rule.DayPicker = (int)queuingDayPickerField.Value;

            #endregion

            #region Store values / Status

            // Both status flags are stored as they are. The "only if it has a file" flag is saved
            // even while its check box is hidden.
            _rule.EnableStatusChange = enableStatusChangeField.Checked.Value;
            _rule.ChangeStatusOnlyIfItemHasFile = changeItemsStatusNoFile.Checked.Value;

            // WorkFlowStage is updated only when a status key is selected. Otherwise it keeps its
            // earlier value.
            if (!string.IsNullOrEmpty(changeToStatusField.SelectedKey))
            {
                _rule.WorkFlowStage = (WorkFlowStatus)Enum.Parse(typeof(WorkFlowStatus), changeToStatusField.SelectedKey, true);
            }
            // A custom workflow id is kept only when custom stages exist, one is selected, and the
            // stored stage is None. In any other case the id is emptied, so a custom id and a
            // standard stage are never both saved.
            if (changeToCustomStatusField.Items.Count > 0 && !string.IsNullOrEmpty(changeToCustomStatusField.SelectedKey) && _rule.WorkFlowStage == WorkFlowStatus.None)
            {
                _rule.CustomWorkFlowId = changeToCustomStatusField.SelectedKey;
            }
            else
            {
                _rule.CustomWorkFlowId = string.Empty;
            }

            #endregion

            #region Store values / Options

            // Collects only the ticked grid rows. Rule.AttributesArray holds the enabled
            // attributes, and LoadRule reads it back the same way.
            IList<RuleAttribute> options = new List<RuleAttribute>();

            // foreach casts each DataStore element to OptionsAttribute, which matches the array
            // LoadData binds.
            foreach (OptionsAttribute item in optionsGrid.DataStore)
            {
                if (!item.Check)
                {
                    continue;
                }
                options.Add(item.Attribute);
            }

            // The pattern was already cleared by CheckItems when either of the first two options
            // is ticked.
            _rule.AttributesArray = options.ToArray();
            _rule.FilenamePattern = formatFilenameField.Text;

            #endregion

            #region Store values / Reports
            // The six report flags are always stored. The destination is only checked and stored
            // when at least one of them is ticked.
            _rule.GenerateOrderDetailReport = orderDetailReportField.Checked.Value;
            _rule.GenerateItemDetailReport = itemDetailReportField.Checked.Value;
            _rule.GeneratePickListReport = pickListReportField.Checked.Value;
            _rule.GenerateOrderSummaryReport = orderSummaryReportField.Checked.Value;
            _rule.GenerateOrderSummaryCompactReport = orderSummaryCompactReportField.Checked.Value;
            _rule.GenerateOrderDetailCompactReport = orderDetailCompactReportField.Checked.Value;

            // With no report ticked, the report destination on the rule is left unchanged.
            if (orderDetailReportField.Checked.Value
                || itemDetailReportField.Checked.Value
                || pickListReportField.Checked.Value
                || orderSummaryReportField.Checked.Value
                || orderDetailCompactReportField.Checked.Value
                || orderSummaryCompactReportField.Checked.Value)
            {
                // Same local-path-or-profile choice as the download and control file destinations.
                if (reportsDestTypesField.SelectedIndex == 0)
                {
                    if (string.IsNullOrEmpty(reportsDestPathField.Text))
                    {
                        MessageBox.Show(this, Resources.ProvideDestinationFileReports,
                            Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);

                        return;
                    }

                    _rule.ReportFilePath = reportsDestPathField.Text;
                    _rule.ReportFileDestinationProfile = null;
                }
                else
                {
                    _rule.ReportFilePath = null;
                    _rule.ReportFileDestinationProfile = Convert.ToInt32(reportsDestTypesField.SelectedKey);
                }
            }
            #endregion

            #region Store values / Defaults

            // Ties the rule to the current customer's subscriber. GetFptProfile filters profiles
            // by the same id.
            _rule.SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID;

            #endregion

            // Validate regular expression if any
            #region Regular Expressions Validations

            if (_rule.Type != RuleType.CatchAll)
            {
                // Compiles each pattern only to test it. The Regex object is thrown away, and any
                // exception from its constructor counts as an invalid pattern. The checks run on
                // the values already copied into _rule, so a disabled, empty field is skipped.
                try
                {
                    if (!string.IsNullOrEmpty(_rule.KeyMatches))
                    {
                        // IgnoreCase is passed so the test uses the same options as a
                        // case-insensitive match.
                        new Regex(_rule.KeyMatches, RegexOptions.IgnoreCase);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(this, Resources.InvalidRuleKeyMatchExpression,
                        Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);

                    return;
                }

                // The value pattern is tested on its own so the error box can name which of the
                // two fields is wrong.
                try
                {
                    if (!string.IsNullOrEmpty(_rule.ValueMatches))
                    {
                        new Regex(_rule.ValueMatches, RegexOptions.IgnoreCase);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(this, Resources.InvalidRuleValueMatchExpression,
                        Resources.Error, MessageBoxButtons.OK, MessageBoxType.Error);

                    return;
                }
            }

            #endregion

            // Reached only when every check passed. Callers rely on Ok to know _rule now holds the
            // form's values.
            DialogResult = DialogResult.Ok;
            Close();
        }

        private void ControlFileTypeDestPathButton_Click(object sender, EventArgs e)
        {
            controlFileTypeDestPathField.Text = SelectPath();
        }

        void DownloadToPathButton_Click(object sender, EventArgs e)
        {
            downloadToPathField.Text = SelectPath();
        }

        /// <summary>
        /// Opens a folder picker owned by this dialog and returns the chosen directory. If the user
        /// cancels, it returns an empty string, so each caller's path box is cleared on cancel.
        /// </summary>
        string SelectPath()
        {
            // The using block disposes the native folder dialog whether or not a folder is picked.
            using (var selectFolderDialog = new SelectFolderDialog())
            {
                selectFolderDialog.Title = Resources.SelectFolder;

                if (selectFolderDialog.ShowDialog(this) == DialogResult.Ok)
                {
                    return selectFolderDialog.Directory;
                }

                return string.Empty;
            }
        }

        #endregion

        #region Ctor - LoadData()

        /// <summary>
        /// Setup order matters. InitializeComponent creates the TableRow fields that the handlers
        /// dereference. The handlers are attached before LoadData so that its SelectedIndex and
        /// SelectedKey assignments run them and set the first visibility of every dependent row.
        /// Storing the rule before LoadData lets LoadRule read it.
        /// </summary>
        public RuleForm(Rule rule)
        {
            InitializeComponent();

            // The window icon is read from an embedded resource by its manifest name, so renaming
            // the resource or namespace breaks this line.
            Icon = new Icon(GetType().Assembly.GetManifestResourceStream("Ellalix.Cyrorel.Tools.AWI.Resources.ellalix_a.ico"));
            _rule = rule;

            // Starts as Cancel so that closing the window any way other than a successful save
            // reads as cancelled.
            DialogResult = DialogResult.Cancel;

            // Creating grid columns on the fly
            optionsGrid.Columns.Add(new GridColumn() { HeaderText = "", DataCell = new CheckBoxCell("Check"), Editable = true });
            // The hidden Attribute column keeps the enum bound to each row, while the visible
            // column shows its description. Binding is by property name on OptionsAttribute.
            optionsGrid.Columns.Add(new GridColumn() { HeaderText = "", DataCell = new TextBoxCell("Attribute"), Visible = false });
            optionsGrid.Columns.Add(new GridColumn() { HeaderText = "", DataCell = new TextBoxCell("Description") });

            // Every handler is attached here, before LoadData fills the lists.
            queuingReleaseTypeField.SelectedIndexChanged += QueuingReleaseTypeField_SelectedIndexChanged;
            controlFileTypeDestTypesField.SelectedIndexChanged += ControlFileTypeDestTypesField_SelectedIndexChanged;
            controlFileTypeOptionsField.SelectedIndexChanged += ControlFileTypeOptionsField_SelectedIndexChanged;
            downloadToOptionField.SelectedIndexChanged += DownloadToOptionField_SelectedIndexChanged;
            reportsDestTypesField.SelectedIndexChanged += ReportsDestTypesField_SelectedIndexChanged;
            changeToStatusField.SelectedIndexChanged += ChangeToStatusField_SelectedIndexChanged;
            ruleTypeField.SelectedIndexChanged += RuleTypeField_SelectedIndexChanged;
            optionsGrid.CellEditing += OptionsGrid_CellEditing;
            optionsGrid.CellEdited += OptionsGrid_CellEdited;
            formatFilenameField.GotFocus += FormatFilenameField_GotFocus;
            enableStatusChangeField.CheckedChanged += EnableStatusChangeField_CheckedChanged;

            // Browse buttons share SelectPath. Each one writes only into its own path box.
            controlFileTypeDestPathButton.Click += ControlFileTypeDestPathButton_Click;
            downloadToPathButton.Click += DownloadToPathButton_Click;
            saveButton.Click += SaveButton_Click;
            cancelButton.Click += CancelButton_Click;
            reportsDestPathButton.Click += ReportsDestPathButton_Click;

            // LoadData also calls LoadRule, so when this returns the controls show either the
            // defaults or the given rule.
            LoadData();

            // Enter triggers Save and Escape triggers Cancel.
            DefaultButton = saveButton;            
            AbortButton = cancelButton;

        }

        /// <summary>
        /// Puts resource texts on all labels and refills each list from its source. Each list is
        /// set to index 0, which runs the attached handler and fixes the default visibility of the
        /// dependent rows. LoadRule then overwrites those defaults for an existing rule. Any
        /// exception is logged and rethrown, so the dialog constructor fails instead of showing a
        /// half-filled form.
        /// </summary>
        void LoadData()
        {
            try
            {
                // Each step writes a console log line, so a failure during loading can be traced
                // to the list being filled.
                ApplicationContext.SaveConsoleLog("LoadData() function started");
                #region Init Labels values

                #region Form title

                Title = Resources.RuleDefinition;

                #endregion

                #region General Tab

                generalTab.Text = Resources.GeneralTab;
                ruleNameLabel.Text = Resources.RuleName;
                allowedExtensionsLabel.Text = Resources.FileExtensions;
                generalTabWarningLabel.Text = Resources.RuleNameWarning;
                ruleTypeLabel.Text = Resources.RuleType;
                valueMatchesLabel.Text = Resources.ValueMatches;
                allowSubsequentRulesToProcessField.Text = Resources.AllowSubsequentRules;
                keyMatchesField.Enabled = false;
                keyMatchesLabel.Text = Resources.KeyMatches;

                // Every rule type is listed in ascending numeric enum order. The description is
                // the visible text, and the member name is the key that the handler and Save use.
                ruleTypeField.Items.Clear();
                allowedExtensionsField.Text = "*.pdf, *.ps";

                ApplicationContext.SaveConsoleLog("GetDescriptionList<RuleType> foreach started");
                // GetDescriptionList returns description and value pairs. The value is the boxed
                // enum, so ToString gives its member name.
                foreach (EnumItemInfo item in EnumExtensions.GetDescriptionList<RuleType>().OrderBy(x => Convert.ToInt32(x.Value)).ToArray())
                    ruleTypeField.Items.Add(item.Key, item.Value.ToString());
                ApplicationContext.SaveConsoleLog("GetDescriptionList<RuleType> foreach finished");

                // Selecting index 0 runs RuleTypeField_SelectedIndexChanged, which sets which
                // match fields are enabled for the first rule type.
                ruleTypeField.SelectedIndex = 0;

                #endregion

                #region Download Tab

                downloadTab.Text = Resources.DownloadTab;
                downloadToLabel.Text = Resources.DownloadTo;
                downloadFilesField.Text = Resources.DownloadFiles;
                downloadTabWarningLabel.Text = Resources.DownloadWarning;

                // The destination list is rebuilt as the system path entry, keyed "SYSTEM",
                // followed by one entry per FTP profile keyed by its Id.
                downloadToOptionField.Items.Clear();
                // The path box is never typed into. It is filled by the browse button or from the
                // selected profile.
                downloadToPathField.Enabled = false;

                ApplicationContext.SaveConsoleLog("GetFptProfile() function started");
                // Must run before the three destination lists are filled and before their handlers
                // fire, because both read profiles.
                GetFptProfile();
                ApplicationContext.SaveConsoleLog("First downloadToOptionField.Items.Add() function started");
                // The system path entry always sits at index 0. The handlers and Save treat index
                // 0 as "use a local folder".
                downloadToOptionField.Items.Add(Resources.SytemPath, "SYSTEM");
                ApplicationContext.SaveConsoleLog("First downloadToOptionField.Items.Add() function finished");

                ApplicationContext.SaveConsoleLog("downloadToOptionField.Items.Add() foreach function started");
                foreach (FtpProfile ftp in profiles)
                    downloadToOptionField.Items.Add(ftp.Name, ftp.Id.ToString());

                // Index 0 runs the download handler, which enables browsing and clears the path.
                downloadToOptionField.SelectedIndex = 0;
                ApplicationContext.SaveConsoleLog("downloadToOptionField.Items.Add() foreach finished");

                #endregion

                #region Control Files Tab

                controlFilesTabWarningLabel.Text = Resources.ControlfileWarning;
                controlFilesTab.Text = Resources.ControlFilesTab;
                generateControlFileField.Text = Resources.GenerateControlFile;
                controlFileTypeLabel.Text = Resources.ControlFile;
                controlFileTypeDestPathLabel.Text = Resources.ControlFilePath;
                ApplicationContext.SaveConsoleLog("controlFileTypeDestTypesField.Items.Clear() function started");
                // The control file destination list is built the same way: system path first, then
                // the profiles.
                controlFileTypeDestTypesField.Items.Clear();
                controlFileTypeDestPathField.Enabled = false;
                jobIDOrderNumber.Text = Resources.ControlFileJobIDOrderNumber;
                // Status change starts unticked, so this hides the dependent option until the user
                // or LoadRule ticks it.
                changeItemsStatusNoFile.Visible = enableStatusChangeField.Checked.Value;
                changeItemsStatusNoFile.Text = Resources.ChangeStatusOnlyDownloadFile;

                ApplicationContext.SaveConsoleLog("controlFileTypeDestTypesField.Items.Add() function started");
                // Index 0 is again the local folder entry, checked by SaveButton_Click.
                controlFileTypeDestTypesField.Items.Add(Resources.SytemPath, "SYSTEM");
                ApplicationContext.SaveConsoleLog("controlFileTypeDestTypesField.Items.Add() function finished");

                ApplicationContext.SaveConsoleLog("controlFileTypeDestTypesField.Items.Add() function foreach started");
                foreach (FtpProfile ftp in profiles)
                    controlFileTypeDestTypesField.Items.Add(ftp.Name, ftp.Id.ToString());

                controlFileTypeDestTypesField.SelectedIndex = 0;
                ApplicationContext.SaveConsoleLog("controlFileTypeDestTypesField.Items.Add() function foreach finished");
                ApplicationContext.SaveConsoleLog("controlFileTypeOptionsField.Items.Clear() function started");
                // The type list puts None first and the remaining types after it in alphabetical
                // order of description. Types for features the subscriber may not use are removed
                // first.
                controlFileTypeOptionsField.Items.Clear();
                ApplicationContext.SaveConsoleLog("controlFileTypeOptionsField.Items.Add() function foreach started");

                // A list copy of the types is made so that restricted entries can be removed
                // before the list is shown.
                List<EnumItemInfo> list = EnumExtensions.GetDescriptionList<ControlFileType>().OrderBy(x => Convert.ToInt32(x.Value)).ToList();
                // Single throws unless exactly one None entry exists. Adding it first makes None
                // the default at index 0.
                EnumItemInfo none = list.Single(x => (ControlFileType)x.Value == ControlFileType.None);
                controlFileTypeOptionsField.Items.Add(none.Key, none.Value.ToString());

                // Without the EFI permission, both EFI types are removed. First throws if either
                // type is missing from the enum.
                if (!ApplicationContext.CurrentSubscriber.Permissions.CanUseEFI)
                {
                    list.Remove(list.First(x => (ControlFileType)x.Value == ControlFileType.EFIFiery));
                    list.Remove(list.First(x => (ControlFileType)x.Value == ControlFileType.EFIFieryJMF));
                }

                if (!ApplicationContext.CurrentSubscriber.Permissions.CanUseCanon)
                {
                    list.Remove(list.First(x => (ControlFileType)x.Value == ControlFileType.CanonPrismaSync));
                }

                // None is excluded here because it was already added. The remaining types are
                // sorted by description text, not by enum value.
                foreach (EnumItemInfo item in list.Where(x => (ControlFileType)x.Value != ControlFileType.None).OrderBy(x => x.Key).ToArray())
                    controlFileTypeOptionsField.Items.Add(item.Key, item.Value.ToString());

                // Index 0 is None, which runs the control file handler and hides every optional
                // control file row.
                controlFileTypeOptionsField.SelectedIndex = 0;
                ApplicationContext.SaveConsoleLog("controlFileTypeOptionsField.Items.Add() function foreach finished");

                #endregion

                #region Queuing Tab

                queuingTab.Text = Resources.QueuingTab;
                queuingTabWarningLabel.Text = Resources.QueuingWarning;
                queuingEnableQueueingField.Text = Resources.EnableQueuing;
                queuingReleaseTypeLabel.Text = Resources.ReleaseType;
                queuingMinimumThresholdLabel.Text = Resources.MinimumThreshold;
                queuingMaxHoldHoursLabel.Text = Resources.MaxHoldHours;
                queuingTimePickerLabel.Text = Resources.TimePicker;
                queuingDayOfTheWeekLabel.Text = Resources.DayOfWeek;
                queuingDayPickerLabel.Text = Resources.DayPicker;
                // Queuing starts switched off, overriding the check box's initial Checked = true.
                queuingEnableQueueingField.Checked = false;
                ApplicationContext.SaveConsoleLog("queuingReleaseTypeField.Items.Clear() function started");
                // Release types are listed in ascending enum value order, keyed by member name.
                queuingReleaseTypeField.Items.Clear();
                ApplicationContext.SaveConsoleLog("queuingReleaseTypeField.Items.Add() function foreach started");

                // Selecting index 0 afterwards runs the queuing handler, which shows the rows for
                // the first release type.
                foreach (var item in EnumExtensions.GetDescriptionList<QueuingReleaseType>().OrderBy(x => Convert.ToInt32(x.Value)).ToArray())
                    queuingReleaseTypeField.Items.Add(item.Key, item.Value.ToString());

                ApplicationContext.SaveConsoleLog("queuingReleaseTypeField.Items.Add() function foreach started");
                queuingReleaseTypeField.SelectedIndex = 0;
                ApplicationContext.SaveConsoleLog("queuingDayOfTheWeekOption.Items.Clear() function started");
                // Weekdays are listed in ascending enum value order. The key is the member name,
                // which Save parses back to DayOfWeek.
                queuingDayOfTheWeekOption.Items.Clear();
                ApplicationContext.SaveConsoleLog("queuingTimePickerOption.Items.Add() function foreach started");

                // Index 0 selects the lowest weekday value as the default.
                foreach (var item in EnumExtensions.GetDescriptionList<DayOfWeek>().OrderBy(x => Convert.ToInt32(x.Value)).ToArray())
                    queuingDayOfTheWeekOption.Items.Add(item.Key, item.Value.ToString());
                ApplicationContext.SaveConsoleLog("queuingDayOfTheWeekOption.Items.Add() function foreach finished");

                queuingDayOfTheWeekOption.SelectedIndex = 0;

                // Fill the time picker in 15 minute steps
                DateTime initialDate = DateTime.Parse("23:45");
                ApplicationContext.SaveConsoleLog("queuingTimePickerOption.Items.Add() function while started");

                do
                {
                    // The start time is 23:45 today, so the first step gives 00:00 of the next
                    // day. The loop stops after adding 23:45, so the list holds 96 entries from
                    // 00:00 to 23:45.
                    initialDate = initialDate.AddMinutes(15);
                    // Entries use the current culture's short time format. Save parses them back
                    // with Convert.ToDateTime, and LoadRule finds them by the same short time
                    // text.
                    queuingTimePickerOption.Items.Add(initialDate.ToShortTimeString());
                }
                while (initialDate.ToString("HH:mm", CultureInfo.InvariantCulture) != "23:45");

                // Index 0 is 00:00.
                queuingTimePickerOption.SelectedIndex = 0;
                ApplicationContext.SaveConsoleLog("queuingTimePickerOption.Items.Add() function while finished");

                #endregion

                #region Status Tab

                statusTab.Text = Resources.StatusTab;
                statusTabWarningLabel.Text = Resources.StatusWarning;
                changeToStatusLabel.Text = Resources.ChangeStatusTo;
                ApplicationContext.SaveConsoleLog("changeToStatusField.Items.Clear() function foreach started");
                // Workflow statuses are listed in ascending enum value order. The position of each
                // entry decides which one is at index 7, the index the status handler treats as
                // "custom".
                changeToStatusField.Items.Clear();
                ApplicationContext.SaveConsoleLog("changeToStatusField.Items.Add() function foreach started");

                // Setting index 0 later does not show the custom list, because the status handler
                // returns while the dialog is not yet visible.
                foreach (var item in EnumExtensions.GetDescriptionList<WorkFlowStatus>().OrderBy(x => Convert.ToInt32(x.Value)).ToArray())
                    changeToStatusField.Items.Add(item.Key, item.Value.ToString());

                ApplicationContext.SaveConsoleLog("changeToStatusField.Items.Add() function foreach finished");
                changeToStatusField.SelectedIndex = 0;
                ApplicationContext.SaveConsoleLog("changeToCustomStatusField.Items.Clear() function foreach started");
                changeToCustomStatusField.Items.Clear();
                ApplicationContext.SaveConsoleLog("changeToCustomStatusField.Items.Add() function foreach started");

                // A custom stage's text is its customer stage name, falling back to the printer
                // stage name when that is null. The key is the stage id, which Save stores as
                // CustomWorkFlowId.
                foreach (var item in ApplicationContext.CustomWorkflowStage)
                    changeToCustomStatusField.Items.Add(item.CustomerStage ?? item.PrinterStage , item.WorkflowStageId.ToString());

                // A selection is only set when there is something to select. An empty list keeps
                // no selection.
                if (changeToCustomStatusField.Items.Count > 0)
                    changeToCustomStatusField.SelectedIndex = 0; // Default.
                // Hidden until the status handler or LoadRule decides a custom status applies.
                changeToCustomStatusField.Visible = false;
                ApplicationContext.SaveConsoleLog("changeToCustomStatusField.Items.Add() function foreach finished");
                #endregion

                #region Options Tab

                optionsTab.Text = Resources.OptionsTab;
                optionsTabWarningLabel.Text = Resources.OptionsWarning;

                formatFilenameLabel.Text = Resources.FormatFilename;

                // One grid row per RuleAttribute, in ascending value order, all unticked. The
                // order fixes which two rows CheckItems reads.
                optionsGrid.DataStore = EnumExtensions
                    .GetDescriptionList<RuleAttribute>()
                        .OrderBy(x => Convert.ToInt32(x.Value))
                        .Select(x => new OptionsAttribute { Check = false, Attribute = (RuleAttribute)x.Value, Description = x.Key }).ToArray();


                // Start with a preset...
                foreach (OptionsAttribute item in optionsGrid.DataStore)
                {
                    // A new rule starts with these four attributes ticked. LoadRule replaces every
                    // tick for an existing rule.
                    if (item.Attribute == RuleAttribute.PrependOrderAndItemNumberToFileName
                        || item.Attribute == RuleAttribute.DownloadGeneratedFiles
                        || item.Attribute == RuleAttribute.DownloadUploadedFiles
                        || item.Attribute == RuleAttribute.DownloadProductAssets)
                    {
                        item.Check = true;
                    }
                    else
                    {
                        item.Check = false;
                    }
                }

                #endregion

                #region Reports Tab

                reportsTab.Text = Resources.ReportTab;
                reportsTabWarningLabel.Text = Resources.ReportsWarning;
                reportsDestPathLabel.Text = Resources.GenerateTo;
                itemDetailReportField.Text = Resources.ItemDetail;
                orderDetailReportField.Text = Resources.OrderDetail;
                pickListReportField.Text = Resources.PickList;
                orderSummaryReportField.Text = Resources.OrderSummary;
                orderSummaryCompactReportField.Text = Resources.SummaryCompact;
                orderDetailCompactReportField.Text = Resources.DetailCompact;
                // The report destination reuses the local-folder-or-profile pattern: system path
                // entry first, then the profiles keyed by Id.
                reportsDestPathField.Enabled = false;
                reportsDestTypesField.Items.Clear();
                ApplicationContext.SaveConsoleLog("reportsDestTypesField.Items.Add() function started");
                // Index 0 is the local folder entry that SaveButton_Click checks for a non-empty
                // path.
                reportsDestTypesField.Items.Add(Resources.SytemPath, "SYSTEM");
                ApplicationContext.SaveConsoleLog("reportsDestTypesField.Items.Add() function finished");
                ApplicationContext.SaveConsoleLog("reportsDestTypesField.Items.Add() function foreach started");

                foreach (FtpProfile ftp in profiles)
                    reportsDestTypesField.Items.Add(ftp.Name, ftp.Id.ToString());

                // Index 0 runs the reports handler, which enables browsing and clears the path.
                reportsDestTypesField.SelectedIndex = 0;
                ApplicationContext.SaveConsoleLog("reportsDestTypesField.Items.Add() function foreach finished");
                #endregion

                #region Action Buttons

                cancelButton.Text = Resources.Cancel;
                saveButton.Text = Resources.Save;

                #endregion
                #endregion

                #region Initialize Rule Data

                // Runs only after every list is filled, because it selects entries by key and
                // ticks grid rows that must already exist.
                LoadRule();

                ApplicationContext.SaveConsoleLog("LoadData() function finished");
                #endregion
            }
            catch (Exception ex)
            {
                // The error is recorded before it is rethrown to the constructor's caller.
                ApplicationContext.SaveError(ex);
                throw;
            }
        }

        /// <summary>
        /// Copies an existing rule into the controls. Assignment order matters because several
        /// selection changes run handlers that clear text. So each list is selected first, and the
        /// texts that depend on it are written afterwards. A rule with an empty name counts as new
        /// and keeps the defaults from LoadData.
        /// </summary>
        void LoadRule()
        {
            // A new rule keeps the presets from LoadData, such as the four ticked options and the
            // "*.pdf, *.ps" extensions.
            if (string.IsNullOrEmpty(_rule.Name))
                return;

            #region General / Download / Options / Queuing Tab

            // The rule type is selected before the match texts are written, because its handler
            // empties them.
            ruleNameField.Text = _rule.Name;
            ruleTypeField.SelectedKey = _rule.Type.ToString();
            // The match texts are written after the type change so the handler's clearing does not
            // wipe them.
            valueMatchesField.Text = _rule.ValueMatches;
            keyMatchesField.Text = _rule.KeyMatches;
            allowedExtensionsField.Text = _rule.AllowedExtensions;
            allowSubsequentRulesToProcessField.Checked = _rule.AllowSubsequetRules;
            jobIDOrderNumber.Checked = _rule.UserOrderNumberSeqJobID;

            // A profile id of null or 0 means a local path. Any other id selects that profile, and
            // its handler then shows the profile's path.
            downloadFilesField.Checked = _rule.DownloadFile;
            if (_rule.DestinationProfile.HasValue && _rule.DestinationProfile != 0)
            {
                // The key is the profile Id as text, matching the keys added in LoadData. An Id
                // with no matching entry leaves the selection as it was.
                downloadToOptionField.SelectedKey = (_rule.DestinationProfile.Value).ToString();
            }
            else
            {
                // The path is written after the index is set, because choosing index 0 runs the
                // handler that empties the path box.
                downloadToOptionField.SelectedIndex = 0;
                downloadToPathField.Text = _rule.DestinationPath;
            }

            // The control file type is selected first, so its handler sets which option rows show
            // before their texts are filled in.
            generateControlFileField.Checked = _rule.GenerateControlFile;
            controlFileTypeOptionsField.SelectedKey = _rule.ControlFileType.ToString();
            controlFileOptionsField.Text = _rule.ControlFileOptions;
            controlFileOrderNameField.Text = _rule.ControlFileOrderName;
            // Same null-or-0 rule for the control file destination, again writing the path after
            // the index.
            if (_rule.ControlFileDestinationProfile.HasValue && _rule.ControlFileDestinationProfile != 0)
            {
                controlFileTypeDestTypesField.SelectedKey = (_rule.ControlFileDestinationProfile.Value).ToString();
            }
            else
            {
                controlFileTypeDestTypesField.SelectedIndex = 0;
                controlFileTypeDestPathField.Text = _rule.ControlFilePath;
            }


            // The release type is selected by member name, which runs the handler that shows only
            // the matching queuing rows.
            queuingEnableQueueingField.Checked = _rule.EnableQueuing;
            queuingReleaseTypeField.SelectedKey = _rule.ReleaseType.ToString();
            // Missing numbers fall back to 0. The steppers' lower limits are 1.
            queuingMinimumThresholdField.Value = _rule.MininumThreshold ?? 0;
            queuingMaxHoldHoursField.Value = _rule.MaxHoldHours ?? 0;

            // The stored ticks are added to today's date and formatted like the list entries. For
            // example, 225,000,000,000 ticks becomes the short time text for 06:15. Without a
            // stored time, the 00:00 default stays.
            if (_rule.TimePicker.HasValue)
                queuingTimePickerOption.SelectedKey = DateTime.Now.Date.Add(TimeSpan.FromTicks(_rule.TimePicker.Value)).ToShortTimeString();

            // The weekday is selected by enum member name, the same key LoadData used.
            queuingDayOfTheWeekOption.SelectedKey = _rule.DayOfWeek.ToString();
            // Without a stored day of the month, day 1 is used, the lowest value the stepper
            // allows.
            queuingDayPickerField.Value = _rule.DayPicker ?? 1;

            enableStatusChangeField.Checked = _rule.EnableStatusChange;
            changeToStatusField.SelectedKey = _rule.WorkFlowStage.ToString();
            // The custom id is only selected when present. The standard status was selected just
            // above, with the handler skipped while hidden.
            if (!string.IsNullOrEmpty(_rule.CustomWorkFlowId))
            {
                changeToCustomStatusField.SelectedKey = _rule.CustomWorkFlowId;
                // The status handler skips the load, so the loaded custom status is shown here.
                changeToCustomStatusField.Visible = changeToCustomStatusField.Enabled = changeToStatusField.SelectedIndex == 7 && changeToCustomStatusField.Items.Count > 0;
            }
            // Sets the visibility directly, since the check box change above may have run its
            // handler before this line.
            changeItemsStatusNoFile.Visible = enableStatusChangeField.Checked.Value;
            changeItemsStatusNoFile.Checked = _rule.ChangeStatusOnlyIfItemHasFile;

            orderDetailReportField.Checked = _rule.GenerateOrderDetailReport;
            itemDetailReportField.Checked = _rule.GenerateItemDetailReport;
            pickListReportField.Checked = _rule.GeneratePickListReport;
            orderSummaryReportField.Checked = _rule.GenerateOrderSummaryReport;
            orderSummaryCompactReportField.Checked = _rule.GenerateOrderSummaryCompactReport;
            orderDetailCompactReportField.Checked = _rule.GenerateOrderDetailCompactReport;

            // The report destination is only loaded when at least one report is ticked, matching
            // the condition SaveButton_Click uses to store it.
            if (orderDetailReportField.Checked.Value
                || itemDetailReportField.Checked.Value
                || pickListReportField.Checked.Value
                || orderSummaryReportField.Checked.Value
                || orderDetailCompactReportField.Checked.Value
                || orderSummaryCompactReportField.Checked.Value)
            {
                // Same null-or-0 rule for the report destination. The local path is written after
                // index 0 has been set.
                if (_rule.ReportFileDestinationProfile.HasValue && _rule.ReportFileDestinationProfile != 0)
                {
                    reportsDestTypesField.SelectedKey = (_rule.ReportFileDestinationProfile.Value).ToString();
                }
                else
                {
                    reportsDestTypesField.SelectedIndex = 0;
                    reportsDestPathField.Text = _rule.ReportFilePath;
                }
            }

            // Written as stored. CheckItems makes the field read-only again once it next runs.
            formatFilenameField.Text = _rule.FilenamePattern;

            // Each grid row is ticked exactly when its attribute is in the rule's stored array.
            // This replaces the presets set by LoadData.
            foreach (OptionsAttribute item in optionsGrid.DataStore)
            {
                // Contains on the array is a LINQ membership test, and it needs AttributesArray to
                // be non-null for a saved rule.
                if (_rule.AttributesArray.Contains(item.Attribute))
                    item.Check = true;
                else
                    item.Check = false;
            }

            #endregion
        }
        /// <summary>
        /// Rebuilds profiles from the local SQLite FtpProfile table. It keeps only the rows whose
        /// SubscriberID matches the current customer, sorted by Name. The sort fixes the order of
        /// the profile entries after the system path in all three destination lists.
        /// </summary>
        void GetFptProfile()
        {
            // ToList reads the whole table into memory before filtering, so the subscriber filter
            // and the name sort run in LINQ to Objects.
            var profilesSqlite = SQLiteUtils.GetInstance().Table<FtpProfile>().ToList()
                .Where(p => p.SubscriberID == ApplicationContext.CurrentCustomerInfo.SubscriberID)
                .OrderBy(p => p.Name);

            // A new list replaces any earlier one, so calling this again does not duplicate
            // profiles.
            profiles = new List<FtpProfile>();

            foreach (FtpProfile item in profilesSqlite)
                profiles.Add(item);
        }
        #endregion

        /// <summary>
        /// Builds all seven tabs and the Save and Cancel row from the control fields. It also
        /// creates the TableRow fields that the visibility handlers toggle. The window title set
        /// here is replaced by the resource title in LoadData. The client size is 650 by 380 on GTK
        /// and 650 by 350 elsewhere, and it also becomes the minimum size. Maximize and minimize
        /// are turned off.
        /// </summary>
        void InitializeComponent()
        {
            #region generalTab

            generalTab.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayoutItem(generalTabWarningLabel, false),
                    (""),
                    new StackLayoutItem
                    {
                        Control = new TableLayout
                        {
                            Spacing = new Size(5, 5),
                            Padding = new Padding(0, 10, 0, 10),
                            Rows =
                            {
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(ruleNameLabel, false),
                                        new TableCell(ruleNameField, true),
                                    }
                                },
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(allowedExtensionsLabel, false),
                                        new TableCell(allowedExtensionsField, true),
                                    }
                                },
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(ruleTypeLabel, false),
                                        new TableCell(ruleTypeField, true),
                                    }
                                },
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(valueMatchesLabel, false),
                                        new TableCell(valueMatchesField, true),
                                    }
                                },
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(keyMatchesLabel, false),
                                        new TableCell(keyMatchesField, true),
                                    }
                                },
                            }
                        }
                    },
                    new StackLayoutItem(allowSubsequentRulesToProcessField, false),
                    new StackLayoutItem(null, true)
                }
            };

            #endregion

            #region downloadTab

            downloadTab.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayoutItem(downloadTabWarningLabel, false),
                    (""),
                    new StackLayoutItem(downloadFilesField, false),
                    new StackLayoutItem
                    {
                        Control = new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 5,
                            Padding = new Padding(0, 10, 0, 10),
                            Items =
                            {
                                new StackLayoutItem(downloadToLabel, false),
                                new StackLayoutItem(downloadToOptionField, false),
                                new StackLayoutItem(downloadToPathField, true),
                                new StackLayoutItem(downloadToPathButton, false),
                            }
                        },
                    },
                    new StackLayoutItem(null, true)
                }
            };

            #endregion

            #region controlFilesTab

            controlFileOptions = new TableRow
            {
                Cells =
                {
                    new TableCell(controlFilesOptionsLabel, false),
                    new TableCell(controlFileOptionsField, true),
                }
            };

            controlFileOrderParameters = new TableRow
            {
                Cells =
                {
                    new TableCell(null, false),
                    new TableCell(jobIDOrderNumber, true),
                }
            };

            controlFileOrderNameOptions = new TableRow
            {
                Cells =
                {
                    new TableCell(controlFileOrderNameLabel, false),
                    new TableCell(controlFileOrderNameField, true),
                }
            };

            controlFilesTab.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayoutItem(controlFilesTabWarningLabel, false),
                    (""),
                    new StackLayoutItem(generateControlFileField, false),
                    new StackLayoutItem
                    {
                        Control = new TableLayout
                        {
                            Spacing = new Size(5, 5),
                            Padding = new Padding(0, 10, 0, 10),
                            Rows =
                            {
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(controlFileTypeLabel, false),
                                        new TableCell(controlFileTypeOptionsField, true),
                                    }
                                },
                                controlFileOptions,
                                controlFileOrderNameOptions,
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(controlFileTypeDestPathLabel, false),
                                        new TableCell(new StackLayout
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 5,
                                            Items =
                                            {
                                                new StackLayoutItem(controlFileTypeDestTypesField, false),
                                                new StackLayoutItem(controlFileTypeDestPathField, true),
                                                new StackLayoutItem(controlFileTypeDestPathButton, false),
                                            }
                                        }, true),
                                    }
                                },
                            }
                        },
                    },
                    new StackLayoutItem(controlFileOrderParameters, false),
                    new StackLayoutItem(null, true)
                }
            };

            #endregion

            #region queuingTab

            queuingThreshold = new TableRow
            {
                Cells =
                {
                    new TableCell(queuingMinimumThresholdLabel, false),
                    new TableCell(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items =
                        {
                            queuingMinimumThresholdField,
                            new StackLayoutItem(null, true),
                        }
                    }, true),
                }
            };

            queuingMaxHoldHours = new TableRow
            {
                Cells =
                {
                    new TableCell(queuingMaxHoldHoursLabel, false),
                    new TableCell(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items =
                        {
                            queuingMaxHoldHoursField,
                            new StackLayoutItem(null, true),
                        }
                    }, true),
                }
            };

            queuingTimerPicker = new TableRow
            {
                Cells =
                {
                    new TableCell(queuingTimePickerLabel, false),
                    new TableCell(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items =
                        {
                            queuingTimePickerOption,
                            new StackLayoutItem(null, true),
                        }
                    }, true),
                }
            };

            queuingDayOfTheWeek = new TableRow
            {
                Cells =
                {
                    new TableCell(queuingDayOfTheWeekLabel, false),
                    new TableCell(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items =
                        {
                            queuingDayOfTheWeekOption,
                            new StackLayoutItem(null, true),
                        }
                    }, true),
                }
            };

            queuingDayPicker = new TableRow
            {
                Cells =
                {
                    new TableCell(queuingDayPickerLabel, false),
                    new TableCell(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items =
                        {
                            queuingDayPickerField,
                            new StackLayoutItem(null, true),
                        }
                    }, true),
                }
            };

            queuingTab.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayoutItem(queuingTabWarningLabel, false),
                    (""),
                    new StackLayoutItem(queuingEnableQueueingField, false),
                    new StackLayoutItem
                    {
                        Control = new TableLayout
                        {
                            Spacing = new Size(5, 5),
                            Padding = new Padding(0, 10, 0, 10),
                            Rows =
                            {
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(queuingReleaseTypeLabel, false),
                                        new TableCell(queuingReleaseTypeField, true),
                                    }
                                },
                                queuingThreshold,
                                queuingMaxHoldHours,
                                queuingTimerPicker,
                                queuingDayOfTheWeek,
                                queuingDayPicker,
                            }
                        }
                    },
                    new StackLayoutItem(null, true)
                }
            };

            #endregion

            #region statusTab

            statusTab.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayoutItem(statusTabWarningLabel, false),
                    (""),
                    new StackLayoutItem(enableStatusChangeField, false),
                    new StackLayoutItem(changeItemsStatusNoFile, false),
                    new StackLayoutItem
                    {
                        Control = new TableLayout
                        {
                            Spacing = new Size(5, 5),
                            Padding = new Padding(0, 10, 0, 10),
                            Rows =
                            {
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(changeToStatusLabel, false),
                                        new TableCell(changeToStatusField, true),
                                    }
                                },
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell("", false),
                                        new TableCell(changeToCustomStatusField, true),
                                    }
                                },
                            }
                        }
                    },
                    new StackLayoutItem(null, true)
                }
            };

            #endregion
            #region optionsTab

            optionsTab.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayoutItem(optionsTabWarningLabel, false),
                    new StackLayoutItem(optionsGrid, true),
                    new StackLayoutItem
                    {
                        Control = new TableLayout
                        {
                            Spacing = new Size(5, 5),
                            Padding = new Padding(0, 10, 0, 10),
                            Rows =
                            {
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(formatFilenameLabel, false),
                                        new TableCell(formatFilenameField, true),
                                    }
                                },
                            }
                        }
                    },
                }
            };

            #endregion

            #region reportsTab

            reportsTab.Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayoutItem(reportsTabWarningLabel, false),
                    (""),
                    new StackLayoutItem(orderDetailReportField, false),
                    new StackLayoutItem(orderDetailCompactReportField, false),
                    new StackLayoutItem(itemDetailReportField, false),
                    new StackLayoutItem(pickListReportField, false),
                    new StackLayoutItem(orderSummaryReportField, false),
                    new StackLayoutItem(orderSummaryCompactReportField, false),
                    new StackLayoutItem
                    {
                        Control = new TableLayout
                        {
                            Spacing = new Size(5, 5),
                            Padding = new Padding(0, 10, 0, 10),
                            Rows =
                            {
                                new TableRow
                                {
                                    Cells =
                                    {
                                        new TableCell(reportsDestPathLabel, false),
                                        new TableCell(new StackLayout
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing=5,
                                            Items =
                                            {
                                                new StackLayoutItem(reportsDestTypesField, false),
                                                new StackLayoutItem(reportsDestPathField, true),
                                                new StackLayoutItem(reportsDestPathButton, false),
                                            }
                                        }, true),
                                    }
                                }
                            }
                        }
                    },
                    new StackLayoutItem(null, true)
                }
            };

            #endregion

            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Padding = new Padding(10, 10, 10, 10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Items =
                {
                    new StackLayoutItem
                    {
                        Control = new TabControl
                        {
                            Pages =
                            {
                                generalTab,
                                downloadTab,
                                controlFilesTab,
                                queuingTab,
                                statusTab,
                                optionsTab,
                                reportsTab
                            },
                        },
                        Expand = true
                    },
                    {
                        new StackLayoutItem
                        {
                            Control = new StackLayout
                            {
                                Spacing = 5,
                                Orientation = Orientation.Horizontal,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Items =
                                {
                                    new StackLayoutItem(null, true),
                                    new StackLayoutItem(saveButton, false),
                                    new StackLayoutItem(cancelButton, false),
                                }
                            }
                        }
                    }
                }
            };

            Title = @"My Form";
            if (Application.Instance.Platform.IsGtk)
                ClientSize = new Size(650, 380);
            else
                ClientSize = new Size(650, 350);
            MinimumSize = ClientSize;
            Maximizable = false;
            Minimizable = false;
        }
    }
}
