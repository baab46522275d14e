using System.Drawing.Drawing2D;

namespace Tunnel;

/// <summary>
/// The borderless window's header strip: a 40px row with the brand mark and
/// title on the left and the caption buttons (minimize / maximize-restore /
/// close) pinned to the right. A long title is clipped with an ellipsis so it
/// never reaches the nav cluster (Back / Forward / Home) that follows it. Just
/// left of the caption buttons sit the two account pills: "Настройки" and the
/// primary "Войти". A 1px line (<see cref="Line"/>) is painted along the top
/// edge unless the window is maximized.
/// </summary>
internal sealed class TitleBar : Control
{
    /// <summary>Reference-px height.</summary>
    public const int Height0 = 40;

    /// <summary>
    /// Right edge of the title's text area, computed in OnLayout and read by OnPaint. It stays 0
    /// until the first layout pass, so the title draws nothing before then.
    /// </summary>
    private int _textRight;

    public Color Ink = MainForm.TextMain;
    public Color Muted = MainForm.TextMuted;
    public Color Line = MainForm.CardLine;
    public string Title = "Финансовое ядро бизнеса";
    public bool Active = true;

    public readonly WinButton Min = new(WinButton.Kind.Minimize);
    public readonly WinButton Max = new(WinButton.Kind.Maximize);
    public readonly WinButton Close = new(WinButton.Kind.Close);

    // Account buttons: a settings pill with a chevron and a primary login pill.
    public readonly HeadButton Settings = new()
    {
        Icon = PillIcon.Gear, Chevron = true, Text = "Настройки",
    };
    public readonly HeadButton Login = new()
    {
        // Primary: accent fill + white text.
        Icon = PillIcon.Enter, Primary = true, Text = "Войти",
    };

    // The nav cluster: Back / Forward / Home. Back/Forward start disabled.
    public readonly NavButton Back = new(NavButton.Kind.Back) { Enabled = false };
    public readonly NavButton Forward = new(NavButton.Kind.Forward) { Enabled = false };
    public readonly NavButton Home = new(NavButton.Kind.Home);

    private readonly ToolTip _tips = new()
    {
        InitialDelay = 500, ReshowDelay = 200, AutoPopDelay = 4000,
    };

    public TitleBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Height = Height0;
        BackColor = MainForm.CardBg;
        Font = new Font("Segoe UI Semibold", 9.75f);
        Settings.AccessibleName = "Меню";
        // Controls not added here, such as the brand mark and title, are painted directly by
        // OnPaint.
        Controls.AddRange([Back, Forward, Home, Login, Settings, Min, Max, Close]);
        SetNavTips();  // hover hints (+ accessible names)
    }

    /// <summary>Sets the nav buttons' hover hints and accessible names.</summary>
    public void SetNavTips(string back = "Назад", string forward = "Вперёд",
                           string home = "На главную")
    {
        _tips.SetToolTip(Back, back);
        Back.AccessibleName = back;
        _tips.SetToolTip(Forward, forward);
        Forward.AccessibleName = forward;
        _tips.SetToolTip(Home, home);
        Home.AccessibleName = home;
    }
    // The top line is hidden while the window is maximized so the bar sits
    // flush at the screen top.
    private bool TopLine => FindForm() is not { WindowState: FormWindowState.Maximized };

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // With the top line visible, every child starts one pixel lower so none of them paints
        // over that line.
        int top = TopLine ? 1 : 0;
        // Clamped to at least 1 so SetBounds never gets a zero or negative height when the bar is
        // collapsed.
        int barH = Math.Max(1, Height - top);
        int rightX = Width;
        // Close is placed first, so it lands rightmost; each button then moves rightX left by its
        // own width.
        foreach (var b in new[] { Close, Max, Min })
        {
            b.SetBounds(rightX - b.Width, top, b.Width, barH);
            rightX -= b.Width;
        }
        rightX -= Ui.S(10);                    // gap caption ⇄ account buttons
        // Settings is placed first, so it sits nearest the caption buttons. A hidden pill is
        // skipped and leaves no gap.
        foreach (var b in new[] { Settings, Login })   // Settings sits nearest
        {                                              // the caption buttons
            if (!b.Visible) continue;
            b.Location = new Point(rightX - b.Width, top + (barH - b.Height) / 2);
            rightX -= b.Width + Ui.S(8);
        }
        // Everything the title and nav cluster use must stay left of this x.
        int navRight = rightX - Ui.S(8);       // right edge of the nav cluster

        // The title hugs the brand: just right of the brand mark, vertically
        // centered, and as wide as the text (a long one clips via the ellipsis
        // in OnPaint).
        int brandR = Ui.S(22);
        // This must stay equal to the tx computed in OnPaint, or the painted title drifts away
        // from the clip edge reserved here.
        int tx = Ui.S(14) + brandR + Ui.S(10);
        int gap = Ui.S(2), navW = Back.Width + Forward.Width + Home.Width + 2 * gap;
        // An int.MaxValue width keeps the measure on one line. The extra 4 scaled px is slack
        // against clipping the last glyph.
        int fullW = TextRenderer.MeasureText(Title, Font,
                        new Size(int.MaxValue, barH), TitleFlags).Width + Ui.S(4);
        // With unscaled sizes and navRight = 500: tx = 14 + 22 + 10 = 46, navW = 3·30 + 2·2 = 94,
        // maxW = 500 − 14 − 94 − 46 = 346. On a narrow bar maxW goes negative.
        int maxW = navRight - Ui.S(14) - navW - tx;                // keep a hug off the cluster
        // Clamped to 0, so on a narrow bar the title collapses to nothing and the nav cluster
        // starts right after the brand mark.
        _textRight = tx + Math.Max(0, Math.Min(fullW, maxW));      // clip edge for OnPaint
        // The nav cluster follows the title, so a shorter title pulls Back/Forward/Home further
        // left.
        int gx = _textRight + Ui.S(14);                  // Back, Forward, Home after the title
        foreach (var b in new[] { Back, Forward, Home })
        { b.Location = new Point(gx, top + (barH - b.Height) / 2); gx += b.Width + gap; }
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is a component, not a child control, so disposing Controls does not release
        // it.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }

    // Title: single line, never word-wrap.
    private const TextFormatFlags TitleFlags =
        TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        bool top = TopLine;
        if (top)   // the line above the bar
            using (var p = new Pen(Line)) g.DrawLine(p, 0, 0, Width, 0);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int tl = top ? 1 : 0, barH = Height - tl;

        int mark = Ui.S(22);
        int markY = tl + (barH - mark) / 2;
        LogoMark.Draw(g, new RectangleF(Ui.S(14), markY, mark, mark));

        // Same offset as OnLayout's tx: left pad plus mark plus gap.
        int tx = Ui.S(14) + mark + Ui.S(10);
        // Text area runs to the _textRight reserved at layout time (just left
        // of the nav cluster); a long title clips to an ellipsis.
        var textRect = new Rectangle(tx, tl, Math.Max(0, _textRight - tx), barH);
        // The title dims to Muted while Active is false.
        TextRenderer.DrawText(g, Title, Font, textRect,
            Active ? Ink : Muted, TitleFlags | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// One nav chip in the title bar's cluster: a 30px circular hit area holding a
/// stroked glyph. Back / Forward paint as a chevron with a short stem; Home as
/// the pill kit's house icon. Disabled buttons draw in a faded muted color.
/// </summary>
internal sealed class NavButton : Control
{
    public enum Kind { Back, Forward, Home }

    /// <summary>Set while the cursor is over us — and stays set while another
    /// control is mouse-captured, because that control then owns MouseEnter/
    /// Leave delivery for the whole drag. A caller that owns such a capture
    /// must clear this to false itself when the capture ends.</summary>
    private bool _hover;
    /// <summary>
    /// This setter is public so a caller that holds mouse capture can clear the hover state itself.
    /// It repaints only when the value actually changes.
    /// </summary>
    public bool Hover
    {
        get => _hover;
        set
        {
            if (_hover == value) return;   // no repaint churn on redundant sets
            _hover = value;
            Invalidate();
        }
    }

    /// <summary>Left mouse button held. Reset unconditionally on mouse-up and
    /// on mouse-leave so it can never stick.</summary>
    private bool _pressed;

    public readonly Kind Which;
    public Color Ink = MainForm.TextMain;
    public Color Muted = MainForm.TextMuted;
    public Color HoverFill = MainForm.BtnHover;
    public Color PressFill = MainForm.BtnHover;

    public NavButton(Kind which)
    {
        Which = which;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Size = new Size(30, 30);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    // A disabled-while-hovered/pressed button must not strand the highlight.
    protected override void OnEnabledChanged(EventArgs e)
    {
        // Both flags are set directly rather than through Hover, so this path always repaints
        // exactly once.
        _hover = _pressed = false;
        Invalidate();
        base.OnEnabledChanged(e);
    }
    protected override void OnMouseEnter(EventArgs e)
    { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e)
    { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button marks the chip pressed. Any mouse-up clears it.
        if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e)
    { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e)
    { Invalidate(); base.OnLostFocus(e); }

    // Enter / Space click.
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        { OnClick(EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The parent's color fills the square corners outside the circle, so the chip blends into
        // the bar.
        g.Clear(Parent?.BackColor ?? MainForm.CardBg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel is subtracted so the ellipse and focus ring stay inside the control's bounds.
        int d = Math.Min(Width, Height) - 1;
        var r = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
        // A disabled chip never shows a hover or press fill, even under the cursor.
        if (Enabled && (_hover || _pressed))
            using (var b = new SolidBrush(_pressed ? PressFill : HoverFill))
                g.FillEllipse(b, r);
        if (Focused && ShowFocusCues)
            using (var p = new Pen(MainForm.Accent, Ui.Sf(1.4f))) g.DrawEllipse(p, r);

        // An alpha of 110 out of 255 draws the disabled glyph at about 43% opacity.
        var color = Enabled ? Ink : Color.FromArgb(110, Muted);
        if (Which == Kind.Home)
        {
            int hs = Ui.S(16);   // the house icon, centered
            PillButton.DrawPillIcon(g, PillIcon.Home,
                new Rectangle((Width - hs) / 2, (Height - hs) / 2, hs, hs), color);
            return;
        }

        // Back/Forward: a stroked chevron with a short stem, centered.
        float cx = Width / 2f, cy = Height / 2f, arm = Ui.Sf(5.5f), span = Ui.Sf(4.5f);
        // Unscaled on a 30px chip, Back gives tip 9.5, stem end 20.5, apex 14, so the arms run to
        // (14, 10.5) and (14, 19.5). Forward mirrors this around cx.
        float tipX = Which == Kind.Back ? cx - arm : cx + arm;
        float baseX = Which == Kind.Back ? cx + arm : cx - arm;
        float apexX = Which == Kind.Back ? tipX + span : tipX - span;
        using var pen = new Pen(color, Ui.Sf(1.7f))
        {
            StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round,
        };
        g.DrawLine(pen, baseX, cy, tipX, cy);   // the short trailing stem
        g.DrawLines(pen, [
            new PointF(apexX, cy - span), new PointF(tipX, cy), new PointF(apexX, cy + span),
        ]);
    }
}

/// <summary>
/// A pill button for the title bar's right group: a 30px-tall pill with
/// Icon · Text · optional ⌄ chevron. A non-<see cref="Primary"/> pill fills
/// with <see cref="MainForm.BtnBg"/> (hover <see cref="MainForm.BtnHover"/>)
/// and a <see cref="MainForm.CardLine"/> border, each overridable per button;
/// a <see cref="Primary"/> pill fills with <see cref="MainForm.Accent"/> and
/// draws white. Text + Icon + Chevron should be set before layout so
/// <see cref="Refit"/> sizes the pill's content-fit width.
/// </summary>
internal sealed class HeadButton : Control
{
    /// <summary>Set while the cursor is over us.</summary>
    private bool _hover;

    /// <summary>Left mouse button held. Reset unconditionally on mouse-up and
    /// on mouse-leave so it can never stick.</summary>
    private bool _pressed;
    /// <summary>The dropdown this button owns is visible — painted with the
    /// hover fill while it is open.</summary>
    private bool _open;
    public bool Open
    {
        get => _open;
        // Changing Open repaints, because the open state shares the hover fill.
        set { if (_open == value) return; _open = value; Invalidate(); }
    }

    public PillIcon Icon;
    public bool Primary;
    public bool Chevron;

    /// <summary>Per-button chrome overrides for a non-primary pill — null keeps
    /// the MainForm colors.</summary>
    public Color? Fill, HoverFill, Ink, Line;

    public HeadButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Height = 30;
        Font = new Font("Segoe UI Semibold", 9f);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    /// <summary>Content-fit width: 12 + icon (16 + 7) + text + chevron + 12.</summary>
    public void Refit()
    {
        // 16 px icon plus a 7 px gap. A pill without an icon reserves none.
        int icon = Icon == PillIcon.None ? 0 : 16 + 7;
        int chev = Chevron ? 15 : 0;
        // When scaled, the fixed padding goes through Ui.S in one sum and only the text is
        // measured.
        if (Ui.IsScaled(this))
        {
            Width = TextRenderer.MeasureText(Text, Font, Size.Empty,
                        TextFormatFlags.NoPadding).Width
                  + Ui.S(12 + icon + chev + 12);
            return;
        }
        // Unscaled example with 60 px of text, an icon and a chevron: 60 + 12 + 23 + 15 + 12 =
        // 122.
        Width = Ui.TextW(Text, Font, TextFormatFlags.NoPadding) + 12 + icon + chev + 12;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        // The width tracks the text, so TitleBar's layout must run again afterwards to reposition
        // the pills.
        Refit(); Invalidate(); base.OnTextChanged(e);
    }
    protected override void OnFontChanged(EventArgs e)
    {
        Refit(); base.OnFontChanged(e);
    }
    protected override void OnMouseEnter(EventArgs e)
    { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e)
    { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e)
    { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e)
    { Invalidate(); base.OnLostFocus(e); }

    // Enter / Space click.
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        { OnClick(EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? MainForm.CardBg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel is subtracted so the outline stroke fits inside the control.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);

        // Open counts as active, so the pill stays highlighted while its dropdown is shown.
        bool active = _hover || _pressed || _open;
        Color fill, ink;
        // A primary pill ignores the Fill/HoverFill/Ink/Line overrides and the open state.
        if (Primary)
        {
            // The account CTA: accent pill + white text, lighter on hover and
            // darker while pressed.
            fill = _pressed ? Ui.Mix(MainForm.Accent, Color.Black, 0.12)
                 : _hover ? Ui.Mix(MainForm.Accent, Color.White, 0.14)
                 : MainForm.Accent;
            ink = Color.White;
        }
        else
        {
            fill = active ? (HoverFill ?? MainForm.BtnHover) : (Fill ?? MainForm.BtnBg);
            ink = Ink ?? MainForm.TextMain;
        }
        // A radius of half the height gives fully round ends.
        using (var path = MainForm.Rounded(rect, Height / 2))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (!Primary) using (var n = new Pen(Line ?? MainForm.CardLine)) g.DrawPath(n, path);
            if (Focused && ShowFocusCues)
                using (var p = new Pen(Primary ? Color.White : MainForm.Accent, Ui.Sf(1.4f)))
                {
                    int ho = Ui.S(2);   // inside the pill's own edge, within the control
                    using var ring = MainForm.Rounded(    // huge radius caps to a pill
                        new Rectangle(rect.X + ho, rect.Y + ho,
                            rect.Width - 2 * ho, rect.Height - 2 * ho), Height / 2 - ho);
                    g.DrawPath(p, ring);
                }
        }

        int x = Ui.S(12);
        if (Icon != PillIcon.None)
        {
            int u = Ui.S(16);
            PillButton.DrawPillIcon(g, Icon, new Rectangle(x, (Height - u) / 2, u, u), ink);
            x += u + Ui.S(7);
        }
        // Text region right-stops just left of the chevron.
        int right = Width - Ui.S(12) - (Chevron ? Ui.S(15) : 0);
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter
                              | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(g, Text, Font,
            new Rectangle(x, 0, Math.Max(0, right - x + Ui.S(2)), Height), ink, flags);

        if (Chevron)
        {
            using var pen = new Pen(ink, Ui.Sf(1.5f))
            { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The chevron is 8 px wide (d = 4 each side), centered 17 px from the right edge and
            // nudged half a pixel down.
            float cx = Width - Ui.Sf(12) - Ui.Sf(5), cy = Height / 2f + Ui.Sf(0.5f), d = Ui.Sf(4);
            g.DrawLines(pen, [
                new PointF(cx - d, cy - d / 2), new PointF(cx, cy + d / 2), new PointF(cx + d, cy - d / 2),
            ]);
        }
    }
}
