// Stand-in for the 1C platform's COM connector (V83.COMConnector), written for this project: the
// platform is a host program that can't run here. Only what ComOneCReader calls, under the same
// Russian member names. It executes no query language: a query gets the rows that the base's data
// file (DataFile.cs) lists for its source, and the metadata answers come from the same file.
namespace OneCCom;

using System.Runtime.InteropServices;

[ProgId("V83.COMConnector")]
public sealed class ComConnector
{
    /// <summary>Name of the data file in the base's folder.</summary>
    public const string DataFileName = "onec-com.json";

    /// <summary>Environment variable naming the folder of server bases: a base Ref="X" reads
    /// &lt;folder&gt;/X/onec-com.json (Srvr is not used).</summary>
    public const string ServerDirVariable = "ONECCOM_SERVER_DIR";

    /// <summary>File="&lt;folder&gt;" or Srvr=…;Ref="&lt;base&gt;"; Usr and Pwd are not checked.</summary>
    public Connection Connect(string connStr)
    {
        var keys = ParseConnStr(connStr);
        string path;
        if (keys.TryGetValue("File", out var folder))
            path = Path.Combine(folder, DataFileName);
        else if (keys.TryGetValue("Ref", out var baseName))
            path = Path.Combine(Environment.GetEnvironmentVariable(ServerDirVariable)
                ?? throw new COMException($"Не задана папка серверных баз ({ServerDirVariable})."), baseName, DataFileName);
        else
            throw new COMException("Неверная строка соединения: нет ни File, ни Ref.");
        if (!File.Exists(path)) throw new COMException($"Нет файла данных базы: {path}");
        return new Connection(DataFile.Load(path));
    }

    /// <summary>Key=Value;… with values optionally in double quotes ("" inside stands for ").</summary>
    private static Dictionary<string, string> ParseConnStr(string s)
    {
        var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (i < s.Length)
        {
            var eq = s.IndexOf('=', i);
            if (eq < 0) break;
            var key = s.Substring(i, eq - i).Trim();
            var value = new System.Text.StringBuilder();
            i = eq + 1;
            if (i < s.Length && s[i] == '"')
            {
                for (i++; i < s.Length; i++)
                {
                    if (s[i] != '"') { value.Append(s[i]); continue; }
                    if (i + 1 < s.Length && s[i + 1] == '"') { value.Append('"'); i++; continue; }
                    i++;
                    break;
                }
                while (i < s.Length && s[i] != ';') i++;
            }
            else
                while (i < s.Length && s[i] != ';') value.Append(s[i++]);
            i++;
            keys[key] = value.ToString().Trim();
        }
        return keys;
    }
}

/// <summary>The connection: the global context of the base.</summary>
public sealed class Connection
{
    private readonly DataFile _data;

    internal Connection(DataFile data)
    {
        _data = data;
        Метаданные = new ConfigurationMeta(data);
        Справочники = new CatalogManagers(data);
        ПланыСчетов = new ChartManagers(data);
    }

    public ConfigurationMeta Метаданные { get; }
    public CatalogManagers Справочники { get; }
    public ChartManagers ПланыСчетов { get; }

    /// <summary>NewObject("Запрос").</summary>
    public object NewObject(string typeName) =>
        typeName == "Запрос" ? new Query(_data) : throw new COMException($"Тип не определен ({typeName})");

    /// <summary>NewObject("УникальныйИдентификатор", "&lt;uuid&gt;").</summary>
    public object NewObject(string typeName, object arg) =>
        typeName == "УникальныйИдентификатор" ? Guid.Parse(arg.ToString()!)
            : throw new COMException($"Тип не определен ({typeName})");

    public string String(object? value) => DataFile.Text(value);

    public string XMLString(object? value) => DataFile.Text(value);
}

/// <summary>A reference to a catalog item or an account (an empty one: the zero uuid).</summary>
public sealed class Ref
{
    private readonly Guid _id;

    internal Ref(Guid id) => _id = id;

    public Guid УникальныйИдентификатор() => _id;

    public bool Пустая() => _id == Guid.Empty;

    public override string ToString() => _id.ToString();
}

/// <summary>Справочники: the catalogs ComOneCReader looks items up in.</summary>
public sealed class CatalogManagers
{
    private readonly DataFile _data;

    internal CatalogManagers(DataFile data) => _data = data;

    public ObjectManager Контрагенты => new(_data, "Справочник.Контрагенты");
    public ObjectManager Номенклатура => new(_data, "Справочник.Номенклатура");
    public ObjectManager ФизическиеЛица => new(_data, "Справочник.ФизическиеЛица");
    public ObjectManager СотрудникиОрганизаций => new(_data, "Справочник.СотрудникиОрганизаций");
}

/// <summary>ПланыСчетов.</summary>
public sealed class ChartManagers
{
    private readonly DataFile _data;

    internal ChartManagers(DataFile data) => _data = data;

    public ObjectManager Хозрасчетный => new(_data, "ПланСчетов.Хозрасчетный");
}

/// <summary>Manager of one catalog or chart of accounts: finds items among the data file's entries
/// for that full name; not found — an empty reference, as the platform gives.</summary>
public sealed class ObjectManager
{
    private readonly List<Dictionary<string, object?>> _items;

    internal ObjectManager(DataFile data, string fullName) =>
        _items = data.Catalogs.TryGetValue(fullName, out var items) ? items : new();

    /// <summary>A reference by uuid; whether the item exists is not checked.</summary>
    public Ref ПолучитьСсылку(object uuid) => new(uuid is Guid g ? g : Guid.Parse(uuid.ToString()!));

    public Ref НайтиПоРеквизиту(string attr, object? value) =>
        Find(e => e.TryGetValue(attr, out var v) && DataFile.Text(v) == DataFile.Text(value));

    /// <summary>exact = false: the name only has to start with the text.</summary>
    public Ref НайтиПоНаименованию(string name, bool exact) =>
        Find(e => e.TryGetValue("Наименование", out var v) && (exact
            ? string.Equals(DataFile.Text(v), name, StringComparison.OrdinalIgnoreCase)
            : DataFile.Text(v).StartsWith(name, StringComparison.OrdinalIgnoreCase)));

    public Ref НайтиПоКоду(string code) =>
        Find(e => e.TryGetValue("Код", out var v) && DataFile.Text(v).Trim() == code.Trim());

    private Ref Find(Func<Dictionary<string, object?>, bool> match) =>
        _items.FirstOrDefault(match)?["ref"] as Ref ?? new Ref(Guid.Empty);
}
