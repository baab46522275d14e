using Microsoft.Win32;

namespace Tunnel;

/// <summary>Источник данных «COM через 1С» требует 64-битной платформы 1С и зарегистрированного
/// COM-соединения. Если 1С установлена, но соединение не зарегистрировано, его можно
/// зарегистрировать (regsvr32, с запросом UAC).</summary>
static class OneCPlatform
{
    /// <summary>
    /// Only this root is searched for a usable connector; the x86 root serves only to tell a
    /// 32-bit-only install apart from no install.
    /// </summary>
    private const string X64Root = @"C:\Program Files\1cv8";
    private const string X86Root = @"C:\Program Files (x86)\1cv8";

    public static bool ComRegistered()
        => ComType("V83.COMConnector") != null;

    /// <summary>Класс COM по ProgID. Где среда не умеет COM (Mono), — класс программы
    /// с этим ProgId из сборок рядом с агентом (ищется один раз: сборки не меняются).</summary>
    public static Type? ComType(string progId)
    {
        try { return Type.GetTypeFromProgID(progId); }
        catch (NotImplementedException) { }
        lock (Scanned)
        {
            if (!Scanned.TryGetValue(progId, out var t)) Scanned[progId] = t = ScanProgId(progId);
            return t;
        }
    }

    private static readonly Dictionary<string, Type?> Scanned = new();

    private static Type? ScanProgId(string progId)
    {
        var needle = System.Text.Encoding.UTF8.GetBytes(progId);
        foreach (var dll in Directory.GetFiles(Path.GetDirectoryName(typeof(OneCPlatform).Assembly.Location)!, "*.dll"))
        {
            // Загружаем только сборку, где этот ProgId вообще записан: лишние LoadFrom дали бы
            // вторые копии библиотек, которые программа загрузит позже обычным путём.
            if (File.ReadAllBytes(dll).AsSpan().IndexOf(needle) < 0) continue;
            Type[] types;
            try { types = System.Reflection.Assembly.LoadFrom(dll).GetTypes(); }
            catch { continue; }
            foreach (var t in types)
                if (t.GetCustomAttributes(typeof(System.Runtime.InteropServices.ProgIdAttribute), false)
                     .Any(a => ((System.Runtime.InteropServices.ProgIdAttribute)a).Value == progId))
                    return t;
        }
        return null;
    }

    /// <summary>Самая свежая 64-битная платформа с компонентой COM-соединения.</summary>
    public static string? FindComConnectorDll()
        => EnumerateComDlls(X64Root)
           .OrderByDescending(v => v.Version)
           .Select(v => v.Path).FirstOrDefault();

    /// <summary>Установлена 1С, но она 32-битная — это не подходит для COM-соединения из 64-битного процесса.</summary>
    public static bool Has32BitOnly()
        => FindComConnectorDll() == null && EnumerateComDlls(X86Root).Any();

    private static IEnumerable<(Version Version, string Path)> EnumerateComDlls(string root)
    {
        if (!Directory.Exists(root)) yield break;
        // Each platform version is expected in its own folder named by version, with the connector
        // at bin\comcntr.dll beneath it.
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            var dll = Path.Combine(dir, "bin", "comcntr.dll");
            if (!File.Exists(dll)) continue;
            Version v;
            try { v = new Version(Path.GetFileName(dir)); }
            catch { v = new Version(0, 0); }
            yield return (v, dll);
        }
    }

    /// <summary>Версия 1С, с которой зарегистрирован текущий главный объект COM-соединения,
    /// — по пути его библиотеки в реестре. null, если размещение не из установочных папок 1С.</summary>
    public static Version? RegisteredComVersion()
    {
        try
        {
            // The default value of the ProgID's CLSID key holds the class id; the InprocServer32
            // default value holds the DLL path.
            using var progKey = Registry.ClassesRoot.OpenSubKey(@"V83.COMConnector\CLSID");
            var clsid = progKey?.GetValue(null) as string;
            if (string.IsNullOrEmpty(clsid)) return null;
            using var dllKey = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}\InprocServer32");
            var dll = dllKey?.GetValue(null) as string;
            if (string.IsNullOrEmpty(dll)) return null;
            // The path may be quoted; two levels up from the DLL is the version folder, e.g.
            // ...\1cv8\8.3.24.1342\bin\comcntr.dll gives 8.3.24.1342.
            return Version.TryParse(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(dll.Trim('"')))), out var v) ? v : null;
        }
        catch { return null; }
    }

    /// <summary>Версия самой свежей установленной 64-битной платформы 1С.</summary>
    public static Version? NewestInstalledVersion()
    {
        var dll = FindComConnectorDll();
        // Returns null when the newest folder name is not a parseable version, even though a DLL
        // was found there.
        return dll != null && Version.TryParse(Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(dll))), out var v) ? v : null;
    }

    public static string? DetectedVersion()
    {
        var dll = FindComConnectorDll();
        return dll == null ? null : Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(dll)));
    }

    /// <summary>Краткое описание для вкладки базы.</summary>
    public static string StatusLine()
    {
        if (ComRegistered())
        {
            var reg = RegisteredComVersion();
            var fresh = NewestInstalledVersion();
            // Регистрация указывает на старую платформу, а рядом установлена новая — так и сообщаем,
            // иначе отчёты считаются по старой 1С.
            if (reg != null && fresh != null && fresh > reg)
                return $"COM: зарегистрирована 1С {reg}, установлена {fresh} — нажмите «Зарегистрировать COM 1С», чтобы переключить на новую";
            return "COM-соединение 1С зарегистрировано" + (reg != null ? $" ({reg})" : (DetectedVersion() is { } d ? $" ({d})" : ""));
        }
        if (FindComConnectorDll() != null)
            return "1С установлена, но COM-соединение не зарегистрировано — нажмите «Зарегистрировать COM 1С»";
        if (Has32BitOnly()) return "найдена только 32-битная 1С; мосту нужна 64-битная платформа 1С";
        return "платформа 1С не установлена (нужна только для серверной/«через 1С» базы)";
    }

    /// <summary>Регистрирует компоненту COM-соединения; возвращает (успех, сообщение для пользователя).</summary>
    public static (bool Ok, string Message) Register()
    {
        // Уже зарегистрирована и не устарела против свежеустановленной — нечего делать.
        // Иначе регистрируем свежую.
        if (ComRegistered())
        {
            var reg = RegisteredComVersion();
            var fresh = NewestInstalledVersion();
            // Registration is redone only when both versions are known and the installed one is
            // newer.
            if (reg == null || fresh == null || fresh <= reg)
                return (true, $"COM-соединение 1С уже зарегистрировано{(((object?)reg ?? DetectedVersion()) is { } v ? $" ({v})" : "")}.");
        }
        var dll = FindComConnectorDll();
        if (dll == null)
            return (false, Has32BitOnly()
                ? "Найдена только 32-битная платформа 1С. Установите 64-битную 1С:Предприятие и повторите."
                : @"Не найдена 64-битная платформа 1С в C:\Program Files\1cv8\. Установите платформу 1С.");
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "regsvr32.exe"),
                Arguments = $"/s \"{dll}\"",
                UseShellExecute = true,
                Verb = "runas", // UAC
            };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return (false, "Не удалось запустить regsvr32.");
            // Waits at most 30 seconds; only regsvr32 finished with code 0 counts, because an older
            // registration already makes the connector visible.
            return p.WaitForExit(30000) && p.ExitCode == 0 && ComRegistered()
                ? (true, $"COM-соединение 1С зарегистрировано ({DetectedVersion()}). Нажмите «Переподключить».")
                : (false, "regsvr32 отработал, но коннектор ещё не виден — перезапустите мост и проверьте снова.");
        }
        catch (System.ComponentModel.Win32Exception) // пользователь отказал в UAC
        {
            // Declining the UAC prompt makes Process.Start throw Win32Exception, which is reported
            // separately from other failures.
            return (false, "Нужно подтверждение прав администратора (UAC). Повторите и нажмите «Да».");
        }
        catch (Exception e) { return (false, e.Message); }
    }
}
