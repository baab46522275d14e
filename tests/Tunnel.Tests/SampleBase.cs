using System.Security.Cryptography;
using System.Text;

namespace Tunnel.Tests;

/// <summary>
/// Учебная база бухгалтерии (1Cv8.1CD) для тестов и ручной проверки: план счетов «Хозрасчетный»,
/// регистр бухгалтерии с валютой и количеством, субконто, контрагенты с договорами, физлица,
/// документы и проводки с 31.12.2024 по 31.05.2025; товары по складам, основные средства, ГТД и
/// реализации с табличными частями, кадровые регистры сведений, организации со счетами и подписантами.
/// Ожидаемые цифры тесты считают из тех же данных: <see cref="Legs"/> — стороны проводок с суммами
/// со знаком, <see cref="Obj.Rows"/> — строки табличных частей и записи регистров.
/// </summary>
public static class SampleBase
{
    // Номера таблиц и полей (_Reference100, _Fld101, …) раздаются по порядку объявления.
    private static int s_num = 100;
    /// <summary>
    /// Static initializers run in textual order. s_num, s_objs and s_postings must stay above every
    /// Obj, Item and Doc field, because the constructors and P use them. Moving or inserting a
    /// field renumbers every table and field after it.
    /// </summary>
    private static readonly List<Obj> s_objs = new();
    private static readonly List<Posting> s_postings = new();

    /// <summary>Объект метаданных: справочник, ПВХ, документ, план счетов, регистр, табличная часть (VT), перечисление (значения — Items).</summary>
    public sealed class Obj
    {
        public readonly string Kind, Name, Synonym, Uuid;
        public readonly int Num;
        /// <summary>Реквизиты: имя, тип поля ("NVC12", "DT", "L", "N15.2"; "RREF" — ссылка, "REF" — составная), номер Fld, UUID.</summary>
        public readonly List<(string Name, string Type, int Fld, string Uuid)> Attrs = new();
        public readonly List<Item> Items = new();
        /// <summary>Строки табличной части (ключ — документ-владелец) или записи регистра сведений (ключ — период).</summary>
        public readonly List<(object Key, object?[] Vals)> Rows = new();
        /// <summary>Владелец элементов (колонка _OWNERIDRREF).</summary>
        public Obj? Owner;
        /// <summary>Объект, чья это табличная часть (вид VT).</summary>
        public readonly Obj? Host;

        public Obj(string kind, string name, string synonym, params (string name, string type)[] attrs) : this(null, kind, name, synonym, attrs) { }

        /// <summary>Табличная часть объекта host: реквизиты лежат в его файле CONFIG, таблица — _Document120_VT130.</summary>
        public Obj(Obj host, string name, params (string name, string type)[] attrs) : this(host, "VT", name, "", attrs) { }

        /// <summary>
        /// Num is taken before the attributes take theirs, so an object's fields follow its own
        /// number. For example, Currencies is 100, SubKinds 101, Counterparties 102 with ИНН 103
        /// and ПИНФЛ 104, then Contracts 105 with fields 106–108. The UUID is an MD5 of kind and
        /// name, prefixed by the host for a VT. It is the same on every run. Two objects of the
        /// same kind, name and host would share it.
        /// </summary>
        private Obj(Obj? host, string kind, string name, string synonym, (string name, string type)[] attrs)
        {
            Host = host;
            Kind = kind;
            Name = name;
            // An empty synonym falls back to the name, so the CONFIG descriptor never gets an
            // empty synonym.
            Synonym = synonym.Length > 0 ? synonym : name;
            var seed = (host == null ? "" : host.Name + ".") + kind + "." + name;
            Uuid = Uid(seed);
            Num = s_num++;
            foreach (var (n, t) in attrs) Attrs.Add((n, t, s_num++, Uid(seed + "." + n)));
            s_objs.Add(this);
        }

        /// <summary>Физическая таблица: _Reference100, _Document120, _Document120_VT130, …</summary>
        public string Table => Host != null ? Host.Table + "_VT" + Num : "_" + Kind + Num;
        /// <summary>
        /// First throws InvalidOperationException for an unknown attribute name. The indexers use
        /// FindIndex instead, so a typo there fails as index -1.
        /// </summary>
        public int Fld(string attr) => Attrs.First(a => a.Name == attr).Fld;
        /// <summary>Колонка реквизита: _Fld{n}, у ссылки _Fld{n}RRef.</summary>
        public string Col(string attr) => "_Fld" + Fld(attr) + (Attrs.First(a => a.Name == attr).Type == "RREF" ? "RRef" : "");
        /// <summary>Значение реквизита attr в строке табличной части или записи регистра (Rows[i].Vals).</summary>
        public object? this[object?[] vals, string attr] => vals[Attrs.FindIndex(a => a.Name == attr)];

        /// <summary>Элемент со значениями реквизитов по порядку (недостающие — пустые).</summary>
        public Item Add(string name, params object?[] vals)
        {
            // Values fill attributes in declaration order. Fewer values leave trailing nulls. More
            // values than attributes make CopyTo throw. Rec, Line and the Doc constructor follow
            // the same rule.
            var v = new object?[Attrs.Count];
            vals.CopyTo(v, 0);
            var it = new Item(this, name, v);
            Items.Add(it);
            return it;
        }

        /// <summary>Запись регистра сведений: период и значения реквизитов по порядку.</summary>
        public Obj Rec(DateTime period, params object?[] vals)
        {
            var v = new object?[Attrs.Count];
            vals.CopyTo(v, 0);
            Rows.Add((period, v));
            return this;
        }
    }

    /// <summary>Элемент справочника или ПВХ.</summary>
    public sealed class Item
    {
        public readonly Obj Of;
        public readonly string Name, Guid;
        public readonly object?[] Vals;
        public string Code;
        public Item? Owner, Parent;
        public bool IsGroup, Marked;

        /// <summary>
        /// The item is not yet in of.Items when its code is computed. So the first item gets
        /// "000000001", the third "000000003", unless Coded overrides it.
        /// </summary>
        internal Item(Obj of, string name, object?[] vals)
        {
            Of = of;
            Name = name;
            Vals = vals;
            // The GUID depends only on the owner's Name and the item's name. Two items with the
            // same name in one object get the same reference. Doc.Sub relies on this: Uid(of.Name
            // + "/" + number) reproduces the document's own GUID.
            Guid = Uid(of.Name + "/" + name);
            Code = (of.Items.Count + 1).ToString("000000000");
        }

        /// <summary>Ссылка так, как её отдают читатели: 32 hex в порядке хранения 1С.</summary>
        public string Hex => Hex32(Guid);
        public object? this[string attr] => Vals[Of.Attrs.FindIndex(a => a.Name == attr)];
        public Item Own(Item owner) { Owner = owner; return this; }
        public Item In(Item parent) { Parent = parent; return this; }
        public Item Group() { IsGroup = true; return this; }
        public Item Mark() { Marked = true; return this; }
        public Item Coded(string code) { Code = code; return this; }
        /// <summary>Этот элемент — значение реквизита attr элемента owner (ссылка на объявленный позже).</summary>
        public Item For(Item owner, string attr) { owner.Vals[owner.Of.Attrs.FindIndex(a => a.Name == attr)] = this; return this; }
    }

    /// <summary>Счёт: вид 0 — активный, 1 — пассивный, 2 — активно-пассивный; Sub — виды субконто по порядку.</summary>
    public sealed class Account
    {
        public string Code = "", Name = "";
        public int Kind;
        public bool Off, Cur, Qty;
        public Account? Parent;
        public Item[] Sub = new Item[0];
        /// <summary>
        /// The GUID comes from the code alone. Renaming an account keeps its reference, but
        /// changing the code gives it a new one.
        /// </summary>
        public string Guid => Uid("Acc/" + Code);
        public string Hex => Hex32(Guid);
    }

    public sealed class Doc
    {
        public readonly Obj Of;
        public readonly string Number, Guid;
        public readonly DateTime Date;
        public readonly object?[] Vals;
        public bool Posted = true, Marked;

        internal Doc(Obj of, string number, DateTime date, object?[] vals)
        {
            Of = of;
            Number = number;
            Date = date;
            Vals = new object?[of.Attrs.Count];
            vals.CopyTo(Vals, 0);
            // The GUID is built from the number, and the number from creation order within the
            // type. Reordering D calls of one type therefore changes both.
            Guid = Uid(of.Name + "/" + number);
        }

        public string Hex => Hex32(Guid);
        public object? this[string attr] => Vals[Of.Attrs.FindIndex(a => a.Name == attr)];
        public Doc Draft(bool marked = false) { Posted = false; Marked = marked; return this; }
        /// <summary>Документ как значение субконто: та же ссылка, тип — таблица документа.</summary>
        public Item Sub() => new(Of, Number, new object?[0]);

        /// <summary>Строка табличной части tab: значения реквизитов по порядку.</summary>
        public Doc Line(Obj tab, params object?[] vals)
        {
            var v = new object?[tab.Attrs.Count];
            vals.CopyTo(v, 0);
            tab.Rows.Add((this, v));
            return this;
        }

        /// <summary>Проводка документа; ct "" — без корреспондирующего счёта (забалансовый).</summary>
        public Doc P(string dt, string ct, decimal sum, Item?[]? dtSub = null, Item?[]? ctSub = null, decimal qtyDt = 0,
            decimal qtyCt = 0, Item? curDt = null, decimal valDt = 0, Item? curCt = null, decimal valCt = 0, bool active = true)
        {
            // Line counts this document's earlier postings, so each document numbers its postings
            // from 1. An empty ct stores null instead of calling Acc, which would throw on "".
            // Missing subconto lists become empty arrays, and Write relies on that to skip the
            // credit side of an off-balance posting.
            s_postings.Add(new Posting
            {
                Doc = this, Line = s_postings.Count(x => x.Doc == this) + 1, Active = active,
                Dt = Acc(dt), Ct = ct.Length > 0 ? Acc(ct) : null, Sum = sum,
                DtSub = dtSub ?? new Item?[0], CtSub = ctSub ?? new Item?[0], QtyDt = qtyDt, QtyCt = qtyCt,
                CurDt = curDt, ValDt = valDt, CurCt = curCt, ValCt = valCt,
            });
            return this;
        }
    }

    /// <summary>
    /// Sum is one figure for both sides, while Val and Qty are kept per side. This matches the
    /// register columns written in Write.
    /// </summary>
    public sealed class Posting
    {
        public Doc Doc = null!;
        public int Line;
        public bool Active;
        public Account Dt = null!;
        public Account? Ct;
        public decimal Sum, ValDt, ValCt, QtyDt, QtyCt;
        public Item?[] DtSub = null!, CtSub = null!;
        public Item? CurDt, CurCt;
    }

    /// <summary>Сторона проводки: Sum, Val (валютная сумма) и Qty со знаком — Дт плюс, Кт минус.</summary>
    public sealed class Leg
    {
        public Posting P = null!;
        public bool Debit;
        public Account Acc = null!;
        public Item?[] Sub = null!;
        public Item? Cur;
        public decimal Sum, Val, Qty;
        public DateTime Date => P.Doc.Date;
        public Item? Sub1 => Sub.Length > 0 ? Sub[0] : null;
        public Item? Sub2 => Sub.Length > 1 ? Sub[1] : null;
    }

    // ── Справочники и ПВХ ──
    public static readonly Obj Currencies = new("Reference", "Валюты", "");
    public static readonly Obj SubKinds = new("Chrc", "ВидыСубконтоХозрасчетные", "Виды субконто хозрасчетные");
    public static readonly Obj Counterparties = new("Reference", "Контрагенты", "", ("ИНН", "NVC12"), ("ПИНФЛ", "NVC14"));
    public static readonly Obj Contracts = new("Reference", "ДоговорыКонтрагентов", "Договоры контрагентов",
        ("Номер", "NVC25"), ("Дата", "DT"), ("ВалютаВзаиморасчетов", "RREF")) { Owner = Counterparties };
    public static readonly Obj Persons = new("Reference", "ФизическиеЛица", "Физические лица",
        ("ИНН", "NVC12"), ("ПИНФЛ", "NVC14"), ("ДатаРождения", "DT"));
    public static readonly Obj Goods = new("Reference", "Номенклатура", "", ("БазоваяЕдиницаИзмерения", "RREF"), ("СтавкаНДС", "RREF"),
        ("Услуга", "L"), ("КодИзКлассификатора", "NVC17"));

    // ── План счетов и регистр бухгалтерии (с таблицами субконто) ──
    public static readonly Obj Chart = new("Acc", "Хозрасчетный", "План счетов бухгалтерского учета",
        ("Валютный", "L"), ("Количественный", "L"));
    public static readonly Obj Register = new("AccRg", "Хозрасчетный", "Журнал проводок (бухгалтерский учет)",
        ("Валюта", "RREF"), ("Сумма", "N15.2"), ("ВалютнаяСумма", "N15.2"), ("Количество", "N15.6"));
    /// <summary>
    /// These two numbers come right after Register's fields and before the first document. Their
    /// position in the declaration order fixes the ED and ExtDim table names.
    /// </summary>
    public static readonly int EdNum = s_num++, ExtDimNum = s_num++;
    public static string EdTable => "_AccRgED" + EdNum;
    public static string ExtDimTable => "_Acc" + Chart.Num + "_ExtDim" + ExtDimNum;

    // ── Документы ──
    private static readonly (string, string)[] CpDoc = { ("Контрагент", "RREF"), ("ДоговорКонтрагента", "RREF"), ("СуммаДокумента", "N15.2") };
    /// <summary>
    /// BankDoc is CpDoc plus a fourth attribute. Pay passes three values, so its payment purpose
    /// stays null.
    /// </summary>
    private static readonly (string, string)[] BankDoc = CpDoc.Append(("НазначениеПлатежа", "NVC150")).ToArray();
    public static readonly Obj OperBuh = new("Document", "ОперацияБух", "Операция (бухгалтерский и налоговый учет)", ("Содержание", "NVC150"));
    public static readonly Obj Receipt = new("Document", "ПоступлениеТоваровУслуг", "Поступление товаров и услуг", CpDoc);
    public static readonly Obj Sale = new("Document", "РеализацияТоваровУслуг", "Реализация товаров и услуг", CpDoc.Append(("ЕстьМаркировка", "L")).ToArray());
    public static readonly Obj BankIn = new("Document", "ПлатежноеПоручениеВходящее", "Платежное поручение входящее", BankDoc);
    public static readonly Obj BankOut = new("Document", "ПлатежноеПоручениеИсходящее", "Платежное поручение исходящее", BankDoc);
    public static readonly Obj CashIn = new("Document", "ПриходныйКассовыйОрдер", "Приходный кассовый ордер", CpDoc);
    public static readonly Obj CashOut = new("Document", "РасходныйКассовыйОрдер", "Расходный кассовый ордер", CpDoc);
    public static readonly Obj Payroll = new("Document", "НачислениеЗарплаты", "Начисление зарплаты");

    // ── Товары и склады, основные средства, ГТД, маркировка ──
    public static readonly Obj Units = new("Reference", "КлассификаторЕдиницИзмерения", "Классификатор единиц измерения");
    public static readonly Obj VatRates = new("Reference", "СтавкиНДС", "Ставки НДС");
    public static readonly Obj Warehouses = new("Reference", "Склады", "");
    public static readonly Obj Assets = new("Reference", "ОсновныеСредства", "Основные средства");
    public static readonly Obj GtdNumbers = new("Reference", "НомераГТД", "Номера ГТД");
    public static readonly Obj PackTypes = new("Reference", "ТипыУпаковок", "Типы упаковок");
    public static readonly Obj SaleGoods = new(Sale, "Товары", ("Номенклатура", "RREF"), ("Количество", "N15.3"), ("Цена", "N15.2"),
        ("НомерСтрокиПоМаркировке", "N5"));
    public static readonly Obj SaleMarks = new(Sale, "Маркировка", ("НомерСтрокиПродукции", "N5"), ("КодМаркировки", "NVC100"), ("ТипУпаковки", "RREF"));
    public static readonly Obj MarkCodes = new("InfoRg", "КодыМаркировки", "Коды маркировки", ("Документ", "REF"), ("НомерСтрокиПродукции", "N5"),
        ("КодМаркировки", "NVC100"), ("Номенклатура", "RREF"), ("ТипУпаковки", "RREF"), ("Количество", "N15.3"));
    public static readonly Obj Prices = new("InfoRg", "ЦеныНоменклатуры", "Цены номенклатуры", ("Номенклатура", "RREF"), ("Цена", "N15.2"));
    public static readonly Obj Gtd = new("Document", "ГТДИмпорт", "ГТД по импорту", ("Контрагент", "RREF"), ("НомерГТД", "RREF"),
        ("ВалютаДокумента", "RREF"), ("КурсДокумента", "N15.4"), ("КратностьДокумента", "N10"), ("СуммаДокумента", "N15.2"),
        ("ТаможенныйСбор", "N15.2"), ("ТаможенныйШтраф", "N15.2"), ("СчетУчетаРасчетовСКонтрагентом", "RREF"), ("СчетУчетаРасходовБУ", "RREF"));
    public static readonly Obj GtdSections = new(Gtd, "Разделы", ("ТаможеннаяСтоимость", "N15.2"), ("СтавкаПошлины", "N5.2"),
        ("СуммаПошлины", "N15.2"), ("СтавкаНДС", "RREF"), ("СуммаНДС", "N15.2"));
    public static readonly Obj GtdGoods = new(Gtd, "Товары", ("Номенклатура", "RREF"), ("Количество", "N15.3"), ("ФактурнаяСтоимость", "N15.2"),
        ("СуммаПошлины", "N15.2"), ("СуммаНДС", "N15.2"), ("ДокументПартии", "REF"), ("СчетУчетаБУ", "RREF"), ("СчетУчетаНДС", "RREF"), ("Склад", "RREF"));
    public static readonly Obj Stocktake = new("Document", "ИнвентаризацияТоваровНаСкладе", "Инвентаризация товаров на складе", ("Склад", "RREF"));

    // ── Кадры и организация ──
    public static readonly Obj Positions = new("Reference", "Должности", "");
    public static readonly Obj Departments = new("Reference", "ПодразделенияОрганизаций", "Подразделения организаций");
    public static readonly Obj WorkKinds = new("Reference", "ВидыЗанятости", "Виды занятости");
    public static readonly Obj PayKinds = new("Reference", "Начисления", "");
    public static readonly Obj Staff = new("Reference", "Сотрудники", "", ("ФизическоеЛицо", "RREF"));
    public static readonly Obj StaffNow = new("InfoRg", "ТекущиеКадровыеДанныеСотрудников", "Текущие кадровые данные сотрудников",
        ("Сотрудник", "RREF"), ("ТекущаяДолжность", "RREF"), ("ТекущееПодразделение", "RREF"), ("ДатаПриема", "DT"), ("ДатаУвольнения", "DT"),
        ("ТекущийВидЗанятости", "RREF"));
    public static readonly Obj StaffHistory = new("InfoRg", "КадроваяИсторияСотрудников", "Кадровая история сотрудников",
        ("Сотрудник", "RREF"), ("Должность", "RREF"), ("Подразделение", "RREF"));
    public static readonly Obj PlannedPay = new("InfoRg", "ПлановыеНачисления", "Плановые начисления",
        ("Сотрудник", "RREF"), ("ВидРасчета", "RREF"), ("Размер", "N15.2"), ("Используется", "L"));
    public static readonly Obj Roles = new("Enum", "ОтветственныеЛицаОрганизаций", "Ответственные лица организаций");
    public static readonly Obj ContactKinds = new("Enum", "ТипыКонтактнойИнформации", "Типы контактной информации");
    public static readonly Obj AccountKinds = new("Enum", "ВидыБанковскихСчетов", "Виды банковских счетов");
    public static readonly Obj Organizations = new("Reference", "Организации", "", ("НаименованиеПолное", "NVC150"), ("ИНН", "NVC12"),
        ("РегистрационныйКодПлательщикаНДС", "NVC12"), ("КодОКЭД", "NVC10"), ("ДатаРегистрации", "DT"), ("НомерРегистрации", "NVC20"),
        ("ОсновнойБанковскийСчет", "RREF"), ("ИндивидуальныйПредприниматель", "L"));
    public static readonly Obj Banks = new("Reference", "Банки", "");
    public static readonly Obj BankAccounts = new("Reference", "БанковскиеСчета", "Банковские счета", ("НомерСчета", "NVC20"), ("Банк", "RREF"),
        ("ВалютаДенежныхСредств", "RREF"), ("ВидСчета", "RREF"), ("ДатаЗакрытия", "DT")) { Owner = Organizations };
    public static readonly Obj Signers = new("InfoRg", "ОтветственныеЛицаОрганизаций", "Ответственные лица организаций",
        ("СтруктурнаяЕдиница", "RREF"), ("ОтветственноеЛицо", "RREF"), ("ФизическоеЛицо", "RREF"), ("Должность", "RREF"));
    public static readonly Obj Contacts = new("InfoRg", "КонтактнаяИнформация", "Контактная информация", ("Объект", "REF"), ("Тип", "RREF"),
        ("Представление", "NVC200"));
    public static readonly Obj Founders = new("InfoRg", "УчредителиОрганизаций", "Учредители организаций", ("Организация", "RREF"),
        ("Учредитель", "RREF"), ("ДоляВУставномКапитале", "N5.2"), ("СуммаВклада", "N15.2"));

    // ── Элементы ──
    public static readonly Item Usd = Currencies.Add("USD").Coded("840"), Eur = Currencies.Add("EUR").Coded("978"),
        Uzs = Currencies.Add("сум").Coded("860");
    public static readonly Item KindCp = SubKinds.Add("Контрагенты"), KindContract = SubKinds.Add("Договоры"),
        KindGoods = SubKinds.Add("Номенклатура"), KindWorker = SubKinds.Add("Работники организации"), KindWh = SubKinds.Add("Склады"),
        KindOs = SubKinds.Add("Основные средства"), KindGtd = SubKinds.Add("Документы ГТД");
    public static readonly Item Buyers = Counterparties.Add("Покупатели").Group(), Suppliers = Counterparties.Add("Поставщики").Group();
    public static readonly Item Alfa = Counterparties.Add("ООО «Альфа Трейд»", "301234567", "").In(Buyers),
        Beta = Counterparties.Add("ООО «Бета Строй»", "302345678", "").In(Buyers),
        Gamma = Counterparties.Add("ООО «Гамма Снаб»", "303456789", "").In(Suppliers),
        Delta = Counterparties.Add("Delta Trading GmbH", "", "").In(Suppliers),          // иностранный, без ИНН
        Karimov = Counterparties.Add("ИП Каримов Р. А.", "", "31203880123456"),         // только ПИНФЛ, без движений
        Omega = Counterparties.Add("ООО «Омега»", "304567890", "").Mark();               // помечен на удаление
    public static readonly Item AlfaSale = Contracts.Add("Договор поставки № 12", "12", new DateTime(2024, 12, 20), Uzs).Own(Alfa),
        AlfaSale2 = Contracts.Add("Договор № 25/03", "25/03", new DateTime(2025, 3, 1), Uzs).Own(Alfa),
        BetaSale = Contracts.Add("Договор № 7", "7", new DateTime(2025, 1, 10), Uzs).Own(Beta),
        GammaBuy = Contracts.Add("Договор поставки № 3-П", "3-П", new DateTime(2024, 11, 15), Uzs).Own(Gamma),
        DeltaBuy = Contracts.Add("Contract D-2025/1", "D-2025/1", new DateTime(2025, 1, 5), Usd).Own(Delta);
    public static readonly Item Ivanov = Persons.Add("Иванов Иван Иванович", "401234567", "30101850123456", new DateTime(1985, 1, 1)),
        Petrova = Persons.Add("Петрова Анна Сергеевна", "", "41505900234567", new DateTime(1990, 5, 15)),
        Sidorov = Persons.Add("Сидоров Пётр Петрович", "402345678", "33009780345678", new DateTime(1978, 9, 30));
    public static readonly Item Ton = Units.Add("т"), Piece = Units.Add("шт"), Vat12 = VatRates.Add("12%");
    public static readonly Item Cement = Goods.Add("Цемент М400", Ton, Vat12, false, "02523001001000000"),
        Brick = Goods.Add("Кирпич облицовочный", Piece, Vat12, false, "06904001001000000"),
        Rebar = Goods.Add("Арматура А500С", Ton, Vat12);                                    // без кода ИКПУ
    public static readonly Item MainWh = Warehouses.Add("Основной склад"), Wh2 = Warehouses.Add("Склад № 2");
    public static readonly Item Excavator = Assets.Add("Экскаватор JCB 3CX").Coded("ОС-000001"), Truck = Assets.Add("Самосвал Shacman").Coded("ОС-000002");
    public static readonly Item Gtd1No = GtdNumbers.Add("26001/05.02.2025/0004711"), Gtd2No = GtdNumbers.Add("26001/15.03.2025/0006802");
    public static readonly Item PackPiece = PackTypes.Add("Штучная"), PackGroup = PackTypes.Add("Групповая");
    public static readonly Item Customs = Counterparties.Add("Ташкентская городская таможня", "200999111", "");

    public static readonly Item Director = Positions.Add("Директор"), ChiefAcc = Positions.Add("Главный бухгалтер"), Foreman = Positions.Add("Прораб");
    public static readonly Item Office = Departments.Add("Администрация"), Site = Departments.Add("Участок № 1");
    public static readonly Item MainJob = WorkKinds.Add("Основное место работы");
    public static readonly Item Wage = PayKinds.Add("Оклад"), Bonus = PayKinds.Add("Надбавка");
    public static readonly Item IvanovCard = Staff.Add(Ivanov.Name, Ivanov), PetrovaCard = Staff.Add(Petrova.Name, Petrova),
        SidorovCard = Staff.Add(Sidorov.Name, Sidorov);
    public static readonly Item Boss = Roles.Add("Руководитель"), Accountant = Roles.Add("Главный бухгалтер");
    public static readonly Item Address = ContactKinds.Add("Адрес"), Phone = ContactKinds.Add("Телефон");
    public static readonly Item Current = AccountKinds.Add("Расчетный"), Deposit = AccountKinds.Add("Депозитный");
    public static readonly Item Kapital = Banks.Add("АКБ «Капиталбанк»").Coded("01088");
    /// <summary>
    /// Yusupov leaves unused attributes as null or "". The trailing true is
    /// ИндивидуальныйПредприниматель, the eighth attribute.
    /// </summary>
    public static readonly Item Stroytech = Organizations.Add("Стройтех", "Общество с ограниченной ответственностью «Стройтех инвест»", "305111222",
            "326050012345", "41200", new DateTime(2019, 4, 2), "1234567"),
        Yusupov = Organizations.Add("ИП Юсупов Р. Р.", "Индивидуальный предприниматель Юсупов Рустам Рашидович", "", "", "47190", null, "", null, true);
    public static readonly Item MainAcc = BankAccounts.Add("Основной счёт", "20208000900100001001", Kapital, Uzs, Current).Own(Stroytech)
            .For(Stroytech, "ОсновнойБанковскийСчет"),
        UsdAcc = BankAccounts.Add("Валютный счёт", "20208840900100001002", Kapital, Usd, Current).Own(Stroytech),
        OldAcc = BankAccounts.Add("Депозит 2024", "20614000900100001003", Kapital, Uzs, Deposit, new DateTime(2024, 12, 31)).Own(Stroytech),
        WrongAcc = BankAccounts.Add("Ошибочный счёт", "20208000900100009999", Kapital, Uzs, Current).Own(Stroytech).Mark();

    /// <summary>Все объекты метаданных в порядке объявления.</summary>
    public static IReadOnlyList<Obj> Objects => s_objs;
    /// <summary>
    /// BuildChart reads KindCp…KindGtd, so Accounts must be declared after them. Book calls Acc, so
    /// Docs must come after Accounts.
    /// </summary>
    public static readonly IReadOnlyList<Account> Accounts = BuildChart();
    /// <summary>
    /// Acc throws InvalidOperationException for a code that BuildChart did not add.
    /// </summary>
    public static Account Acc(string code) => Accounts.First(a => a.Code == code);
    public static readonly IReadOnlyList<Posting> Postings = s_postings;
    /// <summary>
    /// Book fills s_postings as a side effect. Postings is the same list, so it only has content
    /// once Docs is initialized.
    /// </summary>
    public static readonly IReadOnlyList<Doc> Docs = Book();

    private static List<Account> BuildChart()
    {
        var list = new List<Account>();
        var cp = new[] { KindCp, KindContract };
        // The parent is looked up among accounts already added. It must be declared earlier; an
        // empty or unknown code gives a root account. For example, "0150" finds "0100" because
        // "0100" is added first.
        void A(string code, string name, int kind, string parent = "", bool off = false, bool cur = false, bool qty = false, Item[]? sub = null) =>
            list.Add(new Account { Code = code, Name = name, Kind = kind, Parent = list.FirstOrDefault(a => a.Code == parent), Off = off, Cur = cur, Qty = qty, Sub = sub ?? new Item[0] });
        A("001", "Арендованные основные средства", 0, off: true);
        A("0100", "Основные средства", 0);
        A("0150", "Машины и оборудование", 0, "0100", sub: new[] { KindOs });
        A("0200", "Износ основных средств", 1);
        A("0250", "Износ машин и оборудования", 1, "0200", sub: new[] { KindOs });
        A("1010", "Сырье и материалы", 0, qty: true, sub: new[] { KindGoods, KindWh });
        A("2910", "Товары на складе", 0, qty: true, sub: new[] { KindGoods });
        A("4000", "Счета к получению", 0);
        A("4010", "Счета к получению от покупателей и заказчиков", 0, "4000", sub: cp);
        A("4310", "Авансы, выданные поставщикам", 0, sub: cp);
        A("4410", "Авансовые платежи по налогам и сборам в бюджет", 0, sub: new[] { KindGtd });
        A("5010", "Денежные средства в кассе", 0);
        A("5110", "Расчетный счет", 0);
        A("5210", "Валютные счета внутри страны", 0, cur: true);
        A("6000", "Счета к оплате", 1);
        A("6010", "Счета к оплате поставщикам и подрядчикам", 1, "6000", cur: true, sub: cp);
        A("6310", "Авансы, полученные от покупателей и заказчиков", 1, sub: cp);
        A("6410", "Задолженность по платежам в бюджет", 2);
        A("6710", "Расчеты с персоналом по оплате труда", 1, sub: new[] { KindWorker });
        A("8330", "Паевые взносы", 1);
        A("9010", "Доходы от реализации готовой продукции и товаров", 1);
        A("9110", "Себестоимость реализованной продукции и товаров", 0);
        A("9420", "Административные расходы", 0);
        return list;
    }

    /// <summary>Документы и проводки: остатки на 31.12.2024, затем январь–май 2025 (НДС и НДФЛ по 12%).</summary>
    private static List<Doc> Book()
    {
        var docs = new List<Doc>();
        Doc D(Obj type, DateTime date, params object?[] vals)
        {
            // Numbers count per document type in call order, not by date. The February rebar
            // receipt is added after the April receipts, so it gets "000000005".
            var d = new Doc(type, (docs.Count(x => x.Of == type) + 1).ToString("000000000"), date, vals);
            docs.Add(d);
            return d;
        }
        // Documents are dated at noon. AddSeconds(43199) moves one to 23:59:59 of the same day.
        static DateTime T(int m, int d) => new(2025, m, d, 12, 0, 0);
        static Item?[] S(params Item?[] x) => x;
        // Начисление зарплаты (Дт 9420 Кт 6710) с удержанием НДФЛ (Дт 6710 Кт 6410) и выплата остатка.
        void Accrue(DateTime date, (Item who, decimal sum)[] rows)
        {
            var d = D(Payroll, date);
            foreach (var r in rows) d.P("9420", "6710", r.sum, ctSub: S(r.who));
            // 12% of the accrual is withheld. For example, Ivanov's 6,000,000 gives 720,000 to
            // 6410.
            foreach (var r in rows) d.P("6710", "6410", r.sum * 0.12m, S(r.who));
        }
        void Pay(Obj type, DateTime date, string from, (Item who, decimal sum)[] rows)
        {
            // The payment is the remaining 88%. For January, (6,000,000 + 5,000,000) × 0.88 =
            // 9,680,000, which is also the document total.
            var d = D(type, date, null, null, rows.Sum(r => r.sum * 0.88m));
            foreach (var r in rows) d.P("6710", from, r.sum * 0.88m, S(r.who));
        }
        var jan = new[] { (Ivanov, 6_000_000m), (Petrova, 5_000_000m) };
        var feb = new[] { (Ivanov, 6_000_000m), (Petrova, 5_000_000m), (Sidorov, 4_000_000m) };
        var apr = new[] { (Ivanov, 6_000_000m), (Sidorov, 4_000_000m) };
        var may = new[] { (Ivanov, 6_000_000m), (Sidorov, 4_500_000m) };

        // Every opening balance corresponds with 8330. Credits total 181,000,000 and debits
        // 14,000,000, so 8330 opens with a credit of 167,000,000. The 001 line has no
        // counter-account.
        D(OperBuh, new DateTime(2024, 12, 31, 12, 0, 0), "Ввод начальных остатков")
            .P("5110", "8330", 100_000_000)
            .P("5010", "8330", 5_000_000)
            .P("4010", "8330", 12_000_000, S(Alfa, AlfaSale))
            .P("8330", "6010", 8_000_000, ctSub: S(Gamma, GammaBuy))
            .P("2910", "8330", 4_000_000, S(Cement), qtyDt: 100)
            .P("0150", "8330", 60_000_000)
            .P("8330", "0250", 6_000_000)
            .P("001", "", 30_000_000);
        // VAT is 12% of 8,000,000, which is 960,000. Cement arrives at 8,000,000 / 200 t = 40,000
        // per tonne, the same as the opening 4,000,000 / 100 t.
        D(Receipt, T(1, 10), Gamma, GammaBuy, 8_960_000m)
            .P("2910", "6010", 8_000_000, S(Cement), S(Gamma, GammaBuy), qtyDt: 200)
            .P("6410", "6010", 960_000, ctSub: S(Gamma, GammaBuy));
        D(BankOut, T(1, 15), Gamma, GammaBuy, 8_000_000m, "Оплата по договору поставки № 3-П за цемент").P("6010", "5110", 8_000_000, S(Gamma, GammaBuy));
        // Cost of 150 t at 40,000 is 6,000,000. Revenue 10,000,000 plus 12% VAT 1,200,000 equals
        // the document total of 11,200,000.
        D(Sale, T(1, 20), Alfa, AlfaSale, 11_200_000m)
            .P("4010", "9010", 10_000_000, S(Alfa, AlfaSale))
            .P("4010", "6410", 1_200_000, S(Alfa, AlfaSale))
            .P("9110", "2910", 6_000_000, ctSub: S(Cement), qtyCt: 150);
        // 25,600,000 for USD 2,000 is 12,800 per dollar. The first customs declaration uses the
        // same rate. The bricks cost 25,600 each.
        D(Receipt, T(1, 25), Delta, DeltaBuy, 25_600_000m)
            .P("2910", "6010", 25_600_000, S(Brick), S(Delta, DeltaBuy), qtyDt: 1000, curCt: Usd, valCt: 2000);
        D(BankIn, T(1, 28), Alfa, AlfaSale, 12_000_000m, "Оплата по договору поставки № 12").P("5110", "4010", 12_000_000, ctSub: S(Alfa, AlfaSale));
        Accrue(T(1, 31), jan);
        D(CashIn, T(2, 3), null, null, 10_000_000m).P("5010", "5110", 10_000_000);
        Pay(CashOut, T(2, 5), "5010", jan);
        D(BankIn, T(2, 10), Alfa, AlfaSale, 11_200_000m, "Оплата по договору поставки № 12, в т.ч. НДС").P("5110", "4010", 11_200_000, ctSub: S(Alfa, AlfaSale));
        // 500 bricks × 30,000 is 15,000,000, plus VAT 1,800,000 gives 16,800,000. The cost is 500
        // × 25,600 = 12,800,000.
        D(Sale, T(2, 14), Beta, BetaSale, 16_800_000m, true)
            .Line(SaleGoods, Brick, 500m, 30_000m, 1)
            .P("4010", "9010", 15_000_000, S(Beta, BetaSale))
            .P("4010", "6410", 1_800_000, S(Beta, BetaSale))
            .P("9110", "2910", 12_800_000, ctSub: S(Brick), qtyCt: 500);
        // 25,800,000 for USD 2,000 is 12,900 per dollar. The February payment of USD 1,000 at that
        // rate is 12,900,000.
        D(OperBuh, T(2, 18), "Покупка валюты").P("5210", "5110", 25_800_000, curDt: Usd, valDt: 2000);
        D(BankOut, T(2, 20), Delta, DeltaBuy, 12_900_000m, "Payment under contract D-2025/1")
            .P("6010", "5210", 12_900_000, S(Delta, DeltaBuy), curDt: Usd, valDt: 1000, curCt: Usd, valCt: 1000);
        Accrue(T(2, 28), feb);
        D(CashIn, T(3, 4), null, null, 10_000_000m).P("5010", "5110", 10_000_000);
        Pay(CashOut, T(3, 5), "5010", feb);
        D(Sale, T(3, 12), Alfa, AlfaSale2, 5_600_000m, true)
            .Line(SaleGoods, Cement, 100m, 50_000m, 1)
            .Line(SaleMarks, 1, "010478000000456721CEM0001", PackPiece).Line(SaleMarks, 1, "010478000000456721CEM0002")
            .P("4010", "9010", 5_000_000, S(Alfa, AlfaSale2))
            .P("4010", "6410", 600_000, S(Alfa, AlfaSale2))
            .P("9110", "2910", 4_000_000, ctSub: S(Cement), qtyCt: 100);
        D(BankIn, T(3, 20), Beta, BetaSale, 10_000_000m, "Оплата по договору № 7").P("5110", "4010", 10_000_000, ctSub: S(Beta, BetaSale));
        D(BankIn, T(3, 25), Alfa, null, 3_000_000m, "Предоплата за товар").P("5110", "6310", 3_000_000, ctSub: S(Alfa));   // аванс без договора
        D(BankOut, T(3, 28), Gamma, GammaBuy, 2_000_000m, "Аванс по договору поставки № 3-П").P("4310", "5110", 2_000_000, S(Gamma, GammaBuy));
        Accrue(T(3, 31), feb);
        Pay(BankOut, T(4, 4), "5110", feb);
        // The last posting offsets the 2,000,000 advance from 28 March against this receipt. Both
        // sides carry the same counterparty and contract.
        D(Receipt, T(4, 10), Gamma, GammaBuy, 13_440_000m)
            .P("2910", "6010", 12_000_000, S(Cement), S(Gamma, GammaBuy), qtyDt: 300)
            .P("6410", "6010", 1_440_000, ctSub: S(Gamma, GammaBuy))
            .P("6010", "4310", 2_000_000, S(Gamma, GammaBuy), S(Gamma, GammaBuy));
        D(Sale, T(4, 20), Beta, BetaSale, 3_360_000m, true).Line(SaleGoods, Brick, 112m, 30_000m, 1).Draft();   // маркировка без кодов
        // The inactive posting is still written to the register with _ACTIVE false, but Legs skips
        // it. Expected figures therefore exclude it.
        D(Receipt, T(4, 22), Gamma, GammaBuy, 999_000m).Draft(marked: true)
            .P("2910", "6010", 999_000, S(Brick), S(Gamma, GammaBuy), qtyDt: 10, active: false);
        Accrue(T(4, 30), apr);
        Pay(BankOut, T(5, 6), "5110", apr);
        D(BankIn, T(5, 12), Beta, BetaSale, 6_800_000m, "Оплата по договору № 7").P("5110", "4010", 6_800_000, ctSub: S(Beta, BetaSale));
        D(Sale, T(5, 15), Alfa, AlfaSale2, 8_960_000m)
            .P("4010", "9010", 8_000_000, S(Alfa, AlfaSale2))
            .P("4010", "6410", 960_000, S(Alfa, AlfaSale2))
            .P("9110", "2910", 8_000_000, ctSub: S(Cement), qtyCt: 200);
        Accrue(T(5, 31), may);

        // Материалы на двух складах: поступление, перемещение, списание.
        D(Receipt, T(2, 12), Gamma, GammaBuy, 10_080_000m)
            .P("1010", "6010", 9_000_000, S(Rebar, MainWh), S(Gamma, GammaBuy), qtyDt: 1.5m)
            .P("6410", "6010", 1_080_000, ctSub: S(Gamma, GammaBuy));
        // This moves 0.5 t of rebar between warehouses on the same account. Debit and credit both
        // carry quantity, so the account total is unchanged and only the warehouse subconto moves.
        D(OperBuh, T(3, 3), "Перемещение арматуры").P("1010", "1010", 3_000_000, S(Rebar, Wh2), S(Rebar, MainWh), 0.5m, 0.5m);
        // 12:00 plus 43,199 seconds is 23:59:59 on 30 April, so the write-off falls at the end of
        // that day.
        D(OperBuh, T(4, 30).AddSeconds(43199), "Списание арматуры").P("9420", "1010", 1_200_000, ctSub: S(Rebar, Wh2), qtyCt: 0.2m);
        // Основные средства: покупка и амортизация по объектам.
        D(OperBuh, T(2, 20), "Покупка экскаватора").P("0150", "5110", 24_000_000, S(Excavator));
        D(OperBuh, T(4, 5), "Покупка самосвала").P("0150", "5110", 18_000_000, S(Truck));
        // Закрытие месяца — в 23:59:59 последнего дня: отчёты на эту дату его учитывают.
        foreach (var end in new[] { T(3, 31), T(4, 30), T(5, 31) }) D(OperBuh, end.AddSeconds(43199), "Амортизация").P("9420", "0250", 400_000, ctSub: S(Excavator));
        // ГТД: первая — по поступлению кирпича от Delta (документ партии), вторая — без партии, третья — черновик.
        // Пошлина — в стоимость товара, НДС — на 4410 по документу ГТД, зачёт НДС — с 4410.
        var receipt = docs.First(d => d.Of == Receipt && d.Date == T(1, 25));
        // Duty is 5% of 25,600,000, which is 1,280,000. VAT is 12% of (25,600,000 + 1,280,000) =
        // 3,225,600. The document total 4,505,600 is duty plus VAT.
        var gtd1 = D(Gtd, T(2, 5), Customs, Gtd1No, Usd, 12_800m, 1m, 4_505_600m, 150_000m, 0m, Acc("6010"), Acc("2910"));
        gtd1.P("2910", "6410", 1_280_000, S(Brick)).P("4410", "6410", 3_225_600, S(gtd1.Sub()))
            .Line(GtdSections, 25_600_000m, 5m, 1_280_000m, Vat12, 3_225_600m)
            .Line(GtdGoods, Brick, 1000m, 25_600_000m, 1_280_000m, 3_225_600m, receipt, Acc("2910"), Acc("4410"), MainWh);
        // The rate is 1,290,000 per 100 units, which is 12,900. Section one: 8,000,000 at 0% duty
        // and VAT 960,000. Section two: 4,900,000 at 10% gives 490,000, and VAT 12% of 5,390,000
        // is 646,800. Duty 490,000 plus VAT 1,606,800 gives the total of 2,096,800.
        var gtd2 = D(Gtd, T(3, 15), Customs, Gtd2No, Usd, 1_290_000m, 100m, 2_096_800m, 75_000m, 20_000m, Acc("6010"), Acc("2910"));
        gtd2.P("2910", "6410", 490_000, S(Brick)).P("4410", "6410", 1_606_800, S(gtd2.Sub()))
            .Line(GtdSections, 8_000_000m, 0m, 0m, Vat12, 960_000m)
            .Line(GtdSections, 4_900_000m, 10m, 490_000m, Vat12, 646_800m)
            .Line(GtdGoods, Cement, 200m, 8_000_000m, 0m, 960_000m, null, Acc("2910"), Acc("4410"), MainWh)
            .Line(GtdGoods, Brick, 300m, 4_900_000m, 490_000m, 646_800m, null, Acc("2910"), Acc("4410"), Wh2);
        D(Gtd, T(4, 18), Customs, null, Usd, 12_950m, 1m).Draft().Line(GtdGoods, Cement, 50m, 2_000_000m);
        // This credit matches the debit to 4410 from the first declaration, so that declaration's
        // subconto on 4410 closes to zero. The second declaration's 1,606,800 stays open.
        D(OperBuh, T(3, 31), "Зачёт НДС по ГТД").P("6410", "4410", 3_225_600, ctSub: S(gtd1.Sub()));
        D(OperBuh, T(4, 10), "Зачёт НДС без ГТД").P("6410", "4410", 50_000);
        // Инвентаризации: проведённая и черновик в периоде тестов, ещё одна — после.
        D(Stocktake, T(3, 31), MainWh);
        D(Stocktake, T(4, 28), Wh2).Draft();
        D(Stocktake, T(5, 30), MainWh);

        // ── Регистры сведений ──
        static DateTime Y(int y, int m, int d) => new(y, m, d);
        var feb14 = docs.First(d => d.Of == Sale && d.Date == T(2, 14));
        // The two codes of 250 each cover the 500 bricks sold on 14 February.
        MarkCodes.Rec(feb14.Date, feb14, 1, "010478000000123421BRK0001", Brick, PackGroup, 250m)
            .Rec(feb14.Date, feb14, 1, "010478000000123421BRK0002", Brick, PackGroup, 250m);
        // Цена из регистра — только товару без продаж (арматуре); цемент берёт цену продажи.
        Prices.Rec(Y(2025, 3, 1), Rebar, 7_000_000m).Rec(Y(2025, 4, 1), Cement, 55_000m).Rec(Y(2025, 5, 1), Rebar, 7_500_000m);
        StaffNow.Rec(Y(2020, 3, 1), IvanovCard, Director, Office, Y(2020, 3, 1), null, MainJob)
            .Rec(Y(2021, 6, 15), PetrovaCard, ChiefAcc, Office, Y(2021, 6, 15), Y(2025, 4, 1), MainJob);
        // У Сидорова текущих данных нет — должность из истории на дату; у Иванова текущие данные важнее истории.
        StaffHistory.Rec(Y(2020, 3, 1), IvanovCard, Foreman, Site).Rec(Y(2025, 2, 1), SidorovCard, Foreman, Site)
            .Rec(Y(2025, 6, 1), SidorovCard, Director, Office);
        PlannedPay.Rec(Y(2025, 1, 1), IvanovCard, Wage, 6_000_000m, true).Rec(Y(2025, 1, 1), IvanovCard, Bonus, 500_000m, true)
            .Rec(Y(2025, 3, 1), IvanovCard, Bonus, 500_000m, false)                                   // надбавка отменена
            .Rec(Y(2025, 1, 1), PetrovaCard, Wage, 5_000_000m, true)
            .Rec(Y(2025, 2, 1), SidorovCard, Wage, 4_000_000m, true).Rec(Y(2025, 5, 1), SidorovCard, Wage, 4_500_000m, true);
        Signers.Rec(Y(2020, 3, 1), Stroytech, Boss, Ivanov, Director).Rec(Y(2021, 6, 15), Stroytech, Accountant, Petrova, ChiefAcc)
            .Rec(Y(2025, 4, 2), Stroytech, Accountant, Sidorov, ChiefAcc).Rec(Y(2025, 6, 1), Stroytech, Boss, Sidorov, Director);
        Contacts.Rec(Y(2019, 4, 2), Stroytech, Phone, "+998 71 200-10-20")
            .Rec(Y(2019, 4, 2), Stroytech, Address, "100011, г. Ташкент, ул. Навои, 12");
        Founders.Rec(Y(2019, 4, 2), Stroytech, Ivanov, 60m, 60_000_000m).Rec(Y(2019, 4, 2), Stroytech, Sidorov, 40m, 40_000_000m);
        return docs;
    }

    /// <summary>Стороны действующих проводок (без забалансовой пустой стороны).</summary>
    public static IEnumerable<Leg> Legs()
    {
        // Debit legs are positive and credit legs negative. Adding all legs of one account gives
        // its balance. For example, the 10 January receipt gives 2910 +8,000,000 with quantity
        // +200, and 6010 −8,000,000.
        foreach (var p in Postings.Where(x => x.Active))
        {
            yield return new Leg { P = p, Debit = true, Acc = p.Dt, Sub = p.DtSub, Cur = p.CurDt, Sum = p.Sum, Val = p.ValDt, Qty = p.QtyDt };
            if (p.Ct != null)
                yield return new Leg { P = p, Acc = p.Ct, Sub = p.CtSub, Cur = p.CurCt, Sum = -p.Sum, Val = -p.ValCt, Qty = -p.QtyCt };
        }
    }

    /// <summary>Записать базу: folder/1Cv8.1CD.</summary>
    public static void Write(string folder)
    {
        var w = new OneCdWriter();
        // The timestamp is a constant, not the current time, so repeated writes do not depend on
        // the clock.
        var stamp = new DateTime(2025, 6, 1, 9, 0, 0);
        string[] file = { "FILENAME:NVC128", "CREATION:DT", "MODIFIED:DT", "ATTRIBUTES:N10", "DATASIZE:N20", "BINARYDATA:I" };
        var names = OneCdWriter.Deflate(DbNamesText());
        w.Add("PARAMS", file).Row("DBNames", stamp, stamp, 0, names.Length, names);
        var config = w.Add("CONFIG", file);
        // A VT gets no file of its own. ConfigText writes its descriptor and attributes into the
        // host's file.
        foreach (var o in s_objs.Where(x => x.Kind != "VT"))
        {
            // Файл длиннее 200 байт лежит фрагментами uuid.0, uuid.1, …
            var z = OneCdWriter.Deflate(ConfigText(o));
            // This is the ceiling of length / 200. For example, 450 compressed bytes give n = 3
            // chunks of 200, 200 and 50, named uuid.0, uuid.1 and uuid.2.
            int n = (z.Length + 199) / 200;
            for (int i = 0; i < n; i++)
            {
                var part = z.Skip(200 * i).Take(200).ToArray();
                // A file that fits in one chunk is stored under the bare UUID, without a suffix.
                config.Row(n == 1 ? o.Uuid : o.Uuid + "." + i, stamp, stamp, 0, part.Length, part);
            }
        }

        foreach (var o in s_objs.Where(x => x.Kind is "Reference" or "Chrc"))
        {
            var cols = new List<string> { "_IDRREF:B16", "_MARKED:L", "_PARENTIDRREF:B16" };
            // The owner column exists only when Owner is set. The row must add its value at the
            // same position, or every later column shifts.
            if (o.Owner != null) cols.Add("_OWNERIDRREF:B16");
            cols.AddRange(new[] { "_FOLDER:L", "_CODE:NC9", "_DESCRIPTION:NVC150" });
            var t = w.Add(o.Table, cols.Concat(AttrCols(o)).ToArray());
            foreach (var it in o.Items)
            {
                // _FOLDER: 1 — элемент, 0 — группа.
                var row = new List<object?> { R(it), it.Marked, R(it.Parent) };
                if (o.Owner != null) row.Add(R(it.Owner));
                row.AddRange(new object?[] { !it.IsGroup, it.Code, it.Name });
                t.Row(row.Concat(Vs(o, it.Vals)).ToArray());
            }
        }

        var chart = w.Add(Chart.Table, new[] { "_IDRREF:B16", "_MARKED:L", "_PARENTIDRREF:B16", "_CODE:NVC8", "_DESCRIPTION:NVC120",
            "_KIND:N1", "_OFFBALANCE:L" }.Concat(AttrCols(Chart)).ToArray());
        var ext = w.Add(ExtDimTable, $"_Acc{Chart.Num}_IDRREF:B16", "_LINENO:N5", "_DIMKINDRREF:B16", "_TURNOVER:L");
        foreach (var a in Accounts)
        {
            // A root account writes null as its parent. Subconto kinds get ExtDim line numbers 1,
            // 2, … in Sub order.
            chart.Row(OneCdWriter.Ref(a.Guid), false, a.Parent == null ? null : OneCdWriter.Ref(a.Parent.Guid), a.Code, a.Name, a.Kind, a.Off, a.Cur, a.Qty);
            for (int i = 0; i < a.Sub.Length; i++) ext.Row(OneCdWriter.Ref(a.Guid), i + 1, R(a.Sub[i]), false);
        }

        foreach (var o in s_objs.Where(x => x.Kind == "Document"))
        {
            var t = w.Add(o.Table, new[] { "_IDRREF:B16", "_MARKED:L", "_DATE_TIME:DT", "_NUMBER:NC11", "_POSTED:L" }.Concat(AttrCols(o)).ToArray());
            foreach (var d in Docs.Where(x => x.Of == o))
                t.Row(new object?[] { OneCdWriter.Ref(d.Guid), d.Marked, d.Date, d.Number, d.Posted }.Concat(Vs(o, d.Vals)).ToArray());
        }

        // Табличные части: ссылка на владельца, номер строки у владельца, реквизиты.
        foreach (var o in s_objs.Where(x => x.Kind == "VT"))
        {
            var t = w.Add(o.Table, new[] { o.Host!.Table + "_IDRREF:B16", "_LINENO" + o.Num + ":N5" }.Concat(AttrCols(o)).ToArray());
            // Rows are grouped by owner in insertion order. _LINENO therefore restarts at 1 for
            // each document and follows the order of Line calls.
            foreach (var g in o.Rows.GroupBy(r => r.Key))
                foreach (var (r, i) in g.Select((r, i) => (r, i)))
                    t.Row(new[] { V(r.Key), i + 1 }.Concat(Vs(o, r.Vals)).ToArray());
        }

        // Регистры сведений: период и реквизиты.
        foreach (var o in s_objs.Where(x => x.Kind == "InfoRg"))
        {
            var t = w.Add(o.Table, new[] { "_PERIOD:DT" }.Concat(AttrCols(o)).ToArray());
            // The key of a register record is its period and goes into _PERIOD first.
            foreach (var r in o.Rows) t.Row(new[] { r.Key }.Concat(Vs(o, r.Vals)).ToArray());
        }

        // Регистр: измерение Валюта и ресурсы ВалютнаяСумма, Количество — раздельно по Дт и Кт; Сумма — одна.
        int cur = Register.Fld("Валюта"), val = Register.Fld("ВалютнаяСумма"), qty = Register.Fld("Количество");
        var reg = w.Add(Register.Table, "_PERIOD:DT", "_RECORDERTREF:B4", "_RECORDERRREF:B16", "_LINENO:N9", "_ACTIVE:L",
            "_ACCOUNTDTRREF:B16", "_ACCOUNTCTRREF:B16", $"_Fld{cur}DtRRef:B16", $"_Fld{cur}CtRRef:B16", Register.Col("Сумма") + ":N15.2",
            $"_Fld{val}Dt:N15.2", $"_Fld{val}Ct:N15.2", $"_Fld{qty}Dt:N15.6", $"_Fld{qty}Ct:N15.6");
        var ed = w.Add(EdTable, "_PERIOD:DT", "_RECORDERTREF:B4", "_RECORDERRREF:B16", "_LINENO:N9", "_CORRESPOND:N1",
            "_KINDRREF:B16", "_VALUE_TYPE:B1", "_VALUE_RTREF:B4", "_VALUE_RRREF:B16");
        // Inactive postings are written here as well. An ED row is needed for each non-null
        // subconto value, and its kind is the account's Sub at the same index. A posting therefore
        // needs at least as many subconto kinds as values. A credit-side list is only valid when
        // the posting has a credit account; otherwise a! would be null.
        foreach (var p in Postings)
        {
            var d = p.Doc;
            reg.Row(d.Date, OneCdWriter.TRef(d.Of.Num), OneCdWriter.Ref(d.Guid), p.Line, p.Active, OneCdWriter.Ref(p.Dt.Guid),
                p.Ct == null ? null : OneCdWriter.Ref(p.Ct.Guid), R(p.CurDt), R(p.CurCt), p.Sum, p.ValDt, p.ValCt, p.QtyDt, p.QtyCt);
            // Субконто: строка на каждое заполненное значение стороны (_CORRESPOND 0 — Дт, 1 — Кт).
            foreach (var (a, sub, corr) in new (Account?, Item?[], int)[] { (p.Dt, p.DtSub, 0), (p.Ct, p.CtSub, 1) })
                for (int i = 0; i < sub.Length; i++)
                    if (sub[i] is { } v)
                        ed.Row(d.Date, OneCdWriter.TRef(d.Of.Num), OneCdWriter.Ref(d.Guid), p.Line, corr, R(a!.Sub[i]), new byte[] { 8 },
                            OneCdWriter.TRef(v.Of.Num), OneCdWriter.Ref(v.Guid));
        }
        w.Save(Path.Combine(folder, "1Cv8.1CD"));
    }

    /// <summary>Словарь DBNames: {uuid,"Вид",номер} — объекты, их реквизиты (Fld) и таблица субконто регистра.</summary>
    private static string DbNamesText()
    {
        var e = new List<string>();
        foreach (var o in s_objs)
        {
            // Each object is followed by its attributes, all in declaration order.
            e.Add($"{{{o.Uuid},\"{o.Kind}\",{o.Num}}}");
            e.AddRange(o.Attrs.Select(a => $"{{{a.Uuid},\"Fld\",{a.Fld}}}"));
        }
        e.Add($"{{{Register.Uuid},\"AccRgED\",{EdNum}}}");
        // The list starts with the entry count, so adding an entry elsewhere keeps the header
        // consistent.
        return "{" + e.Count + ",\n" + string.Join(",\n", e) + "\n}";
    }

    /// <summary>
    /// Файл объекта в CONFIG: дескриптор объекта и его реквизитов — ,0,uuid},"Имя",{1,"ru","Синоним"}; за реквизитами —
    /// табличные части с их реквизитами, у перечисления — значения (имя без пробелов, синоним — как есть).
    /// </summary>
    private static string ConfigText(Obj o)
    {
        static string Desc(string uuid, string name, string syn) => $"{{0,0,{uuid}}},\"{name}\",{{1,\"ru\",\"{syn}\"}},\"\"}}";
        // Attribute synonyms repeat the name. Tabular sections follow with their own descriptor
        // first. Enum values drop spaces from the name but keep them in the synonym, so "Главный
        // бухгалтер" becomes the name "Главныйбухгалтер".
        var parts = o.Attrs.Select(a => Desc(a.Uuid, a.Name, a.Name))
            .Concat(s_objs.Where(t => t.Host == o).SelectMany(t => t.Attrs.Select(a => Desc(a.Uuid, a.Name, a.Name)).Prepend(Desc(t.Uuid, t.Name, t.Synonym))))
            .Concat(o.Kind == "Enum" ? o.Items.Select(v => Desc(v.Guid, v.Name.Replace(" ", ""), v.Name)) : new string[0]).ToList();
        // The part count precedes the parts and is taken from the same list.
        return $"{{1,{{0,0,{o.Uuid}}},\"{o.Name}\",{{1,\"ru\",\"{o.Synonym}\"}},\"\"}},\n{{{parts.Count}" + string.Concat(parts.Select(p => ",\n" + p)) + "}";
    }

    /// <summary>Колонки реквизитов; составная ссылка ("REF") — три: _Fld{n}_TYPE, _Fld{n}_RTREF, _Fld{n}_RRREF.</summary>
    private static IEnumerable<string> AttrCols(Obj o) => o.Attrs.SelectMany(a => a.Type == "REF"
        ? new[] { $"_Fld{a.Fld}_TYPE:B1", $"_Fld{a.Fld}_RTREF:B4", $"_Fld{a.Fld}_RRREF:B16" }
        : new[] { o.Col(a.Name) + ":" + (a.Type == "RREF" ? "B16" : a.Type) });
    /// <summary>
    /// A missing reference becomes null, not an empty 16-byte value.
    /// </summary>
    private static byte[]? R(Item? it) => it == null ? null : OneCdWriter.Ref(it.Guid);
    /// <summary>
    /// Only Item, Doc and Account values are turned into references. Strings, numbers, dates,
    /// booleans and null pass through unchanged.
    /// </summary>
    private static object? V(object? v) => v switch
    {
        Item it => OneCdWriter.Ref(it.Guid), Doc d => OneCdWriter.Ref(d.Guid), Account a => OneCdWriter.Ref(a.Guid), _ => v,
    };

    /// <summary>Значения реквизитов по колонкам AttrCols: у составной ссылки — тип 8 (ссылка), номер таблицы и ссылка.</summary>
    private static IEnumerable<object?> Vs(Obj o, object?[] vals) => o.Attrs.SelectMany((a, i) => a.Type != "REF" ? new[] { V(vals[i]) }
        : vals[i] is { } v ? new[] { new byte[] { 8 }, OneCdWriter.TRef(v is Doc d ? d.Of.Num : ((Item)v).Of.Num), V(v) } : new object?[3]);
    /// <summary>
    /// This is the reference as 32 hex characters in the order Ref returns the bytes, not the order
    /// of the GUID string.
    /// </summary>
    private static string Hex32(string guid) => BitConverter.ToString(OneCdWriter.Ref(guid)).Replace("-", "");

    /// <summary>
    /// The 16-byte MD5 digest gives 32 lowercase hex characters, split 8-4-4-4-12. The same seed
    /// always yields the same UUID.
    /// </summary>
    private static string Uid(string seed)
    {
        using var md5 = MD5.Create();
        var h = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(seed))).Replace("-", "").ToLowerInvariant();
        return h.Substring(0, 8) + "-" + h.Substring(8, 4) + "-" + h.Substring(12, 4) + "-" + h.Substring(16, 4) + "-" + h.Substring(20);
    }
}
