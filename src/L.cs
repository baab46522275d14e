/*
 * Keeps the agent window's interface language as one of six codes and translates text keys for it.
 * Set passes a raw culture string through Normalize. Only when the result is a new code does it
 * store it in Code and raise Changed. T then picks the column of a row in S that matches Code's
 * position in Codes. Code starts as "ru", so T works before Set is ever called.
 */
using System.Collections.Generic;

namespace Tunnel;

/// <summary>
/// Локализация окна агента (ру, узб, узб-кирил, англ, кит, кор).
/// Ключ без перевода возвращается как есть — окно не ломается.
/// </summary>
internal static class L
{
    /// <summary>
    /// This order is the column order of every row in S, because T maps Code to a column by its
    /// index here; a new language needs a code and a column at the same position.
    /// </summary>
    internal static readonly string[] Codes = ["ru", "uz", "uzc", "en", "zh", "ko"];

    /// <summary>
    /// The setter is private, so only Set changes the value, and Set raises Changed right after
    /// each change.
    /// </summary>
    public static string Code { get; private set; } = "ru";

    /// <summary>Нормализация кода культуры. Пусто — не узнали.</summary>
    public static string Normalize(string? raw)
    {
        // Null and whitespace collapse to an empty string and case is dropped, so "uz-Cyrl-UZ"
        // becomes "uz-cyrl-uz" before matching.
        var p = (raw ?? "").Trim().ToLowerInvariant();
        if (p.Length == 0) return "";
        // This is checked before the loop because "uz-cyrl-uz" also starts with "uz-" and would
        // otherwise map to the Latin "uz".
        if (p == "uzc" || p.StartsWith("uz-cyrl", StringComparison.Ordinal)) return "uzc";
        // Accepts an exact code or a code followed by a hyphenated part: "en-US" gives "en" and
        // "zh-Hans" gives "zh", while "fr-FR" matches nothing and yields empty.
        foreach (var c in Codes)
            if (p == c || p.StartsWith(c + "-", StringComparison.Ordinal)) return c;
        return "";
    }

    /// <summary>Сменить язык интерфейса; true — язык действительно изменился.</summary>
    public static bool Set(string? raw)
    {
        var c = Normalize(raw);
        // An unrecognised culture keeps the current language, and repeating the current code does
        // nothing, so Changed is not raised for the same language twice.
        if (c.Length == 0 || c == Code) return false;
        Code = c;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Срабатывает после смены языка.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Each row holds one text per language in Codes order; {0} marks where T inserts its first
    /// argument.
    /// </summary>
    private static readonly Dictionary<string, string[]> S = new()
    {
        ["title"]         = ["Финансовое ядро бизнеса", "Biznesning moliyaviy yadrosi", "Бизнеснинг молиявий ядроси", "Business Financial Core", "企业财务核心", "비즈니스 재무 코어"],
        ["settings"]      = ["Настройки", "Sozlamalar", "Созламалар", "Settings", "设置", "설정"],
        ["signIn"]        = ["Войти", "Kirish", "Кириш", "Sign in", "登录", "로그인"],
        ["signOut"]       = ["Выйти", "Chiqish", "Чиқиш", "Sign out", "退出", "로그아웃"],
        ["connect"]       = ["Подключить базу 1С", "1C bazasini ulash", "1C базасини улаш", "Connect a 1C database", "连接 1C 数据库", "1C 데이터베이스 연결"],
        ["bridge"]        = ["Настройки моста", "Tunnel sozlamalari", "Туннель созламалари", "Bridge settings", "桥接程序设置", "브리지 설정"],
        ["browser"]       = ["Открыть в браузере", "Brauzerda ochish", "Браузерда очиш", "Open in browser", "在浏览器中打开", "브라우저에서 열기"],
        ["reload"]        = ["Обновить страницу", "Sahifani yangilash", "Саҳифани янгилаш", "Reload page", "刷新页面", "페이지 새로고침"],
        ["home"]          = ["На главную", "Bosh sahifaga", "Бош саҳифага", "Home page", "返回首页", "홈으로"],
        ["back"]          = ["Назад", "Orqaga", "Орқага", "Back", "后退", "뒤로"],
        ["forward"]       = ["Вперёд", "Oldinga", "Олдинга", "Forward", "前进", "앞으로"],
        ["version"]       = ["Версия {0}", "Versiya {0}", "Версия {0}", "Version {0}", "版本 {0}", "버전 {0}"],

        ["notSignedIn"]   = ["Вы не вошли — нажмите «Войти», чтобы увидеть свой кабинет",
                             "Siz kirmagansiz — kabinetingizni ko‘rish uchun «Kirish» tugmasini bosing",
                             "Сиз кирмагансиз — кабинетингизни кўриш учун «Кириш» тугмасини босинг",
                             "You are not signed in — press “Sign in” to open your cabinet",
                             "您尚未登录 — 点击“登录”进入您的账户",
                             "로그인되어 있지 않습니다 — “로그인”을 눌러 내 계정을 여세요"],
        ["signedOutSite"] = ["Вы вышли из кабинета — «Войти», чтобы вернуться, или «На главную»",
                             "Siz kabinetdan chiqdingiz — qaytish uchun «Kirish» yoki «Bosh sahifaga»",
                             "Сиз кабинетдан чиқдингиз — қайтиш учун «Кириш» ёки «Бош саҳифага»",
                             "You signed out — “Sign in” to return, or “Home page”",
                             "您已退出账户 — 点击“登录”返回，或“返回首页”",
                             "로그아웃되었습니다 — “로그인”으로 돌아가거나 “홈으로”"],
        ["signedOut"]     = ["Вы вышли из учётной записи", "Hisobdan chiqdingiz", "Ҳисобдан чиқдингиз", "You signed out", "您已退出账户", "로그아웃되었습니다"],
        ["sessionLost"]   = ["Сессия приложения устарела — войдите заново", "Ilova seansi eskirgan — qaytadan kiring", "Илова сеанси эскирган — қайтадан киринг", "Your app session has expired — sign in again", "应用会话已过期 — 请重新登录", "앱 세션이 만료되었습니다 — 다시 로그인하세요"],
        ["signedIn"]      = ["Вы вошли: {0}", "Siz kirdingiz: {0}", "Сиз кирдингиз: {0}", "Signed in: {0}", "已登录：{0}", "로그인됨: {0}"],
        ["signedInShort"] = ["Вы вошли", "Siz kirdingiz", "Сиз кирдингиз", "Signed in", "已登录", "로그인됨"],
        ["signOutAsk"]    = ["Выйти из учётной записи?\n\nМост продолжит работать и передавать данные в кабинет — вход нужен только для этого окна.",
                             "Hisobdan chiqasizmi?\n\nTunnel ishlashda davom etadi va ma’lumotlarni kabinetga uzatadi — kirish faqat shu oyna uchun kerak.",
                             "Ҳисобдан чиқасизми?\n\nТуннель ишлашда давом этади ва маълумотларни кабинетга узатади — кириш фақат шу ойна учун керак.",
                             "Sign out of the account?\n\nThe bridge keeps running and sending data to the cabinet — signing in is only needed for this window.",
                             "要退出账户吗？\n\n桥接程序将继续运行并向账户传送数据，登录仅用于此窗口。",
                             "계정에서 로그아웃하시겠습니까?\n\n브리지는 계속 실행되어 데이터를 전송합니다. 로그인은 이 창에만 필요합니다."],
    };

    /// <summary>Перевод по ключу; {0}.. подставляются через string.Format.</summary>
    public static string T(string key, params object[] args)
    {
        if (!S.TryGetValue(key, out var row)) return key;             // нет ключа — сам ключ, не падаем
        // Trace: with Code "en" the index is 3, so T("version", "1.2") picks "Version {0}" and
        // formats it to "Version 1.2".
        var i = Array.IndexOf(Codes, Code);
        // A row shorter than Codes or an empty cell falls back to column 0, the Russian text, so a
        // partial row still shows something.
        var s = i >= 0 && i < row.Length && row[i].Length > 0 ? row[i] : row[0];
        // Without arguments the text is returned unformatted, so braces in it are never passed to
        // string.Format.
        return args.Length == 0 ? s : string.Format(s, args);
    }
}
