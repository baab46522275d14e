using System.Diagnostics;
using System.Globalization;

namespace Tunnel;

internal static class Program
{
    /// <summary>Версия агента (без кавычек и «\» — вставляется в JSON как есть).</summary>
    public static readonly string AppVersion = typeof(Program).Assembly.GetName().Version!.ToString(3);

    /// <summary>Режим автоснимков документации: отдельный профиль браузера.</summary>
    public static bool UiShotMode { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        Ui.InitDpi();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // «--shots папка» — снимки окон для документации, затем выход.
        if (args is ["--shots", var dir]) { Shots(AppConfig.Load(), dir); return; }
        using var shell = Start(AppConfig.Load(), out var main);
        using (main) Application.Run(shell);
    }

    /// <summary>Сборка приложения: язык, хозяин (трей, настройки) и главное окно.</summary>
    internal static ShellForm Start(AppConfig app, out MainForm main)
    {
        if (app.Lang.Length == 0) app.Lang = L.Normalize(CultureInfo.CurrentUICulture.Name);
        main = new MainForm(app);
        var shell = new ShellForm(app, main, main.AppIcon);
        main.Shell = shell;
        return shell;
    }

    /// <summary>Режим автоснимков: окна в состояниях для документации — PNG в папку dir.</summary>
    internal static List<string> Shots(AppConfig app, string dir)
    {
        UiShotMode = true;
        return UiShots.Run(app, dir);
    }

    /// <summary>Открыть адрес или файл в системе; сбой только пишется в лог — вызывающие его не ловят.</summary>
    public static void OpenUrlExternal(string url)
    {
        try { StartUrl(url); }
        catch (Exception ex) { Console.WriteLine("Не удалось открыть " + url + ": " + ex.Message); }
    }

    /// <summary>Открыть адрес в системе (исключение — вызывающему). Mono на Linux сам xdg-open
    /// не запускает (ShellExecute отвечает «файл не найден»), поэтому зовём его прямо.</summary>
    internal static void StartUrl(string url)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", "\"" + url + "\"");
        else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
