/*
 * Wraps an Eto GridView in a panel with an add/edit/remove toolbar above it and, optionally, a
 * column of move-up and move-down buttons to its right. The constructor builds the layout, then
 * replaces each button's placeholder letter with an icon. Callers fill the grid with SetDataSource
 * and may later reorder it with SortData, using the same element type for both.
 */
using System.Collections.Generic;
using System.Linq;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Eto.Drawing;
using Eto.Forms;
using System.Reflection;

namespace Ellalix.Cyrorel.Tools.AWI.UI.Controls
{
    public class EnhancedGridView : Panel
    {
        private StackLayout _entryOptionsToolbar;

        public EnhancedGridView() : this(true){}

        /// <summary>
        /// Field initializers run before the constructor body, so this is already set when
        /// InitializeComponent reads it: buttons are 30 wide on GTK and 20 elsewhere.
        /// </summary>
        private bool isGtk = Application.Instance.Platform.IsGtk;

        public EnhancedGridView(bool allowMoveUpAndDown)
        {
            InitializeComponent(allowMoveUpAndDown);
            var assembly = typeof(EnhancedGridView).Assembly;
            AddEntryButton.Text = "";
            EditEntryButton.Text = "";
            RemoveEntryButton.Text = "";
            MoveEntryUpButton.Text = "";
            MoveEntryDownButton.Text = "";
            // Each icon's resource name is the assembly name, then ".Resources.", then the file
            // name. The move buttons exist even when they are left out of the layout, so they get
            // icons too.
            AddEntryButton.Image = Bitmap.FromResource(assembly.GetName().Name + ".Resources.Add-Trans.png");
            EditEntryButton.Image = Bitmap.FromResource(assembly.GetName().Name + ".Resources.Edit-trans.png");
            RemoveEntryButton.Image = Bitmap.FromResource(assembly.GetName().Name + ".Resources.Delete-Trans.png");
            MoveEntryUpButton.Image = Bitmap.FromResource(assembly.GetName().Name + ".Resources.arrow-Up-Trans.png");
            MoveEntryDownButton.Image = Bitmap.FromResource(assembly.GetName().Name + ".Resources.arrow-Dn-Trans.png");
        }

        public void SetDataSource<T>(IEnumerable<T> source) where T : class
        {
            // Copies the items into a new list, so later changes to the source sequence don't show
            // in the grid.
            var newDataSource = new List<T>();
            foreach (var val in source)
            {
                newDataSource.Add(val);
            }
            GridView.DataStore = newDataSource;
        }

        public void SortData<T>(string columnName, bool ascending)
        {
            // Each stored item is cast to T, and columnName must name a public property of T.
            // ToArray runs the sort at once.
            var localDataStore = GridView.DataStore.Cast<T>();
            var sortedList = localDataStore.AsQueryable()
                .OrderByField(columnName, ascending).ToArray();
            GridView.DataStore = sortedList as IEnumerable<object>;
        }

        public GridView GridView { get; private set; }

        public Button AddEntryButton { get; private set; }
        public Button EditEntryButton { get; private set; }
        public Button RemoveEntryButton { get; private set; }
        public Button MoveEntryUpButton { get; private set; }
        public Button MoveEntryDownButton { get; private set; }

        public bool ShowToolBar
        {
            // Hides only the add/edit/remove row; the move buttons beside the grid stay visible.
            get { return _entryOptionsToolbar.Visible; }
            set { _entryOptionsToolbar.Visible = value; }
        }

        private void InitializeComponent()
        {
            InitializeComponent(true);
        }

        private void InitializeComponent(bool allowMoveUpDown)
        {
            GridView = new GridView();
            AddEntryButton = new Button { Text = "A",Width = isGtk ? 30 :20, ImagePosition = ButtonImagePosition.Above };
            EditEntryButton = new Button { Text = "B", Width = isGtk ? 30 : 20, ImagePosition = ButtonImagePosition.Above };
            RemoveEntryButton = new Button { Text = "C", Width = isGtk ? 30 : 20, ImagePosition = ButtonImagePosition.Above };
            MoveEntryUpButton = new Button { Text = "U", Width = isGtk ? 30 : 20, ImagePosition = ButtonImagePosition.Above };
            MoveEntryDownButton = new Button { Text = "D", Width = isGtk ? 30 : 20, ImagePosition = ButtonImagePosition.Above };

            _entryOptionsToolbar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Items =
                {
                    AddEntryButton,
                    EditEntryButton,
                    RemoveEntryButton,                    
                }
            };

            var stack = new StackLayout
            {
                Spacing = 5,
                Orientation = Orientation.Horizontal,
                Items =
                {
                    new StackLayoutItem
                    {
                        Expand = true,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Control = GridView
                    },
                }
            };

            if (allowMoveUpDown)
            {
                var upDownLayoutItems = new StackLayoutItem
                {
                    Control = new StackLayout
                    {
                        Spacing = 5,
                        Items =
                        {
                           MoveEntryUpButton,
                            MoveEntryDownButton
                        }
                    }
                };
                stack.Items.Add(upDownLayoutItems);
            }
            Content = new StackLayout
            {
                Spacing = 5,
                Padding = new Padding(5, 5, 5, 5),
                Items =
                {
                    _entryOptionsToolbar,
                  new StackLayoutItem
                    {
                        Expand = true,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Control = stack
                    },
                }
            };
        }
    }
}
