/*
 * Builds accounting reports from the register rows of a 1C database opened through GetEnv: a main
 * ledger with opening balances, monthly turnovers and closing balances; subconto turnovers for
 * selected accounts; and an analysis of one account by correspondent account. Each report reads
 * core.Reg.Rows() once. It skips empty and inactive rows, filters by period and turns the debit
 * and credit account references into hex. It adds decimal sums into dictionaries keyed by
 * pipe-joined strings and converts them to double only when building output items. Subconto values
 * come from env.EdRich(), keyed "recorder|line|side", where side 0 is debit and 1 is credit. The
 * other helpers index the _AccRgED table, find the most used subconto table, resolve reference
 * ids, build per-counterparty currency lines and find a split DT/CT resource field.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    // ── Главная книга: остатки на начало года, обороты по месяцам до даты и остатки на конец ──
    public static List<MainLedgerAccItem> MainLedger(string oneCdPath, DateTime to)
    {
        var core = GetEnv(oneCdPath).Core;
        // Missing keys read as 0, so an account that has only turnover still gets an opening
        // balance of 0.
        decimal Get(Dictionary<string, decimal> m, string k) => m.TryGetValue(k, out var v) ? v : 0;
        // Monthly arrays cover January through the month of `to`. For example, `to` on 15 March
        // gives nMonths = 3.
        int year = to.Year; int nMonths = to.Month;
        // Creates and stores a zeroed array on first use, so the caller can add straight into a
        // month slot.
        decimal[] Arr(Dictionary<string, decimal[]> d, string k) { if (!d.TryGetValue(k, out var a)) { a = new decimal[nMonths]; d[k] = a; } return a; }
        // An account with no turnover on one side still gets an array of nMonths zeros, so both
        // monthly arrays always have the same length.
        double[] MArr(Dictionary<string, decimal[]> m, string k) => m.TryGetValue(k, out var a) ? a.Select(x => (double)x).ToArray() : new double[nMonths];
        var yearStart = new DateTime(year, 1, 1);
        // Used as an exclusive upper bound, so postings at any time on the day of `to` are
        // included.
        var dayAfterTo = to.Date.AddDays(1);
        // An account reference is accepted only when it is 32 hex characters, differs from this
        // all-zero string and exists in the chart (see dtOk and ctOk).
        var zeroGuid = new string('0', 32);
        var open = new Dictionary<string, decimal>(); var tDt = new Dictionary<string, decimal>(); var tCt = new Dictionary<string, decimal>();
        var tDtM = new Dictionary<string, decimal[]>(); var tCtM = new Dictionary<string, decimal[]>();
        foreach (var r in core.Reg.Rows())
        {
            if (r.IsEmpty) continue;
            if (r.GetBool("_ACTIVE") == false) continue;
            var p = r.GetDateTime(core.PeriodF); if (p is null) continue;
            // Rows before 1 January of `to`'s year feed the opening balance. Rows from then
            // through the end of `to` feed turnover. Later rows are skipped.
            bool isOpen = p.Value < yearStart; bool isTurn = p.Value >= yearStart && p.Value < dayAfterTo; if (!isOpen && !isTurn) continue;
            var dt = Hex(r.GetRawBytes("_ACCOUNTDTRREF")); var ct = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            bool dtOk = dt.Length == 32 && dt != zeroGuid && core.AccById.ContainsKey(dt);
            bool ctOk = ct.Length == 32 && ct != zeroGuid && core.AccById.ContainsKey(ct);
            decimal v = r.GetNumeric(core.SumF);
            // Opening balances are kept as one signed net-debit figure. For example, a debit of
            // 100 and a credit of 40 on the same account before yearStart give 60.
            if (isOpen) { if (dtOk) Acc(open, dt, v); if (ctOk) Acc(open, ct, -v); continue; }
            // Turnover rows lie between yearStart and the end of `to`, so the month index is
            // normally in 0..nMonths-1. The check drops any row outside that range.
            int mi = p.Value.Month - 1; if (mi < 0 || mi >= nMonths) continue;
            // Debit and credit turnovers are kept as positive totals in separate maps, each with
            // its per-month array.
            if (dtOk) { Acc(tDt, dt, v); Arr(tDtM, dt)[mi] += v; }
            if (ctOk) { Acc(tCt, ct, v); Arr(tCtM, ct)[mi] += v; }
        }
        var keys = new HashSet<string>();
        // Takes the union of accounts that appear in any of the three maps.
        foreach (var d in new[] { open, tDt, tCt }) foreach (var k in d.Keys) keys.Add(k);
        var items = new List<MainLedgerAccItem>();
        foreach (var key in keys)
        {
            var (code, name, offBalance, order) = core.AccById[key];
            // Closing balance is opening plus debit minus credit. For example, o = 60, dD = 30 and
            // dC = 50 give b = 40.
            decimal o = Get(open, key), dD = Get(tDt, key), dC = Get(tCt, key); decimal b = o + dD - dC;
            if (o == 0 && dD == 0 && dC == 0 && b == 0) continue;
            // Split uses the account's `order` value to divide each signed balance into its debit
            // and credit columns.
            var (oD, oC) = Split(o, order); var (bD, bC) = Split(b, order);
            items.Add(new MainLedgerAccItem(code, name, offBalance, (double)oD, (double)oC, (double)dD, (double)dC, (double)bD, (double)bC, MArr(tDtM, key), MArr(tCtM, key)));
        }
        // Ordinal sort, so codes are ordered character by character, not by culture rules.
        return items.OrderBy(r => r.code, StringComparer.Ordinal).ToList();
    }

    // ── Обороты по счёту с разбивкой по субконто (до 2 уровней): дт/кт-сумма по каждой паре субконто-счёта ──
    public static List<SubcontoItem> SubcontoTurnovers(string oneCdPath, DateTime from, DateTime to, string[] prefixes = null)
    {
        var env = GetEnv(oneCdPath);
        var core = env.Core; var edRich = env.EdRich(); var extDim = env.ExtDim(); var repr = env.Repr();
        var dayAfterTo = to.Date.AddDays(1);
        // Used below to skip rows whose recorder, identified by type number and reference, is in
        // this set.
        var abandoned = env.Abandoned();
        // Without `prefixes` the settlement accounts (SettlePrefixes) are taken. An account is
        // selected when its code starts with any of the given prefixes.
        var acc2num = core.AccById.Where(kv => (prefixes ?? SettlePrefixes).Any(kv.Value.Code.StartsWith)).ToDictionary(kv => kv.Key, kv => kv.Value.Code);
        var code2name = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in core.AccById) if (acc2num.ContainsKey(kv.Key)) code2name[kv.Value.Code] = kv.Value.Item2;
        // Keyed by account code, not id, so accounts that share a code are merged. The key adds
        // the level-1 and level-2 subconto ids.
        var agg = new Dictionary<string, (int num1, int num2, decimal dr, decimal cr)>();
        foreach (var r in core.Reg.Rows())
        {
            if (r.IsEmpty) continue;
            if (r.GetBool("_ACTIVE") == false) continue;
            var p = r.GetDateTime(core.PeriodF); if (p is null || p.Value < from || p.Value >= dayAfterTo) continue;
            // Be4 turns the recorder type bytes into the number that Is checks together with the
            // hex reference.
            var rref = Hex(r.GetRawBytes("_RECORDERRREF")); if (abandoned.Is(Be4(r.GetRawBytes("_RECORDERTREF")), rref)) continue;
            int ln = (int)r.GetNumeric("_LINENO");
            string dt = Hex(r.GetRawBytes("_ACCOUNTDTRREF")), ct = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            bool dtOn = acc2num.ContainsKey(dt), ctOn = acc2num.ContainsKey(ct);
            if (!dtOn && !ctOn) continue;
            // Suffix 0 looks up the debit side's subconto entry and 1 the credit side's. When
            // nothing is found, the entry is left null for PickSubconto.
            edRich.TryGetValue(rref + "|" + ln + "|0", out var dE);
            edRich.TryGetValue(rref + "|" + ln + "|1", out var cE);
            decimal cs = r.GetNumeric(core.SumF);
            // Each selected side is handled on its own. A posting between two selected accounts
            // adds to dr under the debit account and to cr under the credit account.
            foreach (var side in new[] { true, false })
            {
                if (side ? !dtOn : !ctOn) continue;
                string anc = side ? dt : ct; var ent = side ? dE : cE;
                // A side with no level-1 subconto contributes nothing.
                var s1 = PickSubconto(extDim, anc, 1, ent); if (s1 is null) continue;
                // A missing level 2 becomes "" in the key, so such postings group under the
                // level-1 value alone.
                var s2 = PickSubconto(extDim, anc, 2, ent); string d2 = s2?.Item2 ?? "";
                string ck = acc2num[anc] + "|" + s1.Value.Item2 + "|" + d2;
                var cur = agg.TryGetValue(ck, out var c) ? c : default;
                // Table numbers are overwritten by the latest posting. num2 is kept when this
                // posting has no level 2.
                cur.num1 = s1.Value.Item1; if (s2 is not null) cur.num2 = s2.Value.Item1;
                if (side) cur.dr += cs; else cur.cr += cs;
                agg[ck] = cur;
            }
        }
        var big = new List<SubcontoItem>();
        foreach (var kv in agg)
        {
            // Keys always have three parts, because a missing level 2 is stored as "".
            var parts = kv.Key.Split('|'); string code = parts[0]; string id1 = parts[1]; string id2 = parts.Length > 2 ? parts[2] : "";
            var (_, _, drs, crs) = kv.Value;
            if (drs == 0 && crs == 0) continue;
            string sa1 = repr.Get(kv.Value.num1, id1).Item1;
            // Only a 32-character id is resolved, so an empty level 2 gives an empty name and no
            // GUID.
            string sa2 = id2.Length == 32 ? repr.Get(kv.Value.num2, id2).Item1 : "";
            big.Add(new SubcontoItem(code, RefToGuid(id1), sa1, id2.Length == 32 ? RefToGuid(id2) : "", sa2, (double)drs, (double)crs, code2name.TryGetValue(code, out var cn) ? cn : ""));
        }
        // Sorted by the absolute debit total plus the absolute credit total, largest first.
        return big.OrderByDescending(x => Math.Abs(x.drKopeks) + Math.Abs(x.crKopeks)).ToList();
    }

    // ── Анализ по счёту: обороты по счёту с разбивкой по субконто (до 2 уровней) ──
    public static List<AccAnItem> AccountAnalysisEd(string oneCdPath, DateTime from, DateTime to, string account)
    {
        var env = GetEnv(oneCdPath);
        var core = env.Core; var edRich = env.EdRich(); var extDim = env.ExtDim(); var repr = env.Repr();
        var dayAfterTo = to.Date.AddDays(1);
        // The code "00.00.00" selects every account in the chart.
        var anyAcc = account == "00.00.00";
        var sel = core.AccById.Where(kv => anyAcc || kv.Value.Code == account).Select(kv => kv.Key).ToHashSet();
        if (sel.Count == 0) return new List<AccAnItem>();   // счёта нет в плане → 0 строк
        var acc = new Dictionary<string, (int a1, int a2, decimal sum)>();
        foreach (var r in core.Reg.Rows())
        {
            if (r.IsEmpty) continue;
            if (r.GetBool("_ACTIVE") == false) continue;
            var p = r.GetDateTime(core.PeriodF); if (p is null || p.Value < from || p.Value >= dayAfterTo) continue;
            string dt = Hex(r.GetRawBytes("_ACCOUNTDTRREF")), ct = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            // Only rows touching a selected account are analysed. Rows with a zero sum are dropped
            // next.
            bool dM = sel.Contains(dt), cM = sel.Contains(ct); if (!dM && !cM) continue;
            decimal cs = r.GetNumeric(core.SumF); if (cs == 0) continue;
            string rref = Hex(r.GetRawBytes("_RECORDERRREF")); int ln = (int)r.GetNumeric("_LINENO");
            // When both sides are selected, for example with "00.00.00", the row is recorded
            // twice: once under "dt" and once under "kt".
            if (dM) AddAnalysisSide(core, edRich, extDim, acc, true, dt, ct, cs, rref, ln);
            if (cM) AddAnalysisSide(core, edRich, extDim, acc, false, dt, ct, cs, rref, ln);
        }
        var items = new List<AccAnItem>();
        foreach (var kv in acc)
        {
            var (a1, a2, s) = kv.Value; if (s == 0) continue;
            // Key parts are: side ("dt" or "kt"), correspondent account id, subconto 1 id and
            // subconto 2 id. Either subconto id may be "".
            var p = kv.Key.Split('|');
            var (an, na, _, _) = core.AccById[p[1]]; string side1 = p[2].Length == 32 ? repr.Get(a1, p[2]).Item1 : "";
            // Both subconto names are joined with " · ". For example, "A" and "B" give "A · B". An
            // empty name is left out without a separator.
            if (p[3].Length == 32) { var sd = repr.Get(a2, p[3]).Item1; if (sd.Length > 0) side1 = side1.Length > 0 ? side1 + " · " + sd : sd; }
            items.Add(new AccAnItem(p[0], an, na, side1, (double)s));
        }
        // Sorted by side, then by correspondent code, then by absolute sum, largest first.
        return items.OrderBy(x => x.side, StringComparer.Ordinal).ThenBy(x => x.corr, StringComparer.Ordinal).ThenByDescending(x => Math.Abs(x.sum)).ToList();
    }

    /// <summary>
    /// One side of a posting for AccountAnalysisEd: the turnover goes under the key
    /// "dt|kt" + correspondent account id + the side's subconto 1 and 2, with their table numbers.
    /// A correspondent account missing from the chart is left out.
    /// </summary>
    private static void AddAnalysisSide(Core core, Dictionary<string, List<(int dim, string name, string valueId)>> edRich,
        Dictionary<string, Dictionary<int, string>> extDim, Dictionary<string, (int a1, int a2, decimal sum)> acc,
        bool isDebit, string dt, string ct, decimal sum, string rref, int ln)
    {
        // `own` supplies the subconto; `corr` is the other side's account and becomes part of the
        // key.
        var own = isDebit ? dt : ct; var corr = isDebit ? ct : dt;
        if (!core.AccById.ContainsKey(corr)) return;
        edRich.TryGetValue(rref + "|" + ln + "|" + (isDebit ? 0 : 1), out var ds);
        var s1 = PickSubconto(extDim, own, 1, ds); var s2 = PickSubconto(extDim, own, 2, ds);
        var key = (isDebit ? "dt" : "kt") + "|" + corr + "|" + (s1?.Item2 ?? "") + "|" + (s2?.Item2 ?? "");
        acc.TryGetValue(key, out var a);
        // When a level is absent, its key part is "" and the table number stored earlier under the
        // same key is kept.
        acc[key] = (s1?.Item1 ?? a.a1, s2?.Item1 ?? a.a2, a.sum + sum);
    }

    // ── Внутренние помощники ──
    private static void Acc<TK>(Dictionary<TK, decimal> d, TK k, decimal v) where TK : notnull
    {
        // A missing key yields 0, so the first add simply stores v.
        d.TryGetValue(k, out var cur);
        d[k] = cur + v;
    }

    private static IOneCTable FindEdTable(IOneCSource db, Core core)
    {
        // First finds the metadata entry of the register being read. Its subconto table is the
        // AccRgED entry with the same Uuid, used only if that table exists and passes
        // IsAccountingRegister.
        var reg = core.Entries.FirstOrDefault(e => e.Kind.Equals("AccRg", StringComparison.OrdinalIgnoreCase) && e.Physical.Equals(core.Reg.Name, StringComparison.OrdinalIgnoreCase));
        if (reg != null)
        {
            var ed = core.Entries.FirstOrDefault(e => e.Kind.Equals("AccRgED", StringComparison.OrdinalIgnoreCase) && e.Uuid == reg.Uuid);
            if (ed != null && db.Tables.TryGetValue(ed.Physical, out var t) && IsAccountingRegister(t)) return t;
        }
        // Otherwise falls back to the first table named _AccRgED followed by digits that passes
        // IsAccountingRegister. If none is found, it throws InvalidDataException.
        return db.Tables.Values.FirstOrDefault(t => Regex.IsMatch(t.Name, @"^_AccRgED\d+$", RegexOptions.IgnoreCase) && IsAccountingRegister(t))
               ?? throw new InvalidDataException("таблица субконто регистра (_AccRgED*) не найдена");
    }

    private static Dictionary<string, List<(int t, string d)>> BuildEdIndex(IOneCSource db, Core core)
    {
        var tbl = FindEdTable(db, core);
        // Takes the first field containing VALUE and ending in RTREF as the value type, and one
        // ending in RRREF as the value reference. Default names are used when no field matches.
        var ref0 = tbl.Fields.Keys.FirstOrDefault(k => k.Contains("VALUE", StringComparison.OrdinalIgnoreCase) && k.EndsWith("RTREF", StringComparison.OrdinalIgnoreCase)) ?? "_VALUE_RTREF";
        var ref1 = tbl.Fields.Keys.FirstOrDefault(k => k.Contains("VALUE", StringComparison.OrdinalIgnoreCase) && k.EndsWith("RRREF", StringComparison.OrdinalIgnoreCase)) ?? "_VALUE_RRREF";
        // Initial capacity of 1,048,576 entries.
        var d = new Dictionary<string, List<(int, string)>>(1 << 20);
        foreach (var r in tbl.Rows())
        {
            if (r.IsEmpty) continue;
            var rref = Hex(r.GetRawBytes("_RECORDERRREF"));
            int ln = (int)r.GetNumeric("_LINENO"), corr = (int)r.GetNumeric("_CORRESPOND");
            // Same "recorder|line|side" key form used for subconto lookups. Each key collects
            // every value row of that posting side.
            var key = rref + "|" + ln + "|" + corr;
            if (!d.TryGetValue(key, out var l)) { l = new(); d[key] = l; }
            l.Add((Be4(r.GetRawBytes(ref0)), Hex(r.GetRawBytes(ref1))));
        }
        return d;
    }

    private static int DominantSubkontoTable(Core core, Dictionary<string, List<(int t, string d)>> ed, string[] prefixes)
    {
        var tally = new Dictionary<int, long>();
        foreach (var r in core.Reg.Rows())
        {
            if (r.IsEmpty) continue;
            var rref = Hex(r.GetRawBytes("_RECORDERRREF")); int ln = (int)r.GetNumeric("_LINENO");
            Tally(Hex(r.GetRawBytes("_ACCOUNTDTRREF")), 0); Tally(Hex(r.GetRawBytes("_ACCOUNTCTRREF")), 1);
            void Tally(string acc, int corr)
            {
                if (!core.AccById.TryGetValue(acc, out var a) || !prefixes.Any(a.Code.StartsWith)) return;
                if (!ed.TryGetValue(rref + "|" + ln + "|" + corr, out var entry)) return;
                // Counts one hit for each subconto value with a positive table number, on each
                // side whose account matches a prefix. Inactive rows are not filtered here.
                foreach (var (t, d) in entry) if (t > 0) tally[t] = tally.GetValueOrDefault(t) + 1;
            }
        }
        // Returns the most frequent table number, or 0 when nothing was counted.
        return tally.Count == 0 ? 0 : tally.OrderByDescending(kv => kv.Value).First().Key;
    }

    private static string ResolveRefId(IOneCSource db, int num, string key)
    {
        key = key.Trim();
        // A key that parses as a GUID is converted with GuidToRef, without any table lookup.
        if (Guid.TryParse(key, out _)) return GuidToRef(key);
        if (num <= 0 || !db.Tables.TryGetValue("_Reference" + num, out var t) || !t.Fields.ContainsKey("_DESCRIPTION")) return "";
        // Otherwise returns the hex _IDRREF of the first row in _Reference{num} whose trimmed
        // description equals the key. It returns "" when num is not positive, the table or
        // _DESCRIPTION field is missing, or nothing matches.
        foreach (var r in t.Rows()) if (!r.IsEmpty && (r.GetString("_DESCRIPTION") ?? "").Trim() == key) return Hex(r.GetRawBytes("_IDRREF"));
        return "";
    }

    private static Dictionary<string, List<CpCurLine>> BuildCpCurMap(Dictionary<string, decimal> openFx, Dictionary<string, decimal> tDtFx, Dictionary<string, decimal> tCtFx, Dictionary<string, string> curNames)
    {
        var all = new HashSet<string>();
        foreach (var d in new[] { openFx, tDtFx, tCtFx }) foreach (var k in d.Keys) all.Add(k);
        var res = new Dictionary<string, List<CpCurLine>>();
        foreach (var key in all)
        {
            // Keys have the form "counterparty|currency-reference". Anything without a separator is
            // ignored.
            int i = key.IndexOf('|'); if (i < 0) continue;
            string cpId = key[..i], curRef = key[(i + 1)..];
            // Skips keys whose currency reference is not 32 characters or has no non-empty name in
            // curNames.
            if (curRef.Length != 32 || !curNames.TryGetValue(curRef, out var nm) || string.IsNullOrEmpty(nm)) continue;
            // Currencies whose name matches this case-insensitive pattern get no line.
            if (Regex.IsMatch(nm, @"сум|so'?m|uzs", RegexOptions.IgnoreCase)) continue;
            openFx.TryGetValue(key, out var o); tDtFx.TryGetValue(key, out var dt); tCtFx.TryGetValue(key, out var ct);
            // Balance is opening plus debit minus credit, as in MainLedger.
            decimal b = o + dt - ct;
            if (o == 0 && dt == 0 && ct == 0 && b == 0) continue;
            if (!res.TryGetValue(cpId, out var l)) { l = new(); res[cpId] = l; }
            l.Add(new CpCurLine(nm, (double)o, (double)dt, (double)ct, (double)b));
        }
        // Each counterparty's lines are ordered by currency name, ordinal.
        foreach (var l in res.Values) l.Sort((a, b) => string.CompareOrdinal(a.currency, b.currency));
        return res;
    }

    // Ресурсная пара (имя без суффикса DT/CT) заданной точности.
    private static string ResolveSplitResource(IOneCTable reg, int precision)
    {
        // Looks only at numeric fields of the requested precision whose names end in DT. For
        // example, SUMDT returns "SUM" if SUMCT also exists. It returns null when no field has a
        // matching CT pair.
        foreach (var dt in reg.Fields.Values.Where(f => f.Type == "N" && Regex.IsMatch(f.Name, @"DT$", RegexOptions.IgnoreCase) && f.Precision == precision))
        {
            var baseName = Regex.Replace(dt.Name, @"DT$", "", RegexOptions.IgnoreCase);
            if (reg.Fields.ContainsKey(baseName + "CT")) return baseName;
        }
        return null;
    }
}
