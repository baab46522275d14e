/*
 * Builds a trial balance (ОСВ) straight from a .1CD file and reads the same 1C metadata from SQL
 * Server. OsvDirect reads the DBNames blob from PARAMS, inflates it and decodes it to text, then
 * resolves the physical tables for the chart of accounts and the accounting register. It sums
 * postings into opening balances before `from` and turnovers inside the period, and splits each
 * net balance into debit and credit by account kind. SqlDirect reads DBNames from the SQL Params
 * table and offers table checks and a console probe. SqlOneCSource loads the column schema of
 * every base table in one query and maps each SQL type to a 1C field-type code.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Tunnel.OneCd;

/// <summary>Прямая сборка ОСВ: база .1CD → построчная ведомость (без 1С).
/// DBNames → _Acc{N} (счета) + _AccRg{N} (проводки), агрегация сальдо до периода и оборотов за период.
/// 1C-знак счёта учтён (КВид).</summary>
internal static class OsvDirect
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Собрать ОСВ за период. Считает только активные проводки (_Active): сальдо — до from, обороты — [from,to].</summary>
    public static List<OsvRow> BuildOsv(string oneCdPath, DateTime from, DateTime to)
    {
        if (!File.Exists(oneCdPath)) throw new FileNotFoundException("файл базы .1CD не найден: " + oneCdPath);

        // The upper bound is exclusive and starts at midnight of the next day. For to = 31.03
        // 15:00, toEx = 01.04 00:00, so every posting dated 31.03 counts, whatever its time.
        var toEx = to.Date.AddDays(1);                                  // верх периода, не включительно

        using var db = new OneCdReader(oneCdPath);
        if (!db.Tables.TryGetValue("PARAMS", out var prms)) throw new InvalidDataException("служебная таблица PARAMS не найдена в .1CD");
        byte[]? dbBytes = null;
        // Takes the first non-empty PARAMS row whose FILENAME is exactly "DBNames". The comparison
        // is case-sensitive.
        foreach (var r in prms.Rows())
        {
            if (r.IsEmpty || (r.GetString("FILENAME") ?? "") != "DBNames") continue;
            dbBytes = r.GetBlobBytes("BINARYDATA"); break;
        }
        if (dbBytes == null) throw new InvalidDataException("DBNames не найдены в PARAMS");
        // The blob must be inflated and then decoded to text before parsing. The two Where queries
        // are lazy and run inside ResolveTable.
        var entries = DbNames.Parse(DecodeOneCText(RawInflate(dbBytes)));
        var accs = entries.Where(e => e.Kind.Equals("Acc", StringComparison.OrdinalIgnoreCase));
        var accRgs = entries.Where(e => e.Kind.Equals("AccRg", StringComparison.OrdinalIgnoreCase));

        // A DBNames candidate is accepted only if its physical table exists in the file and has
        // the listed fields. Otherwise the result is null and the regex scan below takes over.
        var accName = ResolveTable(db, accs, t => t.Fields.ContainsKey("_IDRREF") && t.Fields.ContainsKey("_CODE"));
        var rgName = ResolveTable(db, accRgs, t => t.Fields.ContainsKey("_ACCOUNTDTRREF") && t.Fields.ContainsKey("_ACCOUNTCTRREF") && t.Fields.ContainsKey("_PERIOD"));
        // падать в сканирование — только с ПОДХОДЯЩИМИ полями (иначе — внятная ошибка, а не «не тот формат»)
        if (rgName == null)
            rgName = db.Tables.Values.FirstOrDefault(t => Regex.IsMatch(t.Name, @"^_AccRg\d+$", RegexOptions.IgnoreCase)
                && t.Fields.ContainsKey("_ACCOUNTDTRREF") && t.Fields.ContainsKey("_PERIOD"))?.Name;
        // The fallback takes the first table, in dictionary order, whose name matches the pattern
        // and has the key fields. The register fallback checks only the debit reference and
        // _PERIOD.
        if (accName == null)
            accName = db.Tables.Values.FirstOrDefault(t => Regex.IsMatch(t.Name, @"^_Acc\d+$", RegexOptions.IgnoreCase)
                && t.Fields.ContainsKey("_IDRREF") && t.Fields.ContainsKey("_CODE"))?.Name;
        // Fails with both resolved names, using "—" for a name not found, so it is clear which
        // side is missing.
        if (accName == null || rgName == null) throw new InvalidDataException(
            "не найдены таблицы: план счетов=" + (accName ?? "—") + ", регистр=" + (rgName ?? "—"));

        var acct = db.Tables[accName!];
        var reg = db.Tables[rgName!];
        // Pick returns the spelling stored in the file, matched case-insensitively, so later field
        // lookups use the real key.
        var pPeriod = Pick(reg, "_Period");        // имена полей берём по факту
        var pActive = Pick(reg, "_Active");
        var pDtRef = Pick(reg, "_AccountDtRRef");
        var pCtRef = Pick(reg, "_AccountCtRRef");
        // The sum column is searched only after the credit-reference field, where resources follow
        // requisites.
        var sumF = ResolveSumResource(reg, pCtRef);

        var aCode = Pick(acct, "_Code");
        var aName = Pick(acct, "_Description");
        // Both columns are optional. Without _KIND every account gets kind 0, and Split treats
        // kind 0 as active.
        var offF = acct.Fields.ContainsKey("_OFFBALANCE") ? "_OFFBALANCE" : null;
        var hasKind = acct.Fields.ContainsKey("_KIND");

        // план счетов: ссылка → (код, имя, забалансовый, КВид дт(0)/кт(1)/иное).
        var acc = new Dictionary<string, (string code, string name, bool offBal, int kind)>();
        foreach (var a in acct.Rows())
        {
            if (a.IsEmpty) continue;
            // Accounts are keyed by the upper-case hex of their 16-byte reference. A row with no
            // reference bytes is skipped. A later row with the same key overwrites the earlier
            // one.
            var key = Hex(a.GetRawBytes("_IDRRef")); if (key.Length == 0) continue;
            var code = (a.GetString(aCode) ?? "").Trim();
            var acNm = (a.GetString(aName) ?? "").Trim();
            var off = offF != null && (a.GetBool(offF) ?? false);
            int kind = hasKind ? (int)a.GetNumeric("_KIND") : 0;
            acc[key] = (code, acNm, off, kind);
        }

        // dt/ct collect debit and credit totals before the period (opening balance). pdt/pct
        // collect turnovers inside the period. All four are keyed by account hex.
        var dt = new Dictionary<string, decimal>(); var ct = new Dictionary<string, decimal>();
        var pdt = new Dictionary<string, decimal>(); var pct = new Dictionary<string, decimal>();
        // 32 hex zeros, the text form of 16 zero bytes.
        var zeroRref = new string('0', 32);   // 16 нулевых байт = пустая ссылка
        foreach (var r in reg.Rows())
        {
            if (r.IsEmpty) continue;
            // A row is skipped only when _Active is explicitly false. A missing value counts as
            // active.
            if (!(r.GetBool(pActive) ?? true)) continue;
            var p = r.GetDateTime(pPeriod);
            if (p == null) continue;
            // With from = 01.01, a posting on 31.12 goes to the opening balance and one on 15.01
            // goes to turnover. A posting on or after toEx is dropped.
            bool opening = p.Value < from;                          // до периода → входящее сальдо
            bool inPeriod = p.Value >= from && p.Value < toEx;      // в периоде → обороты
            if (!opening && !inPeriod) continue;
            var dtRef = Hex(r.GetRawBytes(pDtRef)); var ctRef = Hex(r.GetRawBytes(pCtRef));
            var s = r.GetNumeric(sumF);
            // Each side is checked on its own: the reference must be 16 bytes, non-empty and
            // present in the chart. A posting with an unknown credit account still adds its amount
            // s to the debit account.
            bool dOk = dtRef.Length == 32 && dtRef != zeroRref && acc.ContainsKey(dtRef);
            bool cOk = ctRef.Length == 32 && ctRef != zeroRref && acc.ContainsKey(ctRef);
            if (opening)
            {
                if (dOk) Add(dt, dtRef, s);
                if (cOk) Add(ct, ctRef, s);
            }
            else
            {
                if (dOk) Add(pdt, dtRef, s);
                if (cOk) Add(pct, ctRef, s);
            }
        }

        // Every collected key is in acc, because dOk and cOk require it, so the lookup acc[k]
        // below cannot fail.
        var keys = new HashSet<string>();
        foreach (var d in new[] { dt, ct, pdt, pct }) foreach (var k in d.Keys) keys.Add(k);

        Dictionary<string, List<OsvCurLine>> curLines;
        // Currency detail is optional. Any failure leaves an empty map, and the ruble figures are
        // still returned.
        try { curLines = DirectRecipes.OsvCurrencyLines(oneCdPath, from, to); }
        catch { curLines = new Dictionary<string, List<OsvCurLine>>(); }

        var out0 = new List<OsvRow>();
        foreach (var k in keys)
        {
            var (code, nm, offBal, kind) = acc[k];
            // Example: opening debits 500 and credits 200 give o = 300. With turnovers 100 debit
            // and 50 credit, the closing balance c = 350. If o, dbt and cr are all zero, c is zero
            // too and the row is dropped.
            decimal o = Get(dt, k) - Get(ct, k);
            decimal dbt = Get(pdt, k), cr = Get(pct, k);
            decimal c = o + dbt - cr;
            if (o == 0 && dbt == 0 && cr == 0 && c == 0) continue;
            var (oDt, oCt) = Split(o, kind);
            var (cDt, cCt) = Split(c, kind);
            // Currency lines are matched by account code. cur stays null when the code has none.
            curLines.TryGetValue(code, out var cur);
            out0.Add(new OsvRow(code, nm, (double)oDt, (double)oCt, (double)dbt, (double)cr, (double)cDt, (double)cCt, offBal, cur));
        }
        // Ordinal ordering compares codes as strings, so "10" sorts before "9".
        return out0.OrderBy(r => r.code, StringComparer.Ordinal).ToList();

        // A missing account returns 0, the default of decimal.
        decimal Get(Dictionary<string, decimal> d, string kk) { d.TryGetValue(kk, out var v); return v; }
    }

    /// <summary>Чистое сальдо счёта → (дебет, кредит) по КВиду (ОСВ-правило 1С:
    /// дебетующий либо кредитующий счёт показывает сальдо на своей стороне, иначе — по знаку).</summary>
    private static (decimal dt, decimal ct) Split(decimal net, int kind) => kind switch
    {
        0 => (net, 0m),                       // активный
        1 => (0m, -net),                       // пассивный — сальдо в кредит
        _ => net >= 0 ? (net, 0m) : (0m, -net) // активно-пассивный или КВид не извлечён
    };

    /// <summary>Имя поля ресурса «Сумма»: `_Sum`, иначе N-поле регистра без NULL после области реквизитов (после
    /// `_AccountCtRRef`), кроме `..DT/..CT`-полей и полей субконто (`_SubcontoDT{n}`).</summary>
    private static string ResolveSumResource(Table reg, string ctField)
    {
        const string preferred = "_Sum";
        // An exact _Sum field wins outright.
        if (reg.Fields.ContainsKey(preferred)) return preferred;

        // DataOffset счёта КТ — последнее поле области реквизитов; ресурсы идут ПОСЛЕ него
        int resourceStart = reg.Fields.TryGetValue(ctField, out var ctField0) ? ctField0.DataOffset : 0;

        // субконто-DT/CT поля, хоть и типа N, но это не суммы
        bool IsSubconto(string name) => reg.Fields.Keys.Any(k => k.Equals(name + "DT", StringComparison.OrdinalIgnoreCase)
                                                      || k.Equals(name + "CT", StringComparison.OrdinalIgnoreCase));
        // Excludes fields whose names end in DT or CT. Also excludes a base name X when an XDT or
        // XCT field exists.
        bool IsSideField(FieldDescription f) => f.Name.EndsWith("DT", StringComparison.OrdinalIgnoreCase)
                                                || f.Name.EndsWith("CT", StringComparison.OrdinalIgnoreCase)
                                                || IsSubconto(f.Name);

        // Fields with precision 2 come first (true sorts before false), then the lowest offset.
        // Example: A(precision 0, offset 40) and B(precision 2, offset 60) give B.
        var candidates = reg.Fields.Values
            .Where(f => f.Type == "N" && f.DataOffset > resourceStart && !IsSideField(f) && !f.NullExists)
            .OrderByDescending(f => f.Precision == 2)   // копейки (точность 2)
            .ThenBy(f => f.DataOffset)
            .ToList();

        if (candidates.Count == 0) throw new InvalidOperationException("суммовой ресурс регистра не найден");
        return candidates[0].Name;
    }

    /// <summary>Имя поля по заданному имени без учёта регистра (как есть, если не найдено).</summary>
    private static string Pick(Table t, string want)
    {
        if (t.Fields.ContainsKey(want)) return want;
        // If no key matches, the requested spelling comes back unchanged.
        return t.Fields.Keys.FirstOrDefault(k => k.Equals(want, StringComparison.OrdinalIgnoreCase)) ?? want;
    }

    /// <summary>Таблица по кандидатам DBNames с проверкой набора полей; отказ → null.</summary>
    private static string? ResolveTable(OneCdReader db, IEnumerable<DbNameEntry> cands, Func<Table, bool> ok)
    {
        // The first match in DBNames order wins.
        foreach (var c in cands)
            if (db.Tables.TryGetValue(c.Physical, out var t) && ok(t)) return c.Physical;
        return null;
    }

    private static string Hex(byte[]? b) => b == null ? "" : Convert.ToHexString(b);

    /// <summary>
    /// A missing key starts from 0, so the first Add stores v itself.
    /// </summary>
    internal static void Add(Dictionary<string, decimal> d, string k, decimal v)
    {
        d.TryGetValue(k, out var cur);
        d[k] = cur + v;
    }

    // --- 1С-сжатие и текст (как в SqlDirect) ---
    private static byte[] RawInflate(byte[] data)
    {
        // Tries raw deflate on the whole buffer, then after skipping the first two bytes. An
        // exception or an empty output moves on to the next offset. A buffer shorter than two
        // bytes fails in the MemoryStream constructor, and that failure is caught too.
        foreach (var off in new[] { 0, 2 })
        {
            try
            {
                using var ms = new MemoryStream(data, off, data.Length - off);
                using var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress);
                using var outMs = new MemoryStream(); ds.CopyTo(outMs); var res = outMs.ToArray();
                if (res.Length > 0) return res;
            }
            catch { /* пробуем другое смещение */ }
        }
        throw new InvalidDataException("не удалось разжать DBNames (raw deflate)");
    }

    private static string DecodeOneCText(byte[] b)
    {
        // A FF FE prefix means UTF-16LE and EF BB BF means UTF-8; either prefix is stripped. With
        // no prefix, zero bytes are counted at odd indexes among the first 64. For 64 bytes of
        // ASCII text in UTF-16, z = 32 > 16, so the text is decoded as Unicode.
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return System.Text.Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return System.Text.Encoding.UTF8.GetString(b, 3, b.Length - 3);
        int z = 0, n = Math.Min(b.Length, 64);
        for (int i = 1; i < n; i += 2) if (b[i] == 0) z++;
        return z > n / 4 ? System.Text.Encoding.Unicode.GetString(b) : System.Text.Encoding.UTF8.GetString(b);
    }
}

/// <summary>
/// Holds one SqlConnection, opened in the constructor, so connection errors surface there. Dispose
/// releases it.
/// </summary>
public sealed class SqlDirect : IDisposable
{
    private readonly SqlConnection _conn;
    public string Database { get; }

    public SqlDirect(string connStr)
    {
        _conn = new SqlConnection(connStr);
        _conn.Open();
        Database = _conn.Database;
    }

    /// <summary>DBNames из таблицы Params.</summary>
    public List<DbNameEntry> ReadDbNames()
    {
        // A missing Params record becomes an InvalidDataException instead of a null.
        var raw = ReadParam("DBNames") ?? throw new InvalidDataException("в таблице Params нет записи DBNames");
        return DbNames.Parse(DecodeOneCText(RawInflate(raw)));
    }

    /// <summary>
    /// Uses a connection the caller owns and leaves it open. The query has no parameters.
    /// </summary>
    public static List<DbNameEntry> ReadDbNamesFrom(SqlConnection con)
    {
        byte[]? raw;
        using (var cmd = new SqlCommand("SELECT TOP 1 BinaryData FROM Params WHERE FileName='DBNames'", con))
            raw = cmd.ExecuteScalar() as byte[];
        if (raw == null) throw new InvalidDataException("в таблице Params нет записи DBNames");
        return DbNames.Parse(DecodeOneCText(RawInflate(raw)));
    }

    /// <summary>Любой параметр из Params.</summary>
    public byte[]? ReadParam(string fileName)
    {
        using var cmd = new SqlCommand("SELECT TOP 1 BinaryData FROM Params WHERE FileName = @f", _conn);
        cmd.Parameters.AddWithValue("@f", fileName);
        return cmd.ExecuteScalar() as byte[];
    }

    /// <summary>Число записей физической таблицы (проверка).</summary>
    public long CountTable(string physicalTable)
    {
        // The name is wrapped in brackets after any "]" is removed. ExecuteScalar is converted to
        // long.
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM [" + physicalTable.Replace("]", "") + "]", _conn);
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Существует ли физическая таблица.</summary>
    public bool TableExists(string physicalTable)
    {
        // Matches TABLE_NAME in any schema. INFORMATION_SCHEMA.TABLES also lists views.
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @t", _conn);
        cmd.Parameters.AddWithValue("@t", physicalTable);
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0L;
    }

    // --- 1С-сжатие и текст ---
    private static byte[] RawInflate(byte[] data)
    {
        // Same inflate attempt as OsvDirect: offset 0, then offset 2, and any failure falls
        // through to the throw.
        foreach (var off in new[] { 0, 2 })
        {
            try
            {
                using var ms = new System.IO.MemoryStream(data, off, data.Length - off);
                using var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress);
                using var o = new System.IO.MemoryStream(); ds.CopyTo(o); var res = o.ToArray();
                if (res.Length > 0) return res;
            }
            catch { }
        }
        throw new InvalidDataException("не удалось разжать DBNames (raw deflate)");
    }

    /// <summary>
    /// Same text detection as OsvDirect: BOM first, then the ratio of zero bytes at odd indexes.
    /// </summary>
    private static string DecodeOneCText(byte[] b)
    {
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return System.Text.Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return System.Text.Encoding.UTF8.GetString(b, 3, b.Length - 3);
        int z = 0, n = Math.Min(b.Length, 64);
        for (int i = 1; i < n; i += 2) if (b[i] == 0) z++;
        return z > n / 4 ? System.Text.Encoding.Unicode.GetString(b) : System.Text.Encoding.UTF8.GetString(b);
    }

    public void Dispose() => _conn.Dispose();

    /// <summary>Проба самопроверки одним блоком: DBNames + пять кандидатов.</summary>
    public static bool Probe(string connStr)
    {
        try
        {
            using var db = new SqlDirect(connStr);
            Console.WriteLine("[sql-probe] подключение ОК · база «" + db.Database + "»");
            var entries = db.ReadDbNames();
            Console.WriteLine($"[sql-probe] DBNames разобран: {entries.Count} объектов метаданных");
            foreach (var e in entries.Take(12)) Console.WriteLine($"    {e.Kind,-14} #{e.Num,-6} → {e.Physical}");

            int probed = 0;
            foreach (var e in entries)
            {
                if (probed >= 5) break;
                if (e.Kind is not ("AccRg" or "Reference" or "Document")) continue;
                try { Console.WriteLine($"    COUNT {e.Physical} = {db.CountTable(e.Physical)}"); probed++; }
                catch (Exception ex) { Console.WriteLine($"    {e.Physical}: {ex.Message}"); }
            }
            Console.WriteLine("[sql-probe] ✅ прямое чтение SQL работает — DBNames и данные доступны");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[sql-probe] ❌ " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }
}

/// <summary>Источник (IOneCSource) поверх SQL-базы 1С: схема всех таблиц из INFORMATION_SCHEMA одним запросом.</summary>
public sealed class SqlOneCSource : IOneCSource, IDisposable
{
    private readonly string _connStr;
    public IReadOnlyDictionary<string, IOneCTable> Tables => _tables;
    /// <summary>
    /// Keys are case-insensitive, like the lookups in OsvDirect.
    /// </summary>
    private readonly Dictionary<string, IOneCTable> _tables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses a short-lived connection only to read the schema. Each table later receives the stored
    /// connection string.
    /// </summary>
    public SqlOneCSource(string connStr)
    {
        _connStr = connStr;
        using var con = new SqlConnection(connStr);
        con.Open();
        // (таблица, колонка, тип, масштаб, длина, null-ok, порядок) — только базовые таблицы
        using var cmd = new SqlCommand(
            "SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, ISNULL(c.NUMERIC_SCALE,0), " +
            "ISNULL(c.CHARACTER_MAXIMUM_LENGTH,0), CASE WHEN c.IS_NULLABLE='YES' THEN 1 ELSE 0 END, c.ORDINAL_POSITION " +
            "FROM INFORMATION_SCHEMA.COLUMNS c JOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_NAME=c.TABLE_NAME AND t.TABLE_TYPE='BASE TABLE'",
            con);
        using var r = cmd.ExecuteReader();
        var byTable = new Dictionary<string, Dictionary<string, FieldDescription>>(StringComparer.OrdinalIgnoreCase);
        while (r.Read())
        {
            var tbl = r.GetString(0); var col = r.GetString(1);
            var sqlType = r.GetString(2).ToLowerInvariant();
            // ISNULL turns scale and length into 0 for columns that have none. Max-length
            // character types report -1.
            int scale = Convert.ToInt32(r.GetValue(3));
            int len = Convert.ToInt32(r.GetValue(4));
            bool nullable = r.GetInt32(5) == 1;
            int ord = r.GetInt32(6);

            if (!byTable.TryGetValue(tbl, out var fds)) byTable[tbl] = fds = new Dictionary<string, FieldDescription>(StringComparer.OrdinalIgnoreCase);
            // Precision stores the numeric scale, so the precision-2 preference in
            // ResolveSumResource picks columns with scale 2. Later rows with the same table and
            // column name overwrite earlier ones.
            fds[col] = new FieldDescription { Name = col, Type = MapType(sqlType), NullExists = nullable, Precision = scale, Length = len, DataOffset = ord };
        }
        foreach (var (name, fds) in byTable)
            _tables[name] = new SqlOneCTable(_connStr, name, fds);
    }

    /// <summary>
    /// Maps SQL types to the letter codes used by the .1CD field descriptions. Example:
    /// numeric(15,2) gives N. Unlisted types such as uniqueidentifier fall to B.
    /// </summary>
    private static string MapType(string t) => t switch
    {
        "numeric" or "decimal" or "tinyint" or "money" or "float" or "smallmoney" or "int" or "bigint"
        or "smallint" or "real" => "N",
        "varchar" or "nchar" or "ntext" or "nvarchar" or "char" or "text" => "NVC",
        "bit" => "L",
        "datetime" or "date" or "datetime2" or "smalldatetime" => "DT",
        "image" => "I",
        "rowversion" or "binary" or "varbinary" or "timestamp" => "B",
        _ => "B",
    };

    /// <summary>
    /// Nothing to release, because the constructor's connection is already disposed.
    /// </summary>
    public void Dispose() { }
}
