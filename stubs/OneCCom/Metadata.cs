// Stand-in for the 1C platform's COM connector, written for this project: the configuration's
// metadata (Метаданные), as the data file describes it.
namespace OneCCom;

/// <summary>Метаданные: name, synonym and version of the configuration and its objects.</summary>
public sealed class ConfigurationMeta
{
    private readonly DataFile _data;

    internal ConfigurationMeta(DataFile data) => _data = data;

    public string Имя => _data.Name;
    public string Синоним => _data.Synonym;
    public string Версия => _data.Version;

    /// <summary>"Справочник.Номенклатура", "РегистрСведений.…"; no such object — null (Неопределено).</summary>
    public MetaObject? НайтиПоПолномуИмени(string fullName) =>
        _data.Objects.TryGetValue(fullName, out var o) ? o : null;
}

/// <summary>A metadata object, or an attribute, dimension or resource of one.</summary>
public sealed class MetaObject
{
    internal MetaObject(string name, IEnumerable<string>? attrs = null,
        IEnumerable<string>? dims = null, IEnumerable<string>? resources = null)
    {
        Имя = name;
        Реквизиты = new MetaCollection(attrs);
        Измерения = new MetaCollection(dims);
        Ресурсы = new MetaCollection(resources);
    }

    public string Имя { get; }
    public MetaCollection Реквизиты { get; }
    public MetaCollection Измерения { get; }
    public MetaCollection Ресурсы { get; }
}

public sealed class MetaCollection
{
    private readonly List<MetaObject> _items;

    internal MetaCollection(IEnumerable<string>? names) =>
        _items = (names ?? Enumerable.Empty<string>()).Select(n => new MetaObject(n)).ToList();

    public int Количество() => _items.Count;

    public MetaObject Получить(int index) => _items[index];

    /// <summary>By name; not found — null (Неопределено).</summary>
    public MetaObject? Найти(string name) =>
        _items.FirstOrDefault(i => string.Equals(i.Имя, name, StringComparison.OrdinalIgnoreCase));
}
