namespace Tunnel;

using System.Collections.Concurrent;

/// <summary>
/// Кэш готовых отчётов в памяти: база + рецепт + период + аргументы → JSON строк.
/// Срок (ttl, секунды) задаёт сама команда аргументом cache.
/// </summary>
internal static class RecipeCache
{
    private static readonly ConcurrentDictionary<string, (DateTime At, string Rows)> Items = new();

    /// <summary>Строки отчёта, если они сохранены не раньше ttl секунд назад; иначе null.</summary>
    public static string? Get(string clientCode, string recipe, DateTime from, DateTime to, Dictionary<string, string> args, int ttl)
    {
        var key = Key(clientCode, recipe, from, to, args);
        if (!Items.TryGetValue(key, out var hit)) return null;
        if ((DateTime.UtcNow - hit.At).TotalSeconds <= ttl) return hit.Rows;
        Items.TryRemove(key, out _); // устарел
        return null;
    }

    public static void Put(string clientCode, string recipe, DateTime from, DateTime to, Dictionary<string, string> args, string rows)
        => Items[Key(clientCode, recipe, from, to, args)] = (DateTime.UtcNow, rows);

    // Сам срок (cache) в ключ не входит: те же строки годятся при любом сроке.
    private static string Key(string clientCode, string recipe, DateTime from, DateTime to, Dictionary<string, string> args)
        => string.Join("\u0001", new[] { clientCode.ToLowerInvariant(), recipe.ToLowerInvariant(), from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd") }
            .Concat(args.Where(a => !a.Key.Equals("cache", StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.Key, StringComparer.OrdinalIgnoreCase)
                .Select(a => a.Key.ToLowerInvariant() + "=" + a.Value)));
}
