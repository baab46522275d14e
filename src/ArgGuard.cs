namespace Tunnel;

using System.Globalization;

/// <summary>
/// Белый список команды кабинета: рецепт, даты и аргументы проверяются до замка 1С и до самой 1С.
/// Рецепты — ping, update_now и список прямого чтения (DirectOneCReader).
/// </summary>
internal static class ArgGuard
{
    // Ссылки, имена и строка поиска — свободный текст до MaxText символов; он уходит в 1С только параметром.
    private const int MaxText = 200;

    /// <summary>Идентификатор запроса: латиница, цифры, «-» и «_», не длиннее 64.</summary>
    public static bool ValidRequestId(string requestId)
        => requestId.Length is > 0 and <= 64 && requestId.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '_');

    /// <summary>null — команда допустима; иначе причина отказа для кабинета.</summary>
    public static string? Check(string recipe, string? from, string? to, Dictionary<string, string> args)
    {
        var key = recipe.ToLowerInvariant();
        if (!(key is "ping" or "update_now" || DirectOneCReader.Recipes.Contains(key)))
            return $"Неизвестный рецепт «{recipe}».";
        // Пустая дата — значение по умолчанию; непустая должна читаться.
        if (!string.IsNullOrEmpty(from) && !DateTime.TryParse(from, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return $"Неверная дата начала периода «{from}».";
        if (!string.IsNullOrEmpty(to) && !DateTime.TryParse(to, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return $"Неверная дата конца периода «{to}».";
        foreach (var (name, value) in args)
        {
            bool? ok = name.ToLowerInvariant() switch
            {
                "cache" or "limit" => int.TryParse(value, out _),
                "months" => int.TryParse(value, out var m) && m is > 0 and <= 60,
                "accounts" => value.Split(',').All(p => p.Trim().Length == 0 || IsAccount(p.Trim())),
                "account" => IsAccount(value.Trim()),
                "side" => value.Equals("credit", StringComparison.OrdinalIgnoreCase) || value.Equals("debit", StringComparison.OrdinalIgnoreCase),
                "closedbefore" or "futurefrom" => DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
                "mode" => value is "posted" or "unposted" or "deleted",
                "deleted" => value is "0" or "1" or "true" or "false",
                "cp" or "nom" or "phys" or "entity" or "q" => value.Length <= MaxText,
                _ => null,
            };
            if (ok == null) return $"Недопустимый аргумент «{name}».";
            if (ok == false) return $"Недопустимое значение аргумента «{name}»: «{value}».";
        }
        return null;
    }

    /// <summary>
    /// Префикс счёта для литерала ПОДОБНО "…%" в тексте запроса 1С: только буквы, цифры и точка
    /// (без кавычек и подстановочных знаков), иначе исключение.
    /// </summary>
    public static string AccountPrefix(string prefix)
        => IsAccount(prefix) ? prefix : throw new ArgumentException($"недопустимый счёт «{prefix}»");

    private static bool IsAccount(string s)
        => s.Length is > 0 and <= 16 && s.All(c => char.IsLetterOrDigit(c) || c == '.');
}
