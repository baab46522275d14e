/*
 * Builds lookups over a 1C database source: it finds the chart of accounts and the accounting
 * register, then indexes posting dimension rows, account dimension kinds, counterparties, catalog
 * names and document numbers, all keyed by 32-character hex refs. GetEnv opens a file once per
 * full path and keeps the resulting Env until the file's write time changes. Env builds each
 * lookup on first request and reuses it after that. Dimension rows are grouped under
 * "recorder|line|side" keys, where side 0 is the debit and 1 the credit. ExtBody joins these rows
 * with the per-account kind map from ResolveExtDim to pick one subconto value.
 */
using System.Text.RegularExpressions;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    /// <summary>
    /// Находит пару полей-ссылок _FLDn(DT|CT)RREF регистра и справочник, на который они ссылаются;
    /// возвращает имена полей и словарь ссылка → наименование.
    /// </summary>
    private static (string? dt, string? ct, Dictionary<string, string> rep) ResolveCurrencyDim(
        IOneCSource db, IOneCTable reg, string valBase)
    {
        var dtName = valBase + "DT";
        var ctName = valBase + "CT";
        // A field such as "_FLD123DTRREF" or "_FLD123CTRREF" reduces to the prefix "_FLD123", and
        // Distinct keeps one prefix per DT/CT pair.
        var fldPrefixes = reg.Fields.Values
            .Where(f => Regex.IsMatch(f.Name, @"^_FLD\d+(DT|CT)RREF$", RegexOptions.IgnoreCase))
            .Select(f => Regex.Replace(f.Name, @"(DT|CT)RREF$", "", RegexOptions.IgnoreCase))
            .Distinct().ToList();
        // With no ref-field pairs there is no currency dimension, so both names come back null
        // with an empty map.
        if (fldPrefixes.Count == 0)
            return (null, null, new Dictionary<string, string>());

        var refsByPrefix = fldPrefixes.ToDictionary(d => d, _ => new HashSet<string>());

        foreach (var row in reg.Rows())
        {
            if (row.IsEmpty) continue;
            // The register's numeric fields valBase+"DT" and valBase+"CT" act as a filter: only
            // rows where either one is nonzero contribute refs.
            if (row.GetNumeric(dtName) == 0 && row.GetNumeric(ctName) == 0)
                continue;
            foreach (var fldPrefix in fldPrefixes)
            {
                // Both sides of every pair go into one set per prefix, so a ref seen as both debit
                // and credit is counted once. A ref is kept only when its hex form has 32
                // characters.
                var dt = Hex(row.GetRawBytes(fldPrefix + "DTRREF"));
                var ct = Hex(row.GetRawBytes(fldPrefix + "CTRREF"));
                if (dt.Length == 32) refsByPrefix[fldPrefix].Add(dt);
                if (ct.Length == 32) refsByPrefix[fldPrefix].Add(ct);
            }
        }

        foreach (var fld in fldPrefixes)
        {
            // A prefix with no collected refs cannot be matched to a catalog and is skipped.
            if (refsByPrefix[fld].Count == 0) continue;
            foreach (var t in db.Tables.Values)
            {
                // Only catalog tables named _ReferenceN that carry both an id and a description
                // column can supply names.
                if (!Regex.IsMatch(t.Name, @"^_Reference\d+$", RegexOptions.IgnoreCase))
                    continue;
                if (!t.Fields.ContainsKey("_IDRREF") || !t.Fields.ContainsKey("_DESCRIPTION")) continue;
                // One hit is enough to accept a table. The count stops at two, or at one when the
                // set holds a single ref, only to end the scan early. Example: with 5 refs
                // collected, the loop breaks after the second match.
                int hits = 0;
                foreach (var r in t.Rows())
                {
                    if (r.IsEmpty) continue;
                    if (refsByPrefix[fld].Contains(Hex(r.GetRawBytes("_IDRREF"))))
                    {
                        hits++;
                        if (hits >= Math.Min(refsByPrefix[fld].Count, 2)) break;
                    }
                }
                if (hits == 0) continue;
                // Once a table is accepted, its whole description column is loaded, not only the
                // collected refs, so refs not seen in the register also resolve.
                var rep = new Dictionary<string, string>();
                foreach (var r in t.Rows())
                {
                    if (r.IsEmpty) continue;
                    var id = Hex(r.GetRawBytes("_IDRREF"));
                    if (id.Length != 32) continue;
                    rep[id] = (r.GetString("_DESCRIPTION") ?? "").Trim();
                }
                // The first _ReferenceN table holding any collected ref wins, so the result
                // depends on the order of fldPrefixes and db.Tables.
                return (fld + "DTRREF", fld + "CTRREF", rep);
            }
        }

        // Refs were collected, but no catalog table contains any of them.
        return (null, null, new Dictionary<string, string>());
    }

    /// <summary>
    /// Groups every row of the posting-dimension table from FindEdTable under "recorder|line|side",
    /// with the value type, the dimension kind and the value ref. Unlike Cp.EdIndex it keeps the
    /// kind, which ExtBody matches against ResolveExtDim.
    /// </summary>
    private static Dictionary<string, List<(int dim, string name, string valueId)>> BuildEdRich(
        IOneCSource db, Core core)
    {
        var t = FindEdTable(db, core);
        // Column names are found by pattern. The first field containing VALUE and ending in RTREF
        // holds the value type, and the first ending in RRREF holds the value ref. Fixed names are
        // used when no field matches.
        var valCol = t.Fields.Keys.FirstOrDefault(k =>
                         k.Contains("VALUE", StringComparison.OrdinalIgnoreCase) &&
                         k.EndsWith("RTREF", StringComparison.OrdinalIgnoreCase))
                     ?? "_VALUE_RTREF";
        var valRowCol = t.Fields.Keys.FirstOrDefault(k =>
                            k.Contains("VALUE", StringComparison.OrdinalIgnoreCase) &&
                            k.EndsWith("RRREF", StringComparison.OrdinalIgnoreCase))
                        ?? "_VALUE_RRREF";
        // The exact _KINDRREF column is preferred; otherwise the first field ending in KINDRREF is
        // taken.
        var kindCol = t.Fields.ContainsKey("_KINDRREF") ? "_KINDRREF"
            : t.Fields.Keys.FirstOrDefault(k => k.EndsWith("KINDRREF", StringComparison.OrdinalIgnoreCase))
            ?? "_KINDRREF";

        // The dictionary is pre-sized to 2^20 (1,048,576) entries because the whole table is
        // indexed in one pass.
        var dict = new Dictionary<string, List<(int dim, string name, string valueId)>>(1 << 20);
        foreach (var r in t.Rows())
        {
            if (r.IsEmpty) continue;
            var rec = Hex(r.GetRawBytes("_RECORDERRREF"));
            var lineNo = (int)r.GetNumeric("_LINENO");
            var corr = (int)r.GetNumeric("_CORRESPOND");
            var type = Be4(r.GetRawBytes(valCol));
            var kind = Hex(r.GetRawBytes(kindCol));
            var rref = Hex(r.GetRawBytes(valRowCol));
            var key = rec + "|" + lineNo + "|" + corr;
            if (!dict.TryGetValue(key, out var list))
            {
                list = new List<(int, string, string)>();
                dict[key] = list;
            }
            // Several dimension rows per posting side are kept in read order, and ExtBody returns
            // the first one that matches.
            list.Add((type, kind, rref));
        }
        return dict;
    }

    /// <summary>Виды субконто счетов: ссылка на счёт → (номер строки → вид субконто).</summary>
    private static Dictionary<string, Dictionary<int, string>> ResolveExtDim(IOneCSource db, Core core)
    {
        // The first digit run of the chart's table name picks the matching ExtDim table: for a
        // chart "_Acc18" the preferred table is "_Acc18_ExtDimN". If none exists, any
        // "_AccN_ExtDimN" table is used.
        var num = Regex.Match(core.Chart.Name, @"\d+").Value;
        var t = db.Tables.Values.FirstOrDefault(v =>
                    Regex.IsMatch(v.Name, @"^_Acc" + num + @"_ExtDim\d+$", RegexOptions.IgnoreCase))
                ?? db.Tables.Values.FirstOrDefault(v =>
                    Regex.IsMatch(v.Name, @"^_Acc\d+_ExtDim\d+$", RegexOptions.IgnoreCase));
        var result = new Dictionary<string, Dictionary<int, string>>();
        // Without an ExtDim table every account lookup in ExtBody misses, and the result is null.
        if (t == null) return result;

        // The account ref column is chosen in this order: a field shaped "_AccN_IDRREF", then any
        // other field ending in "_IDRREF" except the row's own "_IDRREF", then "_IDRREF" itself.
        var drefCol = t.Fields.Keys.FirstOrDefault(k =>
                          Regex.IsMatch(k, @"^_Acc\d+_IDRREF$", RegexOptions.IgnoreCase))
                      ?? t.Fields.Keys.FirstOrDefault(k =>
                          k.EndsWith("_IDRREF", StringComparison.OrdinalIgnoreCase) &&
                          !k.Equals("_IDRREF", StringComparison.OrdinalIgnoreCase)) ??
                      "_IDRREF";
        var kindCol = t.Fields.ContainsKey("_DIMKINDRREF") ? "_DIMKINDRREF"
                      : t.Fields.Keys.FirstOrDefault(k =>
                          k.EndsWith("KINDRREF", StringComparison.OrdinalIgnoreCase)) ?? "_DIMKINDRREF";

        foreach (var r in t.Rows())
        {
            if (r.IsEmpty) continue;
            var dref = Hex(r.GetRawBytes(drefCol));
            if (dref.Length != 32) continue;
            // _LINENO serves as the slot number that ExtBody looks up. A repeated line for the
            // same account overwrites the earlier kind.
            var line = (int)r.GetNumeric("_LINENO");
            var kind = Hex(r.GetRawBytes(kindCol));
            if (!result.TryGetValue(dref, out var map))
            {
                map = new Dictionary<int, string>();
                result[dref] = map;
            }
            map[line] = kind;
        }
        return result;
    }

    /// <summary>
    /// Значение субконто счёта acc в позиции slot по строкам ED проводки (ds): вид субконто берётся
    /// из ExtDim, значение — из строки ED того же вида. null — вида, строки или ссылки нет
    /// (пустая ссылка — нули).
    /// </summary>
    private static (int exId, string refHex)? ExtBody(Dictionary<string, Dictionary<int, string>> ext, string acc, int slot,
        List<(int dim, string name, string valueId)>? ds)
    {
        // Returns null at the first missing link: there are no dimension rows for the posting
        // side, the account has no ExtDim entry, or no kind is defined for this slot.
        if (ds == null || !ext.TryGetValue(acc, out var kinds) || !kinds.TryGetValue(slot, out var kind)) return null;
        foreach (var (dim, name, valueId) in ds)
            if (name == kind && valueId.Length == 32 && valueId.Any(ch => ch != '0')) return (dim, valueId);
        return null;
    }

    /// <summary>Контрагент (субконто 1) стороны проводки; "" — нет.</summary>
    private static string SideCp(Dictionary<string, Dictionary<int, string>> ext, string acc, List<(int dim, string name, string valueId)>? ds)
        => ExtBody(ext, acc, 1, ds)?.refHex ?? "";

    /// <summary>Договор (субконто 2) стороны проводки.</summary>
    private static (int, string)? SideContract(Dictionary<string, Dictionary<int, string>> ext, string acc, List<(int dim, string name, string valueId)>? ds)
        => ExtBody(ext, acc, 2, ds);

    /// <summary>Субконто slot стороны side проводки акта сверки; "" — нет.</summary>
    private static string ReconCp(string acc, int side, int slot, List<(int dim, string name, string valueId)>? lines, Dictionary<string, Dictionary<int, string>> ext)
        => ExtBody(ext, acc, slot, lines)?.refHex ?? "";

    /// <summary>Договор (субконто 2) строки акта сверки.</summary>
    private static (int, string)? ReconDimRef(string acc, List<(int dim, string name, string valueId)>? lines, Dictionary<string, Dictionary<int, string>> ext)
        => ExtBody(ext, acc, 2, lines);

    /// <summary>
    /// Passes the slot through to ExtBody unchanged, with the same argument order as the side
    /// helpers.
    /// </summary>
    private static (int, string)? PickSubconto(Dictionary<string, Dictionary<int, string>> ext, string acc, int slot, List<(int dim, string name, string valueId)>? ds)
        => ExtBody(ext, acc, slot, ds);

    /// <summary>Контрагент партии (субконто 1); null — нет.</summary>
    private static string? ResolveLotCp(string acc, List<(int dim, string name, string valueId)>? lines, Dictionary<string, Dictionary<int, string>> ext)
        => ExtBody(ext, acc, 1, lines)?.refHex;

    /// <summary>Субконто 1 стороны проводки: номер таблицы и ссылка.</summary>
    private static (int t, string refc)? SideSubconto1(string acc, List<(int dim, string name, string valueId)>? ds, Dictionary<string, Dictionary<int, string>> ext)
        => ExtBody(ext, acc, 1, ds);

    /// <summary>Субконто 1 стороны проводки, если это контрагент из справочника; иначе null.</summary>
    private static string? SideCatalogCp(string acc, List<(int dim, string name, string valueId)>? ds, Cp cp, Dictionary<string, Dictionary<int, string>> ext)
        => ExtBody(ext, acc, 1, ds) is { } b && cp.CpById.ContainsKey(b.refHex) ? b.refHex : null;

    /// <summary>Id → родитель в плане счетов.</summary>
    private static Dictionary<string, string> BuildParent(Core core)
    {
        var t = core.Chart;
        var parent = new Dictionary<string, string>();
        // A chart with no parent column gives an empty map, so WithDescendants then returns only
        // the roots.
        if (!t.Fields.ContainsKey("_PARENTIDRREF")) return parent;
        var zero = new string('0', 32);
        foreach (var r in t.Rows())
        {
            if (r.IsEmpty) continue;
            var id = Hex(r.GetRawBytes("_IDRREF"));
            var par = Hex(r.GetRawBytes("_PARENTIDRREF"));
            // Top-level accounts, whose parent ref is all zeros, get no entry. An entry needs both
            // refs to be 32 characters long.
            if (id.Length == 32 && par.Length == 32 && par != zero) parent[id] = par;
        }
        return parent;
    }

    /// <summary>
    /// Expands a set of account refs with all their descendants in the parent map.
    /// </summary>
    private static HashSet<string> WithDescendants(HashSet<string> roots,
        Dictionary<string, string> parent)
    {
        // The child→parent map is inverted into parent→children lists so the walk can go downward.
        var children = new Dictionary<string, List<string>>();
        foreach (var (c, p) in parent)
        {
            if (!children.TryGetValue(p, out var l)) { l = new List<string>(); children[p] = l; }
            l.Add(c);
        }
        var result = new HashSet<string>(roots);
        // Depth-first walk from every root. result.Add returns false for a ref already present, so
        // each ref is pushed at most once and a cycle in the parent map cannot loop forever.
        // Example: parents {B→A, C→B} and roots {A} give {A, B, C}.
        var stack = new Stack<string>(roots);
        while (stack.Count > 0)
        {
            var x = stack.Pop();
            if (!children.TryGetValue(x, out var ch)) continue;
            foreach (var c in ch)
                if (result.Add(c)) stack.Push(c);
        }
        return result;
    }

    /// <summary>GUID → 32-hex ссылка с перестановкой байтов по GuidOrder.</summary>
    private static string GuidToRef(string guid)
    {
        // A dashed 36-character GUID becomes 32 hex digits; any other length returns "".
        // Convert.FromHexString throws FormatException on non-hex characters.
        var h = guid.Replace("-", "");
        if (h.Length != 32) return "";
        var b = Convert.FromHexString(h);
        var res = new byte[16];
        // Byte i of the GUID text is written to position GuidOrder[i]. Convert.ToHexString then
        // returns the result in upper case.
        for (var i = 0; i < 16; i++) res[GuidOrder[i]] = b[i];
        return Convert.ToHexString(res);
    }

    /// <summary>
    /// Sums register amounts before a cutoff into grain, one cell per account code, name and
    /// counterparty, but only for accounts whose code starts with one of the prefixes. ed is read
    /// with the same key format as Cp.EdIndex.
    /// </summary>
    private static void AccumulateRegister(Core core, Cp cp,
        Dictionary<string, List<(int, string)>> ed,
        string[] prefixes,
        DateTime upperExcl, Dictionary<string, (string cpId, decimal sum)> grain)
    {
        foreach (var r in core.Reg.Rows())
        {
            if (r.IsEmpty) continue;
            // Only an explicit false skips the row; a null _ACTIVE value counts as active.
            if (r.GetBool("_ACTIVE") == false) continue;
            var per = r.GetDateTime(core.PeriodF);
            // upperExcl is exclusive: a row dated exactly at the cutoff is left out, and so is a
            // row without a period.
            if (per is null || per >= upperExcl) continue;
            var rec = Hex(r.GetRawBytes("_RECORDERRREF"));
            var ln = (int)r.GetNumeric("_LINENO");
            var sum = r.GetNumeric(core.SumF);
            var dt = Hex(r.GetRawBytes("_ACCOUNTDTRREF"));
            var ct = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            // Side 0 of the key holds debit dimensions and side 1 credit ones. A missing key
            // leaves the list null, which AddSide treats like an empty list.
            ed.TryGetValue(rec + "|" + ln + "|0", out var edD);
            ed.TryGetValue(rec + "|" + ln + "|1", out var edK);
            AddSide(dt, edD, sum);
            // The credit side adds the negated amount. With both accounts selected, one posting of
            // 100 adds +100 to the debit account's cell and −100 to the credit account's cell.
            AddSide(ct, edK, -sum);
        }

        void AddSide(string acc, List<(int, string)>? ed, decimal sumv)
        {
            // Accounts absent from the chart, or with codes outside the prefixes, contribute
            // nothing.
            if (!core.AccById.TryGetValue(acc, out var ai)) return;
            if (!prefixes.Any(ai.Code.StartsWith)) return;

            // Only values found in the counterparty catalog count (a contract on the same side does
            // not), and the set merges repeats, so a line adds its amount once per counterparty id.
            var pairs = new HashSet<(string, string)>();
            var named = ed is { Count: > 0 };
            if (named)
                foreach (var (ty, rr) in ed!)
                    if (cp.CpById.TryGetValue(rr, out var ni)) pairs.Add((rr, ni.inn));
            // With no counterparty dimension the amount goes to a row with an empty id, so the
            // account total stays complete.
            if (pairs.Count == 0) pairs.Add(("", ""));
            foreach (var (cn, ci) in pairs)
            {
                // Code, name, counterparty id and INN joined with U+0001 form the cell key, so the
                // same counterparty under two accounts gets two separate cells.
                var k = ai.Code + "\u0001" + ai.Name + "\u0001" + cn + "\u0001" + ci;
                // A missing key yields a default tuple whose sum is 0, so the first amount starts
                // the total.
                grain.TryGetValue(k, out var cell);
                // The first tuple item is the counterparty id, the second a running sum of amounts.
                grain[k] = (cn, cell.sum + sumv);
            }
        }
    }

    /// <summary>Прогревает кэш: контрагенты, субконто, метаданные.</summary>
    public static void Warmup(string oneCdPath)
    {
        // GetEnv loads or reuses the Env, and the discards force the three lazy builds. Meta is
        // also built as a side effect of Cp.
        var e = GetEnv(oneCdPath);
        _ = e.Cp();
        _ = e.ExtDim();
        _ = e.Meta();
    }

    /// <summary>
    /// Открытая база и то, что рецепты строят по ней: метаданные, контрагенты, субконто,
    /// представления. Каждая часть собирается при первом обращении и живёт, пока база в кэше.
    /// </summary>
    private sealed class Env : IDisposable
    {
        /// <summary>
        /// Last write time in UTC ticks at opening, which GetEnv compares to detect a changed file;
        /// 0 for SQL sources.
        /// </summary>
        public long Mtime;
        public IOneCSource Db = null!;
        public Core Core = null!;
        /// <summary>
        /// Each field stays null until its accessor first runs, then holds the built value for the
        /// Env's lifetime.
        /// </summary>
        private ConfigMeta? _meta;
        private Cp? _cp;
        private Dictionary<string, Dictionary<int, string>>? _extDim;
        private Dictionary<string, List<(int dim, string name, string valueId)>>? _edRich;
        private RefRepr? _repr;
        private Dictionary<string, string>? _global;
        private DocNumbers? _docs;
        private AbandonedDocs? _abandoned;

        /// <summary>
        /// Cp and Repr both call Meta, so either of them builds the metadata first.
        /// </summary>
        public ConfigMeta Meta() => _meta ??= ConfigMeta.Build(Db, Core.Entries);
        // Throws when no counterparty catalog resolves; a failed attempt is retried on the next call.
        public Cp Cp() => _cp ??= ResolveCounterparties(Db, Core, Meta());
        public Dictionary<string, Dictionary<int, string>> ExtDim() => _extDim ??= ResolveExtDim(Db, Core);
        public Dictionary<string, List<(int dim, string name, string valueId)>> EdRich() => _edRich ??= BuildEdRich(Db, Core);
        public RefRepr Repr() => _repr ??= new RefRepr(Db, Meta());
        public Dictionary<string, string> GlobalRepr() => _global ??= BuildGlobalRepr(Db);
        public DocNumbers Docs() => _docs ??= new DocNumbers(Db);
        public AbandonedDocs Abandoned() => _abandoned ??= new AbandonedDocs(Db);
        /// <summary>
        /// Disposing releases the source; the lazily built lookups are dropped only together with
        /// the Env.
        /// </summary>
        public void Dispose() => Db.Dispose();
    }

    /// <summary>План счетов и регистр бухгалтерии базы: поля периода и суммы, счета по ссылке.</summary>
    private sealed class Core
    {
        public IOneCTable Chart = null!, Reg = null!;
        public string PeriodF = "", SumF = "";
        /// <summary>
        /// Account ref (32 hex) → code, description, off-balance flag and the chart's _KIND value
        /// (0 when the column is absent), filled by ResolveCore.
        /// </summary>
        public Dictionary<string, (string Code, string Name, bool OffBalance, int OrderType)> AccById = new();
        public List<DbNameEntry> Entries = new();

        /// <summary>Счёт по ссылке есть в плане и его код начинается с prefix.</summary>
        public bool AccHasPrefix(string accId, string prefix)
            => AccById.TryGetValue(accId, out var a) && a.Code.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Справочник контрагентов: номер таблицы, индекс субконто проводок
    /// («регистратор|строка|сторона» → (тип, ссылка)) и наименование с ИНН по ссылке.
    /// </summary>
    private sealed class Cp
    {
        /// <summary>
        /// Number of the chosen catalog: the N of _ReferenceN from the fallback search, or the
        /// metadata object's number.
        /// </summary>
        public int CpTableNum;
        /// <summary>
        /// Keyed "recorder|line|side" by ResolveCounterparties; each item is the value's type
        /// number and its ref.
        /// </summary>
        public Dictionary<string, List<(int, string)>> EdIndex = new();
        /// <summary>
        /// Counterparty ref → description and trimmed INN. AccumulateRegister and SideCatalogCp use
        /// it to decide whether a value is a counterparty.
        /// </summary>
        public Dictionary<string, (string name, string inn)> CpById = new();
    }

    /// <summary>Номера документов: _Document{n}._IDRREF → _NUMBER; таблица читается один раз.</summary>
    private sealed class DocNumbers
    {
        private readonly IOneCSource _db;
        /// <summary>
        /// One map per document type number, built on the first request for that type and kept even
        /// when empty, so each table is scanned at most once.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, string>> _byType = new();

        public DocNumbers(IOneCSource db) => _db = db;

        /// <summary>Пустая строка — нет таблицы, строкового номера или такого документа.</summary>
        public string Get(int docTypeNum, string recRefHex)
        {
            if (!_byType.TryGetValue(docTypeNum, out var map))
            {
                map = new Dictionary<string, string>();
                // Only string-typed number fields (type NVC or NC) are read. Otherwise the map
                // stays empty and every lookup for that type returns "".
                if (_db.Tables.TryGetValue("_Document" + docTypeNum, out var t)
                    && t.Fields.TryGetValue("_NUMBER", out var nf) && nf.Type is "NVC" or "NC")
                    foreach (var r in t.Rows())
                    {
                        if (r.IsEmpty) continue;
                        var id = Hex(r.GetRawBytes("_IDRREF"));
                        if (id.Length == 32) map[id] = (r.GetString("_NUMBER") ?? "").Trim();
                    }
                _byType[docTypeNum] = map;
            }
            return map.TryGetValue(recRefHex, out var n) ? n : "";
        }
    }

    /// <summary>
    /// Брошенные движения: регистратор из таблицы _Document{n}, которого в ней нет или который
    /// помечен на удаление. Регистратор, чьей таблицы нет в базе, брошенным не считается.
    /// </summary>
    private sealed class AbandonedDocs
    {
        private readonly IOneCSource _db;
        /// <summary>
        /// Null marks a type whose table is missing, and that result is cached too.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>?> _liveByType = new();

        public AbandonedDocs(IOneCSource db) => _db = db;

        public bool Is(int recTref, string rref)
        {
            if (!_liveByType.TryGetValue(recTref, out var live))
            {
                live = null;
                if (_db.Tables.TryGetValue("_Document" + recTref, out var t))
                {
                    live = new HashSet<string>();
                    foreach (var r in t.Rows())
                        if (!r.IsEmpty && r.GetBool("_MARKED") != true) live.Add(Hex(r.GetRawBytes("_IDRREF")));
                }
                _liveByType[recTref] = live;
            }
            // Example: a recorder whose type has a table is abandoned when its ref is absent or
            // marked. With no table the answer is always false.
            return live != null && !live.Contains(rref);
        }
    }

    /// <summary>Общий словарь представлений: ссылка (32 hex) → наименование по всем таблицам _ReferenceN.</summary>
    private static Dictionary<string, string> BuildGlobalRepr(IOneCSource db)
    {
        // Keys compare ignoring case, so upper- and lower-case hex forms of a ref find the same
        // entry.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in db.Tables.Values)
        {
            if (!Regex.IsMatch(t.Name, @"^_Reference\d+$", RegexOptions.IgnoreCase)) continue;
            if (!t.Fields.ContainsKey("_IDRREF") || !t.Fields.ContainsKey("_DESCRIPTION")) continue;
            // A ref present in several tables keeps the description from the table enumerated
            // last.
            foreach (var r in t.Rows())
            {
                if (r.IsEmpty) continue;
                var id = Hex(r.GetRawBytes("_IDRREF"));
                if (id.Length == 32) map[id] = (r.GetString("_DESCRIPTION") ?? "").Trim();
            }
        }
        return map;
    }

    /// <summary>Строки справочника _Reference{num}: ссылка → (наименование, ИНН); нет таблицы — пусто.</summary>
    internal static Dictionary<string, (string text, string inn)> ReprTable(IOneCSource db, ConfigMeta meta, int num)
    {
        var map = new Dictionary<string, (string text, string inn)>(StringComparer.OrdinalIgnoreCase);
        if (!db.Tables.TryGetValue("_Reference" + num, out var t) || !t.Fields.ContainsKey("_DESCRIPTION")) return map;
        var uuid = meta.ByPhysical("_Reference" + num)?.Uuid;
        // The INN column is found by metadata attribute name when the table is known to the
        // metadata, otherwise by DetectInnField. With neither, the INN is "".
        var innF = (uuid != null ? InnFieldByAttr(meta, uuid, t) : null) ?? DetectInnField(t);
        foreach (var r in t.Rows())
        {
            if (r.IsEmpty) continue;
            var id = Hex(r.GetRawBytes("_IDRREF"));
            if (id.Length != 32) continue;
            map[id] = ((r.GetString("_DESCRIPTION") ?? "").Trim(), innF != null ? (r.GetString(innF) ?? "").Trim() : "");
        }
        return map;
    }

    private static Env GetEnv(string path)
    {
        // A "sql:" path opens a SqlOneCSource on the rest of the string and returns a new Env on
        // each call, skipping the cache and the file check.
        if (path.StartsWith("sql:", StringComparison.Ordinal))
        {
            IOneCSource sqlSrc = new SqlOneCSource(path.Substring(4));
            var sqlCore = ResolveCore(sqlSrc);
            return new Env { Mtime = 0L, Db = sqlSrc, Core = sqlCore };
        }
        if (!File.Exists(path)) throw new FileNotFoundException("файл базы .1CD не найден: " + path);
        var mtime = File.GetLastWriteTimeUtc(path).Ticks;
        // The cache key is the full path in lower case, so different spellings of the same file
        // share one Env.
        var key = Path.GetFullPath(path).ToLowerInvariant();
        // The lock serializes lookup, disposal and opening across threads.
        lock (s_cacheLock)
        {
            if (s_cache.TryGetValue(key, out var cached))
            {
                // A matching write time reuses the open Env. A changed one disposes the old Env,
                // removes it and reopens the file.
                if (cached.Mtime == mtime) return cached;
                cached.Dispose();
                s_cache.Remove(key);
            }
            // If ResolveCore throws, nothing is cached and the next call tries again.
            var reader = new OneCdReader(path);
            var core = ResolveCore(reader);
            var env = new Env { Mtime = mtime, Db = reader, Core = core };
            s_cache[key] = env;
            return env;
        }
    }

    /// <summary>Находит план счетов и регистр бухгалтерии, ресурс суммы и справочник счетов.</summary>
    private static Core ResolveCore(IOneCSource db)
    {
        var entries = LoadDbNames(db);
        // Entries of kind Acc and AccRg name the candidate chart and register tables. CandTables
        // also receives a name pattern and a column test for each.
        var accNames = entries.Where(e => e.Kind.Equals("Acc", StringComparison.OrdinalIgnoreCase));
        var regNames = entries.Where(e => e.Kind.Equals("AccRg", StringComparison.OrdinalIgnoreCase));
        var charts = CandTables(db, accNames, @"^_Acc\d+$",
            t => t.Fields.ContainsKey("_IDRREF") && t.Fields.ContainsKey("_CODE"));
        var regs = CandTables(db, regNames, @"^_AccRg\d+$",
            t => t.Fields.ContainsKey("_ACCOUNTDTRREF") && t.Fields.ContainsKey("_PERIOD"));
        // Both a chart and a register are required. The message names whichever was found, with
        // "—" for the missing one.
        if (charts.Count == 0 || regs.Count == 0)
            throw new InvalidDataException("не найдены таблицы: план счетов=" +
                                           (charts.Count > 0 ? charts[0].Name : "—") +
                                           ", регистр=" + (regs.Count > 0 ? regs[0].Name : "—"));
        // With several registers, one that has a credit account column comes first, then the one
        // that CountRows(t, 20000) ranks higher.
        var reg = regs.Count == 1
            ? regs[0]
            : regs.OrderByDescending(t => t.Fields.ContainsKey("_ACCOUNTCTRREF"))
                .ThenByDescending(t => CountRows(t, 20000))
                .First();
        // With several charts, PickChartFor chooses one for the selected register, so the register
        // has to be picked first.
        var chart = charts.Count == 1 ? charts[0] : PickChartFor(reg, charts);
        var periodF = "_PERIOD";
        var ctF = "_ACCOUNTCTRREF";
        var sumF = ResolveSumResource(reg, ctF);
        var hasKind = chart.Fields.ContainsKey("_KIND");
        var offF = chart.Fields.ContainsKey("_OFFBALANCE") ? "_OFFBALANCE" : null;
        var accById = new Dictionary<string, (string Code, string Name, bool OffBalance, int OrderType)>();
        foreach (var r in chart.Rows())
        {
            if (r.IsEmpty) continue;
            var id = Hex(r.GetRawBytes("_IDRREF"));
            if (id.Length != 32) continue;
            var code = (r.GetString("_CODE") ?? "").Trim();
            var name = (r.GetString("_DESCRIPTION") ?? "").Trim();
            // Off-balance is false when the column is absent or the value is null.
            var off = offF != null && r.GetBool(offF).GetValueOrDefault();
            var kind = hasKind ? (int)r.GetNumeric("_KIND") : 0;
            accById[id] = (code, name, off, kind);
        }
        return new Core { Chart = chart, Reg = reg, PeriodF = periodF, SumF = sumF, AccById = accById, Entries = entries };
    }

    /// <summary>
    /// Справочник контрагентов: по метаданным, иначе — самый частый тип субконто счетов 40/60 с полем ИНН.
    /// </summary>
    private static Cp ResolveCounterparties(IOneCSource db, Core core, ConfigMeta meta)
    {
        var edTable = FindEdTable(db, core);
        var valCol = edTable.Fields.Keys.FirstOrDefault(k =>
                         k.Contains("VALUE", StringComparison.OrdinalIgnoreCase) &&
                         k.EndsWith("RTREF", StringComparison.OrdinalIgnoreCase))
                     ?? "_VALUE_RTREF";
        var valRowCol = edTable.Fields.Keys.FirstOrDefault(k =>
                            k.Contains("VALUE", StringComparison.OrdinalIgnoreCase) &&
                            k.EndsWith("RRREF", StringComparison.OrdinalIgnoreCase))
                        ?? "_VALUE_RRREF";

        // Same key format as BuildEdRich but without the kind. This index is stored in Cp.EdIndex.
        var edIndex = new Dictionary<string, List<(int, string)>>(1 << 20);
        foreach (var r in edTable.Rows())
        {
            if (r.IsEmpty) continue;
            var rec = Hex(r.GetRawBytes("_RECORDERRREF"));
            var ln = (int)r.GetNumeric("_LINENO");
            var corrNo = (int)r.GetNumeric("_CORRESPOND");
            var type = Be4(r.GetRawBytes(valCol));
            var valRef = Hex(r.GetRawBytes(valRowCol));
            var key = rec + "|" + ln + "|" + corrNo;
            if (!edIndex.TryGetValue(key, out var entryList))
            {
                entryList = new List<(int, string)>();
                edIndex[key] = entryList;
            }
            entryList.Add((type, valRef));
        }

        // Counts how often each value type appears among the dimensions of postings on accounts
        // whose codes start with 40 or 60, on both sides. The counts rank candidates when metadata
        // names no catalog.
        var tally = new Dictionary<int, long>();
        var cpProbePrefixes = new[] { "40", "60" };
        foreach (var x in core.Reg.Rows())
        {
            if (x.IsEmpty) continue;
            var rref = Hex(x.GetRawBytes("_RECORDERRREF"));
            var lineNo = (int)x.GetNumeric("_LINENO");
            Tally(Hex(x.GetRawBytes("_ACCOUNTDTRREF")), 0);
            Tally(Hex(x.GetRawBytes("_ACCOUNTCTRREF")), 1);

            void Tally(string acc, int corr)
            {
                if (!core.AccById.TryGetValue(acc, out var ai)) return;
                if (!cpProbePrefixes.Any(ai.Code.StartsWith)) return;
                // corr 0 looks up debit dimensions and 1 credit ones, matching the side numbers in
                // the index keys.
                if (!edIndex.TryGetValue(rref + "|" + lineNo + "|" + corr, out var dims)) return;
                foreach (var ed in dims)
                {
                    tally.TryGetValue(ed.Item1, out var cnt);
                    tally[ed.Item1] = cnt + 1L;
                }
            }
        }

        var cpNum = 0;
        IOneCTable? cpTable = null;
        string? innF = null;
        // Metadata is tried first, by the catalog name "Контрагенты" and then
        // "КонтрагентыКонтакты"; its table must also exist in the database.
        var cpObj = meta.FindObject("Reference", "Контрагенты") ?? meta.FindObject("Reference", "КонтрагентыКонтакты");
        if (cpObj != null && db.Tables.TryGetValue(cpObj.Physical, out var objTable))
        {
            cpNum = cpObj.Num;
            cpTable = objTable;
            innF = InnFieldByAttr(meta, cpObj.Uuid, objTable) ?? DetectInnField(objTable);
        }

        if (cpTable == null)
        {
            // Fallback: value types in order of decreasing count. The first type with an existing
            // _ReferenceN table and a detectable INN column wins. Example: tallies {12: 900, 45:
            // 300} try _Reference12 first and move to _Reference45 only if 12 has no table or no
            // INN field.
            foreach (var (num, _) in tally.OrderByDescending(kv => kv.Value))
            {
                // Type numbers of zero or below are skipped.
                if (num <= 0 || !db.Tables.TryGetValue("_Reference" + num, out var t)) continue;
                var uuid = meta.ByPhysical("_Reference" + num)?.Uuid;
                var f = (uuid != null ? InnFieldByAttr(meta, uuid, t) : null) ?? DetectInnField(t);
                if (f == null) continue;
                cpNum = num;
                cpTable = t;
                innF = f;
                break;
            }
        }

        if (cpTable == null)
            throw new InvalidDataException("справочник Контрагенты не разрешён (нет ИНН-поля среди субконто счетов 40/60)");

        var cpById = new Dictionary<string, (string name, string inn)>();
        foreach (var r in cpTable.Rows())
        {
            if (r.IsEmpty) continue;
            var id = Hex(r.GetRawBytes("_IDRREF"));
            if (id.Length != 32) continue;
            var name = r.GetString("_DESCRIPTION") ?? "";
            // The INN is trimmed, while the description is kept as read.
            var inn = (r.GetString(innF!) ?? "").Trim();
            cpById[id] = (name, inn);
        }
        return new Cp { CpTableNum = cpNum, EdIndex = edIndex, CpById = cpById };
    }

    /// <summary>
    /// Attribute names are tried in the listed order, and the first whose "_Fld"+number column
    /// exists in the table wins. A metadata lookup that throws is ignored and treated as no match.
    /// </summary>
    private static string? InnFieldByAttr(ConfigMeta meta, string uuid, IOneCTable t)
    {
        try
        {
            var attr = meta.AttrFields(uuid);
            foreach (var nm in new[] { "ИНН", "СТИР", "INN" })
                if (attr.TryGetValue(nm, out var n) && t.Fields.ContainsKey("_Fld" + n))
                    return "_Fld" + n;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Same lookup as InnFieldByAttr, for the personal identification attribute under its listed
    /// names.
    /// </summary>
    private static string? PinflFieldByAttr(ConfigMeta meta, string uuid, IOneCTable t)
    {
        try
        {
            var attr = meta.AttrFields(uuid);
            foreach (var nm in new[] { "ПИНФЛ", "ЖШШИР", "JSHSHIR", "PINFL" })
                if (attr.TryGetValue(nm, out var n) && t.Fields.ContainsKey("_Fld" + n))
                    return "_Fld" + n;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Returns a new reader outside the cache, which the caller owns and disposes.
    /// </summary>
    private static OneCdReader Open(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("файл базы .1CD не найден: " + path);
        return new OneCdReader(path);
    }

    /// <summary>Метка типа документа-регистратора</summary>
    private static string DocLabel(Env env, int recTref)
    {
        // Uses the metadata label for the recorder type, or "Документ #N" when the label is empty.
        var s = env.Meta().DocTypeLabel(recTref);
        return s.Length > 0 ? s : "Документ #" + recTref;
    }

    /// <summary>
    /// Разворот реквизита-ссылки: ссылка объекта в src-таблице (32 hex) → представление значения реквизита
    /// attrName по общему словарю представлений.
    /// </summary>
    private static Dictionary<string, string> ResolveRefAttr(Env env, string objUuid,
        IOneCTable srcTable, string attrName)
    {
        var emap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An attribute absent from the metadata, or a "_FLD{n}RREF" column absent from the table,
        // gives an empty map.
        if (!env.Meta().AttrFields(objUuid).TryGetValue(attrName, out var n)) return emap;
        var col = "_FLD" + n + "RREF";
        if (!srcTable.Fields.ContainsKey(col)) return emap;
        var representations = env.GlobalRepr();
        foreach (var r in srcTable.Rows())
        {
            if (r.IsEmpty) continue;
            var keyRef = Hex(r.GetRawBytes("_IDRREF"));
            if (keyRef.Length != 32) continue;
            var v = Hex(r.GetRawBytes(col));
            if (v.Length != 32) v = null;
            // Only objects whose attribute ref has a non-empty name in GlobalRepr get an entry;
            // the others are left out.
            if (v is not null && representations.TryGetValue(v, out var nm) && nm.Length > 0)
                emap[keyRef] = nm;
        }

        return emap;
    }


    /// <summary>
    /// Имя столбца-ссылки _FldNRREF для первого из реквизитов names, который есть в таблице; иначе null.
    /// </summary>
    private static string? RefCol(IOneCTable t, IReadOnlyDictionary<string, int> attr, params string[] names)
    {
        // Names are tried in order, so the first listed attribute that has a column wins even when
        // later ones also exist.
        foreach (var nm in names)
            if (attr.TryGetValue(nm, out var n) && t.Fields.ContainsKey("_Fld" + n + "RREF"))
                return "_Fld" + n + "RREF";
        return null;
    }


    /// <summary>
    /// Столбец "_Fld{n}{suffix}" таблицы t для первого из реквизитов names (по парам имя → номер,
    /// где имена повторяются у шапки и табличных частей); "" — ни одного нет.
    /// </summary>
    private static string FindFldCol(IOneCTable t, IReadOnlyList<(string Name, int Num)> pairs, string suffix, params string[] names)
    {
        // The outer loop over names makes their order the priority; for one name, the first
        // matching pair wins. Names compare ignoring case.
        foreach (var nm in names)
            foreach (var (name, num) in pairs)
                if (name.Equals(nm, StringComparison.OrdinalIgnoreCase) && t.Fields.ContainsKey("_Fld" + num + suffix))
                    return "_Fld" + num + suffix;
        return "";
    }

    /// <summary>
    /// ФизическоеЛицо → (Должность, Подразделение) по последней по периоду записи регистра
    /// РаботникиОрганизаций для сотрудников справочника СотрудникиОрганизаций.
    /// </summary>
    private static Dictionary<string, (string pos, string dept)> BuildEmployeePosDept(Env env)
    {
        var map = new Dictionary<string, (string pos, string dept)>(StringComparer.OrdinalIgnoreCase);
        var meta = env.Meta();
        var src = env.Db;
        var emp = meta.FindObject("Reference", "СотрудникиОрганизаций");
        var reg = meta.FindObject("InfoRg", "РаботникиОрганизаций");
        // Both the catalog and the register must exist in the metadata and in the database, and
        // the register needs a period column; otherwise the map is empty.
        if (emp is null || reg is null) return map;
        if (!src.Tables.TryGetValue(emp.Physical, out var et) ||
            !src.Tables.TryGetValue(reg.Physical, out var rt)) return map;
        if (!rt.Fields.ContainsKey("_PERIOD")) return map;
        var ea = meta.AttrFields(emp.Uuid);
        var ra = meta.AttrFields(reg.Uuid);
        var epFld = RefCol(et, ea, "Физлицо", "ФизическоеЛицо");
        var rEmp = RefCol(rt, ra, "Сотрудник");
        var rPos = RefCol(rt, ra, "Должность");
        var rDep = RefCol(rt, ra, "ПодразделениеОрганизации", "Подразделение");
        // Without the employee's person column or the register's employee column nothing can be
        // linked. Missing position or department columns give "" instead.
        if (epFld is null || rEmp is null) return map;
        var epToRep = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in et.Rows())
        {
            if (r.IsEmpty) continue;
            var empId = Hex(r.GetRawBytes("_IDRREF"));
            if (empId.Length != 32) continue;
            // Employee ref → physical person ref; several employees may share one person.
            epToRep[empId] = Hex(r.GetRawBytes(epFld));
        }

        var repByToken = env.GlobalRepr();
        var perEp = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rt.Rows())
        {
            if (r.IsEmpty) continue;
            var emKey = Hex(r.GetRawBytes(rEmp));
            if (!epToRep.TryGetValue(emKey, out var ep) || ep.Length != 32) continue;
            // A missing period counts as the earliest date.
            var per = r.GetDateTime("_PERIOD") ?? DateTime.MinValue;
            // Only a strictly later record replaces the stored one, so among records with the same
            // period the first one read is kept. Keys are persons, so the latest record across all
            // of a person's employees wins. Example: records dated March and January for one
            // person leave March.
            if (perEp.TryGetValue(ep, out var prev) && prev >= per) continue;
            perEp[ep] = per;
            // Position and department refs are named through GlobalRepr; a ref without a name
            // gives "".
            var pos = rPos is not null && repByToken.TryGetValue(Hex(r.GetRawBytes(rPos)), out var pv) ? pv : "";
            var dep = rDep is not null && repByToken.TryGetValue(Hex(r.GetRawBytes(rDep)), out var dv) ? dv : "";
            map[ep] = (pos, dep);
        }

        return map;
    }
}
