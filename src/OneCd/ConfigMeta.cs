using System.IO.Compression;
using System.Text;

namespace Tunnel.OneCd;

/// <summary>
/// Метаданные конфигурации 1С — из таблицы <c>CONFIG</c> контейнера: там лежат
/// файлы описания каждого объекта. Имя файла — UUID объекта, у больших файлов —
/// <c>UUID.N</c> с номером фрагмента.
/// <para>
/// BINARYDATA фрагментов сцепляется по возрастанию номера и распаковывается
/// deflate. По text-файлу объекта есть всё нужное: имена, синонимы и UUID
/// реквизитов, номера которых берутся из таблицы DBNAMES.
/// </para>
/// </summary>
public sealed class ConfigMeta
{
    private OneCdReader? _db;
    private int _blobOff;
    // UUID объекта → содержимое файла, когда источник — не OneCdReader
    // (фрагменты в порядке возрастания номера).
    private Dictionary<string, List<byte[]>>? _bytesByUuid;
    // UUID объекта → сегменты BINARYDATA в порядке возрастания номера
    // (0,1,2… для больших файлов).
    private readonly Dictionary<string, List<(uint Chunk, uint Length)>> _ptrByUuid =
        new(StringComparer.OrdinalIgnoreCase);
    // UUID реквизита/поля → его номер Fld<n> (из таб. DBNAMES).
    private readonly Dictionary<string, int> _fldNumByUuid = new(StringComparer.OrdinalIgnoreCase);
    // Все записи DBNAMES по UUID — один UUID бывает у нескольких записей
    // (например, у объекта и у его виртуальной таблицы).
    private readonly Dictionary<string, List<DbNameEntry>> _entriesByUuid =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DbNameEntry> _entryByPhysical =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Name, string Synonym)?> _nameCache =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Obj?> _physCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, Obj>> _byKindName =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, int>> _attrCache =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(string Name, int Num)>> _attrPairsCache =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, int>> _vtCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Объект метаданных: запись DBNAMES плюс имя и синоним из text-файла.</summary>
    public sealed record Obj(string Uuid, string Kind, int Num, string Physical, string Name, string Synonym);

    /// <summary>Объект по физическому имени таблицы («Reference18»).</summary>
    public Obj? ByPhysical(string physical)
    {
        // Misses are cached as null too, so repeated lookups of unknown tables do not
        // re-decompress files.
        if (_physCache.TryGetValue(physical, out var cached)) return cached;
        Obj? obj = null;
        // An object whose file yields no name, or an empty name, is treated as not found.
        if (_entryByPhysical.TryGetValue(physical, out var e) && NameOf(e.Uuid) is { } nm
            && nm.Name.Length > 0)
        {
            obj = new Obj(e.Uuid, e.Kind, e.Num, e.Physical, nm.Name, nm.Synonym);
        }
        _physCache[physical] = obj;
        return obj;
    }

    /// <summary>
    /// Объект по идентификатору (<c>v8:UUID</c>): один и тот же UUID бывает у
    /// нескольких записей DBNAMES. Берётся запись основного вида: справочник,
    /// документ, перечисление или регистр сведений, затем план видов
    /// характеристик, затем прочие.
    /// </summary>
    public Obj? ByUuid(string uuid)
    {
        if (!_entriesByUuid.TryGetValue(uuid, out var list)) return null;
        // First never throws here, because a key in _entriesByUuid always has at least one entry
        // added in Build.
        var e = list.OrderByDescending(x => Rank(x.Kind)).First();
        return ByPhysical(e.Physical);
    }

    /// <summary>
    /// Объект данного вида по имени. <paramref name="kind"/>
    /// — "Reference", "Document", "Enum", "InfoRg", "Chrc", …
    /// </summary>
    public Obj? FindObject(string kind, string name)
        => KindIndex(kind).TryGetValue(name, out var o) ? o : null;

    /// <summary>
    /// Справочники, у которых есть и запись DBNAMES, и файл в CONFIG.
    /// </summary>
    public IEnumerable<Obj> Catalogs => KindIndex("Reference").Values;

    /// <summary>
    /// Все обнаруженные объекты данного вида.
    /// </summary>
    public IEnumerable<Obj> ObjectsOfKind(string kind) => KindIndex(kind).Values;

    /// <summary>
    /// Имя ссылочного типа документа по номеру таблицы <c>_Document{n}</c>:
    /// его синоним или имя. Пустая строка — документ не найден.
    /// </summary>
    public string DocTypeLabel(int documentNum)
    {
        var d = ByPhysical("_Document" + documentNum);
        return d is null ? "" : d.Synonym.Length > 0 ? d.Synonym : d.Name;
    }

    /// <summary>
    /// Синоним значения перечисления по его UUID. Карта
    /// «UUID значения → синоним» собирается по файлам объектов-перечислений
    /// при первом обращении. Пустая строка — значение неизвестно.
    /// </summary>
    public string EnumValueSynonym(string valueUuid)
    {
        // The map is built once, on first call, and then reused.
        _enumValueSyn ??= BuildEnumValues();
        return _enumValueSyn.TryGetValue(valueUuid, out var s) ? s : "";
    }

    /// <summary>
    /// Реквизиты/поля/измерения/ресурсы объекта: имя → номер <c>Fld&lt;n&gt;</c>.
    /// Имена берутся из text-файла объекта (там же лежат UUID реквизитов, номера
    /// Fld получаются по таблице DBNAMES).
    /// </summary>
    public IReadOnlyDictionary<string, int> AttrFields(string objectUuid)
    {
        if (_attrCache.TryGetValue(objectUuid, out var cached)) return cached;
        Dictionary<string, int> map = new(StringComparer.OrdinalIgnoreCase);
        if (TextOf(objectUuid) is { } txt)
        {
            foreach (var (uuid, name, _) in Descriptors(txt))
            {
                // Descriptors without a Fld number in DBNAMES, such as the object's own or a
                // tabular section, are skipped.
                if (!_fldNumByUuid.TryGetValue(uuid, out var num)) continue;
                // при совпадении имён остаётся первое
                if (!map.ContainsKey(name)) map[name] = num;
            }
        }
        // Empty maps are cached as well, so an object with no file is not searched again.
        _attrCache[objectUuid] = map;
        return map;
    }

    /// <summary>
    /// Реквизиты/поля/измерения/ресурсы объекта списком пар (имя, номер
    /// <c>Fld&lt;n&gt;</c>), в порядке объявления из text-файла. В отличие от
    /// <see cref="AttrFields"/> пары с совпадающими регистронезависимыми именами
    /// <b>не</b> отбрасываются, порядок сохраняется дословно.
    /// </summary>
    public IReadOnlyList<(string Name, int Num)> AttrFieldPairs(string objectUuid)
    {
        if (_attrPairsCache.TryGetValue(objectUuid, out var cached)) return cached;
        List<(string, int)> list = new();
        if (TextOf(objectUuid) is { } txt)
        {
            foreach (var (uuid, name, _) in Descriptors(txt))
            {
                if (!_fldNumByUuid.TryGetValue(uuid, out var num)) continue;
                list.Add((name, num));
            }
        }
        _attrPairsCache[objectUuid] = list;
        return list;
    }

    /// <summary>
    /// Виртуальные таблицы объекта: имя («СрезПоследних», «Обороты», …) →
    /// номер <c>VT&lt;n&gt;</c>. UUID дескриптора — UUID виртуальной таблицы,
    /// его запись в DBNAMES — вида <c>VT</c>.
    /// </summary>
    public IReadOnlyDictionary<string, int> VtNums(string objectUuid)
    {
        if (_vtCache.TryGetValue(objectUuid, out var cached)) return cached;
        Dictionary<string, int> map = new(StringComparer.OrdinalIgnoreCase);
        if (TextOf(objectUuid) is { } txt)
        {
            foreach (var (uuid, name, _) in Descriptors(txt))
            {
                if (!_entriesByUuid.TryGetValue(uuid, out var list)) continue;
                // Only a VT entry gives the number; other entries sharing the UUID are ignored.
                var vt = list.FirstOrDefault(x => x.Kind.Equals("VT", StringComparison.OrdinalIgnoreCase));
                if (vt is not null && !map.ContainsKey(name)) map[name] = vt.Num;
            }
        }
        _vtCache[objectUuid] = map;
        return map;
    }

    /// <summary>
    /// Синоним и имя объекта по его UUID: после UUID в text-файле сразу
    /// идёт имя в первых кавычках, затем в фигурных скобках — синоним.
    /// </summary>
    private (string Name, string Synonym)? NameOf(string uuid)
    {
        if (_nameCache.TryGetValue(uuid, out var cached)) return cached;
        (string Name, string Synonym)? result = null;
        if (TextOf(uuid) is { } txt)
        {
            foreach (var (uuidLower, name, syn) in Descriptors(txt))
            {
                // The file holds many descriptors; only the one whose UUID equals the object's own
                // gives its name.
                if (!uuidLower.Equals(uuid, StringComparison.OrdinalIgnoreCase)) continue;
                result = (name, syn);
                break;
            }
        }
        _nameCache[uuid] = result;
        return result;
    }

    private Dictionary<string, Obj> KindIndex(string kind)
    {
        if (_byKindName.TryGetValue(kind, out var map)) return map;
        map = new Dictionary<string, Obj>();
        foreach (var (uuid, list) in _entriesByUuid)
        {
            // Only the first entry of the requested kind is used for each UUID.
            var e = list.FirstOrDefault(x => x.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase));
            // объекты другого вида и объекты, чей файл в CONFIG не найден, пропускаем
            if (e is null || (!_ptrByUuid.ContainsKey(uuid)
                              && _bytesByUuid?.ContainsKey(uuid) != true)) continue;
            // The index uses the default comparer, so FindObject matches names case-sensitively;
            // if names repeat, the first one found is kept.
            if (NameOf(uuid) is { } nm && nm.Name.Length > 0 && !map.ContainsKey(nm.Name))
                map[nm.Name] = new Obj(uuid, e.Kind, e.Num, e.Physical, nm.Name, nm.Synonym);
        }
        _byKindName[kind] = map;
        return map;
    }

    private Dictionary<string, string>? _enumValueSyn;

    private Dictionary<string, string> BuildEnumValues()
    {
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (uuid, list) in _entriesByUuid)
        {
            if (!list.Any(x => x.Kind.Equals("Enum", StringComparison.OrdinalIgnoreCase))) continue;
            if (TextOf(uuid) is not { } txt) continue;
            foreach (var (u, _, syn) in Descriptors(txt))
            {
                // The enum's own descriptor holds the enum's name, not a value, so it is excluded.
                if (u.Equals(uuid, StringComparison.OrdinalIgnoreCase)) continue; // само перечисление
                // Values with an empty synonym are not stored; for duplicates the first synonym is
                // kept.
                if (syn.Length > 0 && !map.ContainsKey(u)) map[u] = syn;
            }
        }
        return map;
    }

    private string? TextOf(string uuid)
    {
        try
        {
            // содержимое уже в памяти (источник — не OneCdReader):
            // фрагменты склеиваются по порядку
            if (_bytesByUuid is not null)
            {
                if (!_bytesByUuid.TryGetValue(uuid, out var frags) || frags.Count == 0) return null;
                // A single fragment is used as is; several are concatenated in the stored order.
                var data = frags.Count == 1 ? frags[0] : frags.SelectMany(x => x).ToArray();
                return DecodeText(Inflate(data));
            }
            if (!_ptrByUuid.TryGetValue(uuid, out var segs)) return null;
            byte[] bytes;
            // A single segment is read directly; several are streamed together in ascending
            // fragment order.
            if (segs.Count == 1)
                bytes = new Blob(_db!, segs[0].Length, _blobOff, (int)segs[0].Chunk).Value();
            else
            {
                using var ms = new MemoryStream();
                foreach (var (chunk, length) in segs)
                    ms.Write(new Blob(_db!, length, _blobOff, (int)chunk).Value());
                bytes = ms.ToArray();
            }
            return DecodeText(Inflate(bytes));
        }
        catch { return null; }
    }

    /// <summary>
    /// Rank 3 goes to the main kinds, 2 to Chrc and 1 to all others; ByUuid picks the highest, and
    /// on a tie OrderByDescending keeps the earliest DBNAMES entry.
    /// </summary>
    private static int Rank(string kind)
        => !kind.Equals("Reference", StringComparison.OrdinalIgnoreCase)
           && !kind.Equals("Document", StringComparison.OrdinalIgnoreCase)
           && !kind.Equals("Enum", StringComparison.OrdinalIgnoreCase)
           && !kind.Equals("InfoRg", StringComparison.OrdinalIgnoreCase)
            ? kind.Equals("Chrc", StringComparison.OrdinalIgnoreCase) ? 2 : 1
            : 3;

    /// <summary>
    /// Все вхождения дескриптора <c>,0,UUID}"Имя"{синоним}</c> в тексте файла
    /// объекта: кавычка имени — не дальше 3 символов после UUID, фигурная
    /// скобка синонима — не дальше 4 символов после имени. Из набора синонимов
    /// предпочитается <c>"ru"</c>, если его нет — первое значение.
    /// </summary>
    private static IEnumerable<(string Uuid, string Name, string Synonym)> Descriptors(string txt)
    {
        // Scans for every ",0," marker; a match is kept only if a 36-character UUID with dashes at
        // positions 8, 13, 18 and 23 follows, closed by '}'.
        for (int i = 0; (i = txt.IndexOf(",0,", i, StringComparison.Ordinal)) >= 0; )
        {
            int s = i + 3;
            // The scan resumes just past the marker, so a rejected candidate never stops the
            // search for later ones.
            i = s;
            // The UUID plus its closing brace need 37 characters after the marker; shorter tails
            // are skipped rather than read past the end.
            if (s + 37 > txt.Length) continue;
            var u = txt.Substring(s, 36);
            if (u[8] != '-' || u[13] != '-' || u[18] != '-' || u[23] != '-'
                || txt[s + 36] != '}') continue;
            int q1 = txt.IndexOf('"', s + 37);
            // With no quote anywhere after the UUID, no later marker can yield a name either, so
            // the scan ends.
            if (q1 < 0) yield break;
            // The name's opening quote must lie within 3 characters after the closing brace;
            // otherwise this match is unrelated and skipped.
            if (q1 - (s + 37) > 3) continue;
            int q2 = txt.IndexOf('"', q1 + 1);
            if (q2 < 0) yield break;
            var name = txt.Substring(q1 + 1, q2 - q1 - 1);
            string syn = "";
            int b = txt.IndexOf('{', q2 + 1);
            // A synonym is read only when its '{' lies within 4 characters of the name's closing
            // quote; otherwise the synonym stays empty.
            if (b >= 0 && b - q2 <= 4)
            {
                int e = txt.IndexOf('}', b + 1);
                if (e > b) syn = ExtractRu(txt, b, e);
            }
            // Resuming after the name keeps a ",0," inside the quoted name from being read as
            // another descriptor.
            i = q2 + 1;
            // UUIDs are yielded in lower case; callers compare them ignoring case, so this does
            // not affect matching.
            yield return (u.ToLowerInvariant(), name, syn);
        }
    }

    /// <summary>
    /// Значение синонима из набора локализованных строк: после ключа
    /// <c>"ru"</c>, иначе значение первого языка набора. Пустой результат,
    /// когда в наборе нет строкового содержимого.
    /// </summary>
    private static string ExtractRu(string txt, int br, int bre)
    {
        // The search is limited to the brace range, so a "ru" key belonging to a later set is not
        // picked up.
        var ruIdx = txt.IndexOf("\"ru\"", br, bre - br, StringComparison.Ordinal);
        // The value is the first quoted string after the 4 characters of "ru" including its
        // quotes.
        int after = ruIdx >= 0 ? ruIdx + 4 : -1;
        if (after < 0)
        {
            // первая строка набора — ключ языка, за ним значение
            var c = txt.IndexOf(",\"", br, bre - br, StringComparison.Ordinal);
            if (c < 0) return "";
            // Without "ru", this finds the closing quote of the first language key; the value is
            // the next quoted string, e.g. {"en","Goods"} gives "Goods".
            int q = txt.IndexOf('"', c + 2);
            after = q >= 0 ? q + 1 : -1;
            if (after < 0) return "";
        }
        int q1 = txt.IndexOf('"', after);
        // Quotes beyond the closing brace belong to other text, so the result is empty rather than
        // wrong.
        if (q1 < 0 || q1 > bre) return "";
        int q2 = txt.IndexOf('"', q1 + 1);
        if (q2 < 0 || q2 > bre) return "";
        return txt.Substring(q1 + 1, q2 - q1 - 1);
    }

    /// <summary>
    /// Собрать метаданные по строкам таблицы имён (DBNAMES) и файлам таблицы
    /// CONFIG. У источника <see cref="OneCdReader"/> запоминаются указатели на
    /// BINARYDATA, у прочих — сами байты. Нет таблицы CONFIG — только имена
    /// из DBNAMES.
    /// </summary>
    public static ConfigMeta Build(IOneCSource db, IReadOnlyList<DbNameEntry> entries)
    {
        var meta = new ConfigMeta();
        foreach (var e in entries)
        {
            // Empty and all-zero UUIDs would merge unrelated entries under one key, so they are
            // not indexed.
            if (string.IsNullOrEmpty(e.Uuid) || e.Uuid == "00000000-0000-0000-0000-000000000000") continue;
            if (e.Kind.Equals("Fld", StringComparison.OrdinalIgnoreCase))
                meta._fldNumByUuid[e.Uuid] = e.Num;
            if (!meta._entriesByUuid.TryGetValue(e.Uuid, out var list))
                meta._entriesByUuid[e.Uuid] = list = new List<DbNameEntry>();
            list.Add(e);
            // When several entries share a physical name, the last one wins for ByPhysical.
            meta._entryByPhysical[e.Physical] = e;
        }
        // Without a CONFIG table, names, synonyms and attribute lookups all come back empty, but
        // DBNAMES numbers stay indexed.
        if (!db.Tables.TryGetValue("CONFIG", out var table)) return meta;

        if (db is OneCdReader reader)
        {
            var cfg = (Table)table;
            meta._db = reader;
            meta._blobOff = cfg.BlobOffset;
            Dictionary<string, (uint Chunk, uint Length)> whole = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SortedDictionary<int, (uint Chunk, uint Length)>> parts =
                new(StringComparer.OrdinalIgnoreCase);
            foreach (var row in cfg.Rows())
            {
                if (row.IsEmpty) continue;
                var (uuid, frag) = ParseCfgName(row.GetString("FILENAME") ?? "", meta);
                if (uuid is null) continue;
                // Rows without a BINARYDATA pointer are skipped, so the UUID can still fall back
                // to fragments or stay absent.
                if (row.GetBlobPointer("BINARYDATA") is not { } ptr) continue;
                if (frag < 0)
                    whole[uuid] = ptr;
                else
                {
                    if (!parts.TryGetValue(uuid, out var sorted))
                        parts[uuid] = sorted = new SortedDictionary<int, (uint Chunk, uint Length)>();
                    // A sorted dictionary keeps fragments in ascending number order for
                    // concatenation; a repeated fragment number overwrites the earlier one.
                    sorted[frag] = ptr;
                }
            }
            foreach (var (uuid, _) in meta._entriesByUuid)
            {
                // A whole file takes precedence over fragments of the same UUID.
                if (whole.TryGetValue(uuid, out var ptr))
                    meta._ptrByUuid[uuid] = new List<(uint Chunk, uint Length)> { ptr };
                else if (parts.TryGetValue(uuid, out var sorted))
                    meta._ptrByUuid[uuid] = sorted.Values.ToList();
            }
        }
        else
        {
            meta._bytesByUuid = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, byte[]> whole = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SortedDictionary<int, byte[]>> parts = new(StringComparer.OrdinalIgnoreCase);
            foreach (var row in table.Rows())
            {
                if (row.IsEmpty) continue;
                var (uuid, frag) = ParseCfgName(row.GetString("FILENAME") ?? "", meta);
                if (uuid is null) continue;
                var data = row.GetBlobBytes("BINARYDATA");
                if (data is null) continue;
                if (frag < 0)
                    whole[uuid] = data;
                else
                {
                    if (!parts.TryGetValue(uuid, out var sorted))
                        parts[uuid] = sorted = new SortedDictionary<int, byte[]>();
                    sorted[frag] = data;
                }
            }
            foreach (var (uuid, _) in meta._entriesByUuid)
            {
                // As in the reader branch, a whole file takes precedence over fragments of the
                // same UUID.
                if (whole.TryGetValue(uuid, out var data))
                    meta._bytesByUuid[uuid] = new List<byte[]> { data };
                else if (parts.TryGetValue(uuid, out var sorted))
                    meta._bytesByUuid[uuid] = sorted.Values.ToList();
            }
        }
        return meta;
    }

    /// <summary>
    /// Разбор имени файла CONFIG: <c>UUID</c> — файл целиком, <c>UUID.N</c> —
    /// фрагмент N большого файла. Отбираются только UUID, известные по DBNAMES.
    /// </summary>
    private static (string? Uuid, int Fragment) ParseCfgName(string fn, ConfigMeta meta)
    {
        // A 36-character name is a whole file. A name longer than 37 characters with '.' at
        // position 36 and a numeric tail is a fragment. A name of exactly 37 characters, or one
        // with any other suffix, is rejected.
        if (fn.Length < 36) return (null, -1);
        string head;
        int frag = -1;
        if (fn.Length == 36)
            head = fn;
        else if (fn.Length > 37 && fn[36] == '.'
                 && int.TryParse(fn.AsSpan(37), out frag))
            head = fn[..36];
        else return (null, -1);
        // Files whose UUID has no DBNAMES entry are dropped, so no pointers or bytes are kept for
        // them.
        if (!meta._entriesByUuid.ContainsKey(head)) return (null, -1);
        return (head, frag);
    }

    /// <summary>
    /// Распаковка deflate: сначала без заголовка, затем с пропуском двух байт
    /// заголовка zlib.
    /// </summary>
    private static byte[] Inflate(byte[] data)
    {
        // A raw deflate stream is tried first; skipping 2 bytes covers data that carries a zlib
        // header.
        foreach (var skip in new[] { 0, 2 })
        {
            try
            {
                using var input = new MemoryStream(data, skip, data.Length - skip);
                using var deflate = new DeflateStream(input, CompressionMode.Decompress);
                using var output = new MemoryStream();
                deflate.CopyTo(output);
                var result = output.ToArray();
                // An empty result counts as a failure, so the next offset is tried.
                if (result.Length != 0) return result;
            }
            catch { }
        }
        // This throws only when both offsets fail; TextOf catches it and reports the file as
        // absent (null).
        throw new InvalidDataException("CONFIG-файл не разжался");
    }

    /// <summary>Текст по BOM: UTF-8, UTF-16 LE, без BOM — UTF-8.</summary>
    private static string DecodeText(byte[] b)
    {
        // Only a UTF-8 or UTF-16 LE byte order mark is recognised; anything else is decoded as
        // UTF-8 as a whole.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        return Encoding.UTF8.GetString(b);
    }
}
