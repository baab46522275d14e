/*
 * Reads register, document and reference tables through the metadata in Env to build two reports:
 * employee cards as of a slice moment, and goods balances by account, warehouse and item.
 * EmployeesCard30 starts from the current staff register, falls back to a history slice from
 * BuildPosDeptSlice, and adds totals from PlannedSalary. GoodsWh splits each accounting register
 * row into a debit and a credit leg through AddGoodsLeg, then attaches prices from LastSalePrices,
 * units and display names. Every slice ignores rows dated after the end-of-day moment. The small
 * column helpers map attribute names to physical column names, and Kop turns decimals into whole
 * hundredths.
 */
using System.Globalization;
using System.Linq;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    /// <summary>
    /// Builds one card per non-skipped row of the employee table so.Physical; onEod is the
    /// inclusive cut-off and is passed unchanged to every slice and to FireIso.
    /// </summary>
    static List<EmployeeCardItem> EmployeesCard30(Env env, ConfigMeta.Obj so, DateTime onEod)
    {
        var db = env.Db;
        var meta = env.Meta();
        var refRepr = env.GlobalRepr();
        // Only 32-character keys are looked up in the global representation map; any other key,
        // including the empty strings used for missing columns, gives "" without a lookup.
        string Rep(string fn) => fn.Length == 32 && refRepr.TryGetValue(fn, out var ms) ? ms.Trim() : "";
        var emp = db.Tables[so.Physical];
        var attr = meta.AttrFields(so.Uuid);
        // The flag column is optional; when the table has no _FOLDER field, no row is skipped on
        // its account.
        var flagCol = emp.Fields.ContainsKey("_FOLDER") ? "_FOLDER" : null;
        // The attribute names are tried in order, so "ФизическоеЛицо" wins over "Физлицо" when
        // both resolve.
        var persCol = RefColAny(emp, attr, "ФизическоеЛицо", "Физлицо");

        // текущие кадровые данные (регистр): сотрудник → (должность, подразделение, dom_от, dom_до, вид занятости)
        var cur = new Dictionary<string, (string pos, string dep, string from, string to, string empType)>(StringComparer.OrdinalIgnoreCase);
        // When the register or its table is missing, cur stays empty and every employee relies on
        // the history fallback.
        var curObj = meta.FindObject("InfoRg", "ТекущиеКадровыеДанныеСотрудников");
        if (curObj != null && db.Tables.TryGetValue(curObj.Physical, out var ct))
        {
            var ca = meta.AttrFields(curObj.Uuid);
            var cEmp = RefColAny(ct, ca, "Сотрудник");
            var cPos = RefColAny(ct, ca, "ТекущаяДолжность", "Должность");
            var cDep = RefColAny(ct, ca, "ТекущееПодразделение", "Подразделение");
            var cFrom = PlainCol(ct, ca, "ДатаПриема", "ДатаПриемаНаРаботу");
            var cTo = PlainCol(ct, ca, "ДатаУвольнения");
            var cEmpType = RefColAny(ct, ca, "ТекущийВидЗанятости", "ВидЗанятости");
            // Without an employee column, the register rows cannot be keyed, so the whole register
            // is ignored.
            if (cEmp != null)
                foreach (var r in ct.Rows())
                {
                    if (r.IsEmpty) continue;
                    var f = Hex(r.GetRawBytes(cEmp));
                    // Rows whose employee reference does not give 32 hex characters are dropped;
                    // the same length check guards every key in this file.
                    if (f.Length != 32) continue;
                    // A later row for the same employee overwrites an earlier one, so the
                    // last-read row wins, not the latest date. Missing columns give "" for
                    // references and dates.
                    cur[f] = (cPos != null ? Hex(r.GetRawBytes(cPos)) : "", cDep != null ? Hex(r.GetRawBytes(cDep)) : "",
                              IsoDate(cFrom != null ? r.GetDateTime(cFrom) : null),
                              FireIso(cTo != null ? r.GetDateTime(cTo) : null, onEod),
                              cEmpType != null ? Hex(r.GetRawBytes(cEmpType)) : "");
                }
        }

        // фоллбэк по истории кадров: последняя запись ≤ дата среза (как у "Кем работает")
        var posIdx = new Dictionary<string, (string pos, string dep)>(StringComparer.OrdinalIgnoreCase);
        // The fallback needs _PERIOD, because BuildPosDeptSlice slices by it; without that field
        // posIdx stays empty.
        var hist = meta.FindObject("InfoRg", "КадроваяИсторияСотрудников");
        if (hist != null && db.Tables.TryGetValue(hist.Physical, out var ht) && ht.Fields.ContainsKey("_PERIOD"))
        {
            var ha = meta.AttrFields(hist.Uuid);
            posIdx = BuildPosDeptSlice(ht, RefColAny(ht, ha, "Сотрудник"), RefColAny(ht, ha, "Должность"), RefColAny(ht, ha, "Подразделение", "ПодразделениеОрганизации"), onEod);
        }

        // начисления: сотрудник → сумма плановых начислений на дату среза
        // (ПлановыеНачисления и ПлановыеНачисленияИнтервальный)
        var salaries = PlannedSalary(env, "ПлановыеНачисления", "ПлановыеНачисленияИнтервальный", onEod);

        var list = new List<EmployeeCardItem>();
        foreach (var r in emp.Rows())
        {
            if (r.IsEmpty) continue;
            // GetBool is compared with false, so a null flag keeps the row; only an explicit false
            // skips it.
            if (flagCol != null && r.GetBool(flagCol) == false)
                continue;
            // The employee key is this row's own _IDRREF, the same hex form that cur, posIdx and
            // salaries are keyed by, so lookups match case-insensitively.
            var fk = Hex(r.GetRawBytes("_IDRREF"));
            if (fk.Length != 32) continue;
            var pers = persCol != null ? Hex(r.GetRawBytes(persCol)) : "";
            string pos = "", dep = "", hireAt = "", fireAt = "", empType = "";
            // Register values are resolved to display text here; hire and dismissal dates are
            // already formatted strings.
            if (cur.TryGetValue(fk, out var c1)) { pos = Rep(c1.pos); dep = Rep(c1.dep); hireAt = c1.from; fireAt = c1.to; empType = Rep(c1.empType); }
            // History is used only when the register gave no position text, and its department
            // only fills a department that is still empty, so a register department is never
            // replaced.
            if (pos.Length == 0 && posIdx.TryGetValue(fk, out var pd)) { pos = Rep(pd.pos); if (dep.Length == 0) dep = Rep(pd.dep); }
            // A missing entry leaves salary at 0, which Kop turns into 0.
            salaries.TryGetValue(fk, out var salary);
            // The person reference becomes a GUID only when it has 32 hex characters; otherwise
            // the first field is "".
            list.Add(new EmployeeCardItem(
                pers.Length == 32 ? RefToGuid(pers) : "",
                (r.GetString("_DESCRIPTION") ?? "").Trim(),
                pos, dep, hireAt, fireAt, Kop(salary), empType));
        }
        return list;
    }

    // Плановые начисления на дату ≤ onEod: по каждой паре (сотрудник, вид расчёта) — последняя запись по _Period.
    // Учитываются только используемые и не прекращённые записи; разовые начисления пропускаются.
    // Итог: сотрудник → сумма размеров.
    static Dictionary<string, decimal> PlannedSalary(Env env, string rgName, string? rgExtraName, DateTime onEod)
    {
        // Works in two passes: first it keeps the latest row per employee and accrual-kind pair
        // across both registers, then it adds up the kept sizes per employee.
        var db = env.Db;
        var meta = env.Meta();
        var latestByKey = new Dictionary<string, (DateTime period, decimal size, bool use)>( // сотрудник+вид → последняя запись
            StringComparer.OrdinalIgnoreCase);
        // Both registers feed the same latestByKey, so one pair found in both competes by period;
        // on equal periods the row read later, possibly from the second register, replaces the
        // earlier one.
        foreach (var rn in new[] { rgName, rgExtraName })
        {
            if (rn == null) continue;
            var rg = meta.FindObject("InfoRg", rn);
            // A missing register, a missing table or a table without _PERIOD is silently skipped,
            // and the other register is still read.
            if (rg == null || !db.Tables.TryGetValue(rg.Physical, out var t) || !t.Fields.ContainsKey("_PERIOD")) continue;
            var a = meta.AttrFields(rg.Uuid);
            var empCol = RefColAny(t, a, "Сотрудник");
            var kindCol = RefColAny(t, a, "ВидРасчетаИзмерение", "ВидРасчета", "Начисление");
            var sizeCol = NumColAny(t, a, "Размер");
            var stopCol = PlainCol(t, a, "ПрекращениеНачисления", "ПрекратитьНачисление");
            var useCol = PlainCol(t, a, "Используется");
            var onceCol = PlainCol(t, a, "РазовоеНачисление");
            // Both employee and size columns are required; the kind, stop, use and one-off columns
            // are optional.
            if (empCol == null || sizeCol == null) continue;
            var hasActive = t.Fields.ContainsKey("_ACTIVE");
            foreach (var r in t.Rows())
            {
                if (r.IsEmpty) continue;
                // As with the other flags, only an explicit false in _ACTIVE excludes a row.
                if (hasActive && r.GetBool("_ACTIVE") == false) continue;
                if (onceCol != null && r.GetBool(onceCol) == true) continue; // разовые не учитываются
                // A null period becomes DateTime.MinValue, so such rows always pass the cut-off
                // and lose to any dated row for the same key.
                var per = r.GetDateTime("_PERIOD") ?? DateTime.MinValue;
                if (per > onEod) continue;
                var emp = Hex(r.GetRawBytes(empCol));
                if (emp.Length != 32) continue;
                // When there is no kind column, every row of an employee shares the key "emp|", so
                // only one latest row per employee is kept.
                var key = emp + "|" + (kindCol != null ? Hex(r.GetRawBytes(kindCol)) : ""); // per-(сотрудник, вид расчёта)
                // Only strictly older rows are skipped; an equal period replaces the stored row.
                if (latestByKey.TryGetValue(key, out var cur) && cur.period > per) continue; // остаётся самая поздняя запись
                var stopped = stopCol != null && r.GetBool(stopCol) == true; // прекращение = нет
                // A null "used" flag counts as used; only an explicit false turns it off.
                var use = useCol == null ? true : r.GetBool(useCol) != false; // Используется = да
                // A stopped or unused latest row is still stored, so it hides older active rows of
                // the same pair and that pair then adds nothing.
                latestByKey[key] = (per, r.GetNumeric(sizeCol), !stopped && use);
            }
        }
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in latestByKey)
        {
            var (key, v) = kv;
            // Example: kinds with latest sizes 50000 and 10000, both in use, give 60000; a third
            // kind whose latest row is stopped adds nothing.
            if (!v.use || v.size == 0) continue;
            // Keys start with the 32-character employee hex followed by "|", so the first 32
            // characters are the employee.
            var emp = key[..32];
            result.TryGetValue(emp, out var cur);
            result[emp] = cur + v.size; // per-(сотрудник, вид): сумма всех активных начислений
        }
        return result;
    }

    // История кадров на дату ≤ onEod: по сотруднику — последние непустые должность и подразделение (каждое отдельно).
    static Dictionary<string, (string pos, string dep)> BuildPosDeptSlice(IOneCTable t, string? empCol, string? posCol, string? depCol, DateTime onEod)
    {
        // Position and department are sliced separately, each with its own latest-period map, so a
        // row with an empty position can still move the department forward.
        var result = new Dictionary<string, (string pos, string dep)>(StringComparer.OrdinalIgnoreCase);
        // With no employee column or no _PERIOD field, the result is empty and the caller keeps
        // register-only values.
        if (empCol == null || !t.Fields.ContainsKey("_PERIOD")) return result;
        var posAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var depAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var hasActive = t.Fields.ContainsKey("_ACTIVE");
        foreach (var r in t.Rows())
        {
            if (r.IsEmpty) continue;
            if (hasActive && r.GetBool("_ACTIVE") == false) continue;
            var per = r.GetDateTime("_PERIOD") ?? DateTime.MinValue;
            if (per > onEod) continue;
            var emp = Hex(r.GetRawBytes(empCol));
            if (emp.Length != 32) continue;
            // prev defaults to a tuple with null strings for a new employee, hence the ?? ""
            // below.
            result.TryGetValue(emp, out var prev);
            var pos = prev.pos ?? "";
            var dep = prev.dep ?? "";
            if (posCol != null)
            {
                var p = Hex(r.GetRawBytes(posCol));
                // References made only of '0' characters, and those not 32 characters long, are
                // ignored; an equal period replaces the stored value, so the later-read row wins
                // ties.
                if (p.Length == 32 && p.Any(ch => ch != '0') && (!posAt.TryGetValue(emp, out var pAt) || per >= pAt))
                {
                    posAt[emp] = per;
                    pos = p;
                }
            }
            if (depCol != null)
            {
                var d = Hex(r.GetRawBytes(depCol));
                if (d.Length == 32 && d.Any(ch => ch != '0') && (!depAt.TryGetValue(emp, out var dAt) || per >= dAt))
                {
                    depAt[emp] = per;
                    dep = d;
                }
            }
            // The entry is written even when neither value changed, so any employee with a
            // qualifying row appears with possibly empty strings.
            result[emp] = (pos, dep);
        }
        return result;
    }

    // Остатки товаров по счетам и складам на конец дня asOf: количество, сумма, средняя цена,
    // последняя цена поступления и последняя цена продажи.
    public static GoodsWhResult GoodsWh(string oneCdPath, DateTime asOf)
    {
        // Env comes from the path; Core supplies the accounting register, its period and sum
        // fields, and the account lookups.
        var env = GetEnv(oneCdPath);
        var db = env.Db;
        var core = env.Core;
        var meta = env.Meta();
        // Any time on the asOf day becomes 23:59:59 of that same day, so postings during the whole
        // day are counted.
        var onEod = asOf.Date.AddDays(1).AddSeconds(-1);
        // Without a resolved quantity resource the report cannot be built, so this throws rather
        // than returning empty.
        var qtyRes = ResolveSplitResource(core.Reg, 6);
        if (qtyRes == null)
            throw new InvalidDataException("количественный ресурс регистра (точность 6) не найден");
        var qtyDt = qtyRes + "DT";
        var qtyCt = qtyRes + "CT";
        Dictionary<string, List<(int, string)>> edIndex;
        // Any exception while getting the prepared index falls back to building one from the
        // database.
        try { edIndex = env.Cp().EdIndex; }
        catch { edIndex = BuildEdIndex(db, core); }
        var nomObj = meta.FindObject("Reference", "Номенклатура");
        // Without the goods catalogue in metadata, the table number is taken from
        // DominantSubkontoTable; the warehouse number stays 0, which puts every posting under an
        // empty warehouse.
        var nomNum = nomObj != null ? nomObj.Num : DominantSubkontoTable(core, edIndex, GoodsPrefixes);
        var whObj = meta.FindObject("Reference", "Склады");
        var whNum = whObj != null ? whObj.Num : 0;
        // No usable goods table number gives an empty result rather than an exception.
        if (nomNum <= 0)
            return new GoodsWhResult(new List<GoodsWhItem>(), new List<GoodsWhSumItem>());

        // The grain key is "account|warehouse|item", ordinal and case-sensitive, unlike the other
        // maps.
        var grain = new Dictionary<string, (string acc, string wh, string nom, decimal qty, decimal sum)>();
        var lastIn = new Dictionary<string, (DateTime at, decimal price)>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in core.Reg.Rows())
        {
            if (r.IsEmpty) continue;
            if (r.GetBool("_ACTIVE") == false) continue;
            var period = r.GetDateTime(core.PeriodF);
            // Register rows after onEod are skipped, so a posting stamped exactly 23:59:59 counts,
            // as in the salary, history and sale-price slices.
            if (period == null || period.Value > onEod) continue;
            var recorder = Hex(r.GetRawBytes("_RECORDERRREF"));
            var lineNo = (int)r.GetNumeric("_LINENO");
            var sum = r.GetNumeric(core.SumF);
            var dtAcc = Hex(r.GetRawBytes("_ACCOUNTDTRREF"));
            var ctAcc = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            // Subconto lists are keyed by recorder, line number and side, with 0 for debit and 1
            // for credit; a missing list makes AddGoodsLeg ignore that leg.
            edIndex.TryGetValue(recorder + "|" + lineNo + "|0", out var dtSub);
            edIndex.TryGetValue(recorder + "|" + lineNo + "|1", out var ctSub);
            AddGoodsLeg(core, nomNum, whNum, grain, lastIn, dtAcc, dtSub, r.GetNumeric(qtyDt), true, period, sum, ctAcc);
            // The credit leg uses its own quantity resource column and subtracts from the grain;
            // the last argument matters only for debit legs.
            AddGoodsLeg(core, nomNum, whNum, grain, lastIn, ctAcc, ctSub, r.GetNumeric(qtyCt), false, period, sum, ctAcc);
        }

        // Sale prices use the same cut-off as the balances.
        var salePrices = LastSalePrices(env, onEod);
        var repr = env.Repr();
        var units = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nomRef = meta.ByPhysical("_Reference" + nomNum);
        if (nomRef != null && db.Tables.TryGetValue(nomRef.Physical, out var nomT))
        {
            // Base units are preferred; the plain unit attribute is read only when the first
            // lookup gives nothing.
            units = ResolveRefAttr(env, nomRef.Uuid, nomT, "БазоваяЕдиницаИзмерения");
            if (units.Count == 0)
                units = ResolveRefAttr(env, nomRef.Uuid, nomT, "ЕдиницаИзмерения");
        }

        var items = new List<GoodsWhItem>();
        foreach (var g in grain.Values)
        {
            // A grain with zero quantity and zero sum is dropped; one with only one of them
            // non-zero stays.
            if (g.qty == 0 && g.sum == 0) continue;
            var acc = core.AccById[g.acc];
            // An empty warehouse key shows as "(без склада)"; otherwise the name comes from the
            // warehouse table.
            var whName = g.wh.Length == 32 ? repr.Get(whNum, g.wh).Item1.Trim() : "(без склада)";
            var nomName = repr.Get(nomNum, g.nom).Item1;
            lastIn.TryGetValue(g.nom, out var inP);
            salePrices.TryGetValue(g.nom, out var saleP);
            // Average price is sum over quantity, 0 when quantity is 0: quantity 4 and sum 1000
            // give 250, so Kop yields 25000. Purchase and sale prices are 0 with an empty date
            // when no dated price was found.
            items.Add(new GoodsWhItem(
                acc.Item1,
                whName,
                RefToGuid(g.nom),
                nomName.Trim(),
                units.TryGetValue(g.nom, out var unit) ? unit : "",
                (double)g.qty,
                Kop(g.sum),
                g.qty != 0 ? Kop(g.sum / g.qty) : 0L,
                inP.at == default ? 0L : Kop(inP.price),
                inP.at == default ? "" : inP.at.ToString("yyyy-MM-dd"),
                saleP.at == default ? 0L : Kop(saleP.price),
                saleP.at == default ? "" : saleP.at.ToString("yyyy-MM-dd")));
        }

        // The second argument makes the Russian-culture comparison case-insensitive; it applies
        // only to warehouse names.
        var ru = StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), true);
        var sorted = items
            .OrderBy(x => x.account, StringComparer.Ordinal)
            .ThenBy(x => x.warehouse, ru)
            .ThenByDescending(x => Math.Abs(x.sumK))
            .ToList();
        // Totals are grouped by warehouse name across all accounts; quantities of different items
        // are added together, and the count is the number of grain rows.
        var sums = sorted
            .GroupBy(x => x.warehouse)
            .Select(gr => new GoodsWhSumItem(gr.Key, gr.Sum(x => x.qty), gr.Sum(x => x.sumK), gr.Count()))
            .OrderByDescending(x => x.sumK)
            .ToList();
        return new GoodsWhResult(sorted, sums);
    }

    // Одна сторона проводки по счёту товаров: количество и сумма — в зерно счёт|склад|номенклатура
    // (дебет прибавляет, кредит вычитает); дебет против счёта поставщиков (60…) — цена последней закупки.
    static void AddGoodsLeg(Core core, int nomNum, int whNum,
        Dictionary<string, (string acc, string wh, string nom, decimal qty, decimal sum)> grain,
        Dictionary<string, (DateTime at, decimal price)> lastIn,
        string acc, List<(int t, string d)>? sub, decimal qty, bool isDebit,
        DateTime? period, decimal sum, string ctAcc)
    {
        // Legs without subconto data or on accounts that AccMaterial rejects change nothing.
        if (sub == null || !AccMaterial(core, acc)) return;
        // The item is the first subconto whose table number matches nomNum; a leg without a
        // 32-character item reference is ignored.
        var nom = sub.FirstOrDefault(x => x.t == nomNum).d;
        if (nom is not { Length: 32 }) return;
        // A posting without a warehouse subconto goes under an empty warehouse.
        var wh = whNum > 0 ? sub.FirstOrDefault(x => x.t == whNum).d ?? "" : "";
        // Debit adds and credit subtracts: a debit of 10 units for 500 and a credit of 4 units for
        // 200 leave quantity 6 and sum 300.
        var key = acc + "|" + wh + "|" + nom;
        grain.TryGetValue(key, out var g);
        // Purchase price is taken only from debit legs with positive quantity, a known period and
        // a credit account starting with "60"; 3 units for 150 give a price of 50.
        grain[key] = (acc, wh, nom, g.qty + (isDebit ? qty : -qty), g.sum + (isDebit ? sum : -sum));
        // On equal dates the later-read posting wins.
        if (isDebit && qty > 0 && period is { } at && core.AccHasPrefix(ctAcc, "60")
            && (!lastIn.TryGetValue(nom, out var prev) || at >= prev.at))
            lastIn[nom] = (at, sum / qty);
    }

    // Последняя цена продажи на дату ≤ excl: из документов реализации (непомеченных), иначе из регистра цен.
    static Dictionary<string, (DateTime at, decimal price)> LastSalePrices(Env env, DateTime excl)
    {
        // Document prices take precedence; register prices only fill items with no qualifying
        // sales line.
        var result = new Dictionary<string, (DateTime at, decimal price)>(StringComparer.OrdinalIgnoreCase);
        var db = env.Db;
        var meta = env.Meta();
        var doc = meta.FindObject("Document", "РеализацияТоваровУслуг");
        if (doc != null && db.Tables.TryGetValue(doc.Physical, out var head))
        {
            // Table-part rows reference their document through a column named after the document
            // table plus _IDRREF.
            var link = doc.Physical + "_IDRREF";
            if (meta.VtNums(doc.Uuid).TryGetValue("Товары", out var vtNum)
                && db.Tables.TryGetValue(doc.Physical + "_VT" + vtNum, out var vt)
                && vt.Fields.ContainsKey(link))
            {
                var pairs = meta.AttrFieldPairs(doc.Uuid);
                var nomCol = FindFldCol(vt, pairs, "RREF", "Номенклатура");
                var priceCol = FindFldCol(vt, pairs, "", "Цена");
                if (nomCol.Length > 0 && priceCol.Length > 0)
                {
                    // The date column is matched case-insensitively, falling back to the literal
                    // name when it is not found.
                    var dateCol = head.Fields.Keys.FirstOrDefault(k => k.Equals("_DATE_TIME", StringComparison.OrdinalIgnoreCase)) ?? "_DATE_TIME";
                    var docDate = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                    foreach (var r in head.Rows())
                    {
                        if (r.IsEmpty) continue;
                        // Only an explicit true in _MARKED drops the document; undated and later
                        // documents are skipped too.
                        if (r.GetBool("_MARKED") == true) continue;
                        var dt = r.GetDateTime(dateCol);
                        if (dt == null || dt.Value > excl) continue;
                        var id = Hex(r.GetRawBytes("_IDRREF"));
                        if (id.Length == 32) docDate[id] = dt.Value;
                    }
                    foreach (var r in vt.Rows())
                    {
                        // Only lines whose document passed the filter get a date; other lines are
                        // dropped.
                        if (r.IsEmpty || !docDate.TryGetValue(Hex(r.GetRawBytes(link)), out var at)) continue;
                        var price = r.GetNumeric(priceCol);
                        if (price <= 0) continue;
                        var nom = Hex(r.GetRawBytes(nomCol));
                        if (nom.Length != 32) continue;
                        // The latest document date wins, and among lines with the same date the
                        // later-read line wins.
                        if (!result.TryGetValue(nom, out var prev) || at >= prev.at)
                            result[nom] = (at, price);
                    }
                }
            }
        }

        var prices = meta.FindObject("InfoRg", "ЦеныНоменклатуры");
        if (prices != null && db.Tables.TryGetValue(prices.Physical, out var pt) && pt.Fields.ContainsKey("_PERIOD"))
        {
            var pa = meta.AttrFields(prices.Uuid);
            var nomCol = RefColAny(pt, pa, "Номенклатура");
            var priceCol = NumColAny(pt, pa, "Цена");
            if (nomCol != null && priceCol != null)
            {
                var latest = new Dictionary<string, (DateTime at, decimal price)>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in pt.Rows())
                {
                    if (r.IsEmpty) continue;
                    var per = r.GetDateTime("_PERIOD");
                    if (per == null || per.Value > excl) continue;
                    var nom = Hex(r.GetRawBytes(nomCol));
                    var price = r.GetNumeric(priceCol);
                    if (nom.Length != 32 || price <= 0) continue;
                    // The condition skips only strictly older periods, so equal periods replace
                    // the stored price.
                    if (latest.TryGetValue(nom, out var prev) && !(per.Value >= prev.at)) continue;
                    latest[nom] = (per.Value, price);
                }
                // Register prices never override a document price, even a document price that is
                // older.
                foreach (var (nom, v) in latest)
                    if (!result.ContainsKey(nom))
                        result[nom] = v;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the first listed name that has an attribute number and a matching reference column,
    /// trying the RREF suffix before _RRREF; otherwise null.
    /// </summary>
    static string? RefColAny(IOneCTable t, IReadOnlyDictionary<string, int> attr, params string[] names)
    {
        foreach (var n in names)
        {
            if (!attr.TryGetValue(n, out var num)) continue;
            if (t.Fields.ContainsKey("_Fld" + num + "RREF")) return "_Fld" + num + "RREF";
            if (t.Fields.ContainsKey("_Fld" + num + "_RRREF")) return "_Fld" + num + "_RRREF";
        }
        return null;
    }

    /// <summary>
    /// Finds a column with no suffix, used here for dates and flags; the names are tried in order.
    /// </summary>
    static string? PlainCol(IOneCTable t, IReadOnlyDictionary<string, int> attr, params string[] names)
    {
        foreach (var n in names)
            if (attr.TryGetValue(n, out var num) && t.Fields.ContainsKey("_Fld" + num))
                return "_Fld" + num;
        return null;
    }

    /// <summary>
    /// Example: "Размер" with number 123 returns _Fld123 if present, else _Fld123_N, else tries the
    /// next name.
    /// </summary>
    static string? NumColAny(IOneCTable t, IReadOnlyDictionary<string, int> attr, params string[] names)
    {
        foreach (var n in names)
        {
            if (!attr.TryGetValue(n, out var num)) continue;
            if (t.Fields.ContainsKey("_Fld" + num)) return "_Fld" + num;
            if (t.Fields.ContainsKey("_Fld" + num + "_N")) return "_Fld" + num + "_N";
        }
        return null;
    }

    /// <summary>
    /// Null values and years up to 1901 give ""; other dates keep only the day part.
    /// </summary>
    static string IsoDate(DateTime? d)
    {
        if (d is DateTime v && v.Year > 1901)
            return v.ToString("yyyy-MM-dd");
        return "";
    }

    // дата увольнения: только реальные и наступившие к дате среза
    static string FireIso(DateTime? d, DateTime on)
    {
        // Years before 2002 are treated as empty, and dismissals after the slice date are hidden.
        if (d is DateTime v && v.Year >= 2002)
            return v.Date <= on.Date ? v.ToString("yyyy-MM-dd") : "";
        // Null dismissal dates, and dates that fail the checks above, all give an empty string.
        return "";
    }

    /// <summary>
    /// Scales by 100 and rounds halves away from zero: 12.345 gives 1235 and -12.345 gives -1235.
    /// </summary>
    static long Kop(decimal v) => (long)Math.Round(v * 100m, MidpointRounding.AwayFromZero);
}
