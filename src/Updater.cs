using System.Text.Json;

namespace Tunnel;

/// <summary>
/// Обновление агента: манифест {version,url} по адресу UpdateConfig.Url. Новая версия
/// скачивается в папку данных и запускается, агент при этом закрывается.
/// </summary>
internal static class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Поток окон (задаёт MainForm): выход из агента идёт в нём, а не в пуле потоков.</summary>
    internal static SynchronizationContext? Ui;

    /// <summary>Ответ манифеста: Error == null — проверка прошла.</summary>
    public sealed record CheckResult(string? Error, bool Newer, string Latest, string Current, string Url);

    public static async Task<CheckResult> QueryAsync(AppConfig app)
    {
        string cur = Program.AppVersion;
        if (app.Update.Url.Length == 0) return new CheckResult("не задан URL манифеста", false, "", cur, "");
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(app.Update.Url).ConfigureAwait(false));
            var root = doc.RootElement;
            string latest = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            string url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            if (!Version.TryParse(latest, out var lv)) return new CheckResult("в манифесте нет версии", false, latest, cur, url);
            return new CheckResult(null, lv > Version.Parse(cur), latest, cur, url);
        }
        catch (Exception ex) { return new CheckResult(ex.Message, false, "", cur, ""); }
    }

    /// <summary>Проверить и, если есть новая версия, скачать её, запустить и закрыть агент.</summary>
    public static async Task<CheckResult> CheckAsync(AppConfig app)
    {
        var r = await QueryAsync(app).ConfigureAwait(false);
        Console.WriteLine("Проверка обновлений: " + (r.Error ?? (r.Newer ? "доступна " + r.Latest : "актуальная " + r.Current)));
        if (r.Error != null || !r.Newer || r.Url.Length == 0) return r;
        try
        {
            var src = new Uri(new Uri(app.Update.Url), r.Url);
            var dir = Path.Combine(AppConfig.Dir, "update");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, Path.GetFileName(src.LocalPath));
            File.WriteAllBytes(file, await Http.GetByteArrayAsync(src).ConfigureAwait(false));
            Console.WriteLine("Обновление скачано: " + file + " — запускаю и закрываю агент.");
            Program.OpenUrlExternal(file);
            if (Ui is null) Application.Exit(); else Ui.Post(_ => Application.Exit(), null);
            return r;
        }
        catch (Exception ex) { return r with { Error = "не удалось скачать обновление: " + ex.Message }; }
    }
}
