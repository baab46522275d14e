/*
 * Draws the app mark: a navy rounded square with a white ring and an accent dot, plus a fading
 * pulse ring around it while animated. The static Draw paints the mark into any box. OnPaint
 * centres a square in the control, calls Draw, then adds the pulse. A 33 ms timer, started and
 * stopped by Animated, advances the phase and repaints.
 */
using System.Drawing.Drawing2D;

namespace Tunnel;

/// <summary>Знак приложения: скруглённый квадрат с белым кольцом и точкой в центре;
/// при анимации вокруг расходится гаснущее кольцо-пульс.</summary>
internal sealed class LogoMark : Control
{
    /// <summary>
    /// Rises by 0.06 per tick and wraps by 2π, so one pulse lasts about 105 ticks, roughly 3.5 s.
    /// </summary>
    private float _phase;        // 0…2π
    private bool _animated;
    public bool Animated
    {
        get => _animated;
        set { _animated = value; if (value) _t.Start(); else _t.Stop(); Invalidate(); }
    }
    private readonly System.Windows.Forms.Timer _t = new() { Interval = 33 };

    public LogoMark()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        _t.Tick += (_, _) =>
        {
            const float twoPi = MathF.PI * 2;
            _phase += 0.06f;
            if (_phase > twoPi) _phase -= twoPi;
            Invalidate();
        };
    }

    // ---------------- отрисовка ----------------

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int s = Math.Min(Width, Height);
        RectangleF box = new((Width - s) / 2f, (Height - s) / 2f, s, s);
        Draw(g, box);
        // Пульс: кольцо растёт от знака и гаснет по мере роста.
        if (!_animated) return;
        PointF c = new(box.X + s / 2f, box.Y + s / 2f);
        float stroke = s * 0.3f;
        // Maps sine into 0…1. For s = 100 the ring radius runs from 40 (alpha 90) out to 62 (alpha
        // 0), so the pulse fades as it widens.
        float grow = (MathF.Sin(_phase) + 1f) / 2f;
        float outer = stroke + s * (0.1f + 0.22f * grow);
        int alpha = (int)(90f * (1f - grow));
        // At full growth alpha is 0, so no pen is made for an invisible ring.
        if (alpha <= 0) return;
        using Pen frame = new(Color.FromArgb(alpha, MainForm.Accent), MathF.Max(1.2f, s * 0.04f));
        g.DrawEllipse(frame, c.X - outer, c.Y - outer, outer * 2, outer * 2);
    }

    /// <summary>Нарисовать знак в квадрате, вписанном по центру в <paramref name="box"/>.</summary>
    internal static void Draw(Graphics g, RectangleF box)
    {
        float s = Math.Min(box.Width, box.Height);
        // Draw re-centres a square itself, so callers may pass a non-square box.
        box = new RectangleF(box.X + (box.Width - s) / 2f, box.Y + (box.Height - s) / 2f, s, s);
        using (GraphicsPath blk = new())
        {
            // r is the arc's bounding size, so each corner radius is 0.12 of the side.
            float r = s * 0.24f;
            blk.AddArc(box.X, box.Y, r, r, 180, 90);
            blk.AddArc(box.Right - r, box.Y, r, r, 270, 90);
            blk.AddArc(box.Right - r, box.Bottom - r, r, r, 0, 90);
            blk.AddArc(box.X, box.Bottom - r, r, r, 90, 90);
            blk.CloseFigure();
            using (SolidBrush blkb = new(MainForm.Navy))
            { g.FillPath(blkb, blk); }
        }
        PointF mid = new(box.X + s / 2f, box.Y + s / 2f);
        float outer = s * 0.3f;
        // A floor on the pen width keeps the ring visible at small sizes.
        using (Pen framePen = new(Color.White, MathF.Max(1.6f, s * 0.075f)))
        { g.DrawEllipse(framePen, mid.X - outer, mid.Y - outer, outer * 2, outer * 2); }
        float d = s * 0.13f;
        using (SolidBrush dotb = new(MainForm.Accent))
        { g.FillEllipse(dotb, mid.X - d, mid.Y - d, d * 2, d * 2); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _t.Dispose();
        }
        base.Dispose(disposing);
    }
}
