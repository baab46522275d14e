using System.Drawing.Drawing2D;

namespace Tunnel;

/// <summary>
/// The custom top-level dropdown (thin styled ContextMenuStrip) opened by the
/// title bar's pills: a panel in the given back color with a 16px icon column,
/// icons drawn with the pill kit, divider lines in the line color and a
/// rounded highlight tile on hover. DWM rounds the popup corners and, where
/// supported, draws the border itself.
/// </summary>
internal sealed class ShellMenu : ContextMenuStrip
{
    /// <summary>
    /// The colors are fixed at construction; the renderer and every item read these copies.
    /// </summary>
    private readonly Color _back, _ink, _muted, _line, _hover;
    private bool _dwmBorder;

    public ShellMenu(Color back, Color ink, Color muted, Color line, Color hover)
    {
        _back = back; _ink = ink; _muted = muted; _line = line; _hover = hover;
        Renderer = new MenuRenderer(this);
        BackColor = back;
        ForeColor = ink;
        Font = new Font("Segoe UI", 9.5f);
        ShowImageMargin = true;
        ShowCheckMargin = false;
        // Matches IconBitmap's size, so the images are never rescaled.
        ImageScalingSize = new Size(Ui.S(16), Ui.S(16));
        Padding = new Padding(Ui.S(6), Ui.S(6), Ui.S(6), Ui.S(6));
        DropShadowEnabled = true;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            // Attribute 33 is DWMWA_WINDOW_CORNER_PREFERENCE. It is applied after the handle
            // exists, because DWM needs a real window.
            int corners = 3;   // DWMWCP_ROUND
            FramelessForm.DwmSetWindowAttribute(Handle, 33, ref corners, 4);
            // COLORREF byte order is 0x00BBGGRR, so red goes in the low byte.
            int border = _line.R | (_line.G << 8) | (_line.B << 16);   // COLORREF BGR
            // Attribute 34 is DWMWA_BORDER_COLOR. Only S_OK (0) hands the border to DWM; any
            // failure keeps the painted one.
            _dwmBorder = FramelessForm.DwmSetWindowAttribute(Handle, 34, ref border, 4) == 0;
        }
        catch { _dwmBorder = false; }   // pre-Win11 — plain square popup, still fine
    }

    public ToolStripMenuItem Add(string text, PillIcon icon, Action onClick)
    {
        var item = new ToolStripMenuItem(text)
        {
            Image = IconBitmap(icon, _ink),
            ImageScaling = ToolStripItemImageScaling.None,
            Padding = new Padding(Ui.S(6), Ui.S(5), Ui.S(12), Ui.S(5)),
            ForeColor = _ink,
        };
        // onClick is invoked only when the item is clicked, so a null delegate surfaces there
        // rather than here.
        item.Click += (_, _) => onClick();
        Items.Add(item);
        return item;
    }

    public void AddNote(string text)
    {
        // A note is disabled, so the renderer gives it muted text and never a hover tile.
        Items.Add(new ToolStripMenuItem(text)
        {
            Enabled = false,
            ForeColor = _muted,
            Padding = new Padding(Ui.S(6), Ui.S(4), Ui.S(12), Ui.S(4)),
        });
    }

    public void AddSeparator() => Items.Add(new ToolStripSeparator());

    private static Bitmap IconBitmap(PillIcon icon, Color color)
    {
        // At least 8 px so the icon never collapses at low scale.
        int s = Math.Max(8, Ui.S(16));
        var bmp = new Bitmap(s, s);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        PillButton.DrawPillIcon(g, icon, new Rectangle(0, 0, s, s), color);
        return bmp;
    }

    private sealed class MenuRenderer : ToolStripProfessionalRenderer
    {
        private readonly ShellMenu _m;
        public MenuRenderer(ShellMenu m)
        {
            _m = m;
            // Flat edges: the DWM rounding owns the panel corners.
            RoundedEdges = false;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var b = new SolidBrush(_m._back);
            e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        // The image strip is part of the panel body — never the toolkit's own
        // gray menu face.
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using var b = new SolidBrush(_m._back);
            e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            if (_m._dwmBorder) return;   // the native Win11 edge owns it — no inset double-stroke
            using var pen = new Pen(_m._line);
            var r = e.AffectedBounds;
            e.Graphics.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Disabled rows are skipped as well, so notes never highlight.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Hover highlight: a rounded tile, 2px-inset on both sides.
            int inset = Ui.S(2);
            using var tile = MainForm.Rounded(
                new Rectangle(inset, 0, e.Item.Width - 2 * inset - 1, e.Item.Height - 1), Ui.S(6));
            using var b = new SolidBrush(_m._hover);
            g.FillPath(b, tile);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? _m._ink : _m._muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new Pen(_m._line);
            int y = e.Item.Height / 2;
            // The rule is inset 10 scaled px from both side edges.
            e.Graphics.DrawLine(pen, Ui.S(10), y, e.Item.Width - Ui.S(10), y);
        }
    }
}
