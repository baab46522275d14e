using System.Drawing.Drawing2D;

namespace Tunnel;

/// <summary>
/// Кнопка-таблетка форм агента: Icon · Text по центру. Обычная заливается
/// MainForm.BtnBg с рамкой CardLine, Primary — акцентом с белым текстом; OnCard —
/// кнопка на карточке (углы под фон карточки). Рисуется сама, поэтому её не
/// перекрывает окно браузера (см. CabinetView). Годится в AcceptButton/CancelButton.
/// </summary>
internal sealed class PillButton : Control, IButtonControl
{
    public bool Primary;
    public bool OnCard;
    public PillIcon Icon;
    public DialogResult DialogResult { get; set; }

    private bool _hover, _pressed;

    public PillButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Font = new Font("Segoe UI", 9f);
        Size = new Size(110, 32);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    public void NotifyDefault(bool value) { }

    public void PerformClick() { if (Enabled && Visible) OnClick(EventArgs.Empty); }

    protected override void OnClick(EventArgs e)
    {
        // Как у обычной кнопки: DialogResult передаётся форме.
        if (DialogResult != DialogResult.None && FindForm() is Form f) f.DialogResult = DialogResult;
        base.OnClick(e);
    }

    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { _pressed = true; Focus(); Invalidate(); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    // Enter / Space click.
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space) { PerformClick(); e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? (OnCard ? MainForm.CardBg : MainForm.Bg));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        Color fill, ink;
        if (Primary)
        {
            fill = _pressed ? Ui.Mix(MainForm.Accent, Color.Black, 0.12)
                 : _hover ? Ui.Mix(MainForm.Accent, Color.White, 0.14) : MainForm.Accent;
            ink = Color.White;
        }
        else
        {
            fill = _hover || _pressed ? MainForm.BtnHover : MainForm.BtnBg;
            ink = MainForm.TextMain;
        }
        if (!Enabled) { fill = Ui.Mix(fill, Parent?.BackColor ?? MainForm.Bg, 0.5); ink = MainForm.TextMuted; }
        using (var path = MainForm.Rounded(rect, Height / 2))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (!Primary) using (var n = new Pen(MainForm.CardLine)) g.DrawPath(n, path);
            if (Focused && ShowFocusCues)
                using (var p = new Pen(Primary ? Color.White : MainForm.Accent, Ui.Sf(1.4f)))
                using (var ring = MainForm.Rounded(Rectangle.Inflate(rect, -Ui.S(2), -Ui.S(2)), Height / 2))
                    g.DrawPath(p, ring);
        }

        var flags = TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                  | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        int tw = TextRenderer.MeasureText(Text, Font, Size.Empty, flags).Width;
        int u = Ui.S(16), gap = Icon == PillIcon.None ? 0 : u + Ui.S(7);
        int x = Math.Max(Ui.S(10), (Width - tw - gap) / 2);
        if (Icon != PillIcon.None)
        {
            DrawPillIcon(g, Icon, new Rectangle(x, (Height - u) / 2, u, u), ink);
            x += gap;
        }
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Math.Max(0, Width - x - Ui.S(8)), Height), ink, flags);
    }

    /// <summary>Значки кнопок — штрихами, в квадрате r (рассчитан на 16×16).</summary>
    public static void DrawPillIcon(Graphics g, PillIcon icon, Rectangle r, Color c)
    {
        if (icon == PillIcon.None) return;
        float k = r.Width / 16f;
        PointF P(float x, float y) => new(r.X + x * k, r.Y + y * k);
        RectangleF R(float x, float y, float w, float h) => new(r.X + x * k, r.Y + y * k, w * k, h * k);
        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(c, Math.Max(1f, 1.5f * k)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        void Line(params float[] xy)
        {
            var pts = new PointF[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = P(xy[2 * i], xy[2 * i + 1]);
            g.DrawLines(pen, pts);
        }
        switch (icon)
        {
            case PillIcon.Add:
                Line(8, 2.5f, 8, 13.5f); Line(2.5f, 8, 13.5f, 8); break;
            case PillIcon.Reconnect:
                g.DrawArc(pen, R(2.5f, 2.5f, 11, 11), -60, 300); Line(10.5f, 1.5f, 11f, 4.5f, 8f, 5.2f); break;
            case PillIcon.Register:
                g.DrawRectangle(pen, r.X + 2.5f * k, r.Y + 2.5f * k, 11 * k, 11 * k); Line(5, 8.2f, 7.2f, 10.4f, 11, 6); break;
            case PillIcon.Update:
                Line(8, 2, 8, 10.5f); Line(4.5f, 7.5f, 8, 11, 11.5f, 7.5f); Line(2.5f, 13.5f, 13.5f, 13.5f); break;
            case PillIcon.Options:
                Line(2, 4, 14, 4); Line(2, 8, 14, 8); Line(2, 12, 14, 12);
                g.DrawEllipse(pen, R(4, 2.5f, 3, 3)); g.DrawEllipse(pen, R(9.5f, 6.5f, 3, 3)); g.DrawEllipse(pen, R(5.5f, 10.5f, 3, 3)); break;
            case PillIcon.Logs:
                g.DrawRectangle(pen, r.X + 3 * k, r.Y + 1.5f * k, 10 * k, 13 * k);
                Line(5.5f, 5, 10.5f, 5); Line(5.5f, 8, 10.5f, 8); Line(5.5f, 11, 9, 11); break;
            case PillIcon.Tray:
                Line(2.5f, 9.5f, 2.5f, 13.5f, 13.5f, 13.5f, 13.5f, 9.5f); Line(8, 2.5f, 8, 9.5f); Line(5, 6.5f, 8, 9.5f, 11, 6.5f); break;
            case PillIcon.Check:
                Line(2.5f, 8.5f, 6.5f, 12.5f, 13.5f, 4); break;
            case PillIcon.Edit:
                Line(3, 13, 3.5f, 10, 11, 2.5f, 13.5f, 5, 6, 12.5f, 3, 13); Line(9.5f, 4, 12, 6.5f); break;
            case PillIcon.Trash:
                Line(2.5f, 4, 13.5f, 4); Line(6, 4, 6.5f, 2, 9.5f, 2, 10, 4); Line(4, 4, 5, 14, 11, 14, 12, 4); Line(8, 6.5f, 8, 11.5f); break;
            case PillIcon.Browser:
                g.DrawEllipse(pen, R(2, 2, 12, 12)); g.DrawEllipse(pen, R(5.5f, 2, 5, 12)); Line(2, 8, 14, 8); break;
            case PillIcon.Plug:
                Line(6, 1.5f, 6, 5); Line(10, 1.5f, 10, 5); Line(4, 5, 12, 5, 12, 8, 8, 11.5f, 4, 8, 4, 5); Line(8, 11.5f, 8, 14.5f); break;
            case PillIcon.Exit:
                Line(9, 2.5f, 3, 2.5f, 3, 13.5f, 9, 13.5f); Line(7, 8, 14, 8); Line(11, 5, 14, 8, 11, 11); break;
            case PillIcon.Enter:
                Line(7, 2.5f, 13, 2.5f, 13, 13.5f, 7, 13.5f); Line(2, 8, 9.5f, 8); Line(6.5f, 5, 9.5f, 8, 6.5f, 11); break;
            case PillIcon.Home:
                Line(1.5f, 8, 8, 2, 14.5f, 8); Line(3.5f, 6.5f, 3.5f, 14, 12.5f, 14, 12.5f, 6.5f); Line(6.5f, 14, 6.5f, 10, 9.5f, 10, 9.5f, 14); break;
            case PillIcon.Gear:
                g.DrawEllipse(pen, R(5.5f, 5.5f, 5, 5));
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    Line(8 + 4.2f * (float)Math.Cos(a), 8 + 4.2f * (float)Math.Sin(a), 8 + 6.5f * (float)Math.Cos(a), 8 + 6.5f * (float)Math.Sin(a));
                }
                g.DrawEllipse(pen, R(3.8f, 3.8f, 8.4f, 8.4f));
                break;
        }
        g.SmoothingMode = old;
    }
}
