// Stand-in Eto platform on System.Windows.Forms (Mono): handlers for the controls, menus and dialogs AWI uses only.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using swf = System.Windows.Forms;
using sd = System.Drawing;

namespace Eto.WinForms
{
    public class TC<C, W, B> : H<C, W, B> where C : swf.Control where W : TextControl where B : TextControl.ICallback
    {
        public TC(C c) : base(c) => c.TextChanged += (s, e) => Callback.OnTextChanged(Widget, e);
        public string Text { get => Control.Text; set { Control.Text = value; Up(); } }
        public Color TextColor { get => X.C(Control.ForeColor); set => Control.ForeColor = X.C(value); }
        public bool UseMnemonic { get; set; } = true;
        public bool AlwaysShowMnemonic { get; set; }
    }

    public class LabelH : TC<swf.Label, Label, TextControl.ICallback>, Label.IHandler
    {
        TextAlignment ha;
        VerticalAlignment va;
        public LabelH() : base(new swf.Label()) { }
        public override sd.Size NPref() => Control.GetPreferredSize(sd.Size.Empty);
        public TextAlignment TextAlignment { get => ha; set { ha = value; Align(); } }
        public VerticalAlignment VerticalAlignment { get => va; set { va = value; Align(); } }
        void Align() => Control.TextAlign = (sd.ContentAlignment)((1 << (int)ha) << (4 * ((int)va % 3)));
        /// <summary>
        /// Wrap is only stored here and never changes how the WinForms label lays out its text,
        /// unlike Eto, which applies the chosen wrap mode.
        /// </summary>
        public WrapMode Wrap { get; set; } = WrapMode.Word;
        public TextTrimming Trimming { get; set; }
    }

    public class ButtonH : TC<swf.Button, Button, Button.ICallback>, Button.IHandler
    {
        Image img;
        ButtonImagePosition pos;
        public ButtonH() : base(new swf.Button()) => Control.Click += (s, e) => Callback.OnClick(Widget, e);

        public override sd.Size NPref()
        {
            var t = X.Text(Control);
            var i = Control.Image?.Size ?? sd.Size.Empty;
            return X.Max(new sd.Size(t.Width + i.Width + 16, Math.Max(t.Height, i.Height) + 8), X.S(MinimumSize));
        }

        public Image Image { get => img; set { Control.Image = X.I(img = value); Up(); } }
        public ButtonImagePosition ImagePosition { get => pos; set => Control.TextImageRelation = (swf.TextImageRelation)new[] { 4, 8, 1, 2, 0 }[(int)(pos = value)]; }
        public bool ImageNextToText { get; set; }
        public Size MinimumSize { get; set; } = new Size(80, 0);
    }

    public class CheckH : TC<swf.CheckBox, CheckBox, CheckBox.ICallback>, CheckBox.IHandler
    {
        public CheckH() : base(new swf.CheckBox()) => Control.CheckStateChanged += (s, e) => Callback.OnCheckedChanged(Widget, e);
        public override sd.Size NPref() { var t = X.Text(Control); return new sd.Size(t.Width + 24, Math.Max(t.Height, 16) + 2); }
        public bool? Checked
        {
            get => Control.CheckState == swf.CheckState.Indeterminate ? null : (bool?)Control.Checked;
            set => Control.CheckState = value == null ? swf.CheckState.Indeterminate : value.Value ? swf.CheckState.Checked : swf.CheckState.Unchecked;
        }
        public bool ThreeState { get => Control.ThreeState; set => Control.ThreeState = value; }
    }

    // TextBox, PasswordBox and TextArea all sit on a WinForms TextBox.
    public class TB<W, B> : TC<swf.TextBox, W, B> where W : TextControl where B : TextControl.ICallback
    {
        public TB(swf.TextBox t) : base(t) { }
        public bool ReadOnly { get => Control.ReadOnly; set => Control.ReadOnly = value; }
        public int MaxLength { get => Control.MaxLength; set => Control.MaxLength = value; }
        public char PasswordChar { get => Control.PasswordChar; set => Control.PasswordChar = value; }
        public int CaretIndex { get => Control.SelectionStart; set => Control.SelectionStart = value; }
        /// <summary>
        /// Selection throws NotImplementedException on get and set in this stub, unlike Eto, which
        /// reads and sets the selected text range.
        /// </summary>
        public Range<int> Selection { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public TextAlignment TextAlignment { get => (TextAlignment)new[] { 0, 2, 1 }[(int)Control.TextAlign]; set => Control.TextAlign = (swf.HorizontalAlignment)new[] { 0, 2, 1 }[(int)value]; }
        public void SelectAll() => Control.SelectAll();
    }

    public class TextBoxH : TB<TextBox, TextBox.ICallback>, TextBox.IHandler
    {
        public TextBoxH() : base(new swf.TextBox()) { }
        public string PlaceholderText { get; set; }
        public bool ShowBorder { get; set; } = true;
        public AutoSelectMode AutoSelectMode { get; set; }
        public bool AlwaysShowSelection { get; set; }
        public int GetCharacterIndex(PointF p) => throw new NotImplementedException();
    }

    public class PasswordH : TB<PasswordBox, TextControl.ICallback>, PasswordBox.IHandler
    {
        public PasswordH() : base(new swf.TextBox { PasswordChar = '*' }) { }
    }

    public class TextAreaH : TB<TextArea, TextArea.ICallback>, TextArea.IHandler
    {
        public TextAreaH() : base(new swf.TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = swf.ScrollBars.Vertical }) { }
        public override sd.Size NPref() => new sd.Size(100, 60);
        /// <summary>
        /// The second argument is ignored here, and the text is always added with AppendText. In
        /// Eto that flag decides whether the view scrolls to the new text.
        /// </summary>
        public void Append(string t, bool end) => Control.AppendText(t);
        /// <summary>
        /// ScrollTo throws in this stub, while Eto scrolls the given range into view.
        /// </summary>
        public void ScrollTo(Range<int> r) => throw new NotImplementedException();
        public void ScrollToStart() { Control.Select(0, 0); Control.ScrollToCaret(); }
        public void ScrollToEnd() { Control.Select(Control.TextLength, 0); Control.ScrollToCaret(); }
        public bool Wrap { get => Control.WordWrap; set { Control.WordWrap = value; Control.ScrollBars = value ? swf.ScrollBars.Vertical : swf.ScrollBars.Both; } }
        public string SelectedText { get => Control.SelectedText; set => Control.SelectedText = value; }
        public bool AcceptsTab { get => Control.AcceptsTab; set => Control.AcceptsTab = value; }
        public bool AcceptsReturn { get => Control.AcceptsReturn; set => Control.AcceptsReturn = value; }
        public TextReplacements TextReplacements { get; set; }
        public TextReplacements SupportedTextReplacements => TextReplacements.None;
        public bool SpellCheck { get; set; }
        public bool SpellCheckIsSupported => false;
        public BorderType Border { get; set; }
        public int TextLength => Control.TextLength;
    }

    // DropDown and ComboBox: the items follow the data store and its collection changes.
    public class ListB<W, B> : H<swf.ComboBox, W, B> where W : ListControl where B : ListControl.ICallback
    {
        IEnumerable<object> data;
        IIndirectBinding<string> text;

        public ListB(swf.ComboBoxStyle s) : base(new swf.ComboBox { DropDownStyle = s }) =>
            Control.SelectedIndexChanged += (o, e) => Callback.OnSelectedIndexChanged(Widget, e);

        string T(object o) => text?.GetValue(o) ?? o?.ToString() ?? "";

        void Changed(object s, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add || e.NewStartingIndex < 0) { Fill(); return; }
            int i = e.NewStartingIndex;
            foreach (var o in e.NewItems) Control.Items.Insert(i++, T(o));
        }

        void Fill()
        {
            Control.Items.Clear();
            if (data != null) foreach (var o in data) Control.Items.Add(T(o));
        }

        public IEnumerable<object> DataStore
        {
            get => data;
            set
            {
                if (data is INotifyCollectionChanged o) o.CollectionChanged -= Changed;
                if ((data = value) is INotifyCollectionChanged n) n.CollectionChanged += Changed;
                Fill();
            }
        }

        public int SelectedIndex { get => Control.SelectedIndex; set => Control.SelectedIndex = value; }
        public Color TextColor { get => X.C(Control.ForeColor); set => Control.ForeColor = X.C(value); }
        public IIndirectBinding<string> ItemTextBinding { get => text; set { text = value; Fill(); } }
        public IIndirectBinding<string> ItemKeyBinding { get; set; }
        public bool ShowBorder { get; set; } = true;
    }

    public class DropDownH : ListB<DropDown, DropDown.ICallback>, DropDown.IHandler
    {
        public DropDownH() : base(swf.ComboBoxStyle.DropDownList) { }
    }

    public class ComboH : ListB<ComboBox, ComboBox.ICallback>, ComboBox.IHandler
    {
        public ComboH() : base(swf.ComboBoxStyle.DropDown) => Control.TextChanged += (s, e) => Callback.OnTextChanged(Widget, e);
        public string Text { get => Control.Text; set => Control.Text = value; }
        public bool ReadOnly { get => Control.DropDownStyle == swf.ComboBoxStyle.DropDownList; set => Control.DropDownStyle = value ? swf.ComboBoxStyle.DropDownList : swf.ComboBoxStyle.DropDown; }
        public bool AutoComplete { get; set; }
    }

    public class StepperH : H<swf.NumericUpDown, NumericStepper, NumericStepper.ICallback>, NumericStepper.IHandler
    {
        static decimal D(double v) => v > 7e28 ? decimal.MaxValue : v < -7e28 ? decimal.MinValue : (decimal)v;

        public StepperH() : base(new swf.NumericUpDown { Minimum = decimal.MinValue, Maximum = decimal.MaxValue }) =>
            Control.ValueChanged += (s, e) => Callback.OnValueChanged(Widget, e);

        public bool ReadOnly { get => Control.ReadOnly; set => Control.ReadOnly = value; }
        public double Value { get => (double)Control.Value; set => Control.Value = Math.Max(Control.Minimum, Math.Min(Control.Maximum, D(value))); }
        public double MinValue { get => (double)Control.Minimum; set => Control.Minimum = D(value); }
        public double MaxValue { get => (double)Control.Maximum; set => Control.Maximum = D(value); }
        public int DecimalPlaces { get => Control.DecimalPlaces; set => Control.DecimalPlaces = value; }
        public double Increment { get => (double)Control.Increment; set => Control.Increment = D(value); }
        public Color TextColor { get => X.C(Control.ForeColor); set => Control.ForeColor = X.C(value); }
        public int MaximumDecimalPlaces { get; set; }
        /// <summary>
        /// FormatString and CultureInfo are only stored here and never affect the WinForms up-down
        /// control, unlike Eto, which formats the shown value with them.
        /// </summary>
        public string FormatString { get; set; }
        public CultureInfo CultureInfo { get; set; } = CultureInfo.CurrentCulture;
        public bool Wrap { get; set; }
        public TextAlignment TextAlignment { get; set; }
    }

    /// <summary>
    /// A column's settings reach the WinForms grid only when GridH rebuilds its columns after the
    /// Columns collection changes. Later changes to header text, width, visibility or editability
    /// are therefore not shown, unlike Eto, whose column handler updates its grid column directly.
    /// </summary>
    public class ColumnH : WidgetHandler<GridColumn>, GridColumn.IHandler
    {
        public string HeaderText { get; set; }
        public bool Resizable { get; set; } = true;
        public bool Sortable { get; set; }
        public bool AutoSize { get; set; } = true;
        public int Width { get; set; } = -1;
        public Cell DataCell { get; set; }
        public bool Editable { get; set; }
        public bool Visible { get; set; } = true;
        public bool Expand { get; set; }
        public TextAlignment HeaderTextAlignment { get; set; }
        public int MinWidth { get; set; }
        public int MaxWidth { get; set; } = int.MaxValue;
        public int DisplayIndex { get; set; }
        public string HeaderToolTip { get; set; }
        public IIndirectBinding<string> CellToolTipBinding { get; set; }
    }

    public class TextCellH : WidgetHandler<TextBoxCell>, TextBoxCell.IHandler
    {
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public AutoSelectMode AutoSelectMode { get; set; }
    }

    public class CheckCellH : WidgetHandler<CheckBoxCell>, CheckBoxCell.IHandler { }

    // Rows show the values the columns' cell bindings read when drawn (virtual mode); an edited cell is written back through its binding.
    public class GridH : H<swf.DataGridView, GridView, Grid.ICallback>, GridView.IHandler
    {
        IEnumerable<object> data;
        List<object> rows = new List<object>();
        List<GridColumn> cols = new List<GridColumn>();

        public GridH() : base(new swf.DataGridView
        {
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
            MultiSelect = false, SelectionMode = swf.DataGridViewSelectionMode.FullRowSelect, BackgroundColor = sd.SystemColors.Window,
            AutoSizeColumnsMode = swf.DataGridViewAutoSizeColumnsMode.AllCells, VirtualMode = true
        })
        {
            var g = Control;
            g.CellMouseClick += (s, e) => { if (e.RowIndex >= 0) Callback.OnCellClick(Widget, M(e)); };
            g.CellMouseDoubleClick += (s, e) => { if (e.RowIndex >= 0) Callback.OnCellDoubleClick(Widget, M(e)); };
            g.ColumnHeaderMouseClick += (s, e) => { if (cols[e.ColumnIndex].Sortable) Callback.OnColumnHeaderClick(Widget, new GridColumnEventArgs(cols[e.ColumnIndex])); };
            g.CellBeginEdit += (s, e) => Callback.OnCellEditing(Widget, A(e.ColumnIndex, e.RowIndex));
            // Mono toggles a check box cell on a content click without marking it dirty: commit it there.
            g.CellContentClick += (s, e) => { if (g.CurrentCell is swf.DataGridViewCheckBoxCell) g.CommitEdit(swf.DataGridViewDataErrorContexts.Commit); };
            g.CellValueNeeded += (s, e) =>
            {
                var c = cols[e.ColumnIndex].DataCell;
                e.Value = c is CheckBoxCell k ? k.Binding?.GetValue(rows[e.RowIndex]) ?? false : (object)(c as TextBoxCell)?.Binding?.GetValue(rows[e.RowIndex]);
            };
            g.CellValuePushed += (s, e) =>
            {
                var c = cols[e.ColumnIndex].DataCell;
                (c as CheckBoxCell)?.Binding?.SetValue(rows[e.RowIndex], e.Value as bool?);
                (c as TextBoxCell)?.Binding?.SetValue(rows[e.RowIndex], e.Value?.ToString());
                Callback.OnCellEdited(Widget, A(e.ColumnIndex, e.RowIndex));
            };
            g.SelectionChanged += (s, e) => Callback.OnSelectionChanged(Widget, e);
        }

        GridViewCellEventArgs A(int c, int r) => new GridViewCellEventArgs(cols[c], r, c, rows[r]);

        GridCellMouseEventArgs M(swf.DataGridViewCellMouseEventArgs e) =>
            new GridCellMouseEventArgs(e.ColumnIndex >= 0 ? cols[e.ColumnIndex] : null, e.RowIndex, e.ColumnIndex, rows[e.RowIndex],
                e.Button == swf.MouseButtons.Right ? MouseButtons.Alternate : MouseButtons.Primary, Keys.None, new PointF(e.X, e.Y));

        protected override void Initialize()
        {
            base.Initialize();
            Widget.Columns.CollectionChanged += (s, e) => Cols();
        }

        void Cols()
        {
            cols = Widget.Columns.ToList();
            Control.Columns.Clear();
            foreach (var c in cols)
            {
                var d = c.DataCell is CheckBoxCell ? new swf.DataGridViewCheckBoxColumn() : (swf.DataGridViewColumn)new swf.DataGridViewTextBoxColumn();
                d.HeaderText = c.HeaderText;
                d.ReadOnly = !c.Editable;
                d.Visible = c.Visible;
                d.SortMode = swf.DataGridViewColumnSortMode.NotSortable;
                if (c.Width > 0) { d.AutoSizeMode = swf.DataGridViewAutoSizeColumnMode.None; d.Width = c.Width; }
                Control.Columns.Add(d);
            }
            Fill();
        }

        void Fill()
        {
            Control.Rows.Clear();
            rows = data?.ToList() ?? new List<object>();
            if (cols.Count > 0) Control.RowCount = rows.Count;
            Control.AutoResizeColumns();
            Control.ClearSelection();
        }

        public override sd.Size NPref() => new sd.Size(200, 100);
        public IEnumerable<object> DataStore { get => data; set { data = value; Fill(); } }
        public IEnumerable<object> SelectedItems => SelectedRows.Select(i => rows[i]).ToList();
        public IEnumerable<int> SelectedRows
        {
            get => Control.SelectedRows.Cast<swf.DataGridViewRow>().Select(r => r.Index).OrderBy(i => i).ToList();
            set { Control.ClearSelection(); foreach (var i in value) Control.Rows[i].Selected = true; }
        }
        public void ReloadData(IEnumerable<int> r) => Fill();
        public GridCell GetCellAt(PointF p) => throw new NotImplementedException();
        public GridViewDragInfo GetDragInfo(DragEventArgs a) => throw new NotImplementedException();
        public void SelectRow(int r) => Control.Rows[r].Selected = true;
        public void UnselectRow(int r) => Control.Rows[r].Selected = false;
        public void SelectAll() => Control.SelectAll();
        public void UnselectAll() => Control.ClearSelection();
        public void BeginEdit(int r, int c) { Control.CurrentCell = Control[c, r]; Control.BeginEdit(true); }
        public bool CommitEdit() => Control.EndEdit();
        public bool CancelEdit() => Control.CancelEdit();
        public void ScrollToRow(int r) => Control.FirstDisplayedScrollingRowIndex = r;
        public bool ShowHeader { get => Control.ColumnHeadersVisible; set => Control.ColumnHeadersVisible = value; }
        public int RowHeight { get => Control.RowTemplate.Height; set => Control.RowTemplate.Height = value; }
        public bool AllowColumnReordering { get => Control.AllowUserToOrderColumns; set => Control.AllowUserToOrderColumns = value; }
        public bool AllowMultipleSelection { get => Control.MultiSelect; set => Control.MultiSelect = value; }
        /// <summary>
        /// GridLines and Border are only stored and never change the WinForms grid, unlike Eto,
        /// which applies them to the control.
        /// </summary>
        public GridLines GridLines { get; set; }
        public BorderType Border { get; set; }
        public bool IsEditing => Control.IsCurrentCellInEditMode;
        public bool AllowEmptySelection { get; set; } = true;
    }

    public class TabsH : H<swf.TabControl, TabControl, TabControl.ICallback>, TabControl.IHandler
    {
        DockPosition pos;
        public TabsH() : base(new swf.TabControl()) => Control.SelectedIndexChanged += (s, e) => Callback.OnSelectedIndexChanged(Widget, e);

        public override sd.Size NPref()
        {
            var p = sd.Size.Empty;
            foreach (swf.TabPage t in Control.TabPages) p = X.Max(p, ((IPref)t.Tag).Pref());
            return p + new sd.Size(8, 30);
        }

        public void InsertTab(int i, TabPage p) => Control.TabPages.Insert(i, (swf.TabPage)p.ControlObject);
        public void ClearTabs() => Control.TabPages.Clear();
        public void RemoveTab(int i, TabPage p) => Control.TabPages.Remove((swf.TabPage)p.ControlObject);
        public int SelectedIndex { get => Control.SelectedIndex; set => Control.SelectedIndex = value; }
        public DockPosition TabPosition { get => pos; set => Control.Alignment = (swf.TabAlignment)new[] { 0, 2, 3, 1 }[(int)(pos = value)]; }
    }

    public class PageH : PanelB<swf.TabPage, TabPage, Control.ICallback>, TabPage.IHandler
    {
        public PageH() : base(new swf.TabPage(), new Box { Dock = swf.DockStyle.Fill }) => Control.Controls.Add(box);
        public string Text { get => Control.Text; set => Control.Text = value; }
        /// <summary>
        /// The tab's image is only stored and never shown, unlike Eto, which puts it on the tab.
        /// </summary>
        public Image Image { get; set; }
    }

    public class ImageViewH : H<swf.PictureBox, ImageView, Control.ICallback>, ImageView.IHandler
    {
        Image img;
        public ImageViewH() : base(new swf.PictureBox { SizeMode = swf.PictureBoxSizeMode.Zoom }) { }
        public override sd.Size NPref() => Control.Image?.Size ?? sd.Size.Empty;
        public Image Image { get => img; set { Control.Image = X.I(img = value); Up(); } }
    }

    public class ProgressH : H<swf.ProgressBar, ProgressBar, Control.ICallback>, ProgressBar.IHandler
    {
        public ProgressH() : base(new swf.ProgressBar()) { }
        public int MaxValue { get => Control.Maximum; set => Control.Maximum = value; }
        public int MinValue { get => Control.Minimum; set => Control.Minimum = value; }
        public int Value { get => Control.Value; set => Control.Value = value; }
        public bool Indeterminate { get => Control.Style == swf.ProgressBarStyle.Marquee; set => Control.Style = value ? swf.ProgressBarStyle.Marquee : swf.ProgressBarStyle.Blocks; }
    }

    public class FolderH : WidgetHandler<swf.FolderBrowserDialog, SelectFolderDialog>, SelectFolderDialog.IHandler
    {
        public FolderH() => Control = new swf.FolderBrowserDialog();
        public string Title { get => Control.Description; set => Control.Description = value; }
        public string Directory { get => Control.SelectedPath; set => Control.SelectedPath = value; }
        public DialogResult ShowDialog(Window p) => X.Modal(X.N(p) as swf.Form, o => Control.ShowDialog(o)) == swf.DialogResult.OK ? DialogResult.Ok : DialogResult.Cancel;
    }

    public class MessageH : MessageBox.IHandler
    {
        public string Text { get; set; }
        public string Caption { get; set; }
        public MessageBoxType Type { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            var r = X.Modal(X.N(parent)?.FindForm(), o => swf.MessageBox.Show(o, Text, Caption, (swf.MessageBoxButtons)new[] { 0, 1, 4, 3 }[(int)Buttons], (swf.MessageBoxIcon)new[] { 64, 48, 16, 32 }[(int)Type]));
            return r == swf.DialogResult.OK ? DialogResult.Ok : r == swf.DialogResult.Yes ? DialogResult.Yes : r == swf.DialogResult.No ? DialogResult.No : DialogResult.Cancel;
        }
    }

    public class MenuBarH : WidgetHandler<swf.MenuStrip, MenuBar>, MenuBar.IHandler
    {
        ButtonMenuItem app, help;
        public MenuBarH() => Control = new swf.MenuStrip();
        public void AddMenu(int i, MenuItem m) => Control.Items.Insert(i, (swf.ToolStripItem)m.ControlObject);
        public void RemoveMenu(MenuItem m) => Control.Items.Remove((swf.ToolStripItem)m.ControlObject);
        public void Clear() => Control.Items.Clear();
        public void SetQuitItem(MenuItem m) { }
        public void SetAboutItem(MenuItem m) { }
        public void CreateSystemMenu() { }
        public void CreateLegacySystemMenu() { }
        public IEnumerable<Command> GetSystemCommands() => new Command[0];
        public ButtonMenuItem ApplicationMenu => app ?? (app = Top("&File", 0));
        public ButtonMenuItem HelpMenu => help ?? (help = Top("&Help", Widget.Items.Count));
        ButtonMenuItem Top(string t, int i) { var m = new ButtonMenuItem { Text = t }; Widget.Items.Insert(i, m); return m; }
    }

    public class MenuItemH : WidgetHandler<swf.ToolStripMenuItem, ButtonMenuItem, MenuItem.ICallback>, ButtonMenuItem.IHandler
    {
        Keys key;
        Image img;
        public MenuItemH() { Control = new swf.ToolStripMenuItem(); Control.Click += (s, e) => Callback.OnClick(Widget, e); }
        public override void AttachEvent(string id) { }
        public void AddMenu(int i, MenuItem m) => Control.DropDownItems.Insert(i, (swf.ToolStripItem)m.ControlObject);
        public void RemoveMenu(MenuItem m) => Control.DropDownItems.Remove((swf.ToolStripItem)m.ControlObject);
        public void Clear() => Control.DropDownItems.Clear();
        public void CreateFromCommand(Command c) { }
        public Keys Shortcut { get => key; set { key = value; try { Control.ShortcutKeys = X.K(value); } catch (Exception) { } } }
        public string Text { get => Control.Text; set => Control.Text = value; }
        public string ToolTip { get => Control.ToolTipText; set => Control.ToolTipText = value; }
        public bool Enabled { get => Control.Enabled; set => Control.Enabled = value; }
        public bool Visible { get => Control.Available; set => Control.Available = value; }
        public Image Image { get => img; set => Control.Image = X.I(img = value); }
    }
}
