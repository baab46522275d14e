using System.Drawing.Drawing2D;

namespace Tunnel;

/// <summary>
/// Кнопка заголовка окна: свернуть, развернуть/восстановить, закрыть. Действует на
/// своё окно сама; закрытие при наведении — красное, как у системного заголовка.
/// </summary>
internal sealed class WinButton : Control
{
    public enum Kind { Minimize, Maximize, Close }

    public readonly Kind Which;
    public Color Ink = MainForm.TextMain;
    public Color Muted = MainForm.TextMuted;
    public Color HoverFill = MainForm.BtnHover;
    public Color PressFill = MainForm.BtnHover;

    private bool _hover, _pressed;
    public bool Hover
    {
        get => _hover;
        set { if (_hover == value) return; _hover = value; Invalidate(); }
    }

    public WinButton(Kind which)
    {
        Which = which;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Size = new Size(46, 32);
        TabStop = false;
    }

    protected override void OnMouseEnter(EventArgs e) { Hover = true; base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _pressed = false; Hover = false; base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        var f = FindForm();
        if (f is null) return;
        switch (Which)
        {
            case Kind.Minimize: f.WindowState = FormWindowState.Minimized; break;
            case Kind.Maximize:
                f.WindowState = f.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                break;
            default: f.Close(); break;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        bool active = FindForm() is not FramelessForm { WindowActive: false };
        Color close = Color.FromArgb(232, 17, 35);
        Color fill = Which == Kind.Close && (_hover || _pressed) ? (_pressed ? Ui.Mix(close, Color.Black, 0.15) : close)
                   : _pressed ? PressFill : _hover ? HoverFill : Parent?.BackColor ?? MainForm.CardBg;
        g.Clear(fill);
        Color ink = Which == Kind.Close && (_hover || _pressed) ? Color.White : active ? Ink : Muted;
        using var pen = new Pen(ink, Ui.Sf(1f));
        float cx = Width / 2f, cy = Height / 2f, d = Ui.Sf(5);
        switch (Which)
        {
            case Kind.Minimize:
                g.DrawLine(pen, cx - d, cy, cx + d, cy);
                break;
            case Kind.Maximize:
                if (FindForm() is { WindowState: FormWindowState.Maximized })
                {
                    // Восстановить: два квадрата со сдвигом.
                    float s = Ui.Sf(2);
                    g.DrawRectangle(pen, cx - d, cy - d + s, 2 * d - s, 2 * d - s);
                    g.DrawLines(pen, [new PointF(cx - d + s, cy - d + s), new PointF(cx - d + s, cy - d),
                        new PointF(cx + d, cy - d), new PointF(cx + d, cy + d - s), new PointF(cx + d - s, cy + d - s)]);
                }
                else g.DrawRectangle(pen, cx - d, cy - d, 2 * d, 2 * d);
                break;
            default:
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawLine(pen, cx - d, cy - d, cx + d, cy + d);
                g.DrawLine(pen, cx - d, cy + d, cx + d, cy - d);
                break;
        }
    }
}
