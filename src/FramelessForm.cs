using System.Runtime.InteropServices;

namespace Tunnel;

/// <summary>
/// Окно без системной рамки: заголовок рисует само приложение. Заголовок (верхние
/// CaptionHeight пикселей или элемент, отданный в MakeCaption) двигает окно,
/// двойной щелчок по нему разворачивает; тонкая рамка — цветом линии темы.
/// </summary>
internal class FramelessForm : Form
{
    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    private Point _grab;
    private Color _frame = MainForm.CardLine;

    /// <summary>Высота полосы заголовка (DIP), за которую окно можно тащить.</summary>
    public int CaptionHeight { get; set; } = 32;

    /// <summary>Окно активно — заголовок рисуется ярко, иначе серым.</summary>
    public bool WindowActive { get; private set; } = true;
    public event Action? ActiveChanged;

    public FramelessForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        Padding = new Padding(1);
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>Элемент становится заголовком: тащит окно, двойной щелчок разворачивает.</summary>
    public void MakeCaption(Control caption)
    {
        caption.MouseDown += (_, e) => Grab(e.Button, caption.PointToScreen(e.Location));
        caption.MouseMove += (_, e) => Drag(e.Button);
        caption.DoubleClick += (_, _) => ToggleMaximize();
    }

    internal void ToggleMaximize() =>
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

    private void Grab(MouseButtons b, Point screen)
    {
        if (b == MouseButtons.Left) _grab = new Point(screen.X - Left, screen.Y - Top);
    }

    private void Drag(MouseButtons b)
    {
        if (b != MouseButtons.Left || WindowState == FormWindowState.Maximized) return;
        var p = Cursor.Position;
        Location = new Point(p.X - _grab.X, p.Y - _grab.Y);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Y < Ui.S(CaptionHeight)) Grab(e.Button, PointToScreen(e.Location));
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (e.Y < Ui.S(CaptionHeight)) Drag(e.Button);
        base.OnMouseMove(e);
    }

    protected override void OnActivated(EventArgs e)
    { WindowActive = true; ActiveChanged?.Invoke(); base.OnActivated(e); }

    protected override void OnDeactivate(EventArgs e)
    { WindowActive = false; ActiveChanged?.Invoke(); base.OnDeactivate(e); }

    /// <summary>Тёмная или светлая рамка: системная тема окна (где есть DWM) и цвет линии.</summary>
    public void SetFrameTheme(bool dark, Color line)
    {
        _frame = line;
        try
        {
            int on = dark ? 1 : 0;   // DWMWA_USE_IMMERSIVE_DARK_MODE
            DwmSetWindowAttribute(Handle, 20, ref on, 4);
        }
        catch { }   // нет DWM — достаточно нарисованной рамки
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (WindowState == FormWindowState.Maximized) return;
        using var p = new Pen(_frame);
        e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    }
}
