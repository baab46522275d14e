/*
 * Builds two reports by reading 1C tables directly: marking codes (KIZ) on sales documents within
 * a date range, and an employee card list as of a date. KizLines first collects the headers of
 * sales documents in the period, keyed by reference hex. It then gathers codes from the
 * КодыМаркировки register and from the document's marking rows. Register data takes priority for a
 * document, marking rows fill in for documents the register lacks, and the goods rows supply item
 * and quantity. EmployeesCard picks a builder by which catalog and register tables exist, then
 * sorts the cards by full name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Tunnel.OneCd;

/// <summary>
/// Рецепты прямого чтения — разбор КИЗов реализации и карточка сотрудников.
/// </summary>
public static partial class DirectRecipes
{
    // ---------------------------------- КИЗы ------------------------------

    public static KizLinesResult KizLines(string oneCdPath, DateTime from, DateTime to)
    {
        // The metadata maps configuration object names to physical tables and field columns; every
        // lookup below goes through it.
        var env = GetEnv(oneCdPath);
        var db = env.Db;
        var meta = env.Meta();

        var doc = meta.FindObject("Document", "РеализацияТоваровУслуг");
        // Without the sales document object or its table there is nothing to report, so both lists
        // come back empty.
        if (doc == null || !db.Tables.TryGetValue(doc.Physical, out var docT))
            return new KizLinesResult([], []);
        var pairs = meta.AttrFieldPairs(doc.Uuid);

        // The upper bound is exclusive and falls at midnight after the day of `to`, so a `to` of
        // 14:00 still includes that whole day.
        var end = to.Date.AddDays(1);

        // Column names are matched case-insensitively against the table's real fields. Number and
        // date fall back to the canonical name, but the posted column stays null when absent,
        // which makes posted false.
        var numCol = docT.Fields.Keys.FirstOrDefault(k => string.Equals(k, "_NUMBER", StringComparison.OrdinalIgnoreCase)) ?? "_NUMBER";
        var dateCol = docT.Fields.Keys.FirstOrDefault(k => string.Equals(k, "_DATE_TIME", StringComparison.OrdinalIgnoreCase)) ?? "_DATE_TIME";
        var postedCol = docT.Fields.Keys.FirstOrDefault(k => string.Equals(k, "_POSTED", StringComparison.OrdinalIgnoreCase));
        string custCol = FindFldCol(docT, pairs, "RREF", "Контрагент");
        // FindFldCol takes a suffix: "RREF" for references and "" for plain fields. An empty
        // result means the field was not found, which is why later code checks Length > 0.
        string kizFlagCol = FindFldCol(docT, pairs, "", "ЕстьМаркировка");

        var docs = new Dictionary<string, (string num, string date, bool posted, string cust, bool hasKiz)>();
        foreach (var r in docT.Rows())
        {
            // Skips empty rows, rows marked for deletion, and rows whose date is missing or
            // outside [from, end).
            if (r.IsEmpty || r.GetBool("_MARKED") == true)
                continue;
            var d = r.GetDateTime(dateCol);
            if (d is null || d < from || d >= end)
                continue;
            var refHex = Hex(r.GetRawBytes("_IDRREF"));
            // Only 32-hex (16-byte) references are kept. This hex is the join key used by every
            // table scanned below.
            if (refHex.Length != 32)
                continue;
            docs[refHex] = (
                (r.GetString(numCol) ?? "").Trim(),
                d.Value.ToString("yyyy-MM-dd"),
                postedCol is not null && r.GetBool(postedCol) == true,
                custCol.Length > 0 ? Hex(r.GetRawBytes(custCol)) : "",
                kizFlagCol.Length > 0 && r.GetBool(kizFlagCol) == true);
        }
        // With no documents in the period, the tabular and register scans are skipped.
        if (docs.Count == 0)
            return new KizLinesResult([], []);

        // Tabular-section rows point to their document through a column named after the document
        // table plus "_IDRREF".
        string ownerCol = doc.Physical + "_IDRREF";
        var vts = meta.VtNums(doc.Uuid);

        // количество товара по (документ, НомерСтроки)
        var qtyByLine = new Dictionary<(string, int), (string nom, decimal qty)>();
        {
            // Goods rows are keyed by (document, marking line number), not by their own row
            // number. Non-positive numbers are ignored, a later duplicate overwrites an earlier
            // one, and the map stays empty if the number column is missing.
            var tp = AnyTab(db, vts, "Товары");
            if (tp != null)
            {
                string numL = FindFldCol(tp, pairs, "", "НомерСтрокиПоМаркировке", "УдалитьНомерСтрокиПоМаркировке");
                string nomL = FindFldCol(tp, pairs, "RREF", "Номенклатура");
                string qtyL = FindFldCol(tp, pairs, "", "Количество");
                if (numL.Length > 0)
                    foreach (var r in tp.Rows())
                    {
                        if (r.IsEmpty) continue;
                        var o = Hex(r.GetRawBytes(ownerCol));
                        if (!docs.ContainsKey(o)) continue;
                        int n = (int)r.GetNumeric(numL);
                        if (n > 0)
                            qtyByLine[(o, n)] = (nomL.Length > 0 ? Hex(r.GetRawBytes(nomL)) : "",
                                                 qtyL.Length > 0 ? r.GetNumeric(qtyL) : 0m);
                    }
            }
        }

        // коды маркировки из строк документа (Документ.<Объект>.Маркировка)
        var kizOf = new Dictionary<(string, int), (List<string> codes, string tu)>();
        {
            // Marking rows are grouped by (document, product line). Without a product-line column,
            // each row's own _LINENO is used instead.
            var mk = AnyTab(db, vts, "Маркировка", "УдалитьМаркировка");
            if (mk != null)
            {
                string numM = FindFldCol(mk, pairs, "", "НомерСтрокиПродукции", "УдалитьНомерСтрокиПродукции");
                string codeM = FindFldCol(mk, pairs, "", "Код", "УдалитьКод", "КодМаркировки");
                string tupM = FindFldCol(mk, pairs, "RREF", "ТипУпаковки", "УдалитьТипУпаковки");
                if (codeM.Length > 0)
                    foreach (var r in mk.Rows())
                    {
                        if (r.IsEmpty) continue;
                        var o = Hex(r.GetRawBytes(ownerCol));
                        if (!docs.ContainsKey(o)) continue;
                        var code = (r.GetString(codeM) ?? "").Trim();
                        if (code.Length == 0) continue;
                        int n = numM.Length > 0 ? (int)r.GetNumeric(numM) : (int)r.GetNumeric("_LINENO");
                        // cur is a tuple copy, but its list is the same object, so Add updates the
                        // stored entry. The pack type must be written back by reassignment, and
                        // only the first 32-hex value is kept.
                        if (!kizOf.TryGetValue((o, n), out var cur))
                            kizOf[(o, n)] = cur = (new List<string>(), "");
                        cur.codes.Add(code);
                        if (cur.tu.Length == 0 && tupM.Length > 0)
                        {
                            var t = Hex(r.GetRawBytes(tupM));
                            if (t.Length == 32)
                                kizOf[(o, n)] = (cur.codes, t);
                        }
                    }
            }
        }

        // регистр КодыМаркировки: Регистратор(Документ) + КодМаркировки (+ НомерСтрокиПродукции)
        var fromRegister = new Dictionary<(string, int), (List<string> codes, string tu, string nom, decimal qty)>();
        var kizRegObj = meta.FindObject("InfoRg", "КодыМаркировки");
        // The register holds codes per recorder. Rows are matched to the documents collected
        // above, and their quantities are summed.
        if (kizRegObj != null && db.Tables.TryGetValue(kizRegObj.Physical, out var rsT))
        {
            var rsPairs = meta.AttrFieldPairs(kizRegObj.Uuid);
            // The recorder reference is looked up first as a composite (_RRREF) column, then as a
            // plain RREF column.
            string regRef = FindFldCol(rsT, rsPairs, "_RRREF", "Документ");
            string regType = FindFldCol(rsT, rsPairs, "_RTREF", "Документ");
            if (regRef.Length == 0) regRef = FindFldCol(rsT, rsPairs, "RREF", "Документ");
            string codeL = FindFldCol(rsT, rsPairs, "", "КодМаркировки", "Код");
            string lineL = FindFldCol(rsT, rsPairs, "", "НомерСтрокиПродукции");
            string nomL = FindFldCol(rsT, rsPairs, "RREF", "Номенклатура");
            string tupL = FindFldCol(rsT, rsPairs, "RREF", "ТипУпаковки");
            string qtyL = FindFldCol(rsT, rsPairs, "", "КоличествоТовары", "Количество");
            if (regRef.Length > 0 && codeL.Length > 0)
                foreach (var r in rsT.Rows())
                {
                    if (r.IsEmpty) continue;
                    // When a recorder type column exists, rows whose Be4 value of that column
                    // differs from doc.Num are dropped.
                    if (regType.Length > 0 && Be4(r.GetRawBytes(regType)) != doc.Num) continue;
                    var o = Hex(r.GetRawBytes(regRef));
                    if (!docs.ContainsKey(o)) continue;
                    var code = (r.GetString(codeL) ?? "").Trim();
                    if (code.Length == 0) continue;
                    int n = lineL.Length > 0 ? (int)r.GetNumeric(lineL) : 0;
                    var key = (o, n);
                    if (!fromRegister.TryGetValue(key, out var cur))
                        fromRegister[key] = cur = (new List<string>(), "", "", 0m);
                    cur.codes.Add(code);
                    // Item and pack type keep the first valid 32-hex value seen, and quantity
                    // accumulates across rows with the same key. For example, rows with 1 and 2
                    // give 3.
                    var tu = cur.tu.Length == 0 && tupL.Length > 0 ? Hex(r.GetRawBytes(tupL)) : cur.tu;
                    var nom = cur.nom.Length == 0 && nomL.Length > 0 ? Hex(r.GetRawBytes(nomL)) : cur.nom;
                    var qty = cur.qty + (qtyL.Length > 0 ? r.GetNumeric(qtyL) : 0m);
                    fromRegister[key] = (cur.codes, tu.Length == 32 ? tu : cur.tu, nom.Length == 32 ? nom : cur.nom, qty);
                }
        }

        // регистр есть — он основной (в нём же количество); документы без регистровых кодов
        // добираются кодами из строк «Маркировка»
        var all = new List<((string doc, int line) key, List<string> codes, string tu, string nom, decimal qty, bool regMeasured)>();
        foreach (var kv in fromRegister)
            all.Add((kv.Key, kv.Value.codes, kv.Value.tu, kv.Value.nom, kv.Value.qty, true));
        // Any register entry for a document excludes all of that document's marking-row entries,
        // even for lines the register does not cover.
        var regHas = new HashSet<string>(fromRegister.Keys.Select(k => k.Item1));
        foreach (var kv in kizOf)
            if (!regHas.Contains(kv.Key.Item1))
                all.Add((kv.Key, kv.Value.codes, kv.Value.tu, "", 0m, false));

        var lines = new List<KizLineItem>();
        var withKiz = new Dictionary<string, int>();
        if (all.Count > 0)
        {
            var g = env.GlobalRepr();
            Dictionary<string, (string name, string inn)> cpById;
            // If the counterparty lookup fails, the map is empty, so names fall back to the global
            // representation and INN stays empty.
            try { cpById = env.Cp().CpById; } catch { cpById = []; }

            foreach (var (key, codes, tuHex, nomHex, qty, regMeasured) in all)
            {
                var h = docs[key.doc];
                var (custName, custInn) = ResolveCustomer(h.cust, g, cpById);
                // Item and quantity from the goods rows come first. For register entries, the
                // register item replaces an invalid item and the register quantity replaces a zero
                // quantity. Marking-row entries keep whatever the goods rows gave, possibly "" and
                // 0.
                string nom = qtyByLine.TryGetValue(key, out var qq) ? qq.nom : "";
                decimal q = qtyByLine.TryGetValue(key, out var qq2) ? qq2.qty : 0m;
                if (regMeasured)
                {
                    if (nom.Length != 32) nom = nomHex;
                    if (q == 0m) q = qty;
                }
                // Stored codes are capped at KizCodesPerLineCap, while kizCount keeps the full
                // number.
                lines.Add(new KizLineItem(
                    docGuid: RefToGuid(key.doc), docNum: h.num, docDate: h.date,
                    posted: h.posted, cpName: custName, cpInn: custInn,
                    lineNo: key.line, itemName: RefRepr(g, db, nom),
                    qty: (double)q, kizCount: codes.Count,
                    packType: RefRepr(g, db, tuHex),
                    codes: codes.Count > KizCodesPerLineCap
                        ? codes.Take(KizCodesPerLineCap).ToList() : codes));
                // Adds the full, uncapped code count per document.
                withKiz.TryGetValue(key.doc, out int c0);
                withKiz[key.doc] = c0 + codes.Count;
            }
        }

        var result = new List<KizDocItem>();
        foreach (var (docRef, h) in docs)
        {
            withKiz.TryGetValue(docRef, out int cnt);
            // A document is listed if it has codes or its header marking flag is set. A flagged
            // document without codes appears with kizCount 0.
            if (cnt == 0 && !h.hasKiz) continue;
            result.Add(new KizDocItem(docGuid: RefToGuid(docRef), docNum: h.num,
                docDate: h.date, hasMarking: h.hasKiz, kizCount: cnt));
        }

        // The yyyy-MM-dd strings sort chronologically under ordinal comparison. Numbers compare as
        // strings, so "10" sorts before "9".
        return new KizLinesResult(
            [.. lines.OrderBy(x => x.docDate, StringComparer.Ordinal)
                     .ThenBy(x => x.docNum, StringComparer.Ordinal)
                     .ThenBy(x => x.lineNo)],
            [.. result.OrderBy(x => x.docDate, StringComparer.Ordinal)
                      .ThenBy(x => x.docNum, StringComparer.Ordinal)]);
    }

    /// <summary>Табличная часть по первому из имён names, что есть у документа: таблица *_VT{n}; null — нет.</summary>
    private static IOneCTable? AnyTab(IOneCSource db, IReadOnlyDictionary<string, int> vts, params string[] names)
    {
        // Names are tried in the given order, and the first one that has a VT number and a table
        // ending in "_VT" plus that number wins.
        foreach (var nm in names)
            if (vts.TryGetValue(nm, out var n)
                && db.Tables.Values.FirstOrDefault(t => t.Name.EndsWith("_VT" + n, StringComparison.OrdinalIgnoreCase)) is { } t)
                return t;
        return null;
    }

    /// <summary>Покупатель: наименование и ИНН из справочника контрагентов, иначе — представление без ИНН.</summary>
    private static (string name, string inn) ResolveCustomer(string hex, Dictionary<string, string> g,
        Dictionary<string, (string name, string inn)> cpById)
        => cpById.TryGetValue(hex, out var c) ? (c.name.Trim(), c.inn) : (hex.Length == 32 && g.TryGetValue(hex, out var v) ? v : "", "");

    // ---------------------- карточка сотрудников --------------------------

    public static EmployeesCardResult EmployeesCard(string oneCdPath, DateTime asOf)
    {
        var env = GetEnv(oneCdPath);
        var meta = env.Meta();
        // The cutoff is the last second of the asOf day, so records made at any time that day are
        // included.
        var onEod = asOf.Date.AddDays(1).AddSeconds(-1);

        var so = meta.FindObject("Reference", "СотрудникиОрганизаций");
        var wo = meta.FindObject("InfoRg", "РаботникиОрганизаций");
        List<EmployeeCardItem> items;
        // Both the catalog table and the register table must exist. Otherwise the Сотрудники
        // catalog is tried, and if neither is present the list is empty.
        if (so != null && wo != null && env.Db.Tables.ContainsKey(so.Physical) && env.Db.Tables.ContainsKey(wo.Physical))
        {
            items = EmployeesCard13(env, so, wo, onEod);
        }
        else
        {
            var emp = meta.FindObject("Reference", "Сотрудники");
            if (emp != null && env.Db.Tables.ContainsKey(emp.Physical))
                items = EmployeesCard30(env, emp, onEod);
            else
                items = [];
        }

        // Sorting is culture-aware for Russian and ignores case.
        var cmp = StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), true);
        return new EmployeesCardResult(items.OrderBy(r => r.fullName, cmp).ToList());
    }

    /// <summary>Справочник «СотрудникиОрганизаций» + регистр «РаботникиОрганизаций».</summary>
    private static List<EmployeeCardItem> EmployeesCard13(
        Env env, ConfigMeta.Obj so, ConfigMeta.Obj wo, DateTime onEod)
    {
        IOneCSource db = env.Db;
        ConfigMeta meta = env.Meta();
        var g = env.GlobalRepr();
        // Only 32-hex references are looked up; unknown or malformed ones become "" and are
        // trimmed when found.
        string Rep(string id) => id.Length == 32 && g.TryGetValue(id, out var v) ? v.Trim() : "";

        var soTable = db.Tables[so.Physical];
        var woTable = db.Tables[wo.Physical];
        var eAttrs = meta.AttrFields(so.Uuid);
        var wAttrs = meta.AttrFields(wo.Uuid);

        // The _FOLDER filter applies only if the column exists. Rows reading false are skipped,
        // while a null reading is kept.
        string? folderCol = soTable.Fields.ContainsKey("_FOLDER") ? "_FOLDER" : null;
        string? persRef = RefColAny(soTable, eAttrs, "Физлицо", "ФизическоеЛицо");
        string? hireCol = PlainCol(soTable, eAttrs, "ДатаПриемаНаРаботу");
        string? disCol = PlainCol(soTable, eAttrs, "ДатаУвольнения");
        string? empTypeCol = RefColAny(soTable, eAttrs, "ВидЗанятости");
        string? curPosCol = RefColAny(soTable, eAttrs, "ТекущаяДолжностьОрганизации");
        string? curDeptCol = RefColAny(soTable, eAttrs, "ТекущееПодразделениеОрганизации");

        // отдел и должность — из регистра: срез = последняя запись на дату.
        string? rsEmp = RefColAny(woTable, wAttrs, "Сотрудник");
        string? rsPos = RefColAny(woTable, wAttrs, "Должность");
        string? rsDept = RefColAny(woTable, wAttrs, "ПодразделениеОрганизации", "Подразделение");
        // Each slice entry is used below as (position, department) references keyed by employee
        // hex.
        var posDeptSlice = BuildPosDeptSlice(woTable, rsEmp, rsPos, rsDept, onEod);

        // Planned salary is keyed by employee hex; a missing entry leaves the salary at 0.
        var salary = PlannedSalary(env, "ПлановыеНачисленияРаботниковОрганизаций", null, onEod);

        var items = new List<EmployeeCardItem>();
        foreach (var row in soTable.Rows())
        {
            if (row.IsEmpty) continue;
            if (folderCol is not null && row.GetBool(folderCol) == false) continue;
            string empHex = Hex(row.GetRawBytes("_IDRREF"));
            if (empHex.Length != 32) continue;
            string personHex = persRef is not null ? Hex(row.GetRawBytes(persRef)) : "";
            // должность/отдел — из среза регистра…
            string pos = "";
            string dept = "";
            if (posDeptSlice.TryGetValue(empHex, out var pd))
            {
                pos = Rep(pd.Item1);
                dept = Rep(pd.Item2);
            }
            // …а без записей в регистре — из полей строки справочника.
            if (pos.Length == 0 && curPosCol is not null)
                pos = Rep(Hex(row.GetRawBytes(curPosCol)));
            if (dept.Length == 0 && curDeptCol is not null)
                dept = Rep(Hex(row.GetRawBytes(curDeptCol)));
            salary.TryGetValue(empHex, out decimal sal);
            // physRef is empty unless the person reference is 32-hex. The dismissal date is passed
            // with the cutoff so FireIso can judge it against that date.
            items.Add(new EmployeeCardItem(
                physRef: personHex.Length == 32 ? RefToGuid(personHex) : "",
                fullName: (row.GetString("_DESCRIPTION") ?? "").Trim(),
                position: pos,
                department: dept,
                hireDate: IsoDate(hireCol is not null ? row.GetDateTime(hireCol) : null),
                fireDate: FireIso(disCol is not null ? row.GetDateTime(disCol) : null, onEod),
                salary: Kop(sal),
                employmentType: empTypeCol is not null ? Rep(Hex(row.GetRawBytes(empTypeCol))) : ""));
        }
        return items;
    }
}
