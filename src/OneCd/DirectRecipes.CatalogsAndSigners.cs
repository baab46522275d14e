/*
 * Reads a configuration database directly through GetEnv, which supplies the table source,
 * metadata and register helpers, and turns raw rows into report data: a counterparty list, monthly
 * salary totals for one person, organization details with signers, catalog lists and counts, and a
 * metadata search. Each public method opens the environment itself and scans whole tables row by
 * row, skipping empty rows. Most of them also skip rows whose reference hex is not 32 characters.
 * Columns are found from metadata attribute numbers in the "_Fld" + number form. The private
 * helpers FindOwnerVt and TextField find tabular-section tables and decode text stored inline or
 * as blobs.
 */
namespace Tunnel.OneCd;

/// <summary>
/// Прямое чтение 1С: каждый сценарий читает ровно те таблицы, что ему нужны.
/// </summary>
public static partial class DirectRecipes
{
    /// <summary>Контрагенты: наименование и ИНН (если ИНН пуст — ПИНФЛ).</summary>
    public static List<CpItem> Counterparties(string oneCdPath)
    {
        var e = GetEnv(oneCdPath);
        var db = e.Db;
        var core = e.Core;
        var cp = e.Cp();
        // The counterparty table name is built from the table number that Cp() reports, and
        // folders are detected by whichever folder column that table has, with "_FOLDER" checked
        // first.
        IOneCTable cpt = db.Tables["_Reference" + cp.CpTableNum];
        string? folderCol = cpt.Fields.ContainsKey("_FOLDER") ? "_FOLDER"
                          : cpt.Fields.ContainsKey("_ISFOLDER") ? "_ISFOLDER" : null;
        // ИНН: по реквизиту объекта метаданных, иначе — по содержимому колонок
        var cpMeta = e.Meta();
        // ByPhysical maps the physical table name back to its metadata object. When that lookup
        // gives null, the INN column comes only from DetectInnField and no PINFL column is used.
        ConfigMeta.Obj? cpObj = cpMeta.ByPhysical("_Reference" + cp.CpTableNum);
        string? innCol = cpObj != null ? InnFieldByAttr(cpMeta, cpObj.Uuid, cpt) : null;
        innCol ??= DetectInnField(cpt);
        // ПИНФЛ — запасной идентификатор, когда ИНН не заполнен
        string? pinflCol = cpObj != null ? PinflFieldByAttr(cpMeta, cpObj.Uuid, cpt) : null;
        var list = new List<CpItem>();
        foreach (IOneCRow r in cpt.Rows())
        {
            if (r.IsEmpty) continue;
            if (IsGroup(r, folderCol)) continue;
            string id = Hex(r.GetRawBytes("_IDRREF"));
            // Rows whose reference does not hex to 32 characters are dropped before RefToGuid is
            // applied.
            if (id.Length != 32) continue;
            string name = r.GetString("_DESCRIPTION") ?? "";
            string inn = innCol != null ? (r.GetString(innCol) ?? "").Trim() : "";
            // The PINFL is read only when the trimmed INN is empty, so a row that has both keeps
            // its INN. Either value ends up in the same third field of CpItem.
            if (inn.Length == 0 && pinflCol != null)
                inn = (r.GetString(pinflCol) ?? "").Trim();   // ИП/физлицо — по ПИНФЛ
            list.Add(new CpItem(RefToGuid(id), name, inn));
        }
        // The sort uses Russian culture with ignoreCase true, so names that differ only in letter
        // case sort next to each other.
        return list.OrderBy(r => r.name, StringComparer.Create(
            System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), true)).ToList();
    }

    /// <summary>Начисления и выплаты физлица по счёту зарплаты за N месяцев, помесячно, с сальдо на конец месяца.</summary>
    public static List<EmpMonthItem> EmployeeMonths(string oneCdPath, DateTime to, string physKey, int months)
    {
        var e = GetEnv(oneCdPath);
        var db = e.Db;
        var core = e.Core;
        // edIndex maps keys of the form "recorder|line|side" to subconto parts (table number,
        // reference id). The person table is taken to be the subconto table that dominates salary
        // entries, and a non-positive number means none was found.
        var edIndex = BuildEdIndex(db, core);
        int physNum = DominantSubkontoTable(core, edIndex, new[] { SalaryPrefix });  // таблица физлиц — преобладающий субконто зарплатных проводок
        if (physNum <= 0) return new List<EmpMonthItem>();
        // physKey is resolved inside that table. Any result other than 32 characters counts as not
        // found and raises ArgumentException.
        string physId = ResolveRefId(db, physNum, physKey);
        if (physId.Length != 32) throw new ArgumentException("физлицо/сотрудник «" + physKey + "» не найдено");

        var toStart = new DateTime(to.Year, to.Month, 1);
        // With months = 3, from is the first day of the month two months before the month of `to`.
        // The window covers that month, the month before `to` and the month of `to` itself.
        DateTime from = toStart.AddMonths(-(months - 1));
        // dateEnd is midnight after `to`, so entries at any time on that day count and later
        // entries are skipped entirely, even for the balance.
        DateTime dateEnd = to.Date + TimeSpan.FromDays(1);   // строго до конца выбранного дня

        var accr = new Dictionary<string, decimal>();
        var paid = new Dictionary<string, decimal>();
        var netAll = new Dictionary<string, decimal>(StringComparer.Ordinal);   // Кт − Дт 6710 физлица по месяцам, все проводки

        foreach (IOneCRow r in core.Reg.Rows())
        {
            // Only entries explicitly marked inactive are skipped here, along with entries that
            // have no period.
            if (r.IsEmpty || r.GetBool("_ACTIVE") == false) continue;
            DateTime? period = r.GetDateTime(core.PeriodF);
            if (period == null || period >= dateEnd) continue;
            string rIx = Hex(r.GetRawBytes("_RECORDERRREF"));
            int rNo = (int)r.GetNumeric("_LINENO");

            string dt = Hex(r.GetRawBytes("_ACCOUNTDTRREF")), ct = Hex(r.GetRawBytes("_ACCOUNTCTRREF"));
            // Side 0 of the key holds the debit subconto and side 1 the credit subconto. A missing
            // key leaves the parts null, and post treats null as an empty list.
            edIndex.TryGetValue(rIx + "|" + rNo + "|0", out List<(int num, string refId)>? drParts);
            edIndex.TryGetValue(rIx + "|" + rNo + "|1", out List<(int num, string refId)>? ccParts);
            decimal sum = r.GetNumeric(core.SumF);
            // The "yyyy-MM" month key is shared by all three dictionaries and is matched again in
            // the output loop.
            string m = period.Value.ToString("yyyy-MM");
            bool inRange = period >= from;

            // The local function captures this row's m, sum and inRange, so each call posts the
            // current entry. The debit side is posted as a payment and the credit side as an
            // accrual.
            void post(string? accId, List<(int num, string refId)>? parts, bool accrual)
            {
                // Only the salary account (6710 and its subaccounts) is processed; entries on any
                // other account leave all totals unchanged.
                if (accId == null || !core.AccHasPrefix(accId, SalaryPrefix)) return;
                foreach ((int num, string refId) in parts ?? new())
                {
                    // Only the requested person counts: a credit is an accrual, a debit a payment.
                    if (num != physNum || physId != refId) continue;
                    if (inRange)
                    {
                        if (accrual) accr[m] = accr.GetValueOrDefault(m) + sum;
                        else         paid[m] = paid.GetValueOrDefault(m) + sum;
                    }
                    // `netAll` ignores the window, so the balance includes all earlier history.
                    decimal w = accrual ? sum : -sum;
                    // For example, an accrual of 500 and a payment of 200 in one month leave
                    // netAll at 300 for that month.
                    netAll[m] = netAll.GetValueOrDefault(m) + w;
                }
            }

            // Both sides of one entry are posted. If the salary account and the same person appear
            // on both sides, the sum is added to both accr and paid while netAll nets to zero.
            post(dt, drParts, false);
            post(ct, ccParts, true);
        }

        // сальдо: на конец месяца = все проводки по него включительно, накапливается
        List<string> monthsSorted = netAll.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList();
        var runBal = new Dictionary<string, decimal>();
        decimal rb = 0;
        foreach (string mm in monthsSorted) { rb += netAll[mm]; runBal[mm] = rb; }
        // The closing balance of a month is the running total of the last month not after it, or
        // 0 if there is none. With net 100 in January and −30 in February, January closes at 100
        // and February and March at 70.
        decimal closingBal(string mm)
        {
            decimal b = 0m;
            foreach (string x in monthsSorted)
            {
                // "yyyy-MM" keys sort ordinally in calendar order, so the scan can stop at the
                // first month later than `mm`.
                if (string.CompareOrdinal(x, mm) > 0) break;
                b = runBal[x];
            }
            return b;
        }

        var rows = new List<EmpMonthItem>();
        // The output has exactly `months` consecutive months starting at `from`. A month without
        // postings shows 0 accrued and 0 paid but still carries the balance of the last earlier
        // month.
        for (int i = 0; i < months; i++)
        {
            DateTime mStart = from.AddMonths(i);
            string m = mStart.ToString("yyyy-MM");
            decimal accrued = accr.TryGetValue(m, out decimal v) ? v : 0m;
            decimal pd = paid.TryGetValue(m, out decimal w) ? w : 0m;
            // Amounts are converted from decimal to double only at this point; all summing is done
            // in decimal.
            rows.Add(new EmpMonthItem(m, (double)accrued, (double)pd, (double)closingBal(m)));
        }
        return rows;
    }

    /// <summary>Организация (первая по коду: НаименованиеПолное, ИНН, адрес) и подписанты из «Ответственные лица организаций».</summary>
    public static OrgSignersResult OrgSigners(string oneCdPath, DateTime on)
    {
        var e = GetEnv(oneCdPath);
        IOneCSource db = e.Db;
        ConfigMeta meta = e.Meta();
        Dictionary<string, string> repr = e.GlobalRepr();
        // cutoff is the last whole second of `on`, so register records dated up to 23:59:59 that
        // day qualify.
        DateTime cutoff = on.Date.AddDays(1).AddSeconds(-1);   // на дату (как в 1С)

        string orgFull = "", orgInn = "", orgId = "";
        ConfigMeta.Obj? org = meta.FindObject("Reference", "Организации");
        if (org != null && db.Tables.TryGetValue(org.Physical, out IOneCTable ot))
        {
            IReadOnlyDictionary<string, int> oa = meta.AttrFields(org.Uuid);
            // If the attribute is unknown or its column is absent, the column stays null and the
            // description is used instead.
            string? fullCol = oa.TryGetValue("НаименованиеПолное", out int fc) && ot.Fields.ContainsKey("_Fld" + fc) ? "_Fld" + fc : null;
            string? innCol = oa.TryGetValue("ИНН", out int ic) && ot.Fields.ContainsKey("_Fld" + ic) ? "_Fld" + ic : null;
            string earliest = "\uFFFF";
            foreach (IOneCRow r in ot.Rows())
            {
                if (r.IsEmpty) continue;
                string oId = Hex(r.GetRawBytes("_IDRREF")); if (oId.Length != 32) continue;
                string code = r.GetString("_CODE") ?? "";
                if (string.CompareOrdinal(code, earliest) >= 0) continue;   // первая по коду
                earliest = code;
                orgFull = fullCol != null ? TextField(r, ot, fullCol) : (r.GetString("_DESCRIPTION") ?? "");
                // A blank full name falls back to the description.
                if (string.IsNullOrWhiteSpace(orgFull)) orgFull = r.GetString("_DESCRIPTION") ?? "";
                orgInn = innCol != null ? (r.GetString(innCol) ?? "").Trim() : "";
                orgId = oId;
            }
        }

        var ceo = new SignerRow("", ""); var acc = new SignerRow("", "");
        ConfigMeta.Obj? po = meta.FindObject("InfoRg", "ОтветственныеЛицаОрганизаций");
        if (po != null && db.Tables.TryGetValue(po.Physical, out IOneCTable pot) && pot.Fields.ContainsKey("_PERIOD"))
        {
            IReadOnlyDictionary<string, int> pa = meta.AttrFields(po.Uuid);
            string? sCol = RefCol(pot, pa, new[] { "СтруктурнаяЕдиница", "Организация" });
            string? oCol = RefCol(pot, pa, new[] { "ОтветственноеЛицо" });
            string? pCol = RefCol(pot, pa, new[] { "ФизическоеЛицо" });
            string? dCol = RefCol(pot, pa, new[] { "Должность" });
            // Without a responsible-person column or a person column no signers are read. A
            // missing structural-unit column makes every record share an empty unit id.
            if (oCol != null && pCol != null)
            {
                // пара (структурная единица, ответственный): последняя запись не позже даты
                var latest = new Dictionary<(string s, string o), (DateTime p, string fl, string pos)>();
                foreach (IOneCRow r in pot.Rows())
                {
                    if (r.IsEmpty) continue;
                    // A missing period becomes DateTime.MinValue, so such a record still passes
                    // the cutoff but loses to any dated record for the same pair.
                    DateTime p = r.GetDateTime("_PERIOD") ?? DateTime.MinValue;
                    if (p > cutoff) continue;
                    // The responsible-person column holds an enumeration reference, and its
                    // synonym is used as the role text. Records whose synonym is empty are
                    // skipped.
                    string oEnum = meta.EnumValueSynonym(RefToGuid(Hex(r.GetRawBytes(oCol))));
                    if (oEnum.Length == 0) continue;
                    string sId = sCol != null ? Hex(r.GetRawBytes(sCol)) : "";
                    var k = (sId, oEnum);
                    // Only a strictly later period replaces the stored record, so on equal periods
                    // the first record read stays.
                    if (!latest.TryGetValue(k, out var cur) || cur.p < p)
                        latest[k] = (p, Hex(r.GetRawBytes(pCol)), dCol != null ? Hex(r.GetRawBytes(dCol)) : "");
                }
                // Roles are matched on the lower-cased synonym. "руковод" or "директор" sets the
                // head, otherwise "бухгалтер" sets the accountant, and other roles are ignored.
                // When several units match the same role, the pair enumerated last wins.
                foreach (var kv in latest)
                {
                    string flRef = kv.Value.fl, posRef = kv.Value.pos;
                    // Person and position names come from the global representation map keyed by
                    // reference hex. Unknown references give empty strings.
                    string fl = repr.TryGetValue(flRef, out string? fv) ? fv : "";
                    string pos = repr.TryGetValue(posRef, out string? pv) ? pv : "";
                    string ovw = kv.Key.o.ToLowerInvariant();
                    if (ovw.Contains("руковод") || ovw.Contains("директор")) ceo = new SignerRow(fl, pos);
                    else if (ovw.Contains("бухгалтер")) acc = new SignerRow(fl, pos);
                }
            }
        }

        // адрес организации — контактная информация (вид «Адрес», по владельцу, без периода)
        string orgAddrFull = "";
        // The address is searched only when an organization row was found, because rows are
        // matched by its reference hex.
        if (orgId.Length == 32)
        {
            ConfigMeta.Obj? contactObj = meta.FindObject("InfoRg", "КонтактнаяИнформация");
            if (contactObj != null && db.Tables.TryGetValue(contactObj.Physical, out IOneCTable kt))
            {
                IReadOnlyDictionary<string, int> ka = meta.AttrFields(contactObj.Uuid);
                // The owner column must exist as the "_RRREF" part of a composite reference
                // column; without it or the value column the register is not read.
                string? objCol = ka.TryGetValue("Объект", out int oc) && kt.Fields.ContainsKey("_Fld" + oc + "_RRREF") ? "_Fld" + oc + "_RRREF" : null;
                string? typeCol = RefCol(kt, ka, new[] { "Тип" });
                string? vCol = ka.TryGetValue("Представление", out int vc) && kt.Fields.ContainsKey("_Fld" + vc) ? "_Fld" + vc : null;
                if (objCol != null && vCol != null)
                    foreach (IOneCRow r in kt.Rows())
                    {
                        if (r.IsEmpty || Hex(r.GetRawBytes(objCol)) != orgId) continue;
                        string tn = typeCol != null ? meta.EnumValueSynonym(RefToGuid(Hex(r.GetRawBytes(typeCol)))) : "";
                        // With a type column, only rows whose type synonym contains "Адрес"
                        // (case-insensitive) qualify. Without a type column, any row of the
                        // organization qualifies, and the first non-blank value wins.
                        if (typeCol != null && !tn.Contains("Адрес", StringComparison.OrdinalIgnoreCase)) continue;
                        string val = TextField(r, kt, vCol);   // полная контактная информация
                        if (!string.IsNullOrWhiteSpace(val)) { orgAddrFull = val; break; }
                    }
            }
        }
        // адрес и полное наименование — также из табличных частей справочника организаций
        if (org != null && orgId.Length == 32)
        {
            IReadOnlyDictionary<string, int> oaa = meta.AttrFields(org.Uuid);
            // The tabular-section fallback runs only when the contact register gave no address.
            if (orgAddrFull.Length == 0 && oaa.TryGetValue("Представление", out int rvc) && oaa.TryGetValue("Тип", out int rtc))
            {
                // Here the type column is formed with "RREF" directly after the attribute number.
                string rVCol = "_Fld" + rvc, rRCol = "_Fld" + rtc + "RREF";
                IOneCTable? kvt = FindOwnerVt(db, org.Physical, rVCol, org.Physical + "_IDRREF");
                if (kvt != null)
                    foreach (IOneCRow r in kvt.Rows())
                    {
                        if (r.IsEmpty || Hex(r.GetRawBytes(org.Physical + "_IDRREF")) != orgId) continue;
                        string tn = meta.EnumValueSynonym(RefToGuid(Hex(r.GetRawBytes(rRCol))));
                        if (!tn.Contains("Адрес", StringComparison.OrdinalIgnoreCase)) continue;
                        string val = TextField(r, kvt, rVCol);
                        if (!string.IsNullOrWhiteSpace(val)) { orgAddrFull = val; break; }
                    }
            }
            if (oaa.TryGetValue("НаименованиеПолное", out int nfl))
            {
                string nfc = "_Fld" + nfl;
                // A non-blank full name found in a tabular section overrides the one taken from
                // the catalog column.
                IOneCTable? nvt = FindOwnerVt(db, org.Physical, nfc, org.Physical + "_IDRREF");
                if (nvt != null)
                {
                    string found = "";
                    foreach (IOneCRow r in nvt.Rows())
                    {
                        if (r.IsEmpty || Hex(r.GetRawBytes(org.Physical + "_IDRREF")) != orgId) continue;
                        string val = TextField(r, nvt, nfc);
                        // The value from the last non-blank row read is kept.
                        if (!string.IsNullOrWhiteSpace(val)) found = val;   // последняя непустая запись
                    }
                    if (found.Length > 0) orgFull = found;
                }
            }
        }
        return new OrgSignersResult(orgFull, orgInn, orgAddrFull, ceo, acc);
    }

    /// <summary>Табличная часть <c>*_VT####</c> объекта, в которой есть колонка данных и ссылка на владельца.</summary>
    private static IOneCTable? FindOwnerVt(IOneCSource db, string ownerPhysical, string dataCol, string ownerCol)
    {
        // The pattern accepts the owner's physical name followed by "_VT" and digits, ignoring
        // case. Escape keeps any special characters in the name literal. The first matching table,
        // in the enumeration order of db.Tables, that has both columns is returned.
        var re = new System.Text.RegularExpressions.Regex(
            "^" + System.Text.RegularExpressions.Regex.Escape(ownerPhysical) + "_VT\\d+$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        foreach (var kv in db.Tables)
            if (re.IsMatch(kv.Key) && kv.Value.Fields.ContainsKey(dataCol) && kv.Value.Fields.ContainsKey(ownerCol))
                return kv.Value;
        return null;
    }

    /// <summary>Текстовое значение поля 1С любого хранения: NC/NVC — строка колонки; NT/I — blob (UTF-16LE или UTF-8 с BOM, без BOM — UTF-16LE).</summary>
    private static string TextField(IOneCRow r, IOneCTable t, string col)
    {
        // A column missing from the table yields an empty string.
        if (!t.Fields.TryGetValue(col, out FieldDescription? f)) return "";
        try
        {
            switch (f.Type)
            {
                case "NC": case "NVC":
                    return r.GetString(col) ?? "";
                case "NT": case "I":
                    byte[]? b = r.GetBlobBytes(col);
                    if (b == null || b.Length == 0) return "";
                    // A leading FF FE is read as UTF-16LE without its two BOM bytes, and a leading
                    // EF BB BF as UTF-8 without its three.
                    if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return System.Text.Encoding.Unicode.GetString(b, 2, b.Length - 2);
                    if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return System.Text.Encoding.UTF8.GetString(b, 3, b.Length - 3);
                    // Without a BOM the bytes are decoded as UTF-16LE, and NUL characters are
                    // trimmed from both ends.
                    return System.Text.Encoding.Unicode.GetString(b).Trim('\0');
            }
        }
        catch { }
        // Other field types, and any exception from reading or decoding, end up here with an empty
        // string.
        return "";
    }

    /// <summary>Справочники конфигурации: имя, синоним, физическая таблица.</summary>
    public static List<CatalogInfo> CatalogList(string oneCdPath)
    {
        var env = GetEnv(oneCdPath);
        var meta = env.Meta();
        var ru = StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), true);
        // Only catalogs whose physical table exists are listed. They are ordered by synonym, or by
        // name when the synonym is empty, using case-insensitive Russian culture.
        return meta.Catalogs
            .Where(o => env.Db.Tables.ContainsKey(o.Physical))
            .Select(o => new CatalogInfo(o.Name, o.Synonym, o.Physical))
            .OrderBy(c => c.synonym.Length > 0 ? c.synonym : c.name, ru).ToList();
    }

    /// <summary>Число элементов основных справочников; -1 — в файле нет справочника или таблицы.</summary>
    public static Dictionary<string, long> Catalogs(string oneCdPath)
    {
        var env = GetEnv(oneCdPath);
        var meta = env.Meta();
        var res = new Dictionary<string, long>();
        // Five catalogs are looked up by metadata name and reported under English keys. If the
        // catalog is in the metadata but its table is absent, the count stays -1. If the table
        // exists but has no valid rows, the count is 0.
        foreach (var (key, name) in new[] {
                     ("counterparties", "Контрагенты"), ("nomenclature", "Номенклатура"),
                     ("contracts", "ДоговорыКонтрагентов"), ("organizations", "Организации"),
                     ("warehouses", "Склады") })
        {
            long n = -1;
            ConfigMeta.Obj? o = meta.Catalogs.FirstOrDefault(x => x.Name == name);
            if (o != null && env.Db.Tables.TryGetValue(o.Physical, out IOneCTable? t))
            {
                n = 0;
                // Only non-empty rows with a 32-character reference are counted.
                foreach (IOneCRow r in t.Rows()) if (!r.IsEmpty && Hex(r.GetRawBytes("_IDRREF")).Length == 32) n++;
            }
            res[key] = n;
        }
        return res;
    }

    /// <summary>Объекты конфигурации (справочники, регистры сведений, документы, регистры накопления),
    /// у которых имя или реквизит содержит подстроку; не больше 60.</summary>
    public static List<MetaFindRow> MetaFind(string oneCdPath, string q)
    {
        var env = GetEnv(oneCdPath);
        var meta = env.Meta();
        var db = env.Db;
        q = (q ?? "").Trim();
        var result = new List<MetaFindRow>();
        // Null becomes an empty string, and queries shorter than two characters after trimming
        // return an empty list.
        if (q.Length < 2) return result;
        foreach (string kind in new[] { "Reference", "InfoRg", "Document", "AccumRg" })
            foreach (ConfigMeta.Obj c in meta.ObjectsOfKind(kind))
            {
                // Matching attribute names are found case-insensitively and sorted with the
                // default comparer.
                List<string> hits = meta.AttrFields(c.Uuid).Keys
                    .Where(a => a.Contains(q, StringComparison.OrdinalIgnoreCase)).OrderBy(a => a).ToList();
                bool nameHit = c.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
                if (!nameHit && hits.Count == 0) continue;
                // The row count stays -1 when the table is missing. Otherwise it counts non-empty
                // rows without checking references.
                long rows = -1;
                if (db.Tables.TryGetValue(c.Physical, out IOneCTable? t))
                {
                    rows = 0;
                    foreach (IOneCRow r in t.Rows()) if (!r.IsEmpty) rows++;
                }
                // When the object name matches, hits is replaced by all of its attributes rather
                // than only the matching ones.
                if (nameHit) hits = meta.AttrFields(c.Uuid).Keys.OrderBy(a => a).ToList();
                result.Add(new MetaFindRow(kind, c.Name, c.Physical, rows, hits));
                // The search stops at 60 results, taken in the listed kind order and then in
                // ObjectsOfKind order.
                if (result.Count >= 60) return result;
            }
        return result;
    }

}
