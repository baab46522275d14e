/*
 * Builds currency balances, currency trial-balance lines, settlement-document totals, a document
 * audit list and a debit-by-credit cross table by scanning every row of the accounting register
 * that GetEnv exposes as Core.Reg. Every method skips empty rows and rows whose _ACTIVE reads
 * false, compares periods against the midnight after the closing day, and identifies accounts by
 * the hex of their raw reference bytes, looked up in Core.AccById. Totals build up as decimals in
 * dictionaries keyed by hex references. They become double-valued report records only after the
 * scan. The two currency methods first resolve a precision-2 split resource and the currency
 * dimension columns for its debit and credit sides.
 */
using System.Text.RegularExpressions;

namespace Tunnel.OneCd;

/// <summary>
/// Прямые рецепты для кабинетных отчётов: прямой обход регистра бухгалтерии базы.
/// </summary>
public static partial class DirectRecipes
{
	/// <summary>
	/// Валютные остатки счетов в разрезе валюты на дату.
	/// Валюта дебета и кредита берётся из измерений валюты регистра; комбинации с пустой валютой
	/// и с нулевыми остатками отброшены.
	/// </summary>
	public static List<FxBalItem> CurrencyBalances(string oneCdPath, DateTime on)
	{
		var env = GetEnv(oneCdPath);
		var db = env.Db;
		var core = env.Core;
		var reg = core.Reg;
		// ResolveSplitResource yields a base column name, and the DT and CT suffixes below form
		// the debit and credit columns; unlike OsvCurrencyLines, a missing resource throws here
		// instead of returning an empty result.
		var vtName = ResolveSplitResource(reg, 2)
			?? throw new InvalidDataException("валютный ресурс регистра (точность 2, split) не найден");
		var vcol = vtName + "DT";
		var vcol2 = vtName + "CT";
		var dim = ResolveCurrencyDim(db, reg, vtName);
		// When either currency column is null, that side's currency ref is "", which fails the
		// 32-character check later, so the side's pairs are dropped from the output.
		var curDtF = dim.dt; var curCtF = dim.ct; var curNames = dim.rep;

		// Period rows are compared with "per >= end", so end is the midnight after the day: a row
		// stamped exactly at midnight of the next day is excluded, one at 23:59:59 of the given
		// day is in.
		var end = on.Date.AddDays(1);
		// dBal holds the currency amount and dSum the ledger sum, both keyed by (account hex,
		// currency hex); debit sides add and credit sides subtract.
		var dBal = new Dictionary<(string, string), decimal>();
		var dSum = new Dictionary<(string, string), decimal>();
		foreach (var r in reg.Rows())
		{
			if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
			var per = r.GetDateTime(core.PeriodF);
			if (per == null || per >= end) continue;
			var sm = r.GetNumeric(core.SumF);
			var vt = r.GetNumeric(vcol); var vt2 = r.GetNumeric(vcol2);
			var dtr = Hex(r.GetRawBytes("_ACCOUNTDTRREF"));
			var ctr = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
			var curRefDt = curDtF != null ? Hex(r.GetRawBytes(curDtF)) : "";
			var curRefCt = curCtF != null ? Hex(r.GetRawBytes(curCtF)) : "";
			// A row whose debit and credit accounts are both known feeds both sides. For example,
			// vt=100 on account A and vt2=100 on account B, both in currency X, give A/X +100 and
			// B/X −100. An unknown account on a side contributes nothing for that side.
			if (core.AccById.ContainsKey(dtr)) { Acc(dBal, (dtr, curRefDt), vt); Acc(dSum, (dtr, curRefDt), sm); }
			if (core.AccById.ContainsKey(ctr)) { Acc(dBal, (ctr, curRefCt), -vt2); Acc(dSum, (ctr, curRefCt), -sm); }
		}
		// The union of both key sets keeps a pair whose currency total is zero but whose ledger
		// sum is not.
		var keys = new HashSet<(string, string)>(dBal.Keys);
		foreach (var k in dSum.Keys) keys.Add(k);
		var items = new List<FxBalItem>();
		foreach (var key in keys)
		{
			var acc = key.Item1; var cur = key.Item2;
			var curName = cur.Length == 32 && curNames.TryGetValue(cur, out var cn) ? cn : "";
			dBal.TryGetValue((acc, cur), out var bal);
			dSum.TryGetValue((acc, cur), out var rub);
			// Pairs whose currency ref has no resolved name are dropped even if they carry
			// amounts.
			if (string.IsNullOrEmpty(curName)) continue;
			if (bal == 0m && rub == 0m) continue;
			var a = core.AccById[acc];
			items.Add(new FxBalItem(a.Code, a.Name, curName, (double)bal, (double)rub));
		}
		return items.OrderBy(r => r.account, StringComparer.Ordinal).ThenBy(r => r.currency, StringComparer.Ordinal).ToList();
	}

	/// <summary>
	/// Валютное сальдо счетов за период: входящее (до from), обороты за период, исходящее.
	/// Ключ счёт+валюта; местная валюта и пустое измерение валюты отбрасываются.
	/// </summary>
	internal static Dictionary<string, List<OsvCurLine>> OsvCurrencyLines(string path, DateTime from, DateTime to)
	{
		var env = GetEnv(path);
		var core = env.Core;
		var vtName = ResolveSplitResource(core.Reg, 2);
		// A missing resource or currency column yields an empty dictionary rather than an
		// exception.
		if (vtName == null) return new();
		var vcol = vtName + "DT"; var vcol2 = vtName + "CT";
		var dim = ResolveCurrencyDim(env.Db, core.Reg, vtName);
		var curDtF = dim.dt; var curCtF = dim.ct; var curNames = dim.rep;
		if (curDtF == null || curCtF == null) return new();

		var end = to.Date.AddDays(1);
		var ibV = new Dictionary<(string, string), decimal>();
		var turDt = new Dictionary<(string, string), decimal>();
		var turCt = new Dictionary<(string, string), decimal>();
		foreach (var r in core.Reg.Rows())
		{
			if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
			var per = r.GetDateTime(core.PeriodF); if (per == null) continue;
			// Rows before from build the opening balance, rows in [from, end) build turnovers, and
			// later rows are ignored.
			bool before = per < from;
			bool inRange = per >= from && per < end;
			if (!(before || inRange)) continue;
			var vt = r.GetNumeric(vcol); var vt2 = r.GetNumeric(vcol2);
			// Rows with no currency amount on either side never create keys, so ledger-only
			// postings cannot produce lines.
			if (vt == 0 && vt2 == 0) continue;
			var dtr = Hex(r.GetRawBytes("_ACCOUNTDTRREF")); var ctr = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
			var curRefDt = Hex(r.GetRawBytes(curDtF)); var curRefCt = Hex(r.GetRawBytes(curCtF));
			bool hD = core.AccById.ContainsKey(dtr), hC = core.AccById.ContainsKey(ctr);
			if (before)
			{
				if (hD) Acc(ibV, (dtr, curRefDt), vt);
				// The opening balance is kept signed (debit positive, credit negative), while the
				// two turnovers are kept as separate positive totals.
				if (hC) Acc(ibV, (ctr, curRefCt), -vt2);
			}
			else
			{
				if (hD) Acc(turDt, (dtr, curRefDt), vt);
				if (hC) Acc(turCt, (ctr, curRefCt), vt2);
			}
		}
		var keys = new HashSet<(string, string)>();
		foreach (var k in ibV.Keys) keys.Add(k);
		foreach (var k in turDt.Keys) keys.Add(k);
		foreach (var k in turCt.Keys) keys.Add(k);
		var outp = new Dictionary<string, List<OsvCurLine>>();
		foreach (var key in keys)
		{
			var acc = key.Item1; var cur = key.Item2;
			string curName = cur.Length == 32 && curNames.TryGetValue(cur, out var cn) ? cn : "";
			// Local-currency lines are removed by a case-insensitive match on the currency name,
			// together with unnamed currencies.
			if (string.IsNullOrEmpty(curName) || Regex.IsMatch(curName, "сум|so'?m|uzs", RegexOptions.IgnoreCase)) continue;
			ibV.TryGetValue((acc, cur), out var ib);
			turDt.TryGetValue((acc, cur), out var td);
			turCt.TryGetValue((acc, cur), out var tc);
			// For example, ib=−50, td=200 and tc=30 give oB=120. The line then shows an opening
			// credit of 50, turnovers of 200 and 30, and a closing debit of 120.
			var oB = ib + td - tc;
			if (ib == 0 && td == 0 && tc == 0 && oB == 0) continue;
			var a = core.AccById[acc];
			var ca = a.Code;
			// Lines are grouped by account code, so two account refs sharing a code end up in one
			// list.
			if (!outp.TryGetValue(ca, out var list)) { list = new List<OsvCurLine>(); outp[ca] = list; }
			list.Add(new OsvCurLine(curName,
				ib > 0 ? (double)ib : 0, ib < 0 ? (double)(-ib) : 0,
				(double)td, (double)tc,
				oB > 0 ? (double)oB : 0, oB < 0 ? (double)(-oB) : 0));
		}
		// Each account's lines are ordered by currency name with ordinal comparison.
		foreach (var lst in outp.Values)
			lst.Sort((a, b) => string.CompareOrdinal(a.currency, b.currency));
		return outp;
	}

	/// <summary>
	/// Неоперационные безналичные расчёты (авансы): документы по счетам предоплат/авансов за период,
	/// суммы собираются по документу и счёту, дата -- самая ранняя строка документа.
	/// Направление (продажа/покупка) определяется по префиксу счёта.
	/// </summary>
	public static List<SettleDocItem> SettleDocs(string oneCdPath, DateTime from, DateTime to)
	{
		var env = GetEnv(oneCdPath);
		var db = env.Db;
		var core = env.Core;
		env.Cp();
		var ed = BuildEdRich(db, core);
		var extMap = env.ExtDim();
		var repr = new RefRepr(db, env.Meta());
		var nres = env.Docs();
		var end = to.Date.AddDays(1);
		// Maps account hex to code for every account whose code starts with one of
		// SettleDocPrefixes.
		var settleAccCodes = core.AccById.Where(kv => SettleDocPrefixes.Any(pf => kv.Value.Code.StartsWith(pf, StringComparison.Ordinal))).ToDictionary(kv => kv.Key, kv => kv.Value.Code);
		// One entry per (recorder ref, account code) holds the earliest date, number, label,
		// counterparty, running sum and side.
		var agg = new Dictionary<(string, string), (DateTime d, string num, string label, string cpInn, string cpName, string acc, decimal sum, string side)>();
		foreach (var r in core.Reg.Rows())
		{
			if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
			var per = r.GetDateTime(core.PeriodF); if (per == null || per < from || per >= end) continue;
			var dtr = Hex(r.GetRawBytes("_ACCOUNTDTRREF")); var ctr = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
			bool hD = settleAccCodes.ContainsKey(dtr), hC = settleAccCodes.ContainsKey(ctr);
			// Only rows with exactly one settlement side count; transfers between two settlement
			// accounts and unrelated rows are skipped.
			if (!(hD || hC) || (hD && hC)) continue;
			bool isD = hD; var acc = isD ? dtr : ctr; var accCode = settleAccCodes[acc];
			var rrRef = Hex(r.GetRawBytes("_RECORDERRREF")); int ln = (int)r.GetNumeric("_LINENO");
			var sum = r.GetNumeric(core.SumF);
			var key = (rrRef, accCode);
			// The extra-dimension key is recorder|line|0 for the debit side and |1 for the credit
			// side, the same format AuditEntries uses.
			var extKey = rrRef + "|" + ln + "|" + (isD ? "0" : "1");
			ed.TryGetValue(extKey, out var eds);
			var sub1 = SideSubconto1(acc, eds, extMap);

			string cpName = "", cpInn = "";
			// Without a subconto for the settlement side, the counterparty name and INN stay
			// empty.
			if (sub1 != null)
			{
				var (cn, cc) = repr.Get(sub1.Value.t, sub1.Value.refc);
				cpName = cn; cpInn = cc;
			}
			// For a repeat key, only the date (kept as the earlier one) and the sum change.
			// Number, label, counterparty and side stay as taken from the first row seen.
			if (agg.TryGetValue(key, out var a))
				agg[key] = (per.Value < a.d ? per.Value : a.d, a.num, a.label, a.cpInn, a.cpName, a.acc, a.sum + sum, a.side);
			else
			{
				var tp = Be4(r.GetRawBytes("_RECORDERTREF"));
				// The side is "sale" when the account code starts with a SaleSettlePrefixes entry,
				// otherwise "purchase".
				var dr = SaleSettlePrefixes.Any(pf => accCode.StartsWith(pf, StringComparison.Ordinal)) ? "sale" : "purchase";
				agg[key] = (per.Value, nres.Get(tp, rrRef), DocLabel(env, tp),
					cpInn, cpName, accCode, sum, dr);
			}
		}
		// Sorting uses the formatted yyyy-MM-dd string, which orders the same as the dates, then
		// the document number in ordinal order.
		return agg.Select(kv => new SettleDocItem(kv.Value.d.ToString("yyyy-MM-dd"), kv.Value.label, kv.Value.num, kv.Value.cpInn,
			kv.Value.cpName, kv.Value.acc, (double)kv.Value.sum, kv.Value.side))
			.OrderBy(r => r.date).ThenBy(r => r.docNum, StringComparer.Ordinal).ToList();
	}

	/// <summary>
	/// Аудит документов за период: строки регистра без фильтра по счёту,
	/// вид и номер документа, сумма, дебет/кредит и контрагент из аналитики счетов.
	/// Неактивные строки и строки брошенных документов отброшены.
	/// </summary>
	public static List<AuditEntryItem> AuditEntries(string oneCdPath, DateTime from, DateTime to)
	{
		var env = GetEnv(oneCdPath);
		var db = env.Db;
		var core = env.Core;
		var cp = env.Cp();
		var ed = BuildEdRich(db, core);
		var extMap = env.ExtDim();
		var nres = env.Docs();
		var end = to.Date.AddDays(1);
		var abn = env.Abandoned();
		var tmp = new List<(DateTime d, AuditEntryItem it)>();
		foreach (var r in core.Reg.Rows())
		{
			if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
			var per = r.GetDateTime(core.PeriodF);
			if (per == null || per < from || per >= end) continue;
			var rrRef = Hex(r.GetRawBytes("_RECORDERRREF"));
			var rrTR = Be4(r.GetRawBytes("_RECORDERTREF"));
			// Rows recorded by documents that Abandoned reports are left out before any lookups.
			if (abn.Is(rrTR, rrRef)) continue;
			int ln = (int)r.GetNumeric("_LINENO");
			var dr = Hex(r.GetRawBytes("_ACCOUNTDTRREF"));
			var cr = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
			var sum = r.GetNumeric(core.SumF);
			ed.TryGetValue(rrRef + "|" + ln + "|0", out var edD);
			ed.TryGetValue(rrRef + "|" + ln + "|1", out var edC);
			// The counterparty comes from the debit side first, then the credit side. Only a
			// 32-character ref is turned into a GUID; otherwise the field is "".
			var contrRef = SideCatalogCp(dr, edD, cp, extMap) ?? SideCatalogCp(cr, edC, cp, extMap) ?? "";
			var tp = Be4(r.GetRawBytes("_RECORDERTREF"));
			// Accounts missing from AccById give an empty code instead of dropping the row, so
			// every active row in range is listed.
			tmp.Add((per.Value, new AuditEntryItem(per.Value.ToString("yyyy-MM-dd"), DocLabel(env, tp), nres.Get(tp, rrRef),
				(double)sum, core.AccById.TryGetValue(dr, out var ad) ? ad.Code : "", core.AccById.TryGetValue(cr, out var ac) ? ac.Code : "",
				contrRef.Length == 32 ? RefToGuid(contrRef) : "")));
		}
		// OrderBy is stable, so rows with equal timestamps keep register order.
		return tmp.OrderBy(x => x.d).Select(x => x.it).ToList();
	}

	/// <summary>
	/// Кросс-таблица Дебет x Кредит за период: сумма по корреспонденции счетов, строки
	/// с нулевой суммой и пустыми ногами отброшены.
	/// </summary>
	public static List<CrossItem> CrossTable(string oneCdPath, DateTime from, DateTime to)
	{
		var core = GetEnv(oneCdPath).Core;
		var end = to.Date.AddDays(1);
		// A ref of 32 zero characters stands for an empty account and is excluded along with refs
		// of the wrong length or unknown refs.
		var zeroID = new string('0', 32);
		var agg = new Dictionary<string, decimal>();
		foreach (var r in core.Reg.Rows())
		{
			if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
			var per = r.GetDateTime(core.PeriodF);
			if (per == null || per < from || per >= end) continue;
			var dr = Hex(r.GetRawBytes("_ACCOUNTDTRREF")); var cr = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
			bool hD = dr.Length == 32 && dr != zeroID && core.AccById.ContainsKey(dr);
			bool hC = cr.Length == 32 && cr != zeroID && core.AccById.ContainsKey(cr);
			if (!hD || !hC) continue;
			var sm = r.GetNumeric(core.SumF);
			// Zero-sum rows are skipped. A pair whose nonzero rows cancel out still appears, with
			// a total of 0.
			if (sm == 0) continue;
			// Hex digits contain no '|', so splitting at the first '|' below recovers both refs
			// exactly.
			var key = dr + "|" + cr;
			agg.TryGetValue(key, out var x);
			agg[key] = x + sm;
		}
		var items = new List<CrossItem>();
		foreach (var kv in agg)
		{
			int sep = kv.Key.IndexOf('|');
			var dAcc = core.AccById[kv.Key[..sep]]; var cAcc = core.AccById[kv.Key[(sep + 1)..]];
			items.Add(new CrossItem(dAcc.Code, cAcc.Code, dAcc.Name, cAcc.Name, (double)kv.Value));
		}
		// Ordered by debit account code, then credit account code, both ordinal.
		return items.OrderBy(r => r.dr, StringComparer.Ordinal).ThenBy(r => r.cr, StringComparer.Ordinal).ToList();
	}
}
