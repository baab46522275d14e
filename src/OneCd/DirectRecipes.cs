/*
 * Most recipes here load an environment with GetEnv, walk the accounting register rows, and skip
 * empty rows, rows explicitly marked inactive, and rows dated after the cutoff day. They add
 * signed amounts into dictionaries keyed by 32-character account ids and then turn those
 * dictionaries into lists sorted by ordinal code. Balances nets each account and splits the result
 * into debit and credit by account type. Debtors links each side of a row to a subconto value and
 * groups the movement by counterparty name and INN, with per-currency and per-account breakdowns.
 * Cashflow divides money-account movement into the balance before the period and the period's
 * debits and credits.
 */
using System.Text.RegularExpressions;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Tunnel.OneCd;

/// <summary>Register recipes read directly from the accounting database: chart of accounts, balances as of a date,
/// debtors, counterparty diagnostics and cash flow over a period.</summary>
public static partial class DirectRecipes
{
    private const int KizCodesPerLineCap = 200;
    public const string SalaryPrefix = "6710";
    /// <summary>
    /// Row returned by Balances; debit and credit are the two values that Split derives from an
    /// account's net balance.
    /// </summary>
    public sealed record BalItem(string code, string name, double debit, double credit);
    /// <summary>Chart of accounts: code, name, type (0 or 1, otherwise 2) and off-balance flag. No balances — those come from Balances.</summary>
    public static List<ChartAccItem> ChartAccounts(string oneCdPath)
    {
        var e = GetEnv(oneCdPath);
        // Accounts with an empty code are dropped. Any OrderType other than 0 or 1 is reported as
        // 2. Ordinal sorting compares codes character by character, so "1010" comes before "2".
        return e.Core.AccById.Values
            .Where(a => a.Code.Length > 0)
            .Select(a => new ChartAccItem(a.Code, a.Name,
                a.OrderType is 0 or 1 ? a.OrderType : 2, a.OffBalance))
            .OrderBy(a => a.code, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Totals each account's signed movement up to the end of asOf, then splits the total by the
    /// account's OrderType. Accounts where both halves are zero are left out.
    /// </summary>
    public static List<BalItem> Balances(string oneCdPath, DateTime asOf)
    {
        var e = GetEnv(oneCdPath);
        var c = e.Core;
        // asOf is inclusive: rows dated before the next midnight count, so the whole day of asOf,
        // 23:59:59 included, is in.
        var withinExcl = asOf.Date.AddDays(1);
        var net = new Dictionary<string, decimal>();
        void Acc(string accId, decimal signed)
        {
            // Ids that are not 32 characters long or are missing from the chart are ignored, which
            // means the AccById indexer used later always finds the key.
            if (accId.Length != 32 || !c.AccById.ContainsKey(accId)) return;
            net.TryGetValue(accId, out var v);
            net[accId] = v + signed;
        }
        foreach (var r in c.Reg.Rows())
        {
            if (r.IsEmpty) continue;
            // Only an explicit false skips a row; a row whose flag reads as null is still counted.
            if (r.GetBool("_ACTIVE") == false) continue;
            var d = r.GetDateTime(c.PeriodF); if (d is null) continue; if (d >= withinExcl) continue;
            var amt = r.GetNumeric(c.SumF);
            // Each row adds its amount to the debit account and subtracts it from the credit
            // account. For example, 100 posted Dt 5010 / Ct 4010 gives 5010 +100 and 4010 −100.
            Acc(Hex(r.GetRawBytes("_ACCOUNTDTRREF")), amt);
            Acc(Hex(r.GetRawBytes("_ACCOUNTCTRREF")), -amt);
        }
        var outp = new List<BalItem>();
        foreach (var (accId, balance) in net)
        {
            var a = c.AccById[accId];
            var (dt, ct) = Split(balance, a.OrderType);
            if (dt == 0 && ct == 0) continue;
            outp.Add(new(a.Code, a.Name, (double)dt, (double)ct));
        }
        return outp.OrderBy(r => r.code, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Counterparty debt up to the end of asOf. Only accounts whose code starts with one of the
    /// given prefixes are included.
    /// </summary>
    public static List<DebtItem> Debtors(string oneCdPath, DateTime asOf, string[] prefixes)
    {
        var e = GetEnv(oneCdPath);
        var db = e.Db; var c = e.Core;
        var withinExcl = asOf.Date.AddDays(1);
        var extDim = e.ExtDim();                              // accountId → field per subconto slot
        var edRich = e.EdRich();                              // "recorder|line|corr" → [(dim, name, valueId32)]
        var cpByRef = e.Repr();                               // (dim, subId) → (name, inn)
        // When a split resource is found, its DT and CT fields are read as currency amounts, and
        // ResolveCurrencyDim supplies the matching currency-reference fields and their names.
        var splitRes = ResolveSplitResource(c.Reg, 2);
        var splitDtG = splitRes != null ? splitRes + "DT" : null;
        var splitCtG = splitRes != null ? splitRes + "CT" : null;
        var (curDtF, curCtF, curNames) = splitRes != null ? ResolveCurrencyDim(db, c.Reg, splitRes) : (null, null, new Dictionary<string, string>());
        // Currency tracking is on only when the resource and both currency fields are resolved.
        // Otherwise those fields are never read from the rows.
        bool hasCur = splitRes != null && curDtF != null && curCtF != null;
        // movement by grain = (account, sub)
        var grain = new Dictionary<string, (string subId, int rtref, decimal amt)>();
        var grainFx = new Dictionary<string, decimal>();                // "sub|currencyRef" → currency movement
        var rtrefBySub = new Dictionary<string, int>();
        // Books one side of a row, using corr 0 for debit and 1 for credit. The account needs a
        // slot-1 subconto field, and edRich must hold that recorder|line|corr entry with a
        // 32-character value under that field's name. The grain key is accId|valueId.
        void Side(string accId, string recRef, int lineNo, int corr, decimal signed, decimal curSigned, string curRef)
        {
            if (!c.AccById.TryGetValue(accId, out var a)) return;
            if (!prefixes.Any(a.Code.StartsWith)) return;
            if (!extDim.TryGetValue(accId, out var cap) || !cap.TryGetValue(1, out var kind1)) return;
            if (!edRich.TryGetValue($"{recRef}|{lineNo}|{corr}", out var cols)) return;
            var sub = cols.FirstOrDefault(x => x.name == kind1);
            if (sub.valueId is not { Length: 32 }) return;
            var gkey = $"{accId}|{sub.valueId}";
            grain.TryGetValue(gkey, out var gv);
            // The dim from the most recent matching row replaces any earlier one, both here and in
            // rtrefBySub.
            grain[gkey] = (sub.valueId, sub.dim, gv.amt + signed);
            rtrefBySub[sub.valueId] = sub.dim;
            // Currency movement is keyed by subconto and currency only, so all accounts for one
            // counterparty share a single currency total.
            if (hasCur && curRef.Length == 32 && curSigned != 0)
            {
                var k = $"{sub.valueId}|{curRef}";
                grainFx.TryGetValue(k, out var cv);
                grainFx[k] = cv + curSigned;
            }
        }
        foreach (var r in c.Reg.Rows())
        {
            if (r.IsEmpty) continue;
            if (r.GetBool("_ACTIVE") == false) continue;
            var d = r.GetDateTime(c.PeriodF); if (d is null) continue; if (d >= withinExcl) continue;
            var rec = Hex(r.GetRawBytes("_RECORDERRREF"));
            var lineNo = (int)r.GetNumeric("_LINENO");
            var amt = r.GetNumeric(c.SumF);
            var curDt = hasCur ? r.GetNumeric(splitDtG!) : 0m;
            var curCt = hasCur ? r.GetNumeric(splitCtG!) : 0m;
            var curRefDt = hasCur ? Hex(r.GetRawBytes(curDtF!)) : "";
            var curRefCt = hasCur ? Hex(r.GetRawBytes(curCtF!)) : "";
            Side(Hex(r.GetRawBytes("_ACCOUNTDTRREF")) ?? "", rec, lineNo, 0, amt, curDt, curRefDt ?? "");
            Side(Hex(r.GetRawBytes("_ACCOUNTCTRREF")) ?? "", rec, lineNo, 1, -amt, -curCt, curRefCt ?? "");
        }
        // fold the grains into the per-counterparty shape: debit = sum of positive amounts, credit = -negatives,
        // the deal = the grain with the largest |amt|.
        var debitCredit = new Dictionary<(string name, string inn), (decimal d, decimal c)>();
        var dealByKey = new Dictionary<(string name, string inn), (string? deal, decimal max)>();
        var accountsByKey = new Dictionary<(string name, string inn), Dictionary<string, decimal>>(); // movement by account code
        // A grain with a positive net adds to debit, and any other grain adds its negation to
        // credit. For example, grains of +500 and −200 for one counterparty give d=500 and c=200.
        foreach (var (gk, g) in grain)
        {
            var sub = cpByRef.Get(g.rtref, g.subId);
            var key = (sub.Item1, sub.Item2);
            debitCredit.TryGetValue(key, out var dc);
            if (g.amt > 0) dc.d += g.amt; else dc.c += -g.amt;
            debitCredit[key] = dc;
            // The account id is the part of the grain key before the first '|'.
            var accId = gk[..gk.IndexOf('|')];
            if (c.AccById.TryGetValue(accId, out var a))
            {
                if (!accountsByKey.TryGetValue(key, out var accMap))
                    accountsByKey[key] = accMap = new Dictionary<string, decimal>(StringComparer.Ordinal);
                accMap.TryGetValue(a.Code, out var curAcc);
                accMap[a.Code] = curAcc + g.amt;
            }
            var mag = g.amt < 0 ? -g.amt : g.amt;
            // The deal is the subId of the grain with the largest absolute amount. On a tie, the
            // grain seen first is kept.
            if (!dealByKey.TryGetValue(key, out var dm) || mag > dm.max) dealByKey[key] = (g.subId, mag);
        }
        var curSum = new Dictionary<(string name, string inn), Dictionary<string, decimal>>();
        foreach (var (gk, cv) in grainFx)
        {
            var idx = gk.IndexOf('|');
            var sub = gk[..idx];
            var curRef = gk[(idx + 1)..];
            // Entries are skipped when the currency ref is malformed, the subconto never had a dim
            // recorded, or the currency has no known name.
            if (curRef.Length != 32 || !rtrefBySub.TryGetValue(sub, out var dim) || !curNames.TryGetValue(curRef, out var curName)) continue;
            // the reporting currency (sum/UZS) is left out of the currency lines
            if (string.IsNullOrEmpty(curName) || Regex.IsMatch(curName, "сум|so'?m|uzs", RegexOptions.IgnoreCase)) continue;
            // Currency totals use the same (name, inn) key as debitCredit, so they line up in the
            // output loop below.
            var k = cpByRef.Get(dim, sub);
            var key = (k.Item1, k.Item2);
            if (!curSum.TryGetValue(key, out var map)) curSum[key] = map = new Dictionary<string, decimal>();
            map.TryGetValue(curName, out var value);
            map[curName] = value + cv;
        }
        var outp = new List<DebtItem>();
        foreach (var (cpKey, dcv) in debitCredit)
        {
            // Counterparties with no debit and no credit are dropped.
            if (dcv.d == 0 && dcv.c == 0) continue;
            List<CpCurLine>? currency = null;
            if (curSum.TryGetValue(cpKey, out var cur))
                currency = cur.Where(x => x.Value != 0).Select(x => new CpCurLine(x.Key, 0, 0, 0, (double)x.Value)).OrderBy(x => x.currency, StringComparer.Ordinal).ToList();
            // An empty currency list is replaced with null, and the debtAccounts list below is
            // treated the same way.
            if (currency?.Count == 0) currency = null;
            var deal = dealByKey.TryGetValue(cpKey, out var d) ? d.deal : null;
            // how much of the debt comes from each account
            List<DebtAccLine>? debtAccounts = null;
            if (accountsByKey.TryGetValue(cpKey, out var accMap))
                debtAccounts = accMap.Where(x => x.Value != 0).OrderByDescending(x => Math.Abs(x.Value)).Select(x => new DebtAccLine(x.Key, (double)x.Value)).ToList();
            if (debtAccounts?.Count == 0) debtAccounts = null;
            // The balance is debit minus credit, so 500 and 200 give 300. The deal becomes a GUID
            // only when it is 32 characters long; otherwise it is an empty string.
            outp.Add(new(cpKey.name, cpKey.inn, (double)dcv.d, (double)dcv.c, (double)(dcv.d - dcv.c), currency, deal is { Length: 32 } ? RefToGuid(deal) : "", debtAccounts));
        }
        // Largest debit first.
        return outp.OrderByDescending(r => r.debit).ToList();
    }

    /// <summary>
    /// Returns the counterparty table number, the table name built from it, and the number of
    /// counterparties loaded.
    /// </summary>
    public static (int, string, int) CounterpartyDiagnostic(string oneCdPath)
    {
        var e = GetEnv(oneCdPath);
        var cp = e.Cp();
        return (cp.CpTableNum, "_Reference" + cp.CpTableNum, cp.CpById.Count);
    }

    /// <summary>
    /// Matches code prefixes using ordinal comparison.
    /// </summary>
    private static bool IsMoney(string code, string[] prefixes) => prefixes.Any(p => code.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// The period runs from the exact from instant through the whole day of to. Because from is not
    /// truncated to a date, rows earlier on that same day count toward the opening balance.
    /// </summary>
    public static List<CashItem> Cashflow(string oneCdPath, DateTime from, DateTime to)
    {
        var e = GetEnv(oneCdPath);
        var c = e.Core;
        var withinExcl = to.Date.AddDays(1);
        var balBefore = new Dictionary<string, decimal>();
        var debet = new Dictionary<string, decimal>();
        var kredit = new Dictionary<string, decimal>();
        void Acc(Dictionary<string, decimal> m, string? id, decimal signed)
        {
            if (id is null) return;
            m.TryGetValue(id, out var v);
            m[id] = v + signed;
        }
        foreach (var r in c.Reg.Rows())
        {
            if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
            var d = r.GetDateTime(c.PeriodF);
            if (d is null || d >= withinExcl) continue;
            var amt = r.GetNumeric(c.SumF);
            var before = d is not null && d < from;
            var dr = Hex(r.GetRawBytes("_ACCOUNTDTRREF"));
            var cr = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            if (c.AccById.TryGetValue(dr, out var da) && IsMoney(da.Code, CashflowPrefixes))
            {
                // Before the period, debits add to and credits subtract from the opening balance.
                // Within the period, debits and credits are kept as separate positive totals.
                if (before) Acc(balBefore, dr, amt);
                else Acc(debet, dr, amt);
            }
            if (c.AccById.TryGetValue(cr, out var ca) && IsMoney(ca.Code, CashflowPrefixes))
            {
                if (before) Acc(balBefore, cr, -amt);
                else Acc(kredit, cr, amt);
            }
        }
        var set = new HashSet<string>();
        // Collects every account id that appears in any of the three maps, so an account with only
        // opening movement still gets a row.
        foreach (var m in new[] { balBefore, debet, kredit }) foreach (var k in m.Keys) set.Add(k);
        var outp = new List<CashItem>();
        foreach (var accId in set)
        {
            var a = c.AccById[accId];
            var bb = balBefore.GetValueOrDefault(accId); var db2 = debet.GetValueOrDefault(accId); var kr = kredit.GetValueOrDefault(accId);
            // The closing balance is opening plus debit minus credit; for example, 1000 + 300 −
            // 450 = 850.
            var bal = bb + db2 - kr;
            // A row is kept if any of the figures is nonzero.
            if (bb == 0 && db2 == 0 && kr == 0 && bal == 0) continue;
            outp.Add(new(a.Code, a.Name, (double)bal, (double)db2, (double)kr));
        }
        return outp.OrderBy(r => r.code, StringComparer.Ordinal).ToList();
    }
}
