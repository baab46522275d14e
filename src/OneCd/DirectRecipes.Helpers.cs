using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    public static readonly string[] DebtorPrefixes = { "40", "43", "48" }, CreditorPrefixes = { "60", "63", "69" };
    private static readonly string[] SettlePrefixes = { "40", "43", "60", "63" };
    public static readonly string[] CashflowPrefixes = { "50", "51", "52", "53", "55", "56", "57" };
    private static readonly string[] MoneyPrefixes = CashflowPrefixes;
    public static readonly string[] AgingDefaultPrefixes = { "40", "43" };
    private static readonly string[] ReconSettlePrefixes = { "40", "43", "60", "63" };
    public static readonly string[] FixedAssetPrefixes = { "01", "02" };
    public static readonly string[] GoodsPrefixes = { "10", "11", "28", "29" };
    private static readonly string[] SettleDocPrefixes = { "40", "43", "60", "63" };
    private static readonly string[] SaleSettlePrefixes = { "40", "43" };

    private static readonly Dictionary<string, Env> s_cache = new();
    private static readonly object s_cacheLock = new();

    internal static bool IsAccountingRegister(IOneCTable t) => t.Fields.ContainsKey("_RECORDERRREF") && t.Fields.ContainsKey("_LINENO") && t.Fields.ContainsKey("_CORRESPOND");

    /// <summary>Поле ИНН справочника: NVC-реквизит (кроме _CODE), где больше всего цифровых значений
    /// длиной 9; иначе — длиной 14. Меньше трёх совпадений — null.</summary>
    private static string? DetectInnField(IOneCTable t)
    {
        string? best9 = null, best14 = null;
        int best9Count = 0, best14Count = 0;
        foreach (var fd in t.Fields.Values.Where(f => f.Type == "NVC" && !f.Name.Equals("_CODE", StringComparison.OrdinalIgnoreCase)))
        {
            int n9 = 0, n14 = 0, seen = 0;
            foreach (var r in t.Rows())
            {
                if (r.IsEmpty) continue;
                string? v = r.GetString(fd.Name);
                if (string.IsNullOrEmpty(v)) continue;
                seen++;
                if (v.All(char.IsDigit))
                {
                    if (v.Length == 9) n9++;
                    else if (v.Length == 14) n14++;
                }
                // Every non-empty value counts toward the limit, digits or not, so at most 501
                // values per field are read.
                if (seen > 500) break;
            }
            if (n9 > best9Count) { best9Count = n9; best9 = fd.Name; }
            if (n14 > best14Count) { best14Count = n14; best14 = fd.Name; }
        }
        // A 9-digit column with at least three hits wins even if a 14-digit column has more. On
        // equal counts, the earlier field is kept.
        if (best9Count >= 3) return best9;
        return best14Count >= 3 ? best14 : null;
    }

    /// <summary>Разбивка нетто на Дт/Кт по kind: 0 — всё в Дт, 1 — в Кт с обратным знаком,
    /// иначе — по знаку нетто.</summary>
    private static (decimal, decimal) Split(decimal net, int kind) => kind switch
    {
        0 => (net, 0m),
        1 => (0m, -net),
        _ => net >= 0
            ? (net, 0m)
            : (0m, -net),
    };

    /// <summary>Суммовой ресурс регистра: _Sum, иначе числовой ресурс после поля ctField
    /// (двухзнаковые — в приоритете, затем по DataOffset).</summary>
    private static string? ResolveSumResource(IOneCTable reg, string ctField)
    {
        if (reg.Fields.ContainsKey("_Sum")) return "_Sum";
        // Without ctField, any numeric _Fld resource at a positive offset qualifies.
        int resourceStart = reg.Fields.TryGetValue(ctField, out var cf) ? cf.DataOffset : 0;
        var cands = reg.Fields.Values
            .Where(f => f.Type == "N" && f.Name.StartsWith("_Fld") && f.DataOffset > resourceStart && f.Name != "_Fld11837" && f.Name != "_Fld11839")
            .OrderByDescending(f => f.Precision == 2).ThenBy(f => f.DataOffset).ToList();
        // Throws instead of returning null, so callers receive either a name or an exception.
        if (cands.Count == 0) throw new InvalidOperationException("суммовой ресурс регистра не найден");
        return cands[0].Name;
    }

    /// Таблицы-кандидаты: сначала по физ.именам из DBNames, затем по регулярке имени; без повторов.
    private static List<IOneCTable> CandTables(IOneCSource db, IEnumerable<DbNameEntry> cands, string rx, Func<IOneCTable, bool> ok)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outList = new List<IOneCTable>();
        foreach (var e in cands)
            if (db.Tables.TryGetValue(e.Physical, out var t) && ok(t) && seen.Add(t.Name)) outList.Add(t);
        foreach (var t in db.Tables.Values)
            if (Regex.IsMatch(t.Name, rx, RegexOptions.IgnoreCase) && ok(t) && seen.Add(t.Name)) outList.Add(t);
        return outList;
    }

    /// Число непустых строк таблицы с ранним выходом.
    private static int CountRows(IOneCTable t, int cap)
    {
        int n = 0;
        foreach (var r in t.Rows()) { if (r.IsEmpty) continue; if (++n >= cap) break; }
        return n;
    }

    /// Таблица плана счетов для регистра: из набора-кандидатов — выигрывает та, чьи
    /// ID пересекают реквизиты движений регистра; иначе — первая.
    private static IOneCTable PickChartFor(IOneCTable reg, List<IOneCTable> charts)
    {
        var accIds = new HashSet<string>();
        bool hasCt = reg.Fields.ContainsKey("_ACCOUNTCTRREF");
        int j = 0;
        foreach (var r in reg.Rows())
        {
            if (r.IsEmpty) continue;
            // Only 16-byte references (32 hex chars) are collected. Missing values become "" and
            // are skipped. At most 500 non-empty register rows are sampled.
            string d = Hex(r.GetRawBytes("_ACCOUNTDTRREF")); if (d.Length == 32) accIds.Add(d);
            if (hasCt) { string c = Hex(r.GetRawBytes("_ACCOUNTCTRREF")); if (c.Length == 32) accIds.Add(c); }
            if (++j >= 500) break;
        }
        var best = charts[0];
        // Starting below zero means the first chart is taken even when it scores 0. The charts
        // list must not be empty, or charts[0] throws.
        long bestScore = -1;
        foreach (var c in charts)
        {
            long hits = 0, rowsTot = 0;
            foreach (var r in c.Rows())
            {
                if (r.IsEmpty) continue;
                rowsTot++;
                if (accIds.Contains(Hex(r.GetRawBytes("_IDRREF")))) hits++;
            }
            // Hits dominate the score: with row counts capped at 999999, one matching id outweighs
            // any row count. For example, 2 hits in 10 rows scores 2000010 and beats 0 hits in
            // 999999 rows. Among equal scores, the earlier chart wins.
            long score = hits * 1000000 + Math.Min(rowsTot, 999999);
            if (score > bestScore) { bestScore = score; best = c; }
        }
        return best;
    }

    /// DBNames из служебной таблицы PARAMS: строка FILENAME=DBNames, данные в BINARYDATA сжаты deflate.
    private static List<DbNameEntry> LoadDbNames(IOneCSource db)
    {
        if (!db.Tables.TryGetValue("PARAMS", out var pt))
            throw new InvalidDataException("служебная таблица PARAMS не найдена в .1CD");
        byte[]? blob = null;
        foreach (var r in pt.Rows())
        { if (r.IsEmpty || (r.GetString("FILENAME") ?? "") != "DBNames") continue; blob = r.GetBlobBytes("BINARYDATA"); break; }
        if (blob == null) throw new InvalidDataException("DBNames не найдены в PARAMS");
        return DbNames.Parse(DecodeOneCText(RawInflate(blob)));
    }

    /// <summary>32-hex _IDRREF → каноничная UUID-строка: байты переставляются по GuidOrder.</summary>
    private static string RefToGuid(string idHex)
    {
        // Any length other than 32 yields an empty string rather than an exception.
        if (idHex.Length != 32) return "";
        var raw = Convert.FromHexString(idHex);
        Span<byte> std = stackalloc byte[16];
        // Output byte i is taken from raw byte GuidOrder[i], so the GUID's first byte is raw byte
        // 12 and its last is raw byte 7.
        for (int i = 0; i < 16; i++) std[i] = raw[GuidOrder[i]];
        string h = Convert.ToHexString(std).ToLowerInvariant();
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }

    /// <summary>Порядок байт _IDRREF для стандартного представления GUID.</summary>
    private static readonly int[] GuidOrder = { 12, 13, 14, 15, 10, 11, 8, 9, 0, 1, 2, 3, 4, 5, 6, 7 };

    /// 4 байта big-endian → int32; иначе 0.
    private static int Be4(byte[]? b) => b is { Length: 4 } ? (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3] : 0;

    private static string Hex(byte[]? b) => b == null ? "" : Convert.ToHexString(b);

    /// <summary>Строка-группа справочника: _FOLDER у группы false, _ISFOLDER — true; null-флаг — не группа.</summary>
    private static bool IsGroup(IOneCRow r, string? folderCol) =>
        folderCol != null && r.GetBool(folderCol) == (folderCol == "_ISFOLDER");

    /// deflate-контейнер (raw) с 2 байт/zlib заголовка: пробуем offset 0, затем 2.
    private static byte[] RawInflate(byte[] data)
    {
        // Offset 2 skips a two-byte zlib header. Any exception, including one from data shorter
        // than two bytes, moves on to the next offset. An empty result also counts as failure.
        foreach (int off in new[] { 0, 2 })
        {
            try
            {
                using var ms = new MemoryStream(data, off, data.Length - off);
                using var ds = new DeflateStream(ms, CompressionMode.Decompress);
                using var res = new MemoryStream();
                ds.CopyTo(res);
                var b = res.ToArray();
                if (b.Length > 0) return b;
            }
            catch { }
        }
        throw new InvalidDataException("не удалось разжать DBNames (raw deflate)");
    }

    /// Текст по BOM (UTF-16LE или UTF-8); без BOM — по доле нулевых байт в нечётных позициях.
    private static string DecodeOneCText(byte[] b)
    {
        // The BOM is excluded from the decoded text.
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        // Эвристика без BOM: в ASCII-кодировках нулей в теле нет (Encoding.Unicode
        // даёт ~50% нулевых байт).
        int nz = 0, probe = Math.Min(b.Length, 64);
        // Only odd positions within the first 64 bytes are checked. For 64 bytes, that is 32
        // positions: 16 zeros or fewer means UTF-8, and more means UTF-16LE.
        for (int i = 1; i < probe; i += 2) if (b[i] == 0) nz++;
        return nz <= probe / 4 ? Encoding.UTF8.GetString(b) : Encoding.Unicode.GetString(b);
    }
}
