/*
 * Selects customs-declaration documents that are posted, not marked for deletion and dated within
 * the requested range, then attaches their sections and goods lines and resolves reference columns
 * into names, codes and numbers. The dictionary of selected documents, keyed by each document's
 * 32-character hex id, is built in the first pass. Both tabular-part scans skip rows whose owner
 * is not in that dictionary, and the final assembly iterates over it. Lookup tables for
 * representations, counterparties, accounts and customs-declaration numbers are loaded between the
 * passes. If a goods line points to a goods-receipt document, that document's counterparty can
 * replace the declaration's own. The output is sorted newest date first.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    /// <summary>
    /// Извлекает ГТД-документы из .1CD: документ «ГТДИмпорт», проведённый, не помеченный на удаление,
    /// чья дата попадает в [from, конец дня to]. Табличные части «Разделы» и «Товары».
    /// Контрагент резолвится через справочник контрагентов; если партия товара — «ПоступлениеТоваровУслуг»,
    /// контрагент берётся из этого документа. Номер ГТД — по справочнику «НомераГТД».
    /// </summary>
    public static GtdDocResult GtdDocs(string oneCdPath, DateTime from, DateTime to)
    {
        var env = GetEnv(oneCdPath);
        var db = env.Db;
        var meta = env.Meta();
        var result = new GtdDocResult(new List<GtdDocItem>());
        var doc = meta.FindObject("Document", "ГТДИмпорт");
        // When the document type or its physical table is absent, the empty result is returned
        // rather than an error.
        if (doc == null || !db.Tables.TryGetValue(doc.Physical, out var t)) return result;
        var pairs = meta.AttrFieldPairs(doc.Uuid);

        // The upper bound is exclusive and set to midnight after `to`. Any time on the day of
        // `to`, such as 23:59, therefore passes the `dt >= hi` test, while midnight of the
        // following day does not.
        var hi = to.Date.AddDays(1);

        // First pass: select candidate documents only (kept small), keyed by _IDRRef hex.
        var numkey = t.Fields.Keys.FirstOrDefault(k => k.Equals("_NUMBER", StringComparison.OrdinalIgnoreCase)) ?? "_NUMBER";
        var datek = t.Fields.Keys.FirstOrDefault(k => k.Equals("_DATE_TIME", StringComparison.OrdinalIgnoreCase)) ?? "_DATE_TIME";
        // FindFldCol results of "" are treated throughout as a missing column. The value then
        // becomes an empty string or zero instead of the field being read.
        var fldKonter = FindFldCol(t, pairs, "RREF", "Контрагент");
        var fldNumberGtd = FindFldCol(t, pairs, "RREF", "НомерГТД");
        var fldValuta = FindFldCol(t, pairs, "RREF", "ВалютаДокумента");
        // Both attribute names are passed, so either one can supply the rate column.
        var fldKurs = FindFldCol(t, pairs, "", "КурсДокумента", "КурсВзаиморасчетов");
        var fldSbor = FindFldCol(t, pairs, "", "ТаможенныйСбор");
        var fldShtraf = FindFldCol(t, pairs, "", "ТаможенныйШтраф");
        // Ставка из представления: первое число с необязательной дробной частью.
        double RateOf(string repr)
        {
            // Takes the first number in the text, with comma or dot as decimal separator. For
            // example, "18%" gives 18 and "10,5 %" gives 10.5, while text with no digits gives 0.
            var m = Regex.Match(repr, @"\d+(?:[.,]\d+)?");
            return m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
        // Line-number column of a tabular part, found by prefix; "" means the part has no such
        // column.
        string LineCol(IOneCTable tab) => tab.Fields.Keys.FirstOrDefault(k => k.StartsWith("_LineNo", StringComparison.OrdinalIgnoreCase)) ?? "";
        // Reference columns are kept as hex strings so that they can be resolved later against the
        // lookup dictionaries.
        var selected = new Dictionary<string, (string num, string date, string konter, string gtd, string valuta, decimal kurs, decimal sbor, decimal shtraf)>();
        foreach (var row in t.Rows())
        {
            if (row.IsEmpty) continue;
            if (row.GetBool("_MARKED") == true) continue;
            // The posted filter applies only when the table has a _POSTED field; otherwise every
            // unmarked row in range is kept.
            if (t.Fields.ContainsKey("_POSTED") && row.GetBool("_POSTED") != true) continue;
            var dt = row.GetDateTime(datek);
            // Rows without a date are dropped; `from` is inclusive.
            if (dt == null || dt < from || dt >= hi) continue;
            var key = Hex(row.GetRawBytes("_IDRREF"));
            // Only ids that render as 32 hex characters are used. This is the same format that
            // tabular rows and lookups are keyed by.
            if (key.Length != 32) continue;
            // A repeated id overwrites the earlier entry, so each document appears once.
            selected[key] = (
                (row.GetString(numkey) ?? "").Trim(),
                dt.Value.ToString("yyyy-MM-dd"),
                fldKonter.Length > 0 ? Hex(row.GetRawBytes(fldKonter)) : "",
                fldNumberGtd.Length > 0 ? Hex(row.GetRawBytes(fldNumberGtd)) : "",
                fldValuta.Length > 0 ? Hex(row.GetRawBytes(fldValuta)) : "",
                fldKurs.Length > 0 ? row.GetNumeric(fldKurs) : 0m,
                fldSbor.Length > 0 ? row.GetNumeric(fldSbor) : 0m,
                fldShtraf.Length > 0 ? row.GetNumeric(fldShtraf) : 0m);
        }
        // With nothing selected, the tabular parts and lookup tables are never read.
        if (selected.Count == 0) return result;

        // Справочники для резолва ссылок: представления, контрагенты, счета.
        var g = env.GlobalRepr();
        // If loading counterparties throws, an empty map is used instead. Names and INN then
        // resolve to "" rather than the whole extraction failing.
        Dictionary<string, (string, string)> cpById;
        try
        {
            cpById = env.Cp().CpById;
        }
        catch
        {
            cpById = new Dictionary<string, (string, string)>();
        }
        var accById = env.Core.AccById;
        // Case-insensitive keys, so hex ids match regardless of letter case.
        var gtdNumById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var gtdNumObj = meta.FindObject("Reference", "НомераГТД");
        // Номера ГТД: представление по _DESCRIPTION, иначе по _CODE.
        if (fldNumberGtd.Length > 0 && gtdNumObj != null && db.Tables.TryGetValue(gtdNumObj.Physical, out var ot))
        {
            // The number catalog is read only when the document has a number reference column to
            // resolve.
            bool hasDesc2 = ot.Fields.ContainsKey("_DESCRIPTION");
            bool hasCode = ot.Fields.ContainsKey("_CODE");
            foreach (var row in ot.Rows())
            {
                if (row.IsEmpty) continue;
                var kk = Hex(row.GetRawBytes("_IDRREF"));
                if (kk.Length != 32) continue;
                string d2 = hasDesc2 ? (row.GetString("_DESCRIPTION") ?? "").Trim() : "";
                if (d2.Length == 0 && hasCode) d2 = (row.GetString("_CODE") ?? "").Trim();
                // Rows with neither a description nor a code are not stored, and such a reference
                // yields an empty number.
                if (d2.Length > 0) gtdNumById[kk] = d2;
            }
        }

        // Табличные части: колонки разрешаются один раз до чтения строк.
        string ownerCol = doc.Physical + "_IDRREF";

        // Maps tabular-part names to the numbers that ObjTable appends to the physical table name.
        var vts = meta.VtNums(doc.Uuid);
        var gtdByOwner = new Dictionary<string, List<(int ln, GtdSecItem it)>>();
        {
            var sectionsVt = ObjTable(db, doc, vts, "Разделы");
            if (sectionsVt != null)
            {
                var vtLine = LineCol(sectionsVt);
                var vtTav = FindFldCol(sectionsVt, pairs, "", "ТаможеннаяСтоимость");
                var vtRate = FindFldCol(sectionsVt, pairs, "", "СтавкаПошлины");
                var vtDuty = FindFldCol(sectionsVt, pairs, "", "СуммаПошлины");
                var vtVatAmt = FindFldCol(sectionsVt, pairs, "", "СуммаНДС");
                var vtVatRef = FindFldCol(sectionsVt, pairs, "RREF", "СтавкаНДС");
                // The numeric VAT-rate column is looked up only when there is no reference column
                // for the rate.
                var vtVatRate = vtVatRef.Length > 0 ? "" : FindFldCol(sectionsVt, pairs, "", "СтавкаНДС");
                foreach (var row in sectionsVt.Rows())
                {
                    if (row.IsEmpty) continue;
                    var od = Hex(row.GetRawBytes(ownerCol));
                    if (!selected.ContainsKey(od)) continue;
                    // A referenced rate is turned into a number by parsing its representation. For
                    // example, a representation "20%" gives 20.0.
                    var vrate = vtVatRef.Length > 0
                        ? RateOf(RefRepr(g, db, Hex(row.GetRawBytes(vtVatRef))))
                        : vtVatRate.Length > 0 ? (double)row.GetNumeric(vtVatRate) : 0;
                    var itm = new GtdSecItem(
                        vtTav.Length > 0 ? (double)row.GetNumeric(vtTav) : 0,
                        vtRate.Length > 0 ? (double)row.GetNumeric(vtRate) : 0,
                        vtDuty.Length > 0 ? (double)row.GetNumeric(vtDuty) : 0,
                        vrate,
                        vtVatAmt.Length > 0 ? (double)row.GetNumeric(vtVatAmt) : 0);
                    if (!gtdByOwner.TryGetValue(od, out var lst)) gtdByOwner[od] = lst = new List<(int, GtdSecItem)>();
                    // Without a line-number column, rows are numbered 1, 2, 3… in read order
                    // within each document. The later OrderBy then keeps that order.
                    lst.Add((vtLine.Length > 0 ? (int)row.GetNumeric(vtLine) : lst.Count + 1, itm));
                }
            }
        }

        // Товары и ссылки на документы партий.
        var goodsByOwner = new Dictionary<string, List<GtdGoodItem>>();
        // Per document: the lowest goods line whose batch is a goods receipt, and that receipt's
        // hex id.
        var gtdBatches = new Dictionary<string, (int line, string rcptRef)>();

        var pn = meta.FindObject("Document", "ПоступлениеТоваровУслуг");
        {
            var goodsVt = ObjTable(db, doc, vts, "Товары");
            if (goodsVt != null)
            {
                var lineCol = LineCol(goodsVt);
                var cNom = FindFldCol(goodsVt, pairs, "RREF", "Номенклатура");
                var cQty = FindFldCol(goodsVt, pairs, "", "Количество");
                var cCus = FindFldCol(goodsVt, pairs, "", "ФактурнаяСтоимость");
                var cDut = FindFldCol(goodsVt, pairs, "", "СуммаПошлины");
                var cVat = FindFldCol(goodsVt, pairs, "", "СуммаНДС");
                // The batch document is a composite reference: _RRREF holds the id and _RTREF
                // holds the document type number.
                var cDatRef = FindFldCol(goodsVt, pairs, "_RRREF", "ДокументПартии");
                var cDatTyp = FindFldCol(goodsVt, pairs, "_RTREF", "ДокументПартии");
                var cInvAcc = FindFldCol(goodsVt, pairs, "RREF", "СчетУчетаБУ", "СчетУчета");
                var cVatAcc = FindFldCol(goodsVt, pairs, "RREF", "СчетУчетаНДС", "СчетНДС");
                var cWh = FindFldCol(goodsVt, pairs, "RREF", "Склад");
                foreach (var row in goodsVt.Rows())
                {
                    if (row.IsEmpty) continue;
                    var od = Hex(row.GetRawBytes(ownerCol));
                    if (!selected.ContainsKey(od)) continue;

                    // Lines get 0 when the part has no line-number column.
                    int ln = lineCol.Length > 0 ? (int)row.GetNumeric(lineCol) : 0;
                    string batchLabel = "";
                    GtdGoodItem item;
                    if (cDatRef.Length > 0)
                    {
                        var refh = Hex(row.GetRawBytes(cDatRef));
                        int typ = cDatTyp.Length > 0 ? Be4(row.GetRawBytes(cDatTyp)) : 0;
                        // Empty references (all-zero id) and a zero type are skipped, leaving the
                        // batch label empty.
                        if (refh.Length == 32 && typ > 0 && refh.Any(ch => ch != '0'))
                        {
                            // Looks up the batch document's number by type and id. An empty number
                            // leaves only the type label.
                            var numBatch = env.Docs().Get(typ, refh);
                            // Метка документа партии для отображения.
                            batchLabel = numBatch.Length > 0 ? DocLabel(env, typ) + " №" + numBatch : DocLabel(env, typ);
                            // Партия из «Поступление товаров и услуг»: запоминаем документ из строки с наименьшим номером.
                            if (pn != null && typ == pn.Num)
                            {
                                int aln = lineCol.Length > 0 ? ln : int.MaxValue;
                                if (!gtdBatches.TryGetValue(od, out var prev) || aln < prev.line) gtdBatches[od] = (aln, refh);
                            }
                        }
                    }
                    item = new GtdGoodItem(
                        ln,
                        cNom.Length > 0 ? RefRepr(g, db, Hex(row.GetRawBytes(cNom))) : "",
                        cQty.Length > 0 ? (double)row.GetNumeric(cQty) : 0,
                        cCus.Length > 0 ? (double)row.GetNumeric(cCus) : 0,
                        cDut.Length > 0 ? (double)row.GetNumeric(cDut) : 0,
                        cVat.Length > 0 ? (double)row.GetNumeric(cVat) : 0,
                        batchLabel,
                        cInvAcc.Length > 0 ? AccCode(accById, Hex(row.GetRawBytes(cInvAcc))) : "",
                        cWh.Length > 0 ? RefRepr(g, db, Hex(row.GetRawBytes(cWh))) : "",
                        cVatAcc.Length > 0 ? AccCode(accById, Hex(row.GetRawBytes(cVatAcc))) : "");
                    if (!goodsByOwner.TryGetValue(od, out var glist)) goodsByOwner[od] = glist = new List<GtdGoodItem>();
                    glist.Add(item);
                }
            }
        }
        // Контрагенты документов поступления - одним пакетным запросом по ID.
        var inBatches = pn != null && gtdBatches.Count > 0
                    ? GtdBatchCpIds(env, pn, gtdBatches.Values.Select(x => x.rcptRef).ToHashSet(StringComparer.OrdinalIgnoreCase))
                    : new Dictionary<string, string>();

        // Final assembly
        var outItems = new List<GtdDocItem>();
        // Builds one output item per selected document, whether or not it has sections or goods.
        foreach (var (owner, b) in selected)
        {
            // Defaults come from the document's own counterparty; the goods-receipt counterparty
            // below overrides them only when it resolves to a non-empty name.
            var (docCpName, docCpInn) = CpNameInn(cpById, b.konter);
            string cpName = docCpName;
            string cpInn = docCpInn;
            // The number is resolved only for a 32-character reference found in the catalog;
            // otherwise it is "".
            string gtdNum = b.gtd.Length == 32 && gtdNumById.TryGetValue(b.gtd, out var ns) ? ns : "";
            // Если партия из поступления, контрагент берётся из этого документа.
            if (gtdBatches.TryGetValue(owner, out var gb) && inBatches.TryGetValue(gb.rcptRef, out var givenId))
            {
                // givenId is the counterparty hex id that GtdBatchCpIds returned for the receipt
                // chosen for this document.
                var (rcptName, rcptInn) = CpNameInn(cpById, givenId);
                if (rcptName.Length > 0) { cpName = rcptName; cpInn = rcptInn; }
            }
            // Documents without sections or goods get empty lists, not null.
            gtdByOwner.TryGetValue(owner, out var lst);
            goodsByOwner.TryGetValue(owner, out var glist);
            // The declaration's own counterparty name is passed separately, so it is still
            // available when the receipt's counterparty replaced it.
            outItems.Add(new GtdDocItem(
                RefToGuid(owner), b.num, b.date, gtdNum, cpName, cpInn,
                docCpName, RefRepr(g, db, b.valuta), (double)b.kurs, (double)b.sbor, (double)b.shtraf,
                (lst ?? new List<(int, GtdSecItem)>()).OrderBy(x => x.ln).Select(x => x.it).ToList(),
                (glist ?? new List<GtdGoodItem>()).OrderBy(x => x.lineNo).ToList()));
        }
        // Dates are fixed-width "yyyy-MM-dd", so ordinal descending order is also chronological.
        // Ties are ordered by number ordinally, which places "10" before "9".
        return new GtdDocResult(outItems.OrderByDescending(x => x.docDate, StringComparer.Ordinal).ThenBy(x => x.docNum, StringComparer.Ordinal).ToList());
    }

    /// <summary>Табличная часть name документа doc (таблица doc_VT{n} со ссылкой на документ); null — нет.</summary>
    private static IOneCTable? ObjTable(IOneCSource db, ConfigMeta.Obj doc, IReadOnlyDictionary<string, int> vts, string name)
        => vts.TryGetValue(name, out var n) && db.Tables.TryGetValue(doc.Physical + "_VT" + n, out var t)
           && t.Fields.ContainsKey(doc.Physical + "_IDRREF") ? t : null;

    /// <summary>Представление ссылки (32 hex) по общему словарю; "" — нет.</summary>
    private static string RefRepr(Dictionary<string, string> g, IOneCSource db, string hex)
        => hex.Length == 32 && g.TryGetValue(hex, out var v) ? v : "";

    /// <summary>Наименование и ИНН контрагента по ссылке; ("", "") — не найден.</summary>
    private static (string, string) CpNameInn(Dictionary<string, (string, string)> cpById, string hex)
        => cpById.TryGetValue(hex, out var v) ? (v.Item1.Trim(), v.Item2) : ("", "");

    /// <summary>Код счёта по ссылке; "" — нет в плане счетов.</summary>
    private static string AccCode(Dictionary<string, (string Code, string Name, bool OffBalance, int OrderType)> accById, string hex)
        => accById.TryGetValue(hex, out var a) ? a.Code : "";
}
