// Stand-in Eto platform on System.Windows.Forms (Mono): the platform, a shared base handler, the grid layout, windows and the application.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using swf = System.Windows.Forms;
using sd = System.Drawing;

namespace Eto.WinForms
{
    public class Platform : Eto.Platform
    {
        public override string ID => "WinForms";
        public override bool IsDesktop => true;

        public Platform()
        {
            Add<Application.IHandler>(() => new AppH());
            Add<Form.IHandler>(() => new FormH());
            Add<Dialog.IHandler>(() => new DialogH());
            Add<Panel.IHandler>(() => new PanelH());
            Add<TableLayout.IHandler>(() => new TableH());
            Add<MenuBar.IHandler>(() => new MenuBarH());
            Add<ButtonMenuItem.IHandler>(() => new MenuItemH());
            Add<Label.IHandler>(() => new LabelH());
            Add<Button.IHandler>(() => new ButtonH());
            Add<TextBox.IHandler>(() => new TextBoxH());
            Add<PasswordBox.IHandler>(() => new PasswordH());
            Add<CheckBox.IHandler>(() => new CheckH());
            Add<DropDown.IHandler>(() => new DropDownH());
            Add<ComboBox.IHandler>(() => new ComboH());
            Add<NumericStepper.IHandler>(() => new StepperH());
            Add<GridView.IHandler>(() => new GridH());
            Add<GridColumn.IHandler>(() => new ColumnH());
            Add<TextBoxCell.IHandler>(() => new TextCellH());
            Add<CheckBoxCell.IHandler>(() => new CheckCellH());
            Add<TabControl.IHandler>(() => new TabsH());
            Add<TabPage.IHandler>(() => new PageH());
            Add<ImageView.IHandler>(() => new ImageViewH());
            Add<ProgressBar.IHandler>(() => new ProgressH());
            Add<TextArea.IHandler>(() => new TextAreaH());
            Add<SelectFolderDialog.IHandler>(() => new FolderH());
            Add<MessageBox.IHandler>(() => new MessageH());
            Add<Bitmap.IHandler>(() => new BitmapH());
            Add<Icon.IHandler>(() => new IconH());
            Add<IconFrame.IHandler>(() => new IconFrameH());
            Add<Font.IHandler>(() => new FontH());
            Add<FontFamily.IHandler>(() => new FamilyH());
        }
    }

    static class X
    {
        public static sd.Color C(Color c) => sd.Color.FromArgb(c.ToArgb());
        public static Color C(sd.Color c) => Color.FromArgb(c.ToArgb());
        public static sd.Size S(Size s) => new sd.Size(s.Width, s.Height);
        public static Size S(sd.Size s) => new Size(s.Width, s.Height);
        public static swf.Control N(Control c) => c?.ControlObject as swf.Control;
        public static sd.Image I(Image i) => i?.ControlObject as sd.Image;
        public static sd.Size Max(sd.Size a, sd.Size b) => new sd.Size(Math.Max(a.Width, b.Width), Math.Max(a.Height, b.Height));
        public static sd.Size Text(swf.Control c) => swf.TextRenderer.MeasureText(c.Text.Replace("&", ""), c.Font);

        public static swf.Keys K(Keys k)
        {
            var b = k & Keys.KeyMask;
            // Only letters and F1 to F12 are mapped: any other key, digits and arrows among them,
            // becomes Keys.None with just its modifiers, whereas Eto's WinForms platform maps
            // every key.
            var r = b >= Keys.A && b <= Keys.Z ? swf.Keys.A + (b - Keys.A) : b >= Keys.F1 && b <= Keys.F12 ? swf.Keys.F1 + (b - Keys.F1) : swf.Keys.None;
            if ((k & Keys.Control) != 0) r |= swf.Keys.Control;
            if ((k & Keys.Shift) != 0) r |= swf.Keys.Shift;
            if ((k & Keys.Alt) != 0) r |= swf.Keys.Alt;
            return r;
        }

        // Lays out again every box from the window down to this control, once the window exists.
        public static void Up(swf.Control c)
        {
            if (!c.IsHandleCreated) return;
            var l = new List<swf.Control>();
            for (; c != null; c = c.Parent) l.Insert(0, c);
            l.ForEach(p => p.PerformLayout());
        }

        // Shows a modal window over f (or the window in front), then gives the keyboard back to the control
        // that had it: under Xvfb there is no window manager to do it.
        public static T Modal<T>(swf.Form f, Func<swf.Form, T> show)
        {
            f = f ?? swf.Form.ActiveForm ?? swf.Application.OpenForms.Cast<swf.Form>().LastOrDefault(x => x.Visible);
            var a = f?.ActiveControl;
            var r = show(f);
            f?.Activate();
            a?.Focus();
            return r;
        }

        public static void Deep(swf.Control c)
        {
            c.PerformLayout();
            foreach (swf.Control k in c.Controls) Deep(k);
        }
    }

    public interface IPref { sd.Size Pref(); }

    // Control members shared by every widget handler.
    public class H<C, W, B> : WidgetHandler<C, W, B>, Control.IHandler, IPref
        where C : swf.Control where W : Control where B : Control.ICallback
    {
        static readonly swf.ToolTip tips = new swf.ToolTip();
        int w = -1, h = -1;
        bool vis = true;
        string tip;

        public H(C c)
        {
            Control = c;
            c.Tag = this;
            c.Enter += (s, e) => Callback.OnGotFocus(Widget, e);
            c.Leave += (s, e) => Callback.OnLostFocus(Widget, e);
        }

        /// <summary>
        /// Events asked for by id are never hooked here, so only focus events and, on windows,
        /// shown, closing and closed reach the widget; Eto's WinForms handlers hook native key,
        /// mouse and size events for the ids they know.
        /// </summary>
        public override void AttachEvent(string id) { }
        protected void Up() => X.Up(Control);
        public virtual sd.Size NPref() => new sd.Size(100, 20);
        public sd.Size Pref() { if (!vis) return sd.Size.Empty; var p = NPref(); return new sd.Size(w >= 0 ? w : p.Width, h >= 0 ? h : p.Height); }

        public Color BackgroundColor { get => X.C(Control.BackColor); set => Control.BackColor = X.C(value); }
        public Size Size { get => new Size(Width, Height); set { w = value.Width; h = value.Height; Up(); } }
        public int Width { get => w >= 0 ? w : Control.Width; set { w = value; Up(); } }
        public int Height { get => h >= 0 ? h : Control.Height; set { h = value; Up(); } }
        public bool Enabled { get => Control.Enabled; set => Control.Enabled = value; }
        public bool HasFocus => Control.Focused;
        public bool Visible { get => Control is swf.Form f ? f.Visible : vis; set { vis = Control.Visible = value; Up(); } }
        public IEnumerable<string> SupportedPlatformCommands => new string[0];
        public virtual Point Location { get => new Point(Control.Left, Control.Top); set => Control.Location = new sd.Point(value.X, value.Y); }
        public string ToolTip { get => tip; set => tips.SetToolTip(Control, tip = value); }
        /// <summary>
        /// This is only stored, like AllowDrop and ContextMenu below, and never reaches the native
        /// control, whereas Eto applies each of them to it.
        /// </summary>
        public Cursor Cursor { get; set; }
        public int TabIndex { get => Control.TabIndex; set => Control.TabIndex = value; }
        public bool TabStop { get => Control.TabStop; set => Control.TabStop = value; }
        public IEnumerable<Control> VisualControls => (Widget as Container)?.Controls ?? new Control[0];
        public bool AllowDrop { get; set; }
        /// <summary>
        /// The mouse is never captured: CaptureMouse always returns false and this always reports
        /// false, where Eto captures the mouse on the native control.
        /// </summary>
        public bool IsMouseCaptured => false;
        public ContextMenu ContextMenu { get; set; }
        public virtual Size ClientSize { get => X.S(Control.ClientSize); set => Control.ClientSize = X.S(value); }
        public bool RecurseToChildren => true;
        public Font Font { get => new Font(new FontH { Control = Control.Font }); set { Control.Font = (sd.Font)value.ControlObject; Up(); } }

        public void Invalidate(bool c) => Control.Invalidate();
        /// <summary>
        /// The whole control is repainted, not just the given rectangle, and the children flag is
        /// ignored, unlike Eto, which invalidates only that rectangle.
        /// </summary>
        public void Invalidate(Rectangle r, bool c) => Control.Invalidate();
        /// <summary>
        /// Layout is not suspended: each size, spacing or cell change still lays out at once,
        /// unlike Eto, where layout waits for ResumeLayout.
        /// </summary>
        public void SuspendLayout() { }
        public void ResumeLayout() { }
        public void Focus() => Control.Focus();
        public void OnPreLoad(EventArgs e) { }
        public void OnLoad(EventArgs e) { }
        public void OnLoadComplete(EventArgs e) { }
        public void OnUnLoad(EventArgs e) { }
        public void SetParent(Container o, Container n) { }
        public void MapPlatformCommand(string c, Command k) { }
        /// <summary>
        /// Converting screen points and starting a drag always throw NotImplementedException here,
        /// whereas Eto converts the point and starts the drag.
        /// </summary>
        public PointF PointFromScreen(PointF p) => throw new NotImplementedException();
        public PointF PointToScreen(PointF p) => throw new NotImplementedException();
        public void DoDragDrop(DataObject d, DragEffects e, Image i, PointF p) => throw new NotImplementedException();
        /// <summary>
        /// Always null, while Eto returns the window that holds the control.
        /// </summary>
        public Window GetNativeParentWindow() => null;
        public SizeF GetPreferredSize(SizeF a) => X.S(Pref());
        public void UpdateLayout() => X.Deep(Control);
        public bool CaptureMouse() => false;
        public void ReleaseMouseCapture() { }
        public void AddGesture(Gesture g) { }
        public void ClearGestures() { }
        public void RemoveGesture(Gesture g) { }
    }

    // A table of cells: each control fills its cell; scaled columns/rows share the room the others leave
    // (the last one scales when none is marked). A panel is a table of one cell.
    public class Box : swf.Panel
    {
        public swf.Control[,] cells = new swf.Control[1, 1];
        public bool[] cs = { false }, rs = { false };
        public sd.Size sp;
        public swf.Padding pad;

        public void Init(int c, int r)
        {
            Controls.Clear();
            cells = new swf.Control[c, r];
            cs = new bool[c];
            rs = new bool[r];
        }

        public void Set(swf.Control c, int x, int y)
        {
            if (cells[x, y] != null) Controls.Remove(cells[x, y]);
            if ((cells[x, y] = c) != null) Controls.Add(c);
            X.Up(this);
        }

        int[][] Measure()
        {
            int n = cells.GetLength(0), m = cells.GetLength(1);
            var r = new[] { new int[n], new int[m] };
            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    if (cells[i, j] is swf.Control c)
                    {
                        var p = c.Tag is IPref q ? q.Pref() : c.GetPreferredSize(sd.Size.Empty);
                        r[0][i] = Math.Max(r[0][i], p.Width);
                        r[1][j] = Math.Max(r[1][j], p.Height);
                    }
            return r;
        }

        static int[] Fit(int[] p, bool[] sc, int room)
        {
            int n = p.Length, k = 0;
            bool any = sc.Any(b => b);
            for (int i = 0; i < n; i++)
                if (any ? sc[i] : i == n - 1) k++; else room -= p[i];
            for (int i = 0; i < n; i++)
                if (any ? sc[i] : i == n - 1) p[i] = Math.Max(0, room / k);
            return p;
        }

        public override sd.Size GetPreferredSize(sd.Size s)
        {
            var m = Measure();
            return new sd.Size(m[0].Sum() + sp.Width * (m[0].Length - 1) + pad.Horizontal, m[1].Sum() + sp.Height * (m[1].Length - 1) + pad.Vertical);
        }

        protected override void OnLayout(swf.LayoutEventArgs e)
        {
            var m = Measure();
            var cw = Fit(m[0], cs, ClientSize.Width - pad.Horizontal - sp.Width * (m[0].Length - 1));
            var rh = Fit(m[1], rs, ClientSize.Height - pad.Vertical - sp.Height * (m[1].Length - 1));
            for (int i = 0, x = pad.Left; i < cw.Length; x += cw[i++] + sp.Width)
                for (int j = 0, y = pad.Top; j < rh.Length; y += rh[j++] + sp.Height)
                    cells[i, j]?.SetBounds(x, y, cw[i], rh[j]);
        }
    }

    public class PanelB<C, W, B> : H<C, W, B>, Panel.IHandler
        where C : swf.Control where W : Control where B : Control.ICallback
    {
        protected readonly Box box;
        Control content;
        Padding padding;

        public PanelB(C c, Box b) : base(c) { box = b; }
        public override sd.Size NPref() => X.Max(box.GetPreferredSize(sd.Size.Empty), X.S(MinimumSize));
        public Control Content { get => content; set => box.Set(X.N(content = value), 0, 0); }
        public Padding Padding { get => padding; set { padding = value; box.pad = new swf.Padding(value.Left, value.Top, value.Right, value.Bottom); Up(); } }
        public virtual Size MinimumSize { get; set; }
    }

    public class PanelH : PanelB<Box, Panel, Control.ICallback>
    {
        public PanelH() : this(new Box()) { }
        PanelH(Box b) : base(b, b) { }
    }

    public class TableH : H<Box, TableLayout, Control.ICallback>, TableLayout.IHandler
    {
        Padding padding;
        public TableH() : base(new Box()) { }
        public override sd.Size NPref() => Control.GetPreferredSize(sd.Size.Empty);
        public void CreateControl(int c, int r) => Control.Init(c, r);
        public bool GetColumnScale(int c) => Control.cs[c];
        public void SetColumnScale(int c, bool s) { Control.cs[c] = s; Up(); }
        public bool GetRowScale(int r) => Control.rs[r];
        public void SetRowScale(int r, bool s) { Control.rs[r] = s; Up(); }
        public Size Spacing { get => X.S(Control.sp); set { Control.sp = X.S(value); Up(); } }
        public Padding Padding { get => padding; set { padding = value; Control.pad = new swf.Padding(value.Left, value.Top, value.Right, value.Bottom); Up(); } }
        public void Add(Control c, int x, int y) => Control.Set(X.N(c), x, y);
        public void Move(Control c, int x, int y) { Remove(c); Add(c, x, y); }
        public void Remove(Control c)
        {
            var n = X.N(c);
            for (int i = 0; i < Control.cells.GetLength(0); i++)
                for (int j = 0; j < Control.cells.GetLength(1); j++)
                    if (Control.cells[i, j] == n) Control.Set(null, i, j);
        }
        public void Update() => Up();
    }

    // Esc clicks the dialog's abort button (unless it closes an open drop-down list).
    public class Win : swf.Form
    {
        public swf.Button Abort;
        protected override bool ProcessDialogKey(swf.Keys k)
        {
            if (k == swf.Keys.Escape && Abort != null && !(ActiveControl is swf.ComboBox c && c.DroppedDown)) { Abort.PerformClick(); return true; }
            return base.ProcessDialogKey(k);
        }
    }

    public class WinB<W, B> : PanelB<Win, W, B>, Window.IHandler where W : Window where B : Window.ICallback
    {
        bool sized;
        MenuBar menu;
        Icon icon;
        protected Window owner;

        public WinB() : base(new Win { StartPosition = swf.FormStartPosition.CenterScreen }, new Box { Dock = swf.DockStyle.Fill })
        {
            Control.Controls.Add(box);
            Control.Shown += (s, e) => Callback.OnShown(Widget, e);
            Control.FormClosing += (s, e) => { var a = new System.ComponentModel.CancelEventArgs(); Callback.OnClosing(Widget, a); e.Cancel = a.Cancel; };
            Control.FormClosed += (s, e) => Callback.OnClosed(Widget, e);
        }

        protected void Prep()
        {
            if (!sized) Control.ClientSize = box.GetPreferredSize(sd.Size.Empty) + new sd.Size(0, Control.MainMenuStrip?.Height ?? 0);
            X.Deep(Control);
        }

        public override Size ClientSize { get => base.ClientSize; set { sized = true; base.ClientSize = value; } }
        public override Size MinimumSize { get => X.S(Control.MinimumSize); set => Control.MinimumSize = X.S(value); }
        public void Close() => Control.Close();
        public void BringToFront() => Control.BringToFront();
        public void SendToBack() => Control.SendToBack();
        public void SetOwner(Window o) => owner = o;
        /// <summary>
        /// Only stored: no toolbar is ever shown on the form, unlike Eto, which adds it.
        /// </summary>
        public ToolBar ToolBar { get; set; }
        public Rectangle Bounds { get => new Rectangle(Control.Left, Control.Top, Control.Width, Control.Height); set => Control.SetBounds(value.X, value.Y, value.Width, value.Height); }
        public double Opacity { get => Control.Opacity; set => Control.Opacity = value; }
        public string Title { get => Control.Text; set => Control.Text = value; }
        /// <summary>
        /// Always null, while Eto gives the screen the window is on; LogicalPixelSize below is
        /// likewise fixed at 1 whatever the display scaling.
        /// </summary>
        public Screen Screen => null;
        public Icon Icon { get => icon; set { icon = value; if ((value?.Handler as IconH)?.Ico is sd.Icon i) Control.Icon = i; } }
        public bool Resizable { get => Control.FormBorderStyle == swf.FormBorderStyle.Sizable; set => Control.FormBorderStyle = value ? swf.FormBorderStyle.Sizable : swf.FormBorderStyle.FixedDialog; }
        public bool Maximizable { get => Control.MaximizeBox; set => Control.MaximizeBox = value; }
        public bool Minimizable { get => Control.MinimizeBox; set => Control.MinimizeBox = value; }
        /// <summary>
        /// Only stored: the close box stays usable whatever this holds, unlike Eto, which disables
        /// it when false.
        /// </summary>
        public bool Closeable { get; set; } = true;
        public bool ShowInTaskbar { get => Control.ShowInTaskbar; set => Control.ShowInTaskbar = value; }
        public bool Topmost { get => Control.TopMost; set => Control.TopMost = value; }
        public WindowState WindowState { get => (WindowState)new[] { 0, 2, 1 }[(int)Control.WindowState]; set => Control.WindowState = (swf.FormWindowState)new[] { 0, 2, 1 }[(int)value]; }
        /// <summary>
        /// The current bounds, even while maximized or minimized, whereas Eto gives the bounds the
        /// window returns to.
        /// </summary>
        public Rectangle RestoreBounds => Bounds;
        /// <summary>
        /// Only stored: the border follows Resizable alone, unlike Eto, where WindowStyle.None
        /// removes it.
        /// </summary>
        public WindowStyle WindowStyle { get; set; }
        public float LogicalPixelSize => 1;
        public bool MovableByWindowBackground { get; set; }
        public bool AutoSize { get; set; }

        public MenuBar Menu
        {
            get => menu;
            set
            {
                if (Control.MainMenuStrip != null) Control.Controls.Remove(Control.MainMenuStrip);
                var m = (menu = value)?.ControlObject as swf.MenuStrip;
                if (m != null) { m.Dock = swf.DockStyle.Top; Control.Controls.Add(m); }
                Control.MainMenuStrip = m;
            }
        }
    }

    public class FormH : WinB<Form, Window.ICallback>, Form.IHandler
    {
        public FormH() => Resizable = true;
        public void Show() { Prep(); Control.Show(); }
        public bool ShowActivated { get; set; } = true;
        public bool CanFocus { get; set; } = true;
    }

    public class DialogH : WinB<Dialog, Window.ICallback>, Dialog.IHandler
    {
        Button def, abort;

        public DialogH()
        {
            Control.MinimizeBox = Control.MaximizeBox = Control.ShowInTaskbar = Resizable = false;
        }

        public void ShowModal()
        {
            Prep();
            X.Modal(owner?.ControlObject as swf.Form, o =>
            {
                Control.StartPosition = o != null ? swf.FormStartPosition.CenterParent : swf.FormStartPosition.CenterScreen;
                return Control.ShowDialog(o);
            });
        }

        /// <summary>
        /// Blocks until the dialog closes and then returns an already finished task, whereas Eto's
        /// version returns at once and completes its task when the dialog closes.
        /// </summary>
        public System.Threading.Tasks.Task ShowModalAsync() { ShowModal(); return System.Threading.Tasks.Task.FromResult(0); }
        public void InsertDialogButton(bool p, int i, Button b) { }
        public void RemoveDialogButton(bool p, int i, Button b) { }
        public DialogDisplayMode DisplayMode { get; set; }
        public Button DefaultButton { get => def; set => Control.AcceptButton = X.N(def = value) as swf.IButtonControl; }
        public Button AbortButton { get => abort; set => Control.Abort = X.N(abort = value) as swf.Button; }
    }

    // Runs the message loop; a hidden control created on the UI thread carries Invoke calls from other threads.
    public class AppH : WidgetHandler<swf.Control, Application, Application.ICallback>, Application.IHandler
    {
        bool quit;

        public AppH()
        {
            Control = new swf.Control();
            Control.CreateControl();
            _ = Control.Handle;
        }

        public override void AttachEvent(string id) { }
        public void Attach(object c) { }

        public void Run()
        {
            Callback.OnInitialized(Widget, EventArgs.Empty);
            if (!quit) swf.Application.Run();
        }

        public void Quit()
        {
            if (quit) return;
            var e = new System.ComponentModel.CancelEventArgs();
            Callback.OnTerminating(Widget, e);
            if (e.Cancel) return;
            quit = true;
            swf.Application.Exit();
        }

        public void Open(string url) => System.Diagnostics.Process.Start(url);
        // Once quitting, calls from other threads are dropped: the loop that would run them is ending.
        public void Invoke(Action a) { if (!Control.InvokeRequired) a(); else if (!quit) Control.Invoke(a); }
        public void AsyncInvoke(Action a) => Control.BeginInvoke(a);
        public void OnMainFormChanged() { }
        /// <summary>
        /// Always throws NotImplementedException, unlike Eto, which restarts the application.
        /// </summary>
        public void Restart() => throw new NotImplementedException();
        public void RunIteration() => swf.Application.DoEvents();
        public bool QuitIsSupported => true;
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        /// <summary>
        /// Always true, whether or not a window of the application is in front, unlike Eto.
        /// </summary>
        public bool IsActive => true;
        public Theme Theme { get; set; }
    }
}
