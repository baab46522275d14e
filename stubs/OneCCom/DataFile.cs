// Stand-in for the 1C platform's COM connector, written for this project: the base's data file
// (onec-com.json), JSON:
//   "configuration": { "Имя", "Синоним", "Версия" }                       — Метаданные
//   "objects":  { "<full name>": { "Реквизиты": [..], "Измерения": [..], "Ресурсы": [..] } }
//   "catalogs": { "Справочник.X" | "ПланСчетов.Хозрасчетный": [ { "ref": "<uuid>", "Код", "Наименование", <attr>… } ] }
//   "queries":  [ { "source", "has"?, "params"?, "rows": [ { "<alias>": value, … } ] } ]
// A query is answered by the first "queries" entry whose source is the name after the first ИЗ of
// its text (up to "(" or a space), whose "has" text (if any) occurs in the query text, and whose
// "params" (if any) equal the parameters set (УстановитьПараметр). No entry with that source — the
// query fails (table not found); entries, but none matching — no rows.
// Values: numbers, strings, true/false, null; "yyyy-MM-dd[THH:mm[:ss]]" is a date; {"ref": "<uuid>"}
// is a reference ("" or the zero uuid: an empty one).
namespace OneCCom;

using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal sealed class DataFile
{
    private static readonly Regex IsoDate = new(@"^\d{4}-\d{2}-\d{2}(T\d{2}:\d{2}(:\d{2})?)?$");
    private static readonly Regex Source = new(@"(?<![\w.&])ИЗ\s+([\w.]+)", RegexOptions.IgnoreCase);

    public string Name { get; private set; } = "";
    public string Synonym { get; private set; } = "";
    public string Version { get; private set; } = "";
    public Dictionary<string, MetaObject> Objects { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<Dictionary<string, object?>>> Catalogs { get; } = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string source, string has, Dictionary<string, object?> ps, List<Dictionary<string, object?>> rows)> _queries = new();

    public static DataFile Load(string path)
    {
        JObject root;
        using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
            root = JObject.Load(reader);
        var f = new DataFile();
        var conf = root["configuration"] as JObject ?? new JObject();
        f.Name = (string?)conf["Имя"] ?? "";
        f.Synonym = (string?)conf["Синоним"] ?? "";
        f.Version = (string?)conf["Версия"] ?? "";
        foreach (var o in (root["objects"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            f.Objects[o.Name] = new MetaObject(o.Name.Substring(o.Name.LastIndexOf('.') + 1),
                o.Value["Реквизиты"]?.Values<string>()!, o.Value["Измерения"]?.Values<string>()!,
                o.Value["Ресурсы"]?.Values<string>()!);
        foreach (var c in (root["catalogs"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            f.Catalogs[c.Name] = c.Value.Select(e =>
            {
                var item = Row((JObject)e);
                item["ref"] = Reference((string?)e["ref"]);
                return item;
            }).ToList();
        foreach (var q in root["queries"] ?? new JArray())
            f._queries.Add(((string?)q["source"] ?? "", (string?)q["has"] ?? "",
                q["params"] is JObject ps ? Row(ps) : new(),
                (q["rows"] ?? new JArray()).Select(r => Row((JObject)r)).ToList()));
        return f;
    }

    /// <summary>Rows answering a query text with its parameters (rule at the top of the file).</summary>
    public List<Dictionary<string, object?>> Rows(string text, IReadOnlyDictionary<string, object?> ps)
    {
        var m = Source.Match(text);
        if (!m.Success) throw new COMException("Ошибка в тексте запроса: нет ИЗ");
        var source = m.Groups[1].Value;
        var entries = _queries.Where(q => string.Equals(q.source, source, StringComparison.OrdinalIgnoreCase)).ToList();
        if (entries.Count == 0) throw new COMException($"Ошибка в тексте запроса: таблица не найдена «{source}»");
        return entries.FirstOrDefault(q =>
                (q.has.Length == 0 || text.IndexOf(q.has, StringComparison.OrdinalIgnoreCase) >= 0)
                && q.ps.All(p => ps.TryGetValue(p.Key, out var v) && Text(v) == Text(p.Value)))
            .rows ?? new();
    }

    /// <summary>Value as text: dates yyyy-MM-ddTHH:mm:ss, uuids and references as the uuid, numbers invariant.</summary>
    public static string Text(object? v) => v switch
    {
        null => "",
        DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    private static Dictionary<string, object?> Row(JObject o) =>
        o.Properties().ToDictionary(p => p.Name, p => Value(p.Value), StringComparer.OrdinalIgnoreCase);

    private static object? Value(JToken t) => t.Type switch
    {
        JTokenType.Null => null,
        JTokenType.Boolean => (bool)t,
        JTokenType.Integer or JTokenType.Float => (double)t,
        JTokenType.String when IsoDate.IsMatch((string)t!) => DateTime.Parse((string)t!, CultureInfo.InvariantCulture),
        JTokenType.String => (string)t!,
        JTokenType.Object when t["ref"] is not null => Reference((string?)t["ref"]),
        _ => throw new FormatException($"Значение не поддерживается: {t}"),
    };

    private static Ref Reference(string? uuid) => new(string.IsNullOrEmpty(uuid) ? Guid.Empty : Guid.Parse(uuid));
}
