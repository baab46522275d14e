using System.Text.RegularExpressions;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
}



/// <summary>
/// Представление ссылки справочника по номеру его таблицы _Reference{n}: наименование и ИНН.
/// Каждая таблица читается при первом обращении к ней.
/// </summary>
internal sealed class RefRepr
{
    private readonly IOneCSource _db;
    private readonly ConfigMeta _meta;
    private readonly Dictionary<int, Dictionary<string, (string text, string inn)>> _byTable = new();

    public RefRepr(IOneCSource db, ConfigMeta meta) { _db = db; _meta = meta; }

    /// <summary>Пустые строки — нет такой таблицы или ссылки.</summary>
    public (string text, string inn) Get(int tableNum, string refHex)
    {
        if (!_byTable.TryGetValue(tableNum, out var map))
            _byTable[tableNum] = map = DirectRecipes.ReprTable(_db, _meta, tableNum);
        return map.TryGetValue(refHex, out var v) ? v : ("", "");
    }
}

/// <summary>Словарь физических имён 1С: файл DBNames → пары «табличное имя ↔ объект метаданных»
/// (формат {UUID,"Тип",номер}) — замена запуску платформы.</summary>
public sealed record DbNameEntry(string Uuid, string Kind, int Num, string Physical);

/// <summary>Разбор словаря физических имён: {UUID,"Тип",номер} → запись с табличным именем.</summary>
public static class DbNames
{
    public static List<DbNameEntry> Parse(string text)
    {
        var list = new List<DbNameEntry>();
        var re = new Regex(@"\{([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}),""([^""]*)"",(\d+)\}");
        foreach (Match m in re.Matches(text))
        {
            var uuid = m.Groups[1].Value;
            var kind = m.Groups[2].Value;
            // A number beyond Int32 range throws OverflowException.
            var num = int.Parse(m.Groups[3].Value);
            // Physical name is "_" + type + number, so {uuid,"Reference",12} becomes
            // "_Reference12". Duplicates are kept, and text outside the pattern is ignored.
            list.Add(new DbNameEntry(uuid, kind, num, "_" + kind + num.ToString()));
        }
        return list;
    }
}
