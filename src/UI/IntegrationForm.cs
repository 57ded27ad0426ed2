/*
 * Edits an Integration in a modal dialog: a type chosen from the IntegrationFileType descriptions,
 * a destination folder picked through a folder dialog, and a filename pattern. Save is enabled
 * only while both the folder and the pattern are non-empty. Clicking Save writes the choices into
 * _integrationItem and reports Ok, and any other close leaves DialogResult at Cancel.
 */
using System;

using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Ellalix.Cyrorel.Tools.AWI.Properties;

using Eto.Drawing;
using Eto.Forms;

namespace Ellalix.Cyrorel.Tools.AWI.UI
{

    public class IntegrationForm : Dialog
    {
        #region Private working fields
        private readonly Integration _integrationItem;

        Label integrationTypeLabel;
        DropDown integrationOptions;
        Label fileDestPathLabel;
        TextBox fileDestPathField;
        Button fileDestPathButton;
        Label formatFilenameLabel;
        TextBox formatFilenameField;
        Button saveButton;
        Button cancelButton;
        #endregion

        public DialogResult DialogResult { get; private set; }

        public IntegrationForm(Integration integrationItem)
        {

            //init controls
            integrationTypeLabel = new Label { Text = "Integration:" };
            // SetFields clears these three placeholder items and replaces them with the
            // IntegrationFileType entries.
            integrationOptions = new DropDown();
            integrationOptions.Items.Add("a");
            integrationOptions.Items.Add("b");
            integrationOptions.Items.Add("c");

            fileDestPathLabel = new Label { Text = "File Path", VerticalAlignment = VerticalAlignment.Center };
            fileDestPathField = new TextBox { Width = 200 };
            fileDestPathButton = new Button { Text = "..." };
            formatFilenameLabel = new Label { Text = "Format Filename:" };
            formatFilenameField = new TextBox();
            saveButton = new Button { Text = "Save" };
            cancelButton = new Button { Text = "&Cancel" };

            InitializeComponent();

            Icon = new Icon(GetType().Assembly.GetManifestResourceStream("Ellalix.Cyrorel.Tools.AWI.Resources.ellalix_a.ico"));

            _integrationItem = integrationItem;
            // SetFields runs before the TextChanged handlers are attached, so the text it loads
            // does not fire them; it calls the handler itself to set the Save state.
            SetFields();

            fileDestPathButton.Click += FileDestPathButton_Click;
            cancelButton.Click += CancelButton_Click;
            fileDestPathField.TextChanged += FileDestPathField_TextChanged;
            formatFilenameField.TextChanged += FileDestPathField_TextChanged;
            saveButton.Click += SaveButton_Click;
            DialogResult = DialogResult.Cancel;

            DefaultButton = saveButton;
            AbortButton = cancelButton;
        }

        void SaveButton_Click(object sender, EventArgs e)
        {
            // SelectedKey is parsed case-insensitively as an IntegrationFileType member name, so
            // the dropdown keys must be enum names. SetFields relies on the same thing when it
            // selects with Type.ToString().
            _integrationItem.Type = (IntegrationFileType)Enum.Parse(typeof(IntegrationFileType), integrationOptions.SelectedKey.ToString(), true);
            _integrationItem.DestinationPath = fileDestPathField.Text;
            _integrationItem.FilenamePattern = formatFilenameField.Text;
            _integrationItem.SubscriberID = ApplicationContext.CurrentCustomerInfo.SubscriberID;

            DialogResult = DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Shared by both text fields: Save is on only when the destination path and the filename
        /// pattern are both non-empty, so a chosen folder with an empty pattern keeps it off.
        /// </summary>
        void FileDestPathField_TextChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(fileDestPathField.Text) && !string.IsNullOrEmpty(formatFilenameField.Text))
            {
                saveButton.Enabled = true;
            }
            else
            {
                saveButton.Enabled = false;
            }
        }

        void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the folder picker at the current path and copies the chosen folder into the field
        /// only when the user confirms. That change fires TextChanged, which updates Save.
        /// </summary>
        void FileDestPathButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new SelectFolderDialog())
            {
                dialog.Title = Resources.SelectFolder;
                dialog.Directory = fileDestPathField.Text;
                if (dialog.ShowDialog(this) == DialogResult.Ok)
                {
                    fileDestPathField.Text = dialog.Directory;
                }
            }
        }

        void SetFields()
        {
            fileDestPathLabel.Text = Resources.ControlFilePath;
            formatFilenameLabel.Text = Resources.FormatFilename;
            integrationTypeLabel.Text = Resources.Type;
            saveButton.Text = Resources.Save;
            cancelButton.Text = Resources.Cancel;

            // Read-only, so the destination can only come from the folder picker.
            fileDestPathField.ReadOnly = true;

            integrationOptions.Items.Clear();
            saveButton.Enabled = false;

            foreach (var item in EnumExtensions.GetDescriptionList<IntegrationFileType>().ToArray())
            {
                integrationOptions.Items.Add(item.Key, item.Value.ToString());

            }
            // A new integration gets the first type by default; for an existing one the block
            // below overrides it.
            integrationOptions.SelectedIndex = 0;


            // A non-empty destination path marks an existing integration and its values are
            // loaded. Otherwise the fields stay empty and Save stays off.
            if (!string.IsNullOrEmpty(_integrationItem.DestinationPath))
            {
                formatFilenameField.Text = _integrationItem.FilenamePattern;
                fileDestPathField.Text = _integrationItem.DestinationPath;
                integrationOptions.SelectedKey = _integrationItem.Type.ToString();
            }

            //We need to disable the save button under certain conditions.
            FileDestPathField_TextChanged(null, null);
        }

        /// <summary>
        /// Same structure as the FTP form: a field grid, a filler row that takes the spare height,
        /// and a right-aligned button strip, in a fixed 450 by 200 client area.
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
                            new TableRow(new TableCell(integrationTypeLabel,false),new TableCell(integrationOptions,true)),
                            new TableRow
                            {
                                Cells =
                                {
                                    new TableCell(fileDestPathLabel,false),
                                    new TableCell(new StackLayout
                                                      {
                                                          Orientation = Orientation.Horizontal,
                                                          Spacing = 5,
                                                          Items =
                                                          {
                                                              new StackLayoutItem(fileDestPathField,true),
                                                              new StackLayoutItem(fileDestPathButton,false)
                                                          }
                                                      },true)
                                }
                            },
                            new TableRow(new TableCell(formatFilenameLabel,false),new TableCell(formatFilenameField,true)),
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
            ClientSize = new Size(450, 200);


            Content = layout;
        }
    }
}
