using System.Globalization;
using System.Text.Json;
using Tunnel.OneCd;
using static Tunnel.Tests.SampleBase;
using static Tunnel.Tests.SampleFolder;

namespace Tunnel.Tests;

/// <summary>Товары, ОС, ГТД, маркировка, кадры, организация и справочники прямым чтением учебной базы: ожидаемое —
/// из проводок (Legs), строк табличных частей и записей регистров сведений.</summary>
public class GoodsStaffTests : IClassFixture<SampleFolder>
{
    private readonly SampleFolder _s;

    public GoodsStaffTests(SampleFolder s) => _s = s;

    private static string Day(DateTime d) => d.ToString("yyyy-MM-dd");
    /// <summary>
    /// Kopeks, rounding halves away from zero: 12.345 becomes 1234.5 and then 1235.
    /// </summary>
    private static long K(decimal v) => (long)Math.Round(v * 100, MidpointRounding.AwayFromZero);
    private static string Arr(IEnumerable<string> items) => "[" + string.Join(";", items) + "]";
    private static string? Name(object? item) => (item as Item)?.Name;
    private static string Code(object? acc) => ((Account)acc!).Code;
    /// <summary>
    /// Tabular rows are keyed by their owning document.
    /// </summary>
    private static IEnumerable<object?[]> LinesOf(Obj tab, Doc d) => tab.Rows.Where(r => r.Key == d).Select(r => r.Vals);

    private JsonElement Json(string recipe, params string[] args)
    {
        Assert.True(_s.Read(recipe, out var json, args), json);
        return JsonDocument.Parse(json).RootElement;
    }

    /// <summary>Строки вложенного списка ответа — как SampleFolder.Rows.</summary>
    private static string[] Rows(JsonElement list, string props) =>
        Sorted(list.EnumerateArray().Select(r => string.Join("|", props.Split(',').Select(p => Str(r.GetProperty(p))))));

    private static string Str(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.GetDouble().ToString("R", CultureInfo.InvariantCulture),
        JsonValueKind.Null => "",
        JsonValueKind.Array => Arr(v.EnumerateArray().Select(Str)),
        JsonValueKind.Object => string.Join(",", v.EnumerateObject().Select(p => Str(p.Value))),
        _ => v.ToString(),
    };

    [Fact]
    public void GoodsBalancesWarehousesAndHistory()
    {
        // Only legs whose first subconto is an item of the goods catalog.
        var legs = On(DirectRecipes.GoodsPrefixes).Where(l => l.Sub1?.Of == Goods).ToList();
        // Сальдо на начало, приход (Дт), расход (Кт) и сальдо на конец — количеством и суммой.
        var items = legs.GroupBy(l => (l.Acc, n: l.Sub1!)).Select(g =>
        {
            // Credit quantities are negative, so the outflow is negated, and close = open + in −
            // out.
            decimal qo = g.Where(l => l.Date < From).Sum(l => l.Qty), qi = g.Where(l => In(l.Date) && l.Debit).Sum(l => l.Qty),
                qx = -g.Where(l => In(l.Date) && !l.Debit).Sum(l => l.Qty);
            var n = g.Key.n;
            // When the service attribute is absent, it is expected as false.
            return L(n.Guid, n.Name, g.Key.Acc.Code, Name(n["БазоваяЕдиницаИзмерения"]), n["КодИзКлассификатора"], n["Услуга"] ?? false,
                Name(n["СтавкаНДС"]), qo, qi, qx, qo + qi - qx, Open(g), Dt(g), Ct(g), Net(g));
        });
        Assert.Equal(Sorted(items), _s.Rows("goods_items", "nomRef,name,account,unit,ikpu,service,vat,qtyOpen,qtyIn,qtyOut,qtyClose,sumOpen,sumIn,sumOut,sumClose"));

        // Склад — второе субконто (у 2910 его нет); закупка — Дт против 60, продажа — из «Товары» непомеченных реализаций, иначе из регистра цен.
        string LastBuy(Item n) => legs.Where(l => l.Sub1 == n && l.Debit && l.Qty > 0 && l.P.Ct!.Code.StartsWith("60")).OrderBy(l => l.Date)
            .Select(l => L(K(l.Sum / l.Qty), Day(l.Date))).LastOrDefault() ?? L(0, "");
        string LastSale(Item n)
        {
            // Sales come from unmarked sale documents before End. The price register is used only
            // when there are none.
            var p = SaleGoods.Rows.Where(r => !((Doc)r.Key).Marked && ((Doc)r.Key).Date < End && SaleGoods[r.Vals, "Номенклатура"] == n)
                .Select(r => (at: ((Doc)r.Key).Date, price: (decimal)SaleGoods[r.Vals, "Цена"]!)).ToList();
            if (p.Count == 0)
                p = Prices.Rows.Where(r => (DateTime)r.Key < End && Prices[r.Vals, "Номенклатура"] == n)
                    .Select(r => ((DateTime)r.Key, (decimal)Prices[r.Vals, "Цена"]!)).ToList();
            return p.OrderBy(x => x.at).Select(x => L(K(x.price), Day(x.at))).LastOrDefault() ?? L(0, "");
        }
        var wh = legs.GroupBy(l => (acc: l.Acc.Code, wh: l.Sub2?.Name ?? "(без склада)", n: l.Sub1!)).Select(g => (g.Key.wh, q: g.Sum(l => l.Qty), s: Net(g),
            row: L(g.Key.acc, g.Key.wh, g.Key.n.Guid, g.Key.n.Name, Name(g.Key.n["БазоваяЕдиницаИзмерения"]), g.Sum(l => l.Qty), K(Net(g)),
                K(Net(g) / g.Sum(l => l.Qty)), LastBuy(g.Key.n), LastSale(g.Key.n)))).ToList();
        var res = Json("goods_wh");
        Assert.Equal(Sorted(wh.Select(x => x.row)),
            Rows(res.GetProperty("rows"), "account,warehouse,nomRef,nomName,unit,qty,sumK,avgCostK,lastPurchasePriceK,lastPurchaseDate,lastSalePriceK,lastSaleDate"));
        // Warehouse sums add kopeks already rounded per row, not the kopeks of the summed amount.
        Assert.Equal(Sorted(wh.GroupBy(x => x.wh).Select(g => L(g.Key, g.Sum(x => x.q), g.Sum(x => K(x.s)), g.Count()))),
            Rows(res.GetProperty("warehouses"), "warehouse,qty,sumK,items"));

        // Перемещение между складами — позиция по обе стороны: строка по дебету и строка по кредиту.
        bool Hit(Account? a, Item?[] sub) => a != null && DirectRecipes.GoodsPrefixes.Any(a.Code.StartsWith) && sub.FirstOrDefault() == Rebar;
        // A posting whose both sides match, such as a transfer between warehouses, gives one row
        // for each side.
        var hist = Postings.Where(p => p.Active && In(p.Doc.Date)).SelectMany(p =>
            (Hit(p.Dt, p.DtSub) ? new[] { L(Day(p.Doc.Date), p.Doc.Of.Synonym, p.Doc.Number, p.Dt.Code, p.Sum, 0, p.QtyDt, 0) } : new string[0])
            .Concat(Hit(p.Ct, p.CtSub) ? new[] { L(Day(p.Doc.Date), p.Doc.Of.Synonym, p.Doc.Number, p.Ct!.Code, 0, p.Sum, 0, p.QtyCt) } : new string[0]));
        Assert.Equal(Sorted(hist), _s.Rows("item_history", "date,docType,docNum,account,dt,kt,qtyDt,qtyKt", "nom=" + Rebar.Name));
        Assert.Equal("Прямое чтение .1CD (item_history): нужен аргумент args.nom", _s.Fail("item_history"));
        Assert.Equal("Прямое чтение .1CD (item_history): номенклатура «Бетон» не найдена (GUID или наименование)", _s.Fail("item_history", "nom=Бетон"));
    }

    [Fact]
    public void FixedAssetsAndStocktakes()
    {
        // Стоимость — сальдо 01, износ — кредитовое сальдо 02 по объекту ОС; без объекта — одной строкой.
        var os = On("01", "02").GroupBy(l => l.Sub1).Select(g =>
        {
            decimal cost = g.Where(l => l.Acc.Code.StartsWith("01")).Sum(l => l.Sum), depr = -g.Where(l => l.Acc.Code.StartsWith("02")).Sum(l => l.Sum);
            return L(g.Key?.Guid ?? "", g.Key?.Name ?? "Без объекта ОС", g.Key?.Code ?? "", cost, depr, cost - depr);
        });
        Assert.Equal(Sorted(os), _s.Rows("fixed_assets", "osRef,name,invNo,cost,depreciation,residual"));
        Assert.Equal(Docs.Count(d => d.Of == Stocktake && d.Posted && In(d.Date)), Json("inventory_count").GetProperty("count").GetInt32());
    }

    [Fact]
    public void CustomsDeclarations()
    {
        var gtds = Docs.Where(d => d.Of == Gtd && d.Posted && In(d.Date)).ToList();
        // Поставщик — из поступления-партии в «Товары», иначе контрагент ГТД (таможня).
        Item Supplier(Doc d) => LinesOf(GtdGoods, d).Select(v => GtdGoods[v, "ДокументПартии"]).OfType<Doc>().FirstOrDefault(p => p.Of == Receipt)?["Контрагент"] as Item
            ?? (Item)d["Контрагент"]!;
        decimal Sec(Doc d, string attr) => LinesOf(GtdSections, d).Sum(v => (decimal)GtdSections[v, attr]!);
        var list = gtds.Select(d => L(d.Guid, d.Number, Day(d.Date), Supplier(d).Name, Name(d["НомерГТД"]), Sec(d, "ТаможеннаяСтоимость"),
            Sec(d, "СуммаПошлины"), Sec(d, "СуммаНДС"), d["ТаможенныйСбор"], LinesOf(GtdGoods, d).Count(), Name(d["Контрагент"]), Name(d["ВалютаДокумента"]),
            (decimal)d["КурсДокумента"]! / (decimal)d["КратностьДокумента"]!, d["СуммаДокумента"], Code(d["СчетУчетаРасчетовСКонтрагентом"]),
            Code(d["СчетУчетаРасходовБУ"])));
        Assert.Equal(Sorted(list), _s.Rows("gtd_list",
            "docRef,docNumber,date,supplier,gtdNumber,customsValue,duty,vat,fee,goods,customsName,currency,rate,docSum,settleAccount,expenseAccount"));

        // Разделы и товары — реквизиты по порядку объявления; курс — как в документе, ставка НДС — из представления.
        var docs = gtds.Select(d => L(d.Guid, d.Number, Day(d.Date), Name(d["НомерГТД"]), Supplier(d).Name, Supplier(d)["ИНН"], Name(d["Контрагент"]),
            Name(d["ВалютаДокумента"]), d["КурсДокумента"], d["ТаможенныйСбор"], d["ТаможенныйШтраф"],
            Arr(LinesOf(GtdSections, d).Select(v => O(v[0], v[1], v[2], decimal.Parse(Name(v[3])!.TrimEnd('%')), v[4]))),
            Arr(LinesOf(GtdGoods, d).Select((v, i) => O(i + 1, Name(v[0]), v[1], v[2], v[3], v[4], v[5] is Doc p ? p.Of.Synonym + " №" + p.Number : "",
                Code(v[6]), Name(v[8]), Code(v[7]))))));
        Assert.Equal(Sorted(docs), Rows(Json("gtd_doc").GetProperty("docs"),
            "docGuid,docNum,docDate,gtdNum,cpName,cpInn,customsName,currency,rate,feeSum,fineSum,sections,items"));

        // НДС на 4410 по ГТД в субконто: Дт — начислен, Кт — зачтён; без ГТД — отдельной строкой зачёта.
        var vat = On("4410").Where(l => In(l.Date)).GroupBy(l => l.Sub1?.Guid).SelectMany(g => g.Key != null
            ? new[] { L(g.Key, Dt(g), Ct(g)) } : g.Select(l => L("", 0, Math.Abs(l.Sum))));
        Assert.Equal(Sorted(vat), _s.Rows("gtd_vat", "docRef,accrued,deducted"));
    }

    [Fact]
    public void MarkingCodesAndMarkScan()
    {
        var sales = Docs.Where(d => d.Of == Sale && !d.Marked && In(d.Date)).ToList();
        // Коды — из регистра, у документа без записей в нём — из «Маркировка»; товар и количество — из «Товары».
        (Doc d, int line, string code, string? pack) Mark(Obj o, object d, object?[] v) =>
            ((Doc)d, (int)o[v, "НомерСтрокиПродукции"]!, (string)o[v, "КодМаркировки"]!, Name(o[v, "ТипУпаковки"]));
        var reg = MarkCodes.Rows.Where(r => MarkCodes[r.Vals, "Документ"] is Doc d && sales.Contains(d))
            .Select(r => Mark(MarkCodes, MarkCodes[r.Vals, "Документ"]!, r.Vals)).ToList();
        // The tabular section is used only for documents that have no register records at all.
        var codes = reg.Concat(SaleMarks.Rows.Where(r => sales.Contains((Doc)r.Key) && reg.All(x => x.d != r.Key)).Select(r => Mark(SaleMarks, r.Key, r.Vals))).ToList();
        var lines = codes.GroupBy(x => (x.d, x.line)).Select(g =>
        {
            var (d, cp) = (g.Key.d, (Item)g.Key.d["Контрагент"]!);
            // First throws if no goods line carries this marking line number.
            var item = LinesOf(SaleGoods, d).First(v => (int)SaleGoods[v, "НомерСтрокиПоМаркировке"]! == g.Key.line);
            return L(d.Guid, d.Number, Day(d.Date), d.Posted, cp.Name, cp["ИНН"], g.Key.line, Name(SaleGoods[item, "Номенклатура"]), SaleGoods[item, "Количество"],
                g.Count(), g.Select(x => x.pack).FirstOrDefault(p => p != null) ?? "", Arr(g.Select(x => x.code)));
        });
        var res = Json("kiz_lines");
        Assert.Equal(Sorted(lines), Rows(res.GetProperty("lines"), "docGuid,docNum,docDate,posted,cpName,cpInn,lineNo,itemName,qty,kizCount,packType,codes"));
        // Документы с кодами или с признаком маркировки (черновик без кодов).
        var docs = sales.Select(d => (d, n: codes.Count(x => x.d == d))).Where(x => x.n > 0 || x.d["ЕстьМаркировка"] is true)
            .Select(x => L(x.d.Guid, x.d.Number, Day(x.d.Date), x.d["ЕстьМаркировка"] ?? false, x.n));
        Assert.Equal(Sorted(docs), Rows(res.GetProperty("docs"), "docGuid,docNum,docDate,hasMarking,kizCount"));

        // Помеченные и непроведённые; у документов — ещё непроведённые до closedBefore и проведённые с futureFrom.
        DateTime cb = new(2025, 4, 25), ff = new(2025, 4, 1);
        var scan = Objects.Where(o => o.Kind is "Reference" or "Document").Select(o =>
        {
            bool doc = o.Kind == "Document";
            var live = Docs.Where(x => x.Of == o && !x.Marked).ToList();
            // For catalogs, only marked items count. The last two columns are null for catalogs
            // and render as "". Objects with all counts zero are left out.
            int m = doc ? Docs.Count(x => x.Of == o && x.Marked) : o.Items.Count(i => i.Marked), u = live.Count(x => !x.Posted), f = live.Count(x => x.Posted && x.Date >= ff);
            return m + u + f == 0 ? null : L(o.Kind, o.Name, o.Table, m, u, doc ? live.Count(x => !x.Posted && x.Date < cb) : null, doc ? f : null);
        }).OfType<string>();
        Assert.Equal(Sorted(scan), _s.Rows("mark_scan", "kind,name,physical,marked,unposted,unpostedBefore,postedFuture",
            "closedBefore=2025-04-25", "futureFrom=2025-04-01"));
    }

    [Fact]
    public void StaffFromSalaryPostingsAndCards()
    {
        // Текущие кадровые данные, у Сидорова — история на дату; оклад — последние на дату плановые начисления по видам.
        var cards = new[]
        {
            (p: Ivanov, pos: Director, dep: Office, hire: "2020-03-01", fire: "", pay: 6_000_000m, kind: MainJob.Name),
            (p: Petrova, pos: ChiefAcc, dep: Office, hire: "2021-06-15", fire: "2025-04-01", pay: 5_000_000m, kind: MainJob.Name),
            (p: Sidorov, pos: Foreman, dep: Site, hire: "", fire: "", pay: 4_000_000m, kind: ""),
        };
        Assert.Equal(Sorted(cards.Select(c => L(c.p.Guid, c.p.Name, c.pos.Name, c.dep.Name, c.hire, c.fire, K(c.pay), c.kind))),
            Rows(Json("employees_card").GetProperty("rows"), "physRef,fullName,position,department,hireDate,fireDate,salary,employmentType"));
        // Увольнение после даты среза на ней ещё не показано.
        Assert.Equal("", DirectRecipes.EmployeesCard(Path.Combine(_s.Dir, "1Cv8.1CD"), new(2025, 3, 31)).rows.Single(r => r.physRef == Petrova.Guid).fireDate);

        // Начислено — кредитовый оборот 6710, выплачено — дебетовый, остаток — кредитовое сальдо на конец; по физлицу.
        var staff = On(DirectRecipes.SalaryPrefix).GroupBy(l => l.Sub1!).Select(g =>
        {
            // Single throws if a salary leg's person has no card here.
            var c = cards.Single(x => x.p == g.Key);
            // Accrued is the credit turnover and paid is the debit turnover. The balance is −Net,
            // so a credit closing comes out positive.
            return L(g.Key.Guid, g.Key.Name, c.pos.Name, c.dep.Name, Ct(g), Dt(g), -Net(g), c.fire, g.Key["ИНН"], g.Key["ПИНФЛ"],
                Day((DateTime)g.Key["ДатаРождения"]!), c.hire, c.kind, K(c.pay));
        });
        Assert.Equal(Sorted(staff), _s.Rows("employees",
            "physRef,name,position,department,accrued,paid,balance,fireDate,inn,pinfl,birthDate,hireDate,employmentType,salary"));

        // Три месяца по To: обороты месяца и сальдо на его конец.
        var mine = On(DirectRecipes.SalaryPrefix).Where(l => l.Sub1 == Petrova).ToList();
        // Offsets −2, −1 and 0 give three months ending with To's month.
        var months = Enumerable.Range(-2, 3).Select(i => new DateTime(To.Year, To.Month, 1).AddMonths(i)).Select(m =>
        {
            var g = mine.Where(l => l.Date >= m && l.Date < m.AddMonths(1)).ToList();
            // The month balance counts every leg before the month's end, including those before
            // From.
            return L(m.ToString("yyyy-MM"), -g.Where(l => !l.Debit).Sum(l => l.Sum), g.Where(l => l.Debit).Sum(l => l.Sum), -Net(mine.Where(l => l.Date < m.AddMonths(1))));
        });
        Assert.Equal(Sorted(months), _s.Rows("employee_months", "month,accrued,paid,balance", "phys=" + Petrova.Guid, "months=3"));
        Assert.Equal("Прямое чтение .1CD (employee_months): нужен аргумент args.phys", _s.Fail("employee_months"));
        Assert.Equal("Прямое чтение .1CD (employee_months): физлицо/сотрудник «Кузнецов» не найдено", _s.Fail("employee_months", "phys=Кузнецов"));
    }

    [Fact]
    public void OrganisationCardAndSigners()
    {
        // Счета без помеченного, основной — по ссылке из карточки, закрытый — с датой закрытия; учредители — из регистра.
        string Acc(Item a) => O(a["НомерСчета"], Name(a["Банк"]), ((Item)a["Банк"]!).Code, Name(a["ВалютаДенежныхСредств"]), Name(a["ВидСчета"]),
            a["ДатаЗакрытия"] != null, a.Owner!["ОсновнойБанковскийСчет"] == a);
        var orgs = Organizations.Items.Select(o => L(o.Code, o.Name, o["НаименованиеПолное"], o["ИНН"], o["РегистрационныйКодПлательщикаНДС"], o["КодОКЭД"], "",
            o["ДатаРегистрации"] is DateTime r ? Day(r) : "", o["НомерРегистрации"], (o["ОсновнойБанковскийСчет"] as Item)?["НомерСчета"] ?? "",
            o["ИндивидуальныйПредприниматель"] ?? false, Arr(BankAccounts.Items.Where(a => a.Owner == o && !a.Marked).Select(Acc)),
            Arr(Founders.Rows.Select(x => x.Vals).Where(v => Founders[v, "Организация"] == o)
                .Select(v => O(Name(Founders[v, "Учредитель"]), Founders[v, "ДоляВУставномКапитале"], Founders[v, "СуммаВклада"])))));
        var card = Json("org_card");
        Assert.Equal(Sorted(orgs), Rows(card.GetProperty("orgs"),
            "code,name,fullName,inn,vatCode,oked,okedName,regDate,regNumber,mainAccount,isEntrepreneur,accounts,founders"));
        Assert.Equal(Founders.Name, card.GetProperty("foundersSource").GetString());

        // Подписанты — последние на дату записи по ролям; адрес — контакт вида «Адрес».
        var last = Signers.Rows.Where(r => (DateTime)r.Key < End).GroupBy(r => Signers[r.Vals, "ОтветственноеЛицо"]!)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => (DateTime)r.Key).Last().Vals);
        string Signer(Item role) => O(Name(Signers[last[role], "ФизическоеЛицо"]), Name(Signers[last[role], "Должность"]));
        var address = Contacts.Rows.Select(r => r.Vals).First(v => Contacts[v, "Тип"] == Address);
        Assert.Equal(O(Stroytech["НаименованиеПолное"], Stroytech["ИНН"], Contacts[address, "Представление"], Signer(Boss), Signer(Accountant)),
            Str(Json("org_signers")));
    }

    [Fact]
    public void CatalogsAndMetadataSearch()
    {
        Assert.Equal(O(Counterparties.Items.Count, Goods.Items.Count, Contracts.Items.Count, Organizations.Items.Count, Warehouses.Items.Count),
            Str(Json("catalogs")));
        Assert.Equal(Sorted(Objects.Where(o => o.Kind == "Reference").Select(o => L(o.Name, o.Synonym, o.Table))), _s.Rows("catalog_list", "name,synonym,table"));

        // По синониму с отбором по владельцу; помеченные; по таблице — первые по наименованию.
        const string props = "ref,code,name,inn,owner";
        Assert.Equal(Sorted(Contracts.Items.Where(c => c.Owner == Alfa).Select(c => L(c.Guid, c.Code, c.Name, "", Alfa.Name))),
            _s.Rows("catalog_rows", props, "entity=" + Contracts.Synonym, "q=альфа"));
        Assert.Equal(Sorted(Counterparties.Items.Where(c => c.Marked).Select(c => L(c.Guid, c.Code, c.Name, c["ИНН"], ""))),
            _s.Rows("catalog_rows", props, "entity=Контрагенты", "deleted=1"));
        // Case-insensitive ru-RU ordering; the recipe must pick the first two names the same way.
        var ru = StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), true);
        Assert.Equal(Sorted(Goods.Items.OrderBy(g => g.Name, ru).Take(2).Select(g => L(g.Guid, g.Code, g.Name, "", ""))),
            _s.Rows("catalog_rows", props, "entity=" + Goods.Table, "limit=2"));
        Assert.Equal("Прямое чтение .1CD (catalog_rows): справочник не найден: Склад", _s.Fail("catalog_rows", "entity=Склад"));

        // По имени (тогда — все реквизиты) или по реквизитам, в том числе табличных частей.
        const string q = "маркиров";
        bool Has(string s) => s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        var found = Objects.Where(o => o.Kind is "Reference" or "InfoRg" or "Document").Select(o =>
        {
            // Attributes of tabular parts are included, and names are deduplicated without regard
            // to case. When the object name matches, every attribute is listed.
            var attrs = o.Attrs.Concat(Objects.Where(t => t.Host == o).SelectMany(t => t.Attrs)).Select(a => a.Name).Distinct(StringComparer.OrdinalIgnoreCase);
            var hits = attrs.Where(a => Has(o.Name) || Has(a)).OrderBy(a => a).ToList();
            // The row count comes from the collection that fits the kind: items, documents or
            // register rows.
            long rows = o.Kind == "Reference" ? o.Items.Count : o.Kind == "Document" ? Docs.Count(d => d.Of == o) : o.Rows.Count;
            return Has(o.Name) || hits.Count > 0 ? L(o.Kind, o.Name, o.Table, rows, Arr(hits)) : null;
        }).OfType<string>();
        Assert.Equal(Sorted(found), _s.Rows("meta_find", "kind,name,physical,rows,attrs", "q=" + q));
    }
}
