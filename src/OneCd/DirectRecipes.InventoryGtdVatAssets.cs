/*
 * Three reports read a 1C database through the environment returned by GetEnv for the given path.
 * Each one scans table rows and skips empty rows. InventoryCount counts the documents of one
 * inventory type that fall within a date range. GtdVat adds up register movements on accounts
 * whose code starts with "4410", grouped by the GTD document found in the subconto index;
 * movements it cannot link to a document are listed on their own. FixedAssets totals turnover on
 * accounts 01 and 02 per asset up to a date, then adds names and codes from the asset catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cl = (int, string);

namespace Tunnel.OneCd
{
    public static partial class DirectRecipes
    {
        public static InventoryCountItem InventoryCount(string oneCdPath, DateTime from, DateTime to)
        {
            var e = GetEnv(oneCdPath); var db = e.Db; var m = e.Meta();
            // The first document name is tried before the second. If neither exists, or its table
            // is absent from the database, the method returns -1 rather than 0.
            var o = m.FindObject("Document", "ИнвентаризацияТоваровНаСкладе") ?? m.FindObject("Document", "ИнвентаризацияТоваров");
            if (o == null || !db.Tables.TryGetValue(o.Physical, out var t)) return new InventoryCountItem(-1);
            var hi = to.Date.AddDays(1);
            // The field name is matched case-insensitively. If no field matches, the literal name
            // is used.
            var dateF = t.Fields.Keys.FirstOrDefault(k => k.Equals("_DATE_TIME", StringComparison.OrdinalIgnoreCase)) ?? "_DATE_TIME";
            // When the table has no posted field, this stays null and the posted filter is
            // skipped, so every unmarked row in range counts.
            var postedF = t.Fields.Keys.FirstOrDefault(k => k.Equals("_POSTED", StringComparison.OrdinalIgnoreCase));
            int n = 0;
            // A null mark counts as unmarked, but the posted flag must be exactly true.
            foreach (var r in t.Rows()) { if (r.IsEmpty) continue; if (r.GetBool("_MARKED") == true) continue; if (postedF != null && r.GetBool(postedF) != true) continue;
                // The range starts at from, including its time of day, and ends before the
                // midnight after to. For example, if to is 15:00 on some day, hi is the next
                // midnight, so all of that day is included.
                var dt = r.GetDateTime(dateF); if (dt == null || dt < from || dt >= hi) continue; n++; }
            return new InventoryCountItem(n);
        }

        public static List<GtdVatItem> GtdVat(string oneCdPath, DateTime from, DateTime to)
        {
            var e = GetEnv(oneCdPath); var core = e.Core; var m = e.Meta();
            var gtd = m.FindObject("Document", "ГТДИмпорт");
            if (gtd == null) return new List<GtdVatItem>();
            var edRich = e.EdRich();
            // These are the ids of accounts whose code starts with "4410" (ordinal comparison).
            // When there are none, the method returns an empty list.
            var vatAccs = new HashSet<string>(core.AccById.Where(kv => kv.Value.Code.StartsWith("4410", StringComparison.Ordinal)).Select(kv => kv.Key), StringComparer.OrdinalIgnoreCase);
            if (vatAccs.Count == 0) return new List<GtdVatItem>();
            var hi = to.Date.AddDays(1);
            // The key is the owner's 32-character hex id, and the value holds the debit and credit
            // totals.
            var agg = new Dictionary<string, (decimal dt, decimal cr)>(StringComparer.OrdinalIgnoreCase);
            var loose = new List<(DateTime, decimal)>();
            void AddSide(string accHex, string recHex, int line, int side, bool isDt, decimal sum, DateTime period)
            {
                if (!vatAccs.Contains(accHex)) return;
                // The lookup key is recorder|line|side, as everywhere in EdRich. Only a 32-character
                // owner (a subconto value of the declaration's document type) is attributed to a
                // document.
                if (edRich.TryGetValue(recHex + "|" + line + "|" + side, out var zl)
                    && zl.Select(x => (x.dim, owner: x.valueId)).FirstOrDefault(x => x.dim == gtd.Num) is { owner.Length: 32 } z)
                {
                    // For example, a debit of 100 and then a credit of 30 for the same owner give
                    // (100, 30).
                    var cur = agg.TryGetValue(z.owner, out var a) ? a : (dt: 0m, cr: 0m);
                    agg[z.owner] = isDt ? (cur.dt + sum, cur.cr) : (cur.dt, cur.cr + sum);
                }
                else loose.Add((period, sum));
            }
            foreach (var r in core.Reg.Rows())
            {
                if (r.IsEmpty) continue;
                // Only an explicit false skips the row; a null active flag keeps it.
                if (r.GetBool("_ACTIVE") == false) continue;
                var pd = r.GetDateTime(core.PeriodF);
                if (pd == null || pd < from || pd >= hi) continue;
                var da = Hex(r.GetRawBytes("_ACCOUNTDTRREF")); var ca = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
                // The recorder hex and line number rebuild the EdRich key. The debit side is
                // passed as 0 and the credit side as 1.
                var sum = r.GetNumeric(core.SumF); var recHex = Hex(r.GetRawBytes("_RECORDERRREF")); var line = (int)r.GetNumeric("_LINENO");
                AddSide(da, recHex, line, 0, true, sum, pd.Value); AddSide(ca, recHex, line, 1, false, sum, pd.Value);
            }
            // Owners whose debit and credit are both zero are dropped, and sums are converted to
            // double.
            var list = agg.Where(kv => kv.Value.dt != 0 || kv.Value.cr != 0).Select(kv => new GtdVatItem(RefToGuid(kv.Key), (double)kv.Value.dt, (double)kv.Value.cr, null)).ToList();
            // Unlinked sums are ordered by period and capped at 5000. Each gets an empty id, zero
            // in the debit slot, the sum in the credit slot, and the date as yyyy-MM-dd.
            list.AddRange(loose.OrderBy(x => x.Item1).Take(5000).Select(x => new GtdVatItem("", 0, (double)x.Item2, x.Item1.ToString("yyyy-MM-dd"))));
            return list;
        }

        public static List<FixedAssetItem> FixedAssets(string oneCdPath, DateTime asOf)
        {
            var e = GetEnv(oneCdPath); var db = e.Db; var core = e.Core;
            // The cutoff is the midnight after asOf, and rows at or after it are excluded.
            var end = asOf.Date.AddDays(1);
            Dictionary<string, List<Cl>> ed;
            // If Cp() throws, the index is built directly from the database and core.
            try { ed = e.Cp().EdIndex; } catch { ed = BuildEdIndex(db, core); }
            // The catalog number comes from metadata when it is available. Otherwise it is chosen
            // by DominantSubkontoTable over the index and FixedAssetPrefixes.
            int osNum = e.Meta().FindObject("Reference", "ОсновныеСредства")?.Num ?? DominantSubkontoTable(core, ed, FixedAssetPrefixes);
            var dtRot = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var ctRot = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // A missing key starts at zero.
            void Add(Dictionary<string, decimal> d, string key, decimal v) { d.TryGetValue(key, out var x); d[key] = x + v; }
            // The asset is the subkonto of that side pointing into the fixed-asset catalog; "" — none.
            string AssetRef(int side, (string recorder, int lineNo) rk)
                => ed.TryGetValue(rk.recorder + "|" + rk.lineNo + "|" + side, out var l) && l.FirstOrDefault(x => x.Item1 == osNum) is { Item2.Length: 32 } s ? s.Item2 : "";
            foreach (var r in core.Reg.Rows())
            {
                if (r.IsEmpty) continue;
                if (r.GetBool("_ACTIVE") == false) continue;
                var pd = r.GetDateTime(core.PeriodF);
                // There is no lower bound, so totals are cumulative from the first row up to the
                // cutoff.
                if (pd == null || pd >= end) continue;
                var da = Hex(r.GetRawBytes("_ACCOUNTDTRREF")); var ca = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
                var aD1 = core.AccHasPrefix(da,"01"); var aD2 = core.AccHasPrefix(da,"02"); var aC1 = core.AccHasPrefix(ca,"01"); var aC2 = core.AccHasPrefix(ca,"02");
                if (!(aD1 || aD2 || aC1 || aC2)) continue;
                var sum = r.GetNumeric(core.SumF);
                var rk = (recorder: Hex(r.GetRawBytes("_RECORDERRREF")), lineNo: (int)r.GetNumeric("_LINENO"));
                // dtRot is debits to 01 minus credits from 01, and ctRot is credits to 02 minus
                // debits to 02. For example, 01 debit 1000, 01 credit 200 and 02 credit 300 give
                // dtRot 800, ctRot 300 and a residual of 500.
                if (aD1) Add(dtRot, AssetRef(0, rk), sum);
                if (aC1) Add(dtRot, AssetRef(1, rk), -sum);
                if (aD2) Add(ctRot, AssetRef(0, rk), -sum);
                if (aC2) Add(ctRot, AssetRef(1, rk), sum);
            }
            var descMap = new Dictionary<string, (string name, string inv)>(StringComparer.OrdinalIgnoreCase);
            // Names and codes are loaded only if osNum is positive, the catalog table exists and
            // it has a _DESCRIPTION field.
            if (osNum > 0 && db.Tables.TryGetValue("_Reference" + osNum, out var osTbl) && osTbl.Fields.ContainsKey("_DESCRIPTION"))
            {
                FieldDescription? codeField = osTbl.Fields.TryGetValue("_CODE", out var cf) ? cf : null;
                foreach (var r in osTbl.Rows())
                {
                    if (r.IsEmpty) continue;
                    var h = Hex(r.GetRawBytes("_IDRREF"));
                    if (h.Length != 32) continue;
                    // For NC/NVC types the code is a trimmed string; otherwise it is the number in
                    // invariant format. It is empty when there is no _CODE field.
                    var inv = codeField == null ? "" : (codeField.Type is "NC" or "NVC" ? (r.GetString(codeField.Name) ?? "").Trim() : r.GetNumeric(codeField.Name).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    descMap[h] = ((r.GetString("_DESCRIPTION") ?? "").Trim(), inv);
                }
            }
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The keys are the union of both dictionaries, so an asset that appears on only one
            // side is still reported.
            foreach (var d in new[] { dtRot, ctRot }) foreach (var k in d.Keys) keys.Add(k);
            decimal Get(Dictionary<string, decimal> d, string k) { d.TryGetValue(k, out var v); return v; }
            var list = new List<FixedAssetItem>();
            foreach (var sk in keys)
            {
                var dt = Get(dtRot, sk); var ct = Get(ctRot, sk);
                if (dt == 0 && ct == 0) continue;
                // Turnover with no asset subconto collects under the empty key and becomes a
                // single row.
                if (sk.Length == 0) { list.Add(new FixedAssetItem("", "Без объекта ОС", "", (double)dt, (double)ct, (double)(dt - ct))); continue; }
                string name, inv;
                // Assets with no catalog row get an empty name and an empty code.
                if (descMap.TryGetValue(sk, out var dd)) { name = dd.name; inv = dd.inv; } else { name = ""; inv = ""; }
                list.Add(new FixedAssetItem(RefToGuid(sk), name, inv, (double)dt, (double)ct, (double)(dt - ct)));
            }
            // Rows are ordered by their cost member, highest first.
            return list.OrderByDescending(r => r.cost).ToList();
        }
    }
}
