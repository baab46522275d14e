using System.Text.Json;

namespace Tunnel;

/// <summary>
/// Настройки агента: config.json в папке данных (вход, базы, обновления, адреса сайта).
/// </summary>
internal sealed class AppConfig
{
    /// <summary>Папка данных агента (config.json, профиль браузера).</summary>
    public static string Dir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tunnel");

    /// <summary>Последние загруженные настройки — для Portal, у которого нет ссылки на них.</summary>
    public static AppConfig Current { get; private set; } = new();

    private static string FilePath => Path.Combine(Dir, "config.json");

    public string Lang { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    public string AccountRefresh { get; set; } = "";
    public string SupabaseUrl { get; set; } = "";
    public string SupabaseAnonKey { get; set; } = "";
    // Адреса сайта: портал (привязка баз, вход через сайт) и кабинет (продление ключа канала).
    public string PortalUrl { get; set; } = "https://portal.example";
    public string CabinetUrl { get; set; } = "https://cabinet.example";
    /// <summary>Хэш пароля доступа к окну настроек; пусто — защиты нет.</summary>
    public string AccessPasswordHash { get; set; } = "";
    public List<BridgeConfig> Bases { get; set; } = new();
    public UpdateConfig Update { get; set; } = new();

    // Кириллица пишется как есть, без \uXXXX.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Прочитать config.json; нет файла — настройки по умолчанию.</summary>
    public static AppConfig Load()
    {
        var app = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath), Json) ?? new AppConfig()
            : new AppConfig();
        return Current = app;
    }

    // Пишут тоннели из своих задач и окно настроек: по одному за раз.
    private static readonly object s_saveLock = new();

    /// <summary>Записать config.json (исключение — вызывающему).</summary>
    public void Save()
    {
        lock (s_saveLock)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
    }
}

/// <summary>Одна база 1С: код подключения, где лежит и как читать.</summary>
internal sealed class BridgeConfig
{
    public string ClientCode { get; set; } = "";
    public string BaseName { get; set; } = "";
    public string Account { get; set; } = "";
    public string ChannelToken { get; set; } = "";
    public string PickupSecret { get; set; } = "";
    public BaseKind Kind { get; set; } = BaseKind.File;
    /// <summary>Папка файловой базы (в ней 1Cv8.1CD).</summary>
    public string FilePath { get; set; } = "";
    public string SqlServer { get; set; } = "";
    public string SqlBase { get; set; } = "";
    public string OneCUser { get; set; } = "";
    public string OneCPassword { get; set; } = "";
    /// <summary>Пусто — вход Windows.</summary>
    public string SqlLogin { get; set; } = "";
    public string SqlPassword { get; set; } = "";
    public bool UseCom { get; set; }
    public bool DirectRead { get; set; }
}

/// <summary>Проверка обновлений: манифест {version,url}.</summary>
internal sealed class UpdateConfig
{
    public string Url { get; set; } = "";
    public bool AutoCheck { get; set; } = true;
    public int IntervalHours { get; set; } = 6;
}
