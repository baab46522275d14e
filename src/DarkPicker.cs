/*
 * A custom-painted single-choice drop-down. The control draws a rounded field showing the selected
 * text and a chevron. A click, Space or Down builds a fresh ContextMenuStrip listing the items.
 * Picking an entry sets SelectedIndex, which repaints the control and raises SelectedIndexChanged.
 * The nested renderer paints the menu in the same field and accent colours.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Tunnel;

/// <summary>
/// Dark-themed drop-down chooser. This picker paints itself and drops a
/// custom-drawn ToolStrip menu that matches the rest of the dark shell.
/// </summary>
internal sealed class DarkPicker : Control
{
    private readonly List<string> _items = [];
    /// <summary>
    /// A value of -1 means nothing is selected, and the field then shows empty text.
    /// </summary>
    private int _selected = -1;
    private bool _hover;

    public DarkPicker()
    {
        // UserPaint with double buffering lets OnPaint draw the whole control without flicker, and
        // ResizeRedraw repaints the rounded outline after any size change.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = MainForm.Bg;
        ForeColor = MainForm.TextMain;
        Font = new Font("Segoe UI", 9.5f);
        Cursor = Cursors.Hand;
        Height = 34;
        TabStop = true;
    }

    /// <summary>
    /// Returns the live list, so adding or removing items neither revalidates _selected nor
    /// repaints the control.
    /// </summary>
    public IList<string> Items => _items;

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Any out-of-range value collapses to -1: with three items, 5 becomes -1. The equality
            // check then makes the event fire only on a real change.
            int v = value < 0 || value >= _items.Count ? -1 : value;
            if (v == _selected) return;
            _selected = v;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string? SelectedItem =>
        _selected >= 0 && _selected < _items.Count ? _items[_selected] : null;

    public event EventHandler? SelectedIndexChanged;

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnClick(EventArgs e) { Drop(); base.OnClick(e); }

    /// <summary>
    /// Arrow keys are normally treated as navigation keys; marking Down and Space as input keys
    /// lets OnKeyDown receive them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData == Keys.Space || keyData == Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Down) { Drop(); e.Handled = true; }
        base.OnKeyDown(e);
    }

    private void Drop()
    {
        // A disabled or empty picker opens nothing.
        if (!Enabled || _items.Count == 0) return;
        var menu = new ContextMenuStrip
        {
            Renderer = new PickerRenderer(),
            BackColor = Ui.FieldBg,
            ForeColor = MainForm.TextMain,
            Font = Font,
            ShowImageMargin = false
        };
        for (int i = 0; i < _items.Count; i++)
        {
            // A per-iteration copy, so each click handler captures its own index rather than the
            // shared loop variable's final value.
            int idx = i;
            var item = new ToolStripMenuItem(_items[i])
            {
                BackColor = Ui.FieldBg,
                ForeColor = MainForm.TextMain,
                Checked = idx == _selected
            };
            item.Click += (_, _) => SelectedIndex = idx;
            menu.Items.Add(item);
        }
        // Keeps the menu at least as wide as the picker.
        menu.MinimumSize = new Size(Width, 0);
        // Each opening builds its own menu, so a closed one is released after its click is handled.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(this, new Point(0, Height + Ui.S(2)));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's colour makes the corners outside the rounded path blend with
        // the surroundings.
        g.Clear(Parent?.BackColor ?? MainForm.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The radius is Height / 2 - 2, clamped between Ui.S(8) and Ui.S(14); a height of 34 gives
        // 15 before clamping.
        using var path = MainForm.Rounded(new Rectangle(0, 0, Width - 1, Height - 1),
            Math.Max(Ui.S(8), Math.Min(Ui.S(14), Height / 2 - 2)));
        using (var bg = new SolidBrush(Ui.FieldBg)) g.FillPath(bg, path);
        // The border turns accent-coloured on focus or hover, and it is thicker only while
        // focused.
        using (var border = new Pen(Focused || _hover ? MainForm.Accent : Ui.FieldLine, Ui.Sf(Focused ? 1.8f : 1f)))
            g.DrawPath(border, path);

        string text = SelectedItem ?? "";
        // The text box leaves room on the right for the chevron. NoPrefix keeps an ampersand
        // literal, and EndEllipsis trims long items.
        TextRenderer.DrawText(g, text, Font,
            new Rectangle(Ui.S(12), 0, Width - Ui.S(40), Height),
            Enabled ? ForeColor : MainForm.TextMuted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // Chevron
        using var chev = new Pen(MainForm.TextMuted, Ui.Sf(1.6f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The three points form a V centred on cx, 2·ch wide and ch tall.
        float cx = Width - Ui.Sf(18), cy = Height / 2f, ch = Ui.Sf(4.5f);
        g.DrawLines(chev, [new PointF(cx - ch, cy - ch / 2), new PointF(cx, cy + ch / 2), new PointF(cx + ch, cy - ch / 2)]);
    }

    // ── Custom-drawn dropdown menu ───────────────────────
    private sealed class PickerRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// A flat fill replaces the professional gradient: the accent colour for the highlighted
        /// entry and the field colour otherwise.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            Rectangle r = new(Point.Empty, e.Item.Size);
            using var bg = new SolidBrush(e.Item.Selected ? MainForm.Accent : Ui.FieldBg);
            e.Graphics.FillRectangle(bg, r);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Uses white text for contrast on the accent-filled highlight.
            e.TextColor = e.Item.Selected ? Color.White : MainForm.TextMain;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var bg = new SolidBrush(Ui.FieldBg);
            e.Graphics.FillRectangle(bg, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var border = new Pen(Ui.FieldLine);
            var r = e.AffectedBounds;
            // Subtracting 1 keeps the right and bottom edges inside the drawn bounds.
            e.Graphics.DrawRectangle(border, 0, 0, r.Width - 1, r.Height - 1);
        }
    }
}
