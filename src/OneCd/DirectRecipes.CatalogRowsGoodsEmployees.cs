/*
 * Builds a filtered directory listing and three accounting reports by reading a database file
 * directly through GetEnv. The listing returns catalog rows with an optional text search. The
 * reports give per-item quantity and amount balances, one item's movement history, and per-person
 * salary settlements. Each report walks the register rows, skips empty and inactive ones, and
 * finds each posting's debit and credit subconto in the BuildEdIndex map by recorder, line and
 * side. It then keeps only the sides whose account passes a prefix test. Employees adds card, hire
 * and personal data, and swallows any exception from those lookups so the totals still come back.
 */
using System.Globalization;

namespace Tunnel.OneCd;

// Рецепты отчётов на прямом чтении файла базы.
public static partial class DirectRecipes
{
    // Элементы справочника: имя, код, ИНН, наименование владельца.
    public static List<CatalogRow> CatalogRows(string oneCdPath, string entity, string? q, int limit,
        bool deletedOnly = false)
    {
        // The catalog is looked up first by exact name, then by synonym (both case-insensitive),
        // then by physical table name when the text starts with _Reference. A later step runs only
        // when the earlier ones found nothing.
        var env = GetEnv(oneCdPath); var meta = env.Meta();
        var obj = meta.Catalogs.FirstOrDefault(x => x.Name.Equals(entity, StringComparison.OrdinalIgnoreCase))
                  ?? meta.Catalogs.FirstOrDefault(x => x.Synonym.Equals(entity, StringComparison.OrdinalIgnoreCase))
                  ?? (entity.StartsWith("_Reference", StringComparison.OrdinalIgnoreCase)
                      ? meta.ByPhysical(entity) : null);
        // A physical-name match that resolves to an object of another kind is rejected here too.
        if (obj == null || !obj.Kind.Equals("Reference", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("справочник не найден: " + entity);
        var table = env.Db.Tables[obj.Physical];
        // The group flag column is optional. _FOLDER is preferred over _ISFOLDER, and with neither
        // present a null column is passed to IsGroup.
        string? foldCol = table.Fields.ContainsKey("_FOLDER") ? "_FOLDER"
            : (table.Fields.ContainsKey("_ISFOLDER") ? "_ISFOLDER" : null);
        string? codeCol = table.Fields.ContainsKey("_CODE") ? "_CODE" : null;
        string? innCol = InnFieldByAttr(meta, obj.Uuid, table);
        // When an owner column exists, the global representation map is loaded and the result is
        // sorted by owner before name.
        string? ownerCol = table.Fields.Keys.FirstOrDefault(k => k.Equals("_OWNERIDRREF", StringComparison.OrdinalIgnoreCase));
        Dictionary<string, string>? ownerRepr = ownerCol != null ? env.GlobalRepr() : null;
        bool hasQ = !string.IsNullOrWhiteSpace(q);
        // The query is trimmed and lowercased once, outside the loop, so a whitespace-only query
        // matches every row.
        string qq = (q ?? "").Trim().ToLowerInvariant();
        var rows = new List<CatalogRow>();
        foreach (var r in table.Rows())
        {
            if (r.IsEmpty) continue;
            // With deletedOnly, a row stays only when _MARKED is exactly true; a null mark counts
            // as unmarked.
            if (deletedOnly) { if (r.GetBool("_MARKED") != true) continue; }
            // Group rows are dropped. Rows with a null flag stay.
            if (IsGroup(r, foldCol)) continue;
            var idHex = Hex(r.GetRawBytes("_IDRREF"));
            string name = r.GetString("_DESCRIPTION") ?? "";
            string code = codeCol != null ? (r.GetString(codeCol) ?? "").Trim() : "";
            string inn = innCol != null ? (r.GetString(innCol) ?? "").Trim() : "";
            string owner = "";
            if (ownerCol != null)
            {
                string oh = Hex(r.GetRawBytes(ownerCol));
                // The owner name is filled only for a 32-character reference found in the map;
                // otherwise it stays empty.
                if (oh.Length == 32 && ownerRepr!.TryGetValue(oh, out var on)) owner = on;
            }
            // Matching is by substring. The INN is not lowercased, so only its lowercase
            // characters can match the lowercased query.
            if (hasQ && !(name.ToLowerInvariant().Contains(qq) || code.ToLowerInvariant().Contains(qq)
                          || inn.Contains(qq) || owner.ToLowerInvariant().Contains(qq))) continue;
            // A row whose id does not hex to 32 characters is still listed, with an empty id.
            rows.Add(new CatalogRow(idHex.Length == 32 ? RefToGuid(idHex) : "", code, name, inn, owner));
        }
        // Sorting uses ru-RU rules with case ignored. The limit is applied after sorting, so the
        // first N in that order are returned, and a limit of 0 or below returns everything.
        var cmp = StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), true);
        var sorted = (ownerCol != null ? rows.OrderBy(r => r.owner, cmp).ThenBy(r => r.name, cmp)
                                       : rows.OrderBy(r => r.name, cmp)).ToList();
        return limit > 0 && sorted.Count > limit ? sorted.Take(limit).ToList() : sorted;
    }

    /// <summary>
    /// Returns quantity and amount per item and stock account, with opening, incoming, outgoing and
    /// closing values for the period from `from` through the whole day of `to`.
    /// </summary>
    public static List<GoodsItem> GoodsItems(string oneCdPath, DateTime from, DateTime to)
    {
        // A missing key reads as 0, because a key may appear in only some of the six totals.
        static decimal Get(Dictionary<string, decimal> agg, string key) => agg.TryGetValue(key, out var v) ? v : 0;
        var env = GetEnv(oneCdPath); var db = env.Db; var core = env.Core;
        var idx = BuildEdIndex(db, core);
        var refRepr = new RefRepr(db, env.Meta());

        // The resource found here is a base name; its DT and CT suffixes give the debit and credit
        // quantity columns read per row.
        var quant = ResolveSplitResource(core.Reg, 6)
                    ?? throw new InvalidDataException("количественный ресурс регистра (точность 6) не найден");
        string qdt = quant + "DT", qct = quant + "CT";

        // With no goods table found the result is empty rather than an error, unlike a missing
        // quantity resource.
        int nomNum = DominantSubkontoTable(core, idx, GoodsPrefixes);
        if (nomNum <= 0) return new List<GoodsItem>();

        // toEnd is midnight starting the day after `to`. For example, `to` at 15:00 still includes
        // every posting of that day up to 23:59:59.
        DateTime toEnd = to.Date.AddDays(1);
        // These maps are keyed by item reference hex. They stay empty when the item table or its
        // metadata is missing, which leaves service false and unit, VAT and code empty.
        var service = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var unit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var vat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ikpu = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nomMeta = env.Meta().ByPhysical($"_Reference{nomNum}");
        if (nomMeta != null && db.Tables.TryGetValue($"_Reference{nomNum}", out var nomTable))
        {
            var nomAttrs = env.Meta().AttrFields(nomMeta.Uuid);
            // The service flag is read only when the attribute and its _Fld column both exist, and
            // it is true only for an explicit true value.
            if (nomAttrs.TryGetValue("Услуга", out int serviceF) && nomTable.Fields.ContainsKey("_Fld" + serviceF))
                foreach (var r in nomTable.Rows())
                {
                    if (r.IsEmpty) continue;
                    string n = Hex(r.GetRawBytes("_IDRREF"));
                    if (n.Length == 32) service[n] = r.GetBool("_Fld" + serviceF) == true;
                }
            // Unit names are tried under three attribute names in turn; the first that yields any
            // entries wins.
            unit = ResolveRefAttr(env, nomMeta.Uuid, nomTable, "БазоваяЕдиницаИзмерения");
            if (unit.Count == 0) unit = ResolveRefAttr(env, nomMeta.Uuid, nomTable, "ЕдиницаИзмерения");
            if (unit.Count == 0) unit = ResolveRefAttr(env, nomMeta.Uuid, nomTable, "ЕдиницаХраненияОстатков");
            vat = ResolveRefAttr(env, nomMeta.Uuid, nomTable, "СтавкаНДС");
            // Код ИКПУ: сначала простой реквизит, иначе ссылочный.
            var ikpuCol = PlainCol(nomTable, nomAttrs, "КодИзКлассификатора", "ИКПУ", "КодИКПУ", "IKPU");
            // The plain column wins whenever it yields at least one value; the reference
            // attributes are tried only when it leaves ikpu empty.
            if (ikpuCol != null)
                foreach (var r in nomTable.Rows())
                {
                    if (r.IsEmpty) continue;
                    string n = Hex(r.GetRawBytes("_IDRREF"));
                    string v = (r.GetString(ikpuCol) ?? "").Trim();
                    if (n.Length == 32 && v.Length > 0) ikpu[n] = v;
                }
            if (ikpu.Count == 0)
                foreach (var attr in new[] { "ИКПУ", "КодИКПУ", "КлассификаторИКПУ" })
                {
                    ikpu = ResolveRefAttr(env, nomMeta.Uuid, nomTable, attr);
                    if (ikpu.Count > 0) break;
                }
        }

        var openQ = new Dictionary<string, decimal>(); var inQ = new Dictionary<string, decimal>(); var outQ = new Dictionary<string, decimal>();
        var openS = new Dictionary<string, decimal>(); var inS = new Dictionary<string, decimal>(); var outS = new Dictionary<string, decimal>();
        var keyParts = new Dictionary<string, (string account, string nom)>();
        foreach (var r in core.Reg.Rows())
        {
            // Only an explicit false in _ACTIVE skips a row; a null flag stays.
            if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
            var pdt = r.GetDateTime(core.PeriodF); if (pdt is null || pdt >= toEnd) continue;
            bool before = pdt < from;
            decimal sum = r.GetNumeric(core.SumF);
            // Quantity has separate debit and credit columns, while the single sum is used for
            // whichever side matches.
            decimal qdtVal = r.GetNumeric(qdt), qctVal = r.GetNumeric(qct);
            string rec = Hex(r.GetRawBytes("_RECORDERRREF"));
            long line = (long)r.GetNumeric("_LINENO");
            string dtK = Hex(r.GetRawBytes("_ACCOUNTDTRREF"));
            string ctK = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            // The suffix 0 selects the debit side and 1 the credit side. A missing entry leaves
            // the list null, and that side is then skipped.
            idx.TryGetValue(rec + "|" + line + "|0", out var edDt);
            idx.TryGetValue(rec + "|" + line + "|1", out var edCt);
            // One posting can feed two keys, one for its debit account and one for its credit
            // account, each with its own subconto.
            AddSide(dtK, edDt, qdtVal, true); AddSide(ctK, edCt, qctVal, false);
            void AddSide(string accK, List<(int t, string referenced)>? ed, decimal q, bool isDt)
            {
                if (!AccMaterial(core, accK)) return;
                // Only a subconto that points into the dominant goods table is considered. A
                // posting whose account matches but whose subconto is another kind is ignored.
                if (ed == null || !ed.Any(e => e.t == nomNum)) return;
                // When several subconto entries point into the goods table, only the first is
                // used.
                string nom = ed.First(e => e.t == nomNum).referenced;
                // The key joins item and account, so one item held on two stock accounts gets two
                // separate balances.
                string key = nom + "|" + accK;
                // Movements before the period net into the opening balance (a credit subtracts);
                // within it debits are incoming and credits outgoing, so open + in − out is the
                // balance at the end of `to`.
                var agg = before ? openQ : (isDt ? inQ : outQ);
                // For example, before the period a debit of 10 and a credit of 4 give an opening
                // of 6. Within it, a debit of 3 and a credit of 2 give in 3 and out 2, so the
                // close is 6 + 3 − 2 = 7.
                agg[key] = (agg.TryGetValue(key, out var v) ? v : 0) + (before && !isDt ? -q : q);
                var aggS = before ? openS : (isDt ? inS : outS);
                aggS[key] = (aggS.TryGetValue(key, out var vs) ? vs : 0) + (before && !isDt ? -sum : sum);
                // keyParts keeps the account and item behind each key so they can be recovered
                // without splitting the string.
                if (!keyParts.ContainsKey(key)) keyParts[key] = (accK, nom);
            }
        }
        var map = new Dictionary<(string account, string nom), GoodsItem>();
        foreach (var kv in keyParts)
        {
            var (accK, nomK) = kv.Value;
            var (accCode, _, _, _) = core.AccById[accK];
            // Only the first element of the representation, the item name, is used.
            string nomName = refRepr.Get(nomNum, nomK).Item1;
            decimal oq = Get(openQ, kv.Key), iq = Get(inQ, kv.Key), oq2 = Get(outQ, kv.Key);
            decimal os = Get(openS, kv.Key), is_ = Get(inS, kv.Key), os2 = Get(outS, kv.Key);
            // Items are merged by account code and item name, not by reference. Two references
            // with equal names are summed into one row, which keeps the GUID, unit, code and VAT
            // rate of the first one met.
            var keyI = (account: accCode, nom: nomName);
            map.TryGetValue(keyI, out var found);
            bool svc = service.TryGetValue(nomK, out var sv) && sv;
            string u = unit.TryGetValue(nomK, out var uu) ? uu : "";
            string rate = vat.TryGetValue(nomK, out var ve) ? ve : "";
            string code = ikpu.TryGetValue(nomK, out var ic) ? ic : "";
            // Totals are kept in decimal while summing and become double only here.
            var item = found ?? new GoodsItem(RefToGuid(nomK), nomName, accCode, u, code, svc, rate, 0, 0, 0, 0, 0, 0, 0, 0);
            map[keyI] = item with
            {
                qtyOpen = item.qtyOpen + (double)oq, qtyIn = item.qtyIn + (double)iq,
                qtyOut = item.qtyOut + (double)oq2, qtyClose = item.qtyClose + (double)(oq + iq - oq2),
                sumOpen = item.sumOpen + (double)os, sumIn = item.sumIn + (double)is_,
                sumOut = item.sumOut + (double)os2, sumClose = item.sumClose + (double)(os + is_ - os2),
            };
        }
        // Items whose quantities and sums are all zero are dropped; the rest are ordered ordinally
        // by account code, then by name.
        return map.Values.Where(r => r.qtyOpen != 0 || r.qtyIn != 0 || r.qtyOut != 0 || r.qtyClose != 0
            || r.sumOpen != 0 || r.sumIn != 0 || r.sumOut != 0 || r.sumClose != 0)
            .OrderBy(r => r.account, StringComparer.Ordinal).ThenBy(r => r.name, StringComparer.Ordinal).ToList();
    }

    // История операций по одной номенклатуре (GUID или наименование) в Субконто1.
    public static List<ItemHistItem> ItemHistory(string oneCdPath, DateTime from, DateTime to, string nomKey)
    {
        var env = GetEnv(oneCdPath); var db = env.Db; var core = env.Core;
        var idx = BuildEdIndex(db, core);
        var docIndex = env.Docs();
        var quant = ResolveSplitResource(core.Reg, 6)
                    ?? throw new InvalidDataException("количественный ресурс регистра (точность 6) не найден");
        string qdt = quant + "DT", qct = quant + "CT";
        int nomNum = DominantSubkontoTable(core, idx, GoodsPrefixes);
        // The key may be a GUID or a name; a result that is not 32 characters long means it was
        // not found.
        string nomId = ResolveRefId(db, nomNum, nomKey);
        if (nomId.Length != 32) throw new ArgumentException($"номенклатура «{nomKey}» не найдена (GUID или наименование)");
        DateTime toEnd = to.Date.AddDays(1);
        var acc = new List<(DateTime day, ItemHistItem row)>();
        foreach (var r in core.Reg.Rows())
        {
            if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
            var pdt = r.GetDateTime(core.PeriodF);
            // Only postings inside the period are listed; no opening balance is carried.
            if (pdt is null || pdt >= toEnd || pdt < from) continue;
            string rec = Hex(r.GetRawBytes("_RECORDERRREF"));
            long line = (long)r.GetNumeric("_LINENO");
            string dtK = Hex(r.GetRawBytes("_ACCOUNTDTRREF"));
            string ctK = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            idx.TryGetValue(rec + "|" + line + "|0", out var edDt);
            idx.TryGetValue(rec + "|" + line + "|1", out var edCt);
            // A side matches when its account passes AccMaterial and one of its subconto entries
            // points to this exact item in the goods table.
            bool md = AccMaterial(core, dtK) && (edDt?.Any(e2 => e2.t == nomNum && e2.d == nomId) ?? false);
            bool mc = AccMaterial(core, ctK) && (edCt?.Any(e2 => e2.t == nomNum && e2.d == nomId) ?? false);
            if (!md && !mc) continue;
            decimal sum = r.GetNumeric(core.SumF);
            // The recorder's type number selects both the document label and the table where its
            // number is looked up.
            int rt = Be4(r.GetRawBytes("_RECORDERTREF"));
            string docNum = docIndex.Get(rt, rec);
            string docType = DocLabel(env, rt);
            // Each row carries the account code of its own side and fills only that side's amount
            // and quantity, leaving the other side zero.
            void Add(bool debit) => acc.Add((pdt.Value, new ItemHistItem(pdt.Value.ToString("yyyy-MM-dd"), docType, docNum, core.AccById[debit ? dtK : ctK].Item1,
                debit ? (double)sum : 0, debit ? 0 : (double)sum,
                debit ? (double)r.GetNumeric(qdt) : 0, debit ? 0 : (double)r.GetNumeric(qct))));
            // If both sides reference the item (a transfer between warehouses), both are listed:
            // the debit row, then the credit row.
            if (md) Add(true);
            if (mc) Add(false);
        }
        // OrderBy is stable, so rows with the same timestamp keep register order and a transfer
        // keeps its debit-then-credit pair.
        return acc.OrderBy(x => x.day).Select(x => x.row).ToList();
    }

    /// <summary>Счёт учёта запасов: код начинается с одного из GoodsPrefixes.</summary>
    private static bool AccMaterial(Core core, string accId) => GoodsPrefixes.Any(p => core.AccHasPrefix(accId, p));

    // Сотрудники: начислено / выплачено / к выплате; должность и подразделение — из карточек сотрудников.
    public static List<EmployeeItem> Employees(string oneCdPath, DateTime from, DateTime to)
    {
        var env = GetEnv(oneCdPath); var db = env.Db; var core = env.Core;
        var idx = BuildEdIndex(db, core);
        var refRepr = new RefRepr(db, env.Meta());
        // The person table is the one most used as subconto on the salary accounts; if none is
        // found, the report is empty.
        int physNum = DominantSubkontoTable(core, idx, new[] { SalaryPrefix });
        if (physNum <= 0) return new List<EmployeeItem>();
        DateTime toEnd = to.Date.AddDays(1);
        var empBy = new Dictionary<string, (string pos, string dept, string fire)>(StringComparer.OrdinalIgnoreCase);
        // When a person has several cards, a new card is skipped in two cases. The first is when
        // the stored card has no dismissal date and the new one has. The second is when both are
        // in the same state, the new dismissal date is ordinally not later, and the new card has
        // no position. Otherwise the new card replaces the stored one.
        try
        { foreach (var ev in EmployeesCard(oneCdPath, to).rows)
            { if (ev.physRef.Length == 0) continue; if (empBy.TryGetValue(ev.physRef, out var ex2)
                  && ((ex2.fire.Length == 0 && ev.fireDate.Length != 0)
                      || (ev.fireDate.Length == 0) == (ex2.fire.Length == 0) && string.CompareOrdinal(ev.fireDate, ex2.fire) <= 0
                      && ev.position.Length == 0)) continue; empBy[ev.physRef] = (ev.position, ev.department, ev.fireDate); } }
        catch { }
        // The fallback position and department map is built only when the cards produced nothing
        // at all.
        Dictionary<string, (string pos, string dept)>? posByPhys = empBy.Count > 0 ? null : BuildEmployeePosDept(env);
        var empTerms = new Dictionary<string, (string hire, string type, long salary)>(StringComparer.OrdinalIgnoreCase);
        // A card's hire terms are stored when the person has none yet, when the stored hire date
        // is empty, or when the new card has a hire date. So the last card with a hire date wins.
        try
        { foreach (var ev in EmployeesCard(oneCdPath, to).rows)
            { if (ev.physRef.Length == 0) continue; if (!empTerms.TryGetValue(ev.physRef, out var ex2) || ex2.hire.Length == 0
                  || ev.hireDate.Length != 0) empTerms[ev.physRef] = (ev.hireDate, ev.employmentType, ev.salary); } }
        catch { }
        var personBy = new Dictionary<string, (string inn, string pin, string birth)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Personal data comes from the ФизическиеЛица catalog. Each column is optional, and
            // the PIN is tried under three attribute names.
            var cfgP = env.Meta(); var phObj = cfgP.FindObject("Reference", "ФизическиеЛица");
            if (phObj != null && db.Tables.TryGetValue(phObj.Physical, out var phT))
            {
                var ph = cfgP.AttrFields(phObj.Uuid);
                string? iCol = PlainCol(phT, ph, "ИНН");
                string? pCol = PlainCol(phT, ph, "ПИНФЛ", "ЖШШИР", "ИНПС");
                string? bCol = PlainCol(phT, ph, "ДатаРождения");
                if (iCol != null || pCol != null || bCol != null)
                    foreach (var r in phT.Rows())
                    {
                        if (r.IsEmpty) continue;
                        string id = Hex(r.GetRawBytes("_IDRREF")); if (id.Length != 32) continue;
                        string? birth = null;
                        // Birth dates in 1900 or earlier are left null and come out empty.
                        if (bCol != null && r.GetDateTime(bCol) is { } bd && bd.Year > 1900) birth = bd.ToString("yyyy-MM-dd");
                        // A missing column gives null here, and null becomes an empty string when
                        // the item is built.
                        personBy[id] = (iCol != null ? (r.GetString(iCol) ?? "").Trim() : null,
                            pCol != null ? (r.GetString(pCol) ?? "").Trim() : null, birth);
                    }
            }
        }
        catch { }
        var accrued = new Dictionary<string, decimal>(); var paid = new Dictionary<string, decimal>(); var closeNet = new Dictionary<string, decimal>();
        foreach (var r in core.Reg.Rows())
        {
            if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
            var pdt = r.GetDateTime(core.PeriodF);
            if (pdt is null || pdt >= toEnd) continue;
            // Every posting up to toEnd feeds the closing balance, while inPeriod limits the
            // accrued and paid turnovers.
            bool inPeriod = pdt >= from;
            decimal sum = r.GetNumeric(core.SumF);
            string rec = Hex(r.GetRawBytes("_RECORDERRREF"));
            long line = (long)r.GetNumeric("_LINENO");
            string dtK = Hex(r.GetRawBytes("_ACCOUNTDTRREF"));
            string ctK = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            idx.TryGetValue(rec + "|" + line + "|0", out var edDt); idx.TryGetValue(rec + "|" + line + "|1", out var edCt);
            void AddSide(string accK, List<(int t, string referenced)>? ed, bool isDt)
            {
                // Only the salary account (6710 and its subaccounts) counts, per person in its subconto.
                if (!core.AccHasPrefix(accK, SalaryPrefix)) return;
                if (ed == null || !ed.Any(e => e.t == physNum)) return;
                string phys = ed.First(e => e.t == physNum).referenced;
                // closeNet holds credit minus debit of every posting up to the end of `to`.
                closeNet[phys] = (closeNet.TryGetValue(phys, out var v) ? v : 0) + (isDt ? -sum : sum);
                // Accrued is the credit turnover and paid the debit turnover, both within the period.
                if (!inPeriod) return;
                if (isDt) paid[phys] = (paid.TryGetValue(phys, out var v2) ? v2 : 0) + sum;
                else accrued[phys] = (accrued.TryGetValue(phys, out var v3) ? v3 : 0) + sum;
            }
            AddSide(dtK, edDt, true); AddSide(ctK, edCt, false);
        }
        // A person appears when any of the three totals has an entry; the union removes
        // duplicates.
        var set = new HashSet<string>(); foreach (var d in new[] { accrued, paid, closeNet }) foreach (var k in d.Keys) set.Add(k);
        var map = new List<EmployeeItem>();
        foreach (var k in set)
        {
            decimal ac = accrued.TryGetValue(k, out var v1) ? v1 : 0, pd = paid.TryGetValue(k, out var v2) ? v2 : 0;
            // closeNet holds credits minus debits, so a payable balance comes out positive. For
            // example, debit 100 and credit 300 give py 200.
            decimal py = closeNet.TryGetValue(k, out var v3) ? v3 : 0;
            // A person is still omitted when accrued, paid and balance are all zero.
            if (ac == 0 && pd == 0 && py == 0) continue;
            // The second representation value is used as the INN when it is non-empty; otherwise
            // the INN from the person catalog is used.
            var (t1, t2) = refRepr.Get(physNum, k);
            // The card and hire maps are keyed by the GUID form, while personBy and posByPhys use
            // the raw hex. Each lookup must keep its own key form or it will miss.
            string pos = "", dept = "", fire = ""; if (empBy.TryGetValue(RefToGuid(k), out var em)) { pos = em.pos; dept = em.dept; fire = em.fire; }
            else if (posByPhys != null && posByPhys.TryGetValue(k, out var pp)) { pos = pp.pos; dept = pp.dept; }
            empTerms.TryGetValue(RefToGuid(k), out var et);
            personBy.TryGetValue(k, out var per);
            map.Add(new EmployeeItem(RefToGuid(k), t1, pos, dept, (double)ac, (double)pd, (double)py, fire,
                t2.Length > 0 ? t2 : per.inn ?? "", per.pin ?? "", per.birth ?? "", et.hire ?? "", et.type ?? "", et.salary));
        }
        // Employees are listed with the largest accrual first.
        return map.OrderByDescending(r => r.accrued).ToList();
    }
}
