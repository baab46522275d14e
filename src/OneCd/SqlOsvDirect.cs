/*
 * Builds a trial balance straight from a 1C SQL database over one open connection. BuildOsv first
 * finds the chart-of-accounts and accounting-register tables through the database name table, then
 * by table-name pattern, checking required columns through INFORMATION_SCHEMA. It loads the chart
 * into a map keyed by hex reference, then reads all register entries in one pass, summing amounts
 * per account into before-period and in-period debit and credit totals. Balances are split into
 * debit and credit columns by account kind, currency lines are attached by account code, and rows
 * come back sorted by code.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Tunnel.OneCd;

/// <summary>
/// Оборотно-сальдовая ведомость прямо из SQL-базы 1С: регистр бухгалтерии _AccRg… (каждая проводка
/// с полем активности) плюс план счетов _Acc… с признаком забалансовости и видом счёта.
/// </summary>
internal static class SqlOsvDirect
{
    /// <summary>
    /// Throws InvalidDataException when either table cannot be found; accounts whose opening
    /// balance, turnovers and closing balance are all zero are left out.
    /// </summary>
    public static List<OsvRow> BuildOsv(string connStr, DateTime from, DateTime to)
    {
        // Exclusive upper bound, so the whole last day counts: to = 31 Mar 14:00 gives toEx = 1
        // Apr 00:00.
        var toEx = to.Date.AddDays(1);
        using var con = new SqlConnection(connStr);
        con.Open();

        // Имена таблиц берём из таблицы имён базы: жёсткие «_Acc1/_AccRg1» дают
        // пустую ОСВ в базах, где таблицы называются иначе.
        var names = SqlDirect.ReadDbNamesFrom(con);
        var accs = names.Where(e => e.Kind.Equals("Acc", StringComparison.OrdinalIgnoreCase)).Select(e => e.Physical);
        var rgs  = names.Where(e => e.Kind.Equals("AccRg", StringComparison.OrdinalIgnoreCase)).Select(e => e.Physical);
        // A table listed in the name table is accepted only if it also has the required columns;
        // the first one that does wins, at one metadata query per candidate.
        var accTable = accs.FirstOrDefault(t => HasCols(con, t, "_IDRRef", "_Code"));
        var rgTable  = rgs.FirstOrDefault(t => HasCols(con, t, "_AccountDtRRef", "_AccountCtRRef", "_Period"));

        // Если через имена не вышло — ищем по фактическим названиям таблиц в базе.
        var tables = ListTables(con);
        // The fallback needs a numeric suffix on the name, and for the register it checks fewer
        // columns than the first search.
        if (rgTable == null)
            rgTable = tables.FirstOrDefault(t => Regex.IsMatch(t, @"^_AccRg\d+$", RegexOptions.IgnoreCase) && HasCols(con, t, "_AccountDtRRef", "_Period"));
        if (accTable == null)
            accTable = tables.FirstOrDefault(t => Regex.IsMatch(t, @"^_Acc\d+$", RegexOptions.IgnoreCase) && HasCols(con, t, "_IDRRef", "_Code"));
        if (accTable == null || rgTable == null)
            throw new InvalidDataException($"не найдены таблицы: план счетов={accTable ?? "—"}, регистр={rgTable ?? "—"}");
        var rgCols = Columns(con, rgTable);
        var accCols = Columns(con, accTable);
        // Pick returns the column's actual spelling, or the requested name itself when it is
        // absent, so a missing column shows up as a SqlException once the query runs.
        var period   = Pick(rgCols, "_Period");
        // Optional columns stay null when absent; every entry then counts as active, every account
        // as on-balance, and kind defaults to 0.
        var active   = rgCols.Keys.FirstOrDefault(k => k.Equals("_Active", StringComparison.OrdinalIgnoreCase));
        var dtCol    = Pick(rgCols, "_AccountDtRRef");
        var ctCol    = Pick(rgCols, "_AccountCtRRef");
        // Суммовой ресурс — НЕ по позиции! Берём строго _Sum, иначе
        // численный ресурс ПОСЛЕ ctCol. Парные поля Дт/Кт им не являются.
        var sumCol   = ResolveSumResource(rgCols, ctCol);
        var accCode  = Pick(accCols, "_Code");
        var accName  = Pick(accCols, "_Description");
        var offCol   = accCols.Keys.FirstOrDefault(k => k.Equals("_OffBalance", StringComparison.OrdinalIgnoreCase));
        var kindCol  = accCols.Keys.FirstOrDefault(k => k.Equals("_Kind", StringComparison.OrdinalIgnoreCase));   // 0 актив, 1 пассив, 2 активно-пассивный

        // --- план счетов: код/наименование/ЗБ/вид по ссылке ---
        var plan = new Dictionary<string, (string code, string name, bool off, int kind)>();
        var accSel = new List<string> { "_IDRRef", accCode, accName };
        if (offCol != null) accSel.Add(offCol);
        if (kindCol != null) accSel.Add(kindCol);
        using (var cm = new SqlCommand("SELECT " + string.Join(",", accSel.Select(Br)) + " FROM " + Br(accTable), con))
        using (var rd = cm.ExecuteReader())
            while (rd.Read())
            {
                // Rows whose _IDRRef is null or not binary give an empty id and are skipped; a
                // repeated id overwrites the earlier entry.
                var id = HexOf(rd, "_IDRRef");
                if (id.Length != 0)
                {
                    var code = (Str(rd, accCode) ?? "").Trim();
                    var name = (Str(rd, accName) ?? "").Trim();
                    var off = offCol != null && BoolOf(rd, offCol);
                    var kind = kindCol != null ? (int)NumOf(rd, kindCol) : 0;
                    plan[id] = (code, name, off, kind);
                }
            }

        // --- обороты за период и сальдо — по проводкам до «от»; учитываются только активные записи ---
        var dtBefore = new Dictionary<string, decimal>();
        var ctBefore = new Dictionary<string, decimal>();
        var dtIn = new Dictionary<string, decimal>();
        var ctIn = new Dictionary<string, decimal>();
        // Hex form of a 16-byte all-zero reference.
        var zeroHex = new string('0', 32);
        var sel = new List<string> { period, dtCol, ctCol, sumCol };
        if (active != null) sel.Add(active);
        using (var cm = new SqlCommand("SELECT " + string.Join(",", sel.Select(Br)) + " FROM " + Br(rgTable), con))
        {
            cm.CommandTimeout = 0;   // регистр может быть огромным — не обрывать оборотку по умолчанию 30 с
            using var rd = cm.ExecuteReader();
            while (rd.Read())
            {
                // Inactive entries are dropped before the date is even read.
                if (active != null && !BoolOf(rd, active)) continue;
                var p = DtOf(rd, period);
                if (p == null) continue;
                // With from = 1 Jan, an entry on 31 Dec adds to the opening totals, one on 15 Jan
                // adds to the turnovers, and one after toEx is skipped.
                var isBefore = p < from;
                var inPeriod = p >= from && p < toEx;
                if (!isBefore && !inPeriod) continue;   // проводки после периода не нужны
                var dtHex = HexOf(rd, dtCol);
                var ctHex = HexOf(rd, ctCol);
                var amt = NumOf(rd, sumCol);
                // Нулевая ссылка-заглушка (проводка без счёта) и ссылки вне плана счетов не учитываются.
                var hasD = dtHex.Length == 32 && dtHex != zeroHex && plan.ContainsKey(dtHex);
                var hasC = ctHex.Length == 32 && ctHex != zeroHex && plan.ContainsKey(ctHex);
                // Each side is checked on its own, so if the credit reference fails the check, the
                // debit account still gets the amount.
                if (hasD) Add(isBefore ? dtBefore : dtIn, dtHex, amt);
                if (hasC) Add(isBefore ? ctBefore : ctIn, ctHex, amt);
            }
        }
        // Объединение ключей всех четырёх накопителей.
        var keys = new HashSet<string>();
        // Only references found in the plan ever reach these totals, so the plan lookup in the
        // loop below always finds its key.
        foreach (var c in new[] { dtBefore, ctBefore, dtIn, ctIn }) foreach (var k in c.Keys) keys.Add(k);

        // --- валютные строки по счетам ---
        Dictionary<string, List<OsvCurLine>> curByAcc;
        // Any failure while reading currency lines leaves an empty map, and rows then carry no
        // currency list.
        try
        {
            curByAcc = DirectRecipes.OsvCurrencyLines("sql:" + connStr, from, to);
        }
        catch { curByAcc = new(); }

        var rows = new List<OsvRow>();
        foreach (var pk in keys)
        {
            var (code, name, off, kind) = plan[pk];
            decimal Get(Dictionary<string, decimal> d, string k) { d.TryGetValue(k, out var v); return v; }
            // Example: dtBefore 500 and ctBefore 200 give net 300; with rDt 100 and rCt 450,
            // closeNet is 300 + 100 − 450 = −50.
            var net = Get(dtBefore, pk) - Get(ctBefore, pk);
            var rDt = Get(dtIn, pk);
            var rCt = Get(ctIn, pk);
            var closeNet = net + rDt - rCt;
            if (net == 0 && rDt == 0 && rCt == 0 && closeNet == 0) continue;
            // Split by kind: kind 2 with −50 gives (0, 50); kind 0 keeps −50 in the debit column;
            // kind 1 with 300 gives (0, −300).
            var (sdt, sct) = Split(net, kind);
            var (odt, oct) = Split(closeNet, kind);
            curByAcc.TryGetValue(code, out var curs);
            rows.Add(new OsvRow(code, name, (double)sdt, (double)sct, (double)rDt, (double)rCt, (double)odt, (double)oct, off, curs));
        }
        // Ordinal order compares characters, so code "10" sorts before "9".
        return rows.OrderBy(r => r.code, StringComparer.Ordinal).ToList();
    }

    /// <summary>Перевод нетто-сальдо в колонки дебет/кредит по виду счёта.</summary>
    private static (decimal dt, decimal ct) Split(decimal net, int kind) => kind switch
    {
        0 => (net, 0),          // активный
        1 => (0, -net),         // пассивный
        _ => net >= 0 ? (net, 0) : (0, -net),  // активно-пассивный
    };

    /// <summary>
    /// Chooses the register's amount column: _Sum when present, otherwise the best numeric,
    /// non-nullable column positioned after the credit account column that has no paired
    /// debit/credit variant.
    /// </summary>
    private static string ResolveSumResource(
        IReadOnlyDictionary<string, Col> cols, string? ctField)
    {
        var exact = cols.Keys.FirstOrDefault(k =>
            k.Equals("_Sum", StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        // Иначе — числовой обязательный ресурс после кредитового счёта, не парный Дт/Кт;
        // при равенстве предпочитаем поле с двумя знаками после запятой.
        var ctOrdinal = cols.TryGetValue(ctField ?? "", out var ctCol) ? ctCol.Ordinal : 0;
        // A column X is excluded when XDT or XCT also exists, or when its own name ends in DT or
        // CT.
        bool HasSidePair(string name) =>
            cols.Keys.Any(k => k.Equals(name + "DT", StringComparison.OrdinalIgnoreCase)
                || k.Equals(name + "CT", StringComparison.OrdinalIgnoreCase));
        bool HasSplitSideField(Col c) =>
            c.Name.EndsWith("DT", StringComparison.OrdinalIgnoreCase)
            || c.Name.EndsWith("CT", StringComparison.OrdinalIgnoreCase)
            || HasSidePair(c.Name);
        // Sorting descending on a bool puts scale-2 columns first: numeric(15,3) at position 6
        // loses to numeric(15,2) at position 7.
        var candidates = cols.Values
            .Where(c => IsNumeric(c.DataType) && c.Ordinal > ctOrdinal
                && !HasSplitSideField(c) && !c.Nullable)
            .OrderByDescending(c => c.Scale == 2)
            .ThenBy(c => c.Ordinal)
            .ToList();
        if (candidates.Count == 0)
            throw new InvalidOperationException("суммовой ресурс регистра не найден (SQL)");
        return candidates[0].Name;
    }

    /// <summary>
    /// DataType is stored in lowercase, and Scale is 0 where the schema reports no numeric scale.
    /// </summary>
    private sealed record Col(string Name, string DataType, int Scale, bool Nullable, int Ordinal);

    /// <summary>
    /// Column metadata for one table, keyed case-insensitively by name.
    /// </summary>
    private static Dictionary<string, Col> Columns(SqlConnection con, string table)
    {
        var r = new Dictionary<string, Col>(StringComparer.OrdinalIgnoreCase);
        using var cm = new SqlCommand(
            "SELECT COLUMN_NAME, DATA_TYPE, ISNULL(NUMERIC_SCALE,0), CASE WHEN IS_NULLABLE='YES' THEN 1 ELSE 0 END, ORDINAL_POSITION " +
            "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@t", con);
        cm.Parameters.AddWithValue("@t", table);
        using var rd = cm.ExecuteReader();
        while (rd.Read())
        {
            var c = rd.GetString(0);
            // IS_NULLABLE is mapped to 1 or 0 in SQL so that GetInt32 can read it.
            r[c] = new Col(c, rd.GetString(1).ToLowerInvariant(), Convert.ToInt32(rd.GetValue(2)), rd.GetInt32(3) == 1, rd.GetInt32(4));
        }
        return r;
    }

    private static bool HasCols(SqlConnection con, string table, params string[] need)
    {
        var cols = Columns(con, table);
        return need.All(n => cols.ContainsKey(n));
    }

    /// <summary>
    /// Lists base tables only; views are not included.
    /// </summary>
    private static List<string> ListTables(SqlConnection con)
    {
        var r = new List<string>();
        using var cm = new SqlCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'", con);
        using var rd = cm.ExecuteReader();
        while (rd.Read()) r.Add(rd.GetString(0));
        return r;
    }

    private static string Pick(IReadOnlyDictionary<string, Col> cols, string want)
        => cols.Keys.FirstOrDefault(k => k.Equals(want, StringComparison.OrdinalIgnoreCase)) ?? want;

    /// <summary>
    /// Doubles closing brackets so the name stays a single quoted identifier: a]b becomes [a]]b].
    /// </summary>
    private static string Br(string name) => "[" + name.Replace("]", "]]") + "]";

    private static string? Str(SqlDataReader rd, string col) { var o = rd.GetOrdinal(col); return rd.IsDBNull(o) ? null : rd.GetValue(o)?.ToString(); }

    /// <summary>
    /// Hex keys from the plan and from the register are produced by this same method, so they
    /// compare equal; a 16-byte reference gives 32 characters, while null or non-binary values give
    /// an empty string.
    /// </summary>
    private static string HexOf(SqlDataReader rd, string col)
    {
        var o = rd.GetOrdinal(col);
        if (rd.IsDBNull(o)) return "";
        return rd.GetValue(o) is byte[] b ? Convert.ToHexString(b) : "";
    }

    /// <summary>
    /// Binary values are true when their first byte is nonzero, bools are read directly, and
    /// anything else is true when it is numerically nonzero; null is false.
    /// </summary>
    private static bool BoolOf(SqlDataReader rd, string col)
    {
        var o = rd.GetOrdinal(col);
        if (rd.IsDBNull(o)) return false;
        var v = rd.GetValue(o);
        return v is byte[] b ? b.Length > 0 && b[0] != 0 : v is bool bo ? bo : Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Null reads as 0, so missing amounts add nothing.
    /// </summary>
    private static decimal NumOf(SqlDataReader rd, string col)
    {
        var o = rd.GetOrdinal(col);
        return rd.IsDBNull(o) ? 0 : Convert.ToDecimal(rd.GetValue(o), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Values that are not DateTime give null, and those entries are skipped. Years above 3000 are
    /// shifted back by 2000, so 4024-03-01 becomes 2024-03-01.
    /// </summary>
    private static DateTime? DtOf(SqlDataReader rd, string col)
    {
        var o = rd.GetOrdinal(col);
        if (rd.IsDBNull(o)) return null;
        DateTime d;
        switch (rd.GetValue(o))
        {
            case DateTime s:
                d = s;
                break;
            default:
                return null;
        }
        return d.Year > 3000 ? d.AddYears(-2000) : d;   // даты со сдвигом +2000 лет возвращаем к реальным
    }

    /// <summary>
    /// A missing key starts from 0 before the value is added.
    /// </summary>
    internal static void Add(Dictionary<string, decimal> d, string k, decimal v) { d.TryGetValue(k, out var c); d[k] = c + v; }

    /// <summary>
    /// Expects the lowercase type names that Columns stores.
    /// </summary>
    private static bool IsNumeric(string dt) => dt is "numeric" or "decimal" or "int" or "bigint" or "smallint" or "tinyint" or "money" or "smallmoney" or "float" or "real";
}
