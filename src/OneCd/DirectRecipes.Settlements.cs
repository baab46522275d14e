/*
 * Builds settlement and cash reports from the rows of core.Reg, which env.Core exposes for the
 * given path. Each report loops over those rows, skips empty rows, rows whose _ACTIVE flag is
 * false and rows past the end of the to date, then adds each sum into dictionaries keyed by month,
 * by counterparty id or by counterparty and day. MonthlySeries and AgingLots scan the rows
 * themselves, and Aging reads balances at four cut-off dates through DebtorsNetByCp. AccountOsv
 * and CpTurnovers only choose target accounts and hand them to OsvByCounterparty, which passes the
 * debit and credit side of each posting to AddOsvSide and collects the totals in one OsvTotals.
 * ReconAct lists the postings of a single counterparty in date order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    /// <summary>
    /// Returns one MonthCashItem per calendar month, from the month months-1 before to's month
    /// through to's month, with that month's inflow and outflow on money accounts and the running
    /// balance at its end.
    /// </summary>
    public static List<MonthCashItem> MonthlySeries(string oneCdPath, DateTime to, int months)
    {
        // TryGetValue leaves current at 0 for a missing key, so the first Add for a month just
        // stores value.
        static void Add(Dictionary<string, decimal> map, string key, decimal value)
        {
            map.TryGetValue(key, out var current);
            map[key] = current + value;
        }

        var env = GetEnv(oneCdPath);
        var core = env.Core;

        // With months = 3 and to in month M, start is the first day of month M-2. With months of 0
        // or less, start falls after to and the result is empty.
        var start = new DateTime(to.Year, to.Month, 1).AddMonths(-(months - 1));
        // The bound is exclusive and set to the next midnight, so postings at any time on the to
        // date are included.
        var upperExcl = to.Date.AddDays(1);
        var net = new Dictionary<string, decimal>();
        var inflow = new Dictionary<string, decimal>();
        var outflow = new Dictionary<string, decimal>();

        // Rows before start still go into net so that the opening balance can be derived; only
        // rows from start onward feed inflow and outflow.
        foreach (IOneCRow row in core.Reg.Rows())
        {
            if (row.IsEmpty) continue;
            // A row with no _ACTIVE value counts as active.
            if (!row.GetBool("_ACTIVE").GetValueOrDefault(true)) continue;

            var period = row.GetDateTime(core.PeriodF);
            if (!period.HasValue || period.Value >= upperExcl) continue;

            var sum = row.GetNumeric(core.SumF);
            // Zero-padded year-month keys sort as strings in the same order as the months they
            // stand for, which the comparison below depends on.
            var month = period.Value.ToString("yyyy-MM");
            var inRange = period.Value >= start;
            var dtAcc = Hex(row.GetRawBytes("_ACCOUNTDTRREF"));
            var ctAcc = Hex(row.GetRawBytes("_ACCOUNTCTRREF"));

            // A posting between two money accounts adds and subtracts the same sum in net, leaving
            // it unchanged, yet it is counted in both inflow and outflow.
            if (core.AccById.TryGetValue(dtAcc, out var dtInfo) && IsMoney(dtInfo.Item1, MoneyPrefixes))
            {
                Add(net, month, sum);
                if (inRange) Add(inflow, month, sum);
            }
            if (core.AccById.TryGetValue(ctAcc, out var ctInfo) && IsMoney(ctInfo.Item1, MoneyPrefixes))
            {
                Add(net, month, -sum);
                if (inRange) Add(outflow, month, sum);
            }
        }

        var startKey = start.ToString("yyyy-MM");
        var balance = 0m;
        // Every month key earlier than start is folded into the opening balance. For example, net
        // deltas of 100 and -30 before start give an opening balance of 70.
        foreach (var kv in net)
        {
            if (string.CompareOrdinal(kv.Key, startKey) < 0)
                balance += kv.Value;
        }

        var result = new List<MonthCashItem>();
        // Months with no postings are still emitted, with zero inflow and outflow and the balance
        // carried over from the month before.
        for (var month = start; month <= to; month = month.AddMonths(1))
        {
            var key = month.ToString("yyyy-MM");
            net.TryGetValue(key, out var delta);
            balance += delta;
            inflow.TryGetValue(key, out var income);
            outflow.TryGetValue(key, out var outcome);
            result.Add(new MonthCashItem(key, (double)income, (double)outcome, (double)balance));
        }
        return result;
    }

    /// <summary>
    /// For each id, returns four balances taken at cut-offs of on, on minus 30, minus 60 and minus
    /// 90 days. Each value is the full balance up to its cut-off, not the amount for one interval.
    /// When credit is true the signs are flipped.
    /// </summary>
    public static List<AgingItem> Aging(string oneCdPath, DateTime on, string[] prefixes, bool credit)
    {
        static decimal Get(Dictionary<string, decimal> map, string key)
        {
            map.TryGetValue(key, out var value);
            return value;
        }

        var env = GetEnv(oneCdPath);
        var core = env.Core;
        var cp = env.Cp();

        var buckets = new Dictionary<string, decimal>[4];
        for (int i = 0; i < 4; i++)
        {
            // The midnight after the day 30*i days before on (exclusive). With i = 2, the whole day
            // 60 days before on is in.
            var upper = on.AddDays(-30 * i).Date.AddDays(1);
            // Each bucket is a separate DebtorsNetByCp call with its own exclusive upper bound.
            buckets[i] = DebtorsNetByCp(core, cp, prefixes, upper, credit);
        }

        // Ids are merged across all four buckets, so an id that is zero at on but had a balance
        // earlier still gets a row. Get returns 0 for any bucket where the id is missing.
        var ids = new HashSet<string>();
        foreach (var bucket in buckets)
        {
            foreach (var id in bucket.Keys)
                ids.Add(id);
        }

        var result = new List<AgingItem>();
        foreach (var id in ids)
        {
            var bal0 = Get(buckets[0], id);
            var bal1 = Get(buckets[1], id);
            var bal2 = Get(buckets[2], id);
            var bal3 = Get(buckets[3], id);
            // Rows are dropped only when all four balances are zero.
            if (bal0 != 0m || bal1 != 0m || bal2 != 0m || bal3 != 0m)
            {
                // An id missing from CpById falls back to the raw id as its name and an empty
                // second value.
                var (name, inn) = cp.CpById.TryGetValue(id, out var info) ? info : (id, "");
                result.Add(new AgingItem(RefToGuid(id), name, inn, (double)bal0, (double)bal1, (double)bal2, (double)bal3));
            }
        }

        // The largest current balance comes first.
        return result.OrderByDescending(r => r.bal0).ToList();
    }

    /// <summary>
    /// Sums debit and credit amounts per counterparty and posting day for accounts whose code
    /// starts with one of the prefixes (DebtorPrefixes when null), counting only postings dated
    /// from from through the end of the to date.
    /// </summary>
    public static List<AgingLotItem> AgingLots(string oneCdPath, DateTime from, DateTime to, string[] prefixes = null)
    {
        var accountPrefixes = prefixes ?? DebtorPrefixes;
        var env = GetEnv(oneCdPath);
        var core = env.Core;
        var extDim = env.ExtDim();
        var edRich = env.EdRich();
        var upperExcl = to.Date.AddDays(1);
        var lots = new Dictionary<string, (string cp, string date, decimal dt, decimal ct)>();

        foreach (IOneCRow row in core.Reg.Rows())
        {
            if (row.IsEmpty) continue;
            if (!row.GetBool("_ACTIVE").GetValueOrDefault(true)) continue;

            var period = row.GetDateTime(core.PeriodF);
            if (!period.HasValue || period.Value < from || period.Value >= upperExcl) continue;

            var sum = row.GetNumeric(core.SumF);
            // Zero sums cannot change any lot, so they are skipped before any lookups.
            if (sum == 0m) continue;

            var rref = Hex(row.GetRawBytes("_RECORDERRREF"));
            var lineNo = (int)row.GetNumeric("_LINENO");
            var date = period.Value.ToString("yyyy-MM-dd");

            // Side 0 is the debit account and side 1 the credit account. A posting whose two
            // accounts both match is counted on each side.
            for (int side = 0; side < 2; side++)
            {
                var acc = Hex(row.GetRawBytes(side == 0 ? "_ACCOUNTDTRREF" : "_ACCOUNTCTRREF"));
                // Only account references with a Hex form exactly 32 characters long are looked
                // up.
                if (acc.Length != 32
                    || !core.AccById.TryGetValue(acc, out var info)
                    || !accountPrefixes.Any(p => info.Item1.StartsWith(p, StringComparison.Ordinal)))
                    continue;

                // The key has the form recorder|line|side. When it is absent, lines stays null and
                // is passed on as null.
                edRich.TryGetValue(rref + "|" + lineNo.ToString() + "|" + side.ToString(), out var lines);
                var cpId = ResolveLotCp(acc, lines, extDim);
                // Amounts with no resolved counterparty are dropped.
                if (cpId == null) continue;

                var key = cpId + "|" + date;
                // A missing key yields a default tuple with zero amounts. Because the tuple is a
                // value type, the changes only take effect once it is written back below.
                lots.TryGetValue(key, out var lot);
                lot.cp = cpId;
                lot.date = date;
                if (side == 0)
                    lot.dt += sum;
                else
                    lot.ct += sum;
                lots[key] = lot;
            }
        }

        // The yyyy-MM-dd strings sort chronologically under ordinal comparison. A lot whose debit
        // and credit totals both come to zero is left out.
        return lots.Values
            .Where(v => v.dt != 0m || v.ct != 0m)
            .Select(v => new AgingLotItem(RefToGuid(v.cp), v.date, (double)v.dt, (double)v.ct))
            .OrderBy(x => x.date, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// AccumulateRegister fills byKey with (counterparty id, amount) pairs up to upperExcl. These
    /// are summed per counterparty id and negated when credit is set.
    /// </summary>
    private static Dictionary<string, decimal> DebtorsNetByCp(Core core, Cp cp, string[] prefixes, DateTime upperExcl, bool credit)
    {
        var byKey = new Dictionary<string, (string, decimal)>();
        AccumulateRegister(core, cp, cp.EdIndex, prefixes, upperExcl, byKey);

        var result = new Dictionary<string, decimal>();
        foreach (var (cpId, amount) in byKey.Values)
        {
            result.TryGetValue(cpId, out var current);
            result[cpId] = current + (credit ? -amount : amount);
        }
        return result;
    }

    /// <summary>
    /// Accounts whose code equals account are taken together with their descendants from
    /// BuildParent. Only when no code matches exactly is every account whose code starts with
    /// account used. Passing -1 keeps subconto values from every catalog.
    /// </summary>
    public static List<CpTurnItem> AccountOsv(string oneCdPath, DateTime from, DateTime to, string account)
    {
        var env = GetEnv(oneCdPath);
        var core = env.Core;
        var parent = BuildParent(core);

        var exact = core.AccById
            .Where(kv => IsOsvAccount(kv, account))
            .Select(kv => kv.Key)
            .ToHashSet();
        var targets = exact.Count > 0
            ? WithDescendants(exact, parent)
            : core.AccById
                .Where(kv => IsOsvAccountPrefix(kv, account))
                .Select(kv => kv.Key)
                .ToHashSet();
        return OsvByCounterparty(env, from, to, targets, -1);
    }

    /// <summary>
    /// Сальдо и обороты счетов targets в разрезе первого субконто (AccountOsv, CpTurnovers);
    /// catalog ≥ 0 оставляет только значения этого справочника.
    /// </summary>
    private static List<CpTurnItem> OsvByCounterparty(Env env, DateTime from, DateTime to, HashSet<string> targets, int catalog)
    {
        // Returns 0 for a missing key.
        static decimal Get(Dictionary<string, decimal> map, string key)
        {
            map.TryGetValue(key, out var value);
            return value;
        }

        var db = env.Db;
        var core = env.Core;
        // One OsvTotals collects every dictionary that the row loop and AddOsvSide fill during
        // this call.
        var totals = new OsvTotals();
        totals.EdRich = BuildEdRich(db, core);
        var extDim = env.ExtDim();
        var repr = new RefRepr(db, env.Meta());
        var upperExcl = to.Date.AddDays(1);
        totals.Targets = targets;

        // Currency amounts are read only when a value resource and both currency fields resolve,
        // and HasCur records that outcome.
        var valueResource = ResolveSplitResource(core.Reg, 2);
        var valueDtField = valueResource != null ? valueResource + "DT" : null;
        var valueCtField = valueResource != null ? valueResource + "CT" : null;
        string curDtField, curCtField;
        Dictionary<string, string> currencyNames;
        if (valueResource == null)
        {
            currencyNames = new Dictionary<string, string>();
            curCtField = null;
            curDtField = null;
        }
        else
        {
            (curDtField, curCtField, currencyNames) = ResolveCurrencyDim(db, core.Reg, valueResource);
        }
        totals.HasCur = valueResource != null && curDtField != null && curCtField != null;

        // Rows before from go into the opening balance and rows from from through to go into
        // turnovers. Later rows are skipped.
        foreach (IOneCRow row in core.Reg.Rows())
        {
            if (row.IsEmpty) continue;
            if (!row.GetBool("_ACTIVE").GetValueOrDefault(true)) continue;

            var period = row.GetDateTime(core.PeriodF);
            if (!period.HasValue || period.Value >= upperExcl) continue;

            // The posting is built once and then passed by ref to both calls, the debit side with
            // slot 0 and the credit side with slot 1.
            var posting = new OsvPosting();
            posting.Before = period.Value < from;
            posting.Sum = row.GetNumeric(core.SumF);
            posting.Rref = Hex(row.GetRawBytes("_RECORDERRREF"));
            posting.LineNo = (int)row.GetNumeric("_LINENO");
            var dtAcc = Hex(row.GetRawBytes("_ACCOUNTDTRREF"));
            var ctAcc = Hex(row.GetRawBytes("_ACCOUNTCTRREF"));
            posting.ValueDt = totals.HasCur ? row.GetNumeric(valueDtField) : 0m;
            posting.ValueCt = totals.HasCur ? row.GetNumeric(valueCtField) : 0m;
            posting.CurDt = totals.HasCur ? Hex(row.GetRawBytes(curDtField)) : "";
            posting.CurCt = totals.HasCur ? Hex(row.GetRawBytes(curCtField)) : "";

            AddOsvSide(totals, extDim, dtAcc, 0, true, ref posting);
            AddOsvSide(totals, extDim, ctAcc, 1, false, ref posting);
        }

        // Every id that has an opening balance or a turnover gets a candidate row.
        var cps = new HashSet<string>();
        foreach (var map in new[] { totals.Open, totals.TurnDt, totals.TurnCt })
        {
            foreach (var key in map.Keys)
                cps.Add(key);
        }

        var currencyMap = BuildCpCurMap(totals.OpenFx, totals.TurnDtFx, totals.TurnCtFx, currencyNames);
        var result = new List<CpTurnItem>();
        foreach (var cpId in cps)
        {
            var open = Get(totals.Open, cpId);
            var turnDt = Get(totals.TurnDt, cpId);
            var turnCt = Get(totals.TurnCt, cpId);
            // For example, open 100, debit 30 and credit 50 give close 80.
            var close = open + turnDt - turnCt;
            if (open != 0m || turnDt != 0m || turnCt != 0m || close != 0m)
            {
                // AddOsvSide records every key it adds to, so this lookup finds each id collected
                // above.
                var (tableNum, refHex) = totals.SubcontoById[cpId];
                // Subconto values of another catalog (contracts, employees, …) are left out.
                if (catalog >= 0 && tableNum != catalog) continue;
                var (name, inn) = repr.Get(tableNum, refHex);
                // currencyLines stays null for an id with no currency entries.
                currencyMap.TryGetValue(cpId, out var currencyLines);
                result.Add(new CpTurnItem(RefToGuid(cpId), name, inn, (double)open, (double)turnDt, (double)turnCt, (double)close, currencyLines));
            }
        }

        // Rows are ordered by total activity, taking the absolute debit turnover plus the absolute
        // credit turnover.
        return result.OrderByDescending(r => Math.Abs(r.turnDt) + Math.Abs(r.turnCt)).ToList();
    }

    /// <summary>
    /// Lists, in date order, the postings between from and the end of to on reconciliation accounts
    /// where exactly one side resolves to the requested counterparty. Rows whose recorder
    /// abandoned.Is reports are excluded.
    /// </summary>
    public static List<ReconItem> ReconAct(string oneCdPath, DateTime from, DateTime to, string cpKey, string[] prefixes = null)
    {
        var env = GetEnv(oneCdPath);
        var abandoned = env.Abandoned();
        var db = env.Db;
        var core = env.Core;
        var cp = env.Cp();
        var edRich = BuildEdRich(db, core);
        var extDim = env.ExtDim();
        var repr = new RefRepr(db, env.Meta());
        var docs = env.Docs();
        var upperExcl = to.Date.AddDays(1);

        // ResolveCpId returns an empty string when nothing matches, which fails the length check
        // and throws.
        var cpId = ResolveCpId(cp, cpKey);
        if (cpId.Length != 32)
            throw new ArgumentException("контрагент «" + cpKey + "» не найден (GUID или ИНН)");

        var accounts = core.AccById
            .Where(kv => IsReconAccount(kv, prefixes))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Item1);

        var lines = new List<(DateTime date, string rref, int lineNo, ReconItem item)>();
        foreach (IOneCRow row in core.Reg.Rows())
        {
            if (row.IsEmpty) continue;
            if (!row.GetBool("_ACTIVE").GetValueOrDefault(true)) continue;

            var period = row.GetDateTime(core.PeriodF);
            if (!period.HasValue || period.Value < from || period.Value >= upperExcl) continue;

            var rref = Hex(row.GetRawBytes("_RECORDERRREF"));
            if (abandoned.Is(Be4(row.GetRawBytes("_RECORDERTREF")), rref)) continue;

            var lineNo = (int)row.GetNumeric("_LINENO");
            var dtAcc = Hex(row.GetRawBytes("_ACCOUNTDTRREF"));
            var ctAcc = Hex(row.GetRawBytes("_ACCOUNTCTRREF"));
            var dtKnown = accounts.ContainsKey(dtAcc);
            var ctKnown = accounts.ContainsKey(ctAcc);
            if (!dtKnown && !ctKnown) continue;

            // Subconto lines are fetched separately for the debit side (0) and the credit side (1)
            // of the same recorder line.
            edRich.TryGetValue(rref + "|" + lineNo.ToString() + "|0", out var dtLines);
            edRich.TryGetValue(rref + "|" + lineNo.ToString() + "|1", out var ctLines);
            var isDt = dtKnown && ReconCp(dtAcc, 0, 1, dtLines, extDim) == cpId;
            var isCt = ctKnown && ReconCp(ctAcc, 1, 1, ctLines, extDim) == cpId;
            if (!isDt && !isCt) continue;
            // A posting with the counterparty on both sides is skipped, so it shows in neither
            // column.
            if (isDt && isCt) continue;

            var sum = row.GetNumeric(core.SumF);
            var docType = Be4(row.GetRawBytes("_RECORDERTREF"));
            var number = docs.Get(docType, rref);
            var label = DocLabel(env, docType);
            // The account code, the dimension and the amount column all come from whichever side
            // matched.
            var accountCode = isDt ? accounts[dtAcc] : accounts[ctAcc];
            var dimRef = ReconDimRef(isDt ? dtAcc : ctAcc, isDt ? dtLines : ctLines, extDim);
            // dimName stays empty when ReconDimRef finds no reference.
            var dimName = dimRef.HasValue ? repr.Get(dimRef.Value.Item1, dimRef.Value.Item2).Item1 : "";

            lines.Add((period.Value, rref, lineNo,
                new ReconItem(period.Value.ToString("yyyy-MM-dd"), label, number, dimName, accountCode,
                    isDt ? (double)sum : 0d, isDt ? 0d : (double)sum)));
        }

        // OrderBy is stable, so lines with the same date keep the order of the register scan.
        return lines.OrderBy(x => x.date).Select(x => x.item).ToList();
    }

    /// <summary>
    /// Tries the key in a fixed order: as a GUID, which is converted with GuidToRef and not checked
    /// against CpById; then as an exact match on the second tuple value; then as a trimmed name.
    /// The first dictionary entry found wins, and an empty string means no match.
    /// </summary>
    private static string ResolveCpId(Cp cp, string key)
    {
        key = key.Trim();
        if (Guid.TryParse(key, out _))
        {
            return GuidToRef(key);
        }

        var byInn = cp.CpById.FirstOrDefault(kv => kv.Value.Item2 == key);
        // FirstOrDefault on the dictionary yields a pair with a null Key when nothing matches.
        if (byInn.Key != null)
            return byInn.Key;

        var byName = cp.CpById.FirstOrDefault(kv => kv.Value.Item1.Trim() == key);
        return byName.Key ?? "";
    }

    /// <summary>
    /// Обороты по контрагентам на расчётных счетах (prefixes, иначе SettlePrefixes): как AccountOsv,
    /// но в строки попадает только первое субконто из справочника контрагентов.
    /// </summary>
    public static List<CpTurnItem> CpTurnovers(string oneCdPath, DateTime from, DateTime to, string[]? prefixes)
    {
        var env = GetEnv(oneCdPath);
        // When prefixes is null, SettlePrefixes is used.
        var targets = env.Core.AccById
            .Where(kv => IsMoney(kv.Value.Code, prefixes ?? SettlePrefixes))
            .Select(kv => kv.Key)
            .ToHashSet();
        // Passing CpTableNum as the catalog keeps only subconto values from that table.
        return OsvByCounterparty(env, from, to, targets, env.Cp().CpTableNum);
    }

    /// <summary>
    /// One side of a posting in AccountOsv/CpTurnovers: an account outside Targets is skipped; the
    /// amount goes to the counterparty of subconto slot 1 (empty key without one), before from into
    /// the opening balance, otherwise into the debit or credit turnover.
    /// </summary>
    private static void AddOsvSide(OsvTotals t, Dictionary<string, Dictionary<int, string>> ext, string acc, int side,
        bool isDebit, ref OsvPosting p)
    {
        if (!t.Targets.Contains(acc)) return;
        t.EdRich.TryGetValue(p.Rref + "|" + p.LineNo + "|" + side, out var ds);
        // ExtBody resolves subconto slot 1 of the account from the extra-dimension map and the
        // posting's lines.
        var body = ExtBody(ext, acc, 1, ds);
        var cp = body?.refHex ?? "";
        // The entry is overwritten on every hit. The empty key maps to (0, "").
        t.SubcontoById[cp] = body ?? (0, "");
        if (p.Before) Acc(t.Open, cp, isDebit ? p.Sum : -p.Sum);
        else Acc(isDebit ? t.TurnDt : t.TurnCt, cp, p.Sum);
        // Currency amounts follow the same split, keyed "counterparty|currency" for BuildCpCurMap.
        var cur = isDebit ? p.CurDt : p.CurCt;
        var value = isDebit ? p.ValueDt : p.ValueCt;
        // Currency totals are skipped when no currency fields were resolved, when the currency
        // reference is not 32 characters long or when the amount is zero.
        if (!t.HasCur || cur.Length != 32 || value == 0m) return;
        if (p.Before) Acc(t.OpenFx, cp + "|" + cur, isDebit ? value : -value);
        else Acc(isDebit ? t.TurnDtFx : t.TurnCtFx, cp + "|" + cur, value);
    }

    /// <summary>Счёт выбран точно по коду.</summary>
    private static bool IsOsvAccount(KeyValuePair<string, (string Code, string Name, bool OffBalance, int OrderType)> kv, string account)
        => kv.Value.Code == account;

    /// <summary>Код счёта начинается с account.</summary>
    private static bool IsOsvAccountPrefix(KeyValuePair<string, (string Code, string Name, bool OffBalance, int OrderType)> kv, string account)
        => kv.Value.Code.StartsWith(account, StringComparison.Ordinal);

    /// <summary>Расчётный счёт акта сверки: по prefixes, иначе ReconSettlePrefixes.</summary>
    private static bool IsReconAccount(KeyValuePair<string, (string Code, string Name, bool OffBalance, int OrderType)> kv, string[]? prefixes)
        => IsMoney(kv.Value.Code, prefixes ?? ReconSettlePrefixes);

    /// <summary>
    /// Per-call accumulator that OsvByCounterparty creates and AddOsvSide fills. Open, TurnDt and
    /// TurnCt are keyed by counterparty id, and the Fx dictionaries by "counterparty|currency".
    /// </summary>
    private sealed class OsvTotals
    {
        public Dictionary<string, List<(int, string, string)>> EdRich;
        public HashSet<string> Targets;
        public bool HasCur;
        public Dictionary<string, decimal> Open = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> TurnDt = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> TurnCt = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> OpenFx = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> TurnDtFx = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> TurnCtFx = new Dictionary<string, decimal>();
        /// <summary>
        /// Maps each counterparty key to the table number and reference that RefRepr and the
        /// catalog filter use.
        /// </summary>
        public Dictionary<string, (int, string)> SubcontoById = new Dictionary<string, (int, string)>();
    }

    /// <summary>
    /// Fields of one register row that both sides of the posting share. Before marks a row dated
    /// earlier than from.
    /// </summary>
    private struct OsvPosting
    {
        public bool Before;
        public decimal Sum;
        public string Rref;
        public int LineNo;
        public decimal ValueDt;
        public decimal ValueCt;
        public string CurDt;
        public string CurCt;
    }
}
