/*
 * Shared WinForms helpers for building themed dialogs and keeping them consistently scaled.
 * InitDpi fills the two static scale factors. S and Sf turn logical pixel sizes into device pixels
 * with them, and ScaleTree rescales a finished control tree and records its form, so Fit can scale
 * controls added to that form later. Dialog, Grid, the Add* row builders, ButtonBar and Compose
 * build a form as a vertical stack: a two-column grid, an optional middle part and a button bar.
 * The grid's next row index is kept in the grid's Tag. DarkField, RoundHost and SwitchBox draw
 * themselves with colours from MainForm and Ui, clearing first to the parent's colour so their
 * rounded corners blend in.
 */
namespace Tunnel;

// Obshchie UI-elementy: dialogi, polya i pereklyuchateli v stile glavnogo okna.

internal static class Ui
{
    public const int LabelW = 168;
    public const int FieldW = 372;

    // DPI-mashtab: Real — sistemnyj DPI, Fake — dopolnitelnyj mashtab iz peremennoj okruzheniya.
    internal static float Real = 1.0F;
    internal static float Fake = 1.0F;

    /// <summary>
    /// Top-level forms that ScaleTree has already scaled; only the presence of a key matters, and
    /// weak keys let closed forms be collected.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> _scaled = new();

    /// <summary>
    /// Combined factor used for every size conversion; it stays 1 until InitDpi changes Real or
    /// Fake.
    /// </summary>
    internal static float K => Real * Fake;
    /// <summary>
    /// Rounds to the nearest even integer on a tie: with K = 1.5, S(8) = 12 and S(3) = 4.5, which
    /// rounds to 4.
    /// </summary>
    internal static int S(float px) { return (int)Math.Round(px * K); }
    internal static float Sf(float px) { return px * K; }
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lParam);
    private const int EmSetCueBanner = 0x1501;

    /// <summary>
    /// Must run before any size is computed through S, Sf or K, otherwise they use the default
    /// factors of 1.
    /// </summary>
    internal static void InitDpi()
    {
        try
        {
            // Reads the screen DPI through a desktop Graphics, so 144 DPI gives Real = 1.5; any
            // failure falls back to 1.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) Real = g.DpiX / 96.0F;
        }
        catch { Real = 1.0F; }
        // Parsed with the invariant culture, so "1.25" works in every locale; values outside 1 to
        // 3 or unparsable text leave Fake as it was.
        if (float.TryParse(Environment.GetEnvironmentVariable("ZALVEVIO_UI_SCALE"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float f) && f >= 1.0F && f <= 3.0F)
            Fake = f;
    }

    /// <summary>Shirina teksta v logicheskih pikselyah (bez sistemnogo DPI).</summary>
    internal static int TextW(string text, Font font, TextFormatFlags flags = TextFormatFlags.Default)
    {
        // Dividing by Real removes only the system DPI: text measured 150 px wide at Real = 1.5
        // yields 100.
        return (int)Math.Round(TextRenderer.MeasureText(text, font, Size.Empty, flags).Width / Real);
    }

    /// <summary>Масштабирует добавляемый контрол, если его форма уже отмасштабирована.</summary>
    internal static T Fit<T>(T child, Control host) where T : Control
    {
        // A control added after its form was scaled is scaled immediately; otherwise it is left
        // for the form's own ScaleTree call, so it is not scaled twice.
        Control top = host.FindForm() ?? host.TopLevelControl ?? host;
        if (_scaled.TryGetValue(top, out _)) ScaleTree(child);
        return child;
    }

    internal static Control[] FitAll(Control host, params Control[] children)
    {
        foreach (var c in children) Fit(c, host);
        return children;
    }

    internal static bool IsScaled(Control c)
    {
        Control top = c.FindForm() ?? c.TopLevelControl ?? c;
        return _scaled.TryGetValue(top, out _);
    }

    /// <summary>
    /// Linear blend per channel with the alpha forced opaque: mixing (0,0,0) and (200,100,50) at t
    /// = 0.5 gives (100,50,25).
    /// </summary>
    internal static Color Mix(Color a, Color b, double t)
    {
        return Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * t), (int)Math.Round(a.G + (b.G - a.G) * t),
            (int)Math.Round(a.B + (b.B - a.B) * t));
    }

    internal static void ScaleTree(Control c)
    {
        // The form is recorded before the early return, so Fit and IsScaled see it as scaled even
        // when K is 1.
        if (c is Form) _scaled.GetValue(c, _ => true);
        if (Math.Abs(K - 1.0F) < 0.01F) return;
        // Scales bounds, margins and paddings of the whole subtree by K.
        c.Scale(new SizeF(K, K));
        // Fonts are in points and already follow the system DPI, so they only need the extra Fake
        // factor.
        if (Math.Abs(Fake - 1.0F) < 0.01F) return;

        var own = new List<(Control, Font)>();
        void Collect(Control x, Font? parentFont)
        {
            // A font that is a different object from the parent's was set on the control itself;
            // inherited fonts are skipped because they follow the parent's new font.
            if (!ReferenceEquals(x.Font, parentFont)) own.Add((x, x.Font));
            foreach (Control child in x.Controls) Collect(child, x.Font);
        }

        // Every font is collected before any is replaced, so each control's original font is read
        // before changes reach its children; with Fake = 1.5 a 9 pt font becomes 13.5 pt.
        Collect(c, c.Parent?.Font);
        foreach (var (ctl, font) in own)
            ctl.Font = new Font(font.FontFamily, font.Size * Fake, font.Style, font.Unit);
    }

    internal static Color FieldBg => MainForm.LightTheme ? Color.FromArgb(0xF8, 0xFB, 0xFF) : Color.FromArgb(21, 27, 46);
    internal static Color FieldLine => MainForm.LightTheme ? Color.FromArgb(0xB2, 0xC5, 0xDE) : Color.FromArgb(42, 51, 80);

    /// <summary>Seryj tekst-podskazka vnutri pustogo polya (EM_SETCUEBANNER).</summary>
    public static void Cue(TextBox tb, string hint)
    {
        void set()
        {
            // A wParam of 1 keeps the hint visible while the box has focus; failures are ignored
            // so a missing hint never breaks the dialog.
            try { SendMessage(tb.Handle, EmSetCueBanner, (IntPtr)1, hint); } catch { }
        }

        // Without a handle the message cannot be sent, so it is deferred; the handler also
        // reapplies the hint whenever the handle is recreated.
        if (tb.IsHandleCreated) set();
        else tb.HandleCreated += delegate { set(); };
    }

    /// <summary>Obshchie svojstva dialogovogo okna: tema, shrift, fiksirovannaya ramka, avtorazmer.</summary>
    public static void Dialog(Form f)
    {
        // WinForms auto-scaling is switched off because ScaleTree does the scaling; both together
        // would scale twice.
        f.AutoScaleMode = AutoScaleMode.None;
        f.BackColor = MainForm.Bg; f.ForeColor = MainForm.TextMain;
        f.Font = new Font("Segoe UI", 9.0F); f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
        f.StartPosition = FormStartPosition.CenterParent;
        f.AutoSize = true; f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    /// <summary>TableLayoutPanel iz 2 kolonok: podpis i pole.</summary>
    public static TableLayoutPanel Grid()
    {
        var grid = new TableLayoutPanel {
            ColumnCount = 2, Margin = new Padding(0), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(22, 18, 22, 2), BackColor = MainForm.Bg,
            MinimumSize = new Size(584, 0)
        };
        // The two absolute columns of 168 and 372 plus 22 + 22 horizontal padding make the 584
        // minimum width.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LabelW));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldW));
        return grid;
    }

    public static int NextRow(TableLayoutPanel g)
    {
        // The row counter lives in Tag: the first call returns 0 and stores 1. A grid whose Tag
        // holds something other than an int starts again at row 0.
        int r = g.Tag is int n ? n : 0;
        g.Tag = r + 1;
        if (g.RowCount < r + 1) g.RowCount = r + 1;
        return r;
    }

    /// <summary>Zagolovok razdela na vsyu shirinu setki.</summary>
    public static Label AddSection(TableLayoutPanel g, string title)
    {
        // The top margin is small only for the first control in the grid and larger before later
        // sections, which separates sections.
        var l = new Label { Text = title.ToUpperInvariant(), AutoSize = true, ForeColor = MainForm.Accent,
            BackColor = MainForm.Bg, Font = new Font("Segoe UI Semibold", 8.25F), Margin = new Padding(1, g.Controls.Count == 0 ? 2 : 16, 0, 6) };
        g.Controls.Add(l, 0, NextRow(g)); g.SetColumnSpan(l, 2);
        return l;
    }

    /// <summary>Stroka setki: podpis sleva, pole sprava.</summary>
    public static Label AddRow(TableLayoutPanel g, string label, Control field)
    {
        // The label fills its fixed-width cell and cuts long text with an ellipsis instead of
        // widening the column.
        var l = new Label {
            Text = label, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true, ForeColor = MainForm.TextMuted, BackColor = MainForm.Bg,
            Margin = new Padding(1, 4, 8, 4)
        };
        int r = NextRow(g);
        g.Controls.Add(l, 0, r); g.Controls.Add(field, 1, r);
        return l;
    }

    /// <summary>Tekstovoe pole v skruglennoj ramke.</summary>
    public static TextBox AddText(TableLayoutPanel g, string label, string value, string cue = "")
    {
        // The DarkField goes into the grid, but the caller gets its inner TextBox; an empty cue
        // leaves no hint.
        var fld = new DarkField(value);
        AddRow(g, label, fld);
        if (cue.Length > 0) Cue(fld.Box, cue);
        return fld.Box;
    }

    /// <summary>Как AddText, но возвращает и подпись.</summary>
    public static (TextBox Box, Label Label) AddTextRow(TableLayoutPanel g, string label, string value, string cue = "")
    {
        var fld = new DarkField(value);
        var l = AddRow(g, label, fld);
        if (cue.Length > 0) Cue(fld.Box, cue);
        return (fld.Box, l);
    }

    /// <summary>Pole parolya.</summary>
    public static TextBox AddPassword(TableLayoutPanel g, string label, string value, string cue = "")
    {
        var box = AddText(g, label, value, cue);
        // Masking is switched on after the row is built, so the initial value is masked too.
        box.UseSystemPasswordChar = true;
        return box;
    }

    public static RadioButton MkRadio(string text, bool check)
    {
        return new RadioButton { Text = text, Checked = check, AutoSize = true, ForeColor = MainForm.TextMain, BackColor = MainForm.Bg, Margin = new Padding(0, 0, 16, 0) };
    }

    public static SwitchBox MkCheck(string text, bool check)
    {
        return new SwitchBox(text, check);
    }

    /// <summary>Panel knopok: sohranit + otmena.</summary>
    public static FlowLayoutPanel ButtonBar(out PillButton save, out PillButton cancel, string saveText = "Сохранить")
    {
        // Right-to-left flow puts the first control added at the right edge: Cancel sits rightmost
        // and Save to its left, separated by Cancel's 14 px left margin.
        var bar = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0),
            AutoSize = true, Padding = new Padding(12, 10, 22, 20), BackColor = MainForm.Bg };
        cancel = new PillButton { Text = "Отмена", Width = 104, Height = 36, TabStop = true, Margin = new Padding(14, 0, 0, 0) };
        save = new PillButton { Text = saveText, Primary = true, Width = 124, Height = 36, Margin = new Padding(0), TabStop = true };
        bar.Controls.Add(cancel); bar.Controls.Add(save);
        return bar;
    }

    /// <summary>Sborka okna: setka, (neobyazatelnaya seredina) i knopki — vertikalnyj stek.</summary>
    public static void Compose(Form f, TableLayoutPanel grid, Control middle, FlowLayoutPanel buttons)
    {
        // The stack has one column, so grid, middle and buttons take rows in the order added;
        // filling the row lets the right-to-left button bar line up with the right edge.
        var stack = new TableLayoutPanel { ColumnCount = 1, Location = new Point(0, 0), Margin = new Padding(0), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = MainForm.Bg };
        buttons.Dock = DockStyle.Fill;
        stack.Controls.Add(grid);
        stack.Controls.Add(middle);
        stack.Controls.Add(buttons);
        f.Controls.Add(stack);
    }

    /// <summary>
    /// Same stack without the middle row.
    /// </summary>
    public static void Compose(Form f, TableLayoutPanel grid, FlowLayoutPanel buttons)
    {
        var stack = new TableLayoutPanel { ColumnCount = 1, Location = new Point(0, 0), Margin = new Padding(0), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = MainForm.Bg };
        buttons.Dock = DockStyle.Fill;
        stack.Controls.Add(grid);
        stack.Controls.Add(buttons);
        f.Controls.Add(stack);
    }
}

// TextBox, который снимает WS_EX_RTL, если Windows выставила его при смене стиля.
internal sealed class LtrTextBox : TextBox
{
    private const int WM_STYLECHANGED = 0x007D;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_RTL = 0x00007000;
    /// <summary>
    /// Set while the extended style is being rewritten, because SetWindowLongW itself sends another
    /// WM_STYLECHANGED that would otherwise re-enter this fix.
    /// </summary>
    private bool _fixing;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLongW(IntPtr hWnd, int nIndex);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLongW(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// The base handler runs first so the style change is complete. Only then are the masked
    /// right-to-left bits cleared from the extended style and the box repainted.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != WM_STYLECHANGED || _fixing || !IsHandleCreated) return;
        int st = GetWindowLongW(Handle, GWL_EXSTYLE);
        if ((st & WS_EX_RTL) == 0) return;
        _fixing = true;
        SetWindowLongW(Handle, GWL_EXSTYLE, st & ~WS_EX_RTL);
        Invalidate();
        _fixing = false;
    }
}

/// <summary>
/// Tekstovoe pole v skruglennoj ramke: fon FieldBg, tonkaya ramka FieldLine, pri fokuse — Accent.
/// </summary>
internal sealed class DarkField : Panel
{
    /// <summary>
    /// Inner borderless text box; the panel's padding insets it from the drawn frame.
    /// </summary>
    public TextBox Box { get; }

    public DarkField(string value)
    {
        // User painting with double buffering, and a repaint on each resize so the rounded frame
        // fits the new size.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Ui.FieldBg;
        Dock = DockStyle.Fill;
        Height = 34;
        MinimumSize = new Size(0, 34);
        Margin = new Padding(0, 4, 0, 4);
        Padding = new Padding(12, 8, 12, 7);
        Box = new LtrTextBox { Text = value, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
            BackColor = Ui.FieldBg, ForeColor = MainForm.TextMain, Font = new Font("Segoe UI", 9.0F) };
        Controls.Add(Box);
        Box.GotFocus += delegate { Invalidate(); };
        Box.LostFocus += delegate { Invalidate(); };
        // Clicks on the padding around the text box still move focus into it.
        Click += delegate { Box.Focus(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's colour makes the area outside the rounded path match the
        // surroundings.
        g.Clear(Parent?.BackColor ?? MainForm.Bg);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Radius is half the height minus 2, kept between S(8) and S(14): at K = 1 a 34 px field
        // gives min(14, 15) = 14, and a 20 px field gives 8.
        using (var border = MainForm.Rounded(new Rectangle(0, 0, Width - 1, Height - 1),
            Math.Max(Ui.S(8), Math.Min(Ui.S(14), Height / 2 - 2))))
        {
            using (var brush = new SolidBrush(Ui.FieldBg)) g.FillPath(brush, border);
            // The border thickens and takes the accent colour while the text box has focus; the
            // focus handlers trigger the repaint.
            using (var pen = new Pen(Box.Focused ? MainForm.Accent : Ui.FieldLine, Ui.Sf(Box.Focused ? 1.8F : 1.0F)))
                g.DrawPath(pen, border);
        }
    }
}

/// <summary>
/// Скруглённая рамка для других полей ввода: внутренний контрол обрезается по скруглённому контуру.
/// </summary>
internal sealed class RoundHost : Panel
{
    private readonly Control _inner;

    public RoundHost(Control inner, int height = 34)
    {
        _inner = inner;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = MainForm.Bg;
        Height = height;
        MinimumSize = new Size(0, height);
        Margin = new Padding(0, 4, 0, 4);
        Padding = new Padding(6, 5, 6, 5);
        Dock = DockStyle.Fill;
        inner.Dock = DockStyle.Fill;
        Controls.Add(inner);
        // The frame colour follows the inner control's focus.
        inner.GotFocus += delegate { Invalidate(); };
        inner.LostFocus += delegate { Invalidate(); };
        // The clip region is recomputed on every resize so the rounded corners follow the new
        // size.
        Resize += delegate { ClipInner(); };
        ClipInner();
    }

    private void ClipInner()
    {
        // Before layout the inner control may have no size, and a clip path built from it would be
        // invalid.
        if (_inner.Width <= 0 || _inner.Height <= 0) return;
        // Clipping with a smaller radius than the frame hides the inner control's square corners
        // inside the frame.
        using (var path = MainForm.Rounded(new Rectangle(0, 0, _inner.Width - 1, _inner.Height - 1), Ui.S(10)))
            _inner.Region = new Region(path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? MainForm.Bg);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var border = MainForm.Rounded(new Rectangle(0, 0, Width - 1, Height - 1),
            Math.Max(Ui.S(8), Math.Min(Ui.S(14), Height / 2 - 2))))
        {
            using (var brush = new SolidBrush(Ui.FieldBg)) g.FillPath(brush, border);
            using (var pen = new Pen(_inner.Focused ? MainForm.Accent : Ui.FieldLine, Ui.Sf(_inner.Focused ? 1.8F : 1.0F)))
                g.DrawPath(pen, border);
        }
    }
}

/// <summary>
/// Pereklyuchatel vmesto chekboksa: trek s kruzhkom, tekst sprava. Mysh, klaviatura (Space), ramka fokusa.
/// </summary>
internal sealed class SwitchBox : Control
{
    /// <summary>
    /// Track size in device pixels; the logical constants below are used only while the constructor
    /// runs.
    /// </summary>
    private static int TrackW => Ui.S(TrackWL);
    private static int TrackH => Ui.S(TrackHL);

    private const int TrackWL = 42;
    private const int TrackHL = 22;

    public event EventHandler? CheckedChanged;

    private bool _built;

    private bool _checked;
    private bool _hover;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Setting the same value does nothing, so CheckedChanged fires only on a real change;
            // the constructor writes the field directly and fires nothing.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public SwitchBox(string text, bool check)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // Setting Text already calls AutoSizeToText through OnTextChanged with the default font,
        // so the explicit call below measures again with the final font.
        _checked = check; Text = text;
        Font = new Font("Segoe UI", 9.0F);
        ForeColor = MainForm.TextMain; BackColor = MainForm.Bg;
        Cursor = Cursors.Hand; TabStop = true;
        Margin = new Padding(0, 8, 0, 6);
        AutoSizeToText();
        // From here on sizes are computed in device pixels.
        _built = true;
    }

    private void AutoSizeToText()
    {
        if (!_built)
        {
            // Пока конструктор не завершён: размер в логических пикселях.
            Size = new Size(TrackWL + 10 + Ui.TextW(Text, Font) + 4, Math.Max(TrackHL + 4, 26));
            return;
        }

        // Measured text width is already in device pixels, so it is added unscaled to the scaled
        // track and gap.
        int tw = TextRenderer.MeasureText(Text, Font).Width;
        Size = new Size(TrackW + Ui.S(14) + tw, Math.Max(TrackH + Ui.S(4), Ui.S(26)));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        AutoSizeToText(); Invalidate(); base.OnTextChanged(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true; Invalidate(); base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false; Invalidate(); base.OnMouseLeave(e);
    }

    protected override void OnClick(EventArgs e)
    {
        Checked = !Checked; Focus(); base.OnClick(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Marking Space as an input key makes it reach OnKeyDown instead of being handled as a
        // dialog key.
        return keyData == Keys.Space || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space) { Checked = !Checked; e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate(); base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate(); base.OnLostFocus(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? MainForm.Bg);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Centres the track vertically; the rectangle is 1 px smaller so the border stroke stays
        // inside the control.
        int trackY = (Height - TrackH) / 2;
        var track = new Rectangle(0, trackY, TrackW - 1, TrackH - 1);
        bool on = Checked;

        // Checked uses the accent colour or a lighter hover shade, unchecked uses the button
        // colours; the border takes the fill colour when checked and the field line colour when
        // not.
        Color trackBg = on ? (_hover ? Color.FromArgb(0x42, 0xC2, 0xFF) : MainForm.Accent) : (_hover ? MainForm.BtnHover : MainForm.BtnBg);
        using (var path = MainForm.Rounded(track, TrackH / 2))
        using (var brush = new SolidBrush(trackBg))
        using (var pen = new Pen(on ? trackBg : Ui.FieldLine))
        {
            g.FillPath(brush, path); g.DrawPath(pen, path);
        }

        // At K = 1 the knob is 16 px: checked it starts at 41 - 16 - 2 = 23, unchecked at 3, and
        // in both states 3 px below the track top.
        int knob = TrackH - Ui.S(6);
        int kx = on ? track.Right - knob - Ui.S(2) : track.Left + Ui.S(3);
        using (var kb = new SolidBrush(on ? Color.White : (MainForm.LightTheme ? Color.White : MainForm.TextMuted)))
            g.FillEllipse(kb, kx, trackY + Ui.S(3), knob, knob);

        // The focus ring is drawn S(2) outside the track with a matching end radius, so it
        // surrounds the track without touching it.
        if (Focused)
        {
            using (var fp = new Pen(MainForm.Accent, Ui.Sf(1.4F)))
            {
                int gs = Ui.S(2);
                using (var outer = MainForm.Rounded(new Rectangle(track.X - gs, track.Y - gs, track.Width + 2 * gs, track.Height + 2 * gs), (TrackH + 2 * gs) / 2)) g.DrawPath(fp, outer);
            }
        }

        // Text starts S(10) right of the track and is centred vertically; NoPrefix shows an
        // ampersand literally instead of as a mnemonic.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(TrackW + Ui.S(10), 0, Width - TrackW - Ui.S(10), Height),
            ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
