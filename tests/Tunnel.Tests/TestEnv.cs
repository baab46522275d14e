using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tunnel.Tests;

/// <summary>Общее для тестов: своя папка данных агента и прокачка сообщений окна.</summary>
internal static class TestEnv
{
    /// <summary>Новая пустая папка данных (config.json) для теста.</summary>
    public static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tunnel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        AppConfig.Dir = dir;
        return dir;
    }

    /// <summary>Крутить цикл сообщений, пока условие не выполнится (или не выйдет время).</summary>
    public static bool Pump(Func<bool> done, int ms = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>Дождаться задачи, прокачивая сообщения (после создания окна await в тесте ждал бы вечно).</summary>
    public static T Wait<T>(Task<T> task)
    {
        Assert.True(Pump(() => task.IsCompleted, 30000));
        return task.Result;
    }

    /// <summary>Когда откроется окно T (модальное держит свой цикл сообщений) — выполнить над ним действие из таймера.</summary>
    public static void OnForm<T>(Func<T, bool> match, Action<T> act) where T : Form
    {
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += (_, _) =>
        {
            var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && match(x));
            if (f is null) return;
            t.Dispose();
            act(f);
        };
        t.Start();
    }

    public static void OnForm<T>(Action<T> act) where T : Form => OnForm<T>(_ => true, act);

    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var x in All(c)) yield return x;
        }
    }

    /// <summary>Адрес, открытый во встроенном браузере окна.</summary>
    public static string PageOf(Control root) =>
        All(root).OfType<WebView2>().Single().CoreWebView2?.Source ?? "";

    /// <summary>Адрес кабинета-заглушки, запущенной командой тестов (CABINET_URL), и её учётная запись.</summary>
    public static string Cabinet => Environment.GetEnvironmentVariable("CABINET_URL") ?? "http://127.0.0.1:5199";
    public const string Email = "test@example.com", Password = "secret", AnonKey = "anon";

    /// <summary>Новая папка данных и config.json, направленный на кабинет-заглушку.</summary>
    public static AppConfig CabinetConfig()
    {
        NewDir();
        var app = AppConfig.Load();
        app.SupabaseUrl = app.PortalUrl = app.CabinetUrl = Cabinet;
        app.SupabaseAnonKey = AnonKey;
        app.Save();
        return app;
    }
}
