using System.Drawing.Imaging;

namespace Tunnel;

/// <summary>
/// Автоснимки документации («Tunnel.exe --shots папка»): главное окно и мастер в нужных
/// состояниях через хуки *ForShot, каждое — PNG в папку. Снимается экран (CopyFromScreen),
/// а не сама форма: открытое меню и подсказка — отдельные окна поверх неё.
/// </summary>
internal static class UiShots
{
    /// <summary>Снять все состояния в dir; возвращает пути записанных файлов.</summary>
    public static List<string> Run(AppConfig app, string dir)
    {
        Directory.CreateDirectory(dir);
        var files = new List<string>();
        var shell = Program.Start(app, out var main);
        using (main) using (shell)
        {
            shell.Show();
            shell.Activate();
            Park();
            Pump(1000);                        // страница загружается после Shown
            void Shot(Form f, string name) => files.Add(Grab(f, Path.Combine(dir, name + ".png")));

            shell.SetMenuForShot(true);
            Shot(shell, "shell-menu");
            shell.SetMenuForShot(false);

            foreach (var k in new[] { WinButton.Kind.Minimize, WinButton.Kind.Maximize, WinButton.Kind.Close })
            {
                shell.HoverForShot(k);
                Shot(shell, "shell-hover-" + k.ToString().ToLowerInvariant());
            }
            shell.HoverForShot(null);

            // Подсказку показывает сам ToolTip — под настоящим указателем, после его задержки,
            // и только в активном окне (под Xvfb окно делает активным оконный менеджер).
            foreach (var (k, back, fwd) in new[] { (NavButton.Kind.Back, true, false),
                         (NavButton.Kind.Forward, true, true), (NavButton.Kind.Home, false, false) })
            {
                shell.SetNavForShot(back, fwd, k);
                Cursor.Position = shell.NavCenterForShot(k);
                Pump(700);
                Shot(shell, "shell-nav-" + k.ToString().ToLowerInvariant());
                Park();
            }
            shell.SetNavForShot(false, false, null);

            // Язык фиксируется только в памяти: config.json не меняется.
            string lang = L.Code;
            foreach (var code in L.Codes)
            {
                shell.SetLanguageForShot(code);
                Shot(shell, "shell-lang-" + code);
            }
            shell.SetLanguageForShot(lang);

            shell.ApplyChromeForShot(MainForm.Bg);
            Shot(shell, "shell-dark");
            shell.ApplyChromeForShot(Color.White);
            Shot(shell, "shell-light");

            using (var wizard = new WizardForm(app))
            {
                wizard.Show(shell);
                for (int i = 0; i < 3; i++)
                {
                    wizard.ShowStepForShot(i);
                    Shot(wizard, "wizard-step" + (i + 1));
                }
                wizard.Close();
            }
            main.ExitApp();
        }
        return files;
    }

    /// <summary>Убрать указатель с окна, чтобы он ничего не подсвечивал.</summary>
    private static void Park()
    {
        Cursor.Position = Point.Empty;
        Pump(200);
    }

    private static void Pump(int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
    }

    private static string Grab(Form f, string path)
    {
        f.Refresh();
        Pump(150);                             // дорисовать меню и подсказку — это свои окна
        var r = f.Bounds;
        using var bmp = new Bitmap(r.Width, r.Height);
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
        bmp.Save(path, ImageFormat.Png);
        Console.WriteLine("Снимок: " + path);
        return path;
    }
}
