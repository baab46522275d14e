namespace Tunnel;

/// <summary>
/// Полоса загрузки внизу окна: имя скачиваемого файла, по готовности — кнопки
/// «Открыть» и «Папка»; × прячет полосу.
/// </summary>
internal sealed class DownloadBar : Control
{
    private readonly Label _text = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9f) };
    private readonly HeadButton _open = new() { Icon = PillIcon.Browser, Text = "Открыть", Visible = false };
    private readonly HeadButton _folder = new() { Icon = PillIcon.Options, Text = "Папка", Visible = false };
    private readonly HeadButton _close = new() { Text = "×" };
    private string _path = "";

    public DownloadBar()
    {
        Height = 40;
        BackColor = MainForm.CardBg;
        ForeColor = MainForm.TextMain;
        Controls.AddRange([_text, _open, _folder, _close]);
        _open.Click += (_, _) => Program.OpenUrlExternal(_path);
        _folder.Click += (_, _) => Program.OpenUrlExternal(Path.GetDirectoryName(_path) ?? "");
        _close.Click += (_, _) => Visible = false;
    }

    public void ShowStarted(string name)
    {
        _path = "";
        _text.Text = "Скачивается: " + name;
        _open.Visible = _folder.Visible = false;
        Visible = true;
        PerformLayout();
    }

    public void ShowDone(string path)
    {
        _path = path;
        _text.Text = "Скачан файл: " + Path.GetFileName(path);
        _open.Visible = _folder.Visible = path.Length > 0;
        Visible = true;
        PerformLayout();
    }

    public void ApplyColors(Color head, Color ink, Color btn, Color btnHover)
    {
        BackColor = head;
        _text.BackColor = head; _text.ForeColor = ink;
        foreach (var b in new[] { _open, _folder, _close })
        { b.Fill = btn; b.HoverFill = btnHover; b.Ink = ink; b.Line = btnHover; b.Invalidate(); }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int x = Width - Ui.S(12);
        foreach (var b in new[] { _close, _folder, _open })
        {
            if (!b.Visible) continue;
            b.Location = new Point(x - b.Width, (Height - b.Height) / 2);
            x -= b.Width + Ui.S(8);
        }
        _text.SetBounds(Ui.S(16), 0, Math.Max(0, x - Ui.S(16)), Height);
    }
}
