using System.Text.RegularExpressions;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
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
