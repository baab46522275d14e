/*
 * Reads a 1C file database directly and builds three reports: organization cards with bank
 * accounts and founders, per-table counts of deletion-marked and unposted objects, and a filtered
 * register of one document type. Each report starts from GetEnv on the database path. Physical
 * tables and `_Fld` columns are then resolved through configuration metadata (FindObject,
 * AttrFields, ByPhysical) instead of fixed column names. OrgCard runs in three passes: it creates
 * the cards, attaches accounts by owner reference, then adds founders. DocRegistry collects the
 * filtered rows and, in posted mode, fills in missing settlement accounts from the accounting
 * register.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tunnel.OneCd;

/// <summary>Рецепты прямого чтения файловой базы 1С.</summary>
public static partial class DirectRecipes
{
    /// <summary>Карточки организаций: реквизиты, банковские счета (основной — по ссылке из карточки организации)
    /// и учредители — из первого регистра сведений или справочника «Учредител…», где они нашлись.</summary>
    public static OrgCardResult OrgCard(string oneCdPath)
    {
        var env = GetEnv(oneCdPath);
        var db = env.Db;
        var meta = env.Meta();
        var repr = env.GlobalRepr();
        // Keys use case-insensitive comparison, so owner references read from other tables match
        // whatever letter case Hex produces.
        var orgs = new Dictionary<string, OrgCardRow>(StringComparer.OrdinalIgnoreCase);   // ключ — _IDRREF организации (hex)
        // Keeps the card keys in the order they were read. Later passes use it to rewrite cards,
        // to pick the default founder owner (order[0]) and to build the result.
        var order = new List<string>();
        string Repr(string hex) => repr.TryGetValue(hex, out var text) ? text : "";

        var orgObj = meta.FindObject("Reference", "Организации");
        // If the organization catalog is not found, no cards are created. Accounts and founders
        // then match no owner, and the result is an empty list with an empty founders source.
        if (orgObj != null && db.Tables.TryGetValue(orgObj.Physical, out var orgTable))
        {
            var orgF = meta.AttrFields(orgObj.Uuid);
            // Each lookup lists alternative attribute names. A null column means none of them
            // exists, and the matching card value becomes empty or false.
            var nameCol = PlainCol(orgTable, orgF, "НаименованиеПолное", "ПолноеНаименование");
            var innCol = PlainCol(orgTable, orgF, "ИНН");
            var vatCol = PlainCol(orgTable, orgF, "РегистрационныйКодПлательщикаНДС", "РегистрационныйНомерПлательщикаНДС", "КодПлательщикаНДС", "РегистрационныйКодНДС");
            var okvedCol = PlainCol(orgTable, orgF, "КодОКЭД", "КодОКВЭД");
            var okvedNameCol = PlainCol(orgTable, orgF, "НаименованиеОКЭД", "НаименованиеОКВЭД");
            var regDateCol = PlainCol(orgTable, orgF, "ДатаРегистрации", "СвидетельствоДатаВыдачи");
            var regNumCol = PlainCol(orgTable, orgF, "НомерРегистрации", "СвидетельствоСерияНомер", "ОГРН");
            var mainAccCol = RefColAny(orgTable, orgF, "ОсновнойБанковскийСчет");
            var ipCol = PlainCol(orgTable, orgF, "ИндивидуальныйПредприниматель");

            foreach (var row in orgTable.Rows())
            {
                if (row.IsEmpty || row.GetBool("_MARKED") == true) continue;
                var hex = Hex(row.GetRawBytes("_IDRREF"));
                // Rows whose reference does not give 32 hex characters are skipped, because the
                // key must match references read from other tables.
                if (hex.Length != 32) continue;
                // Applied only when the table has a _FOLDER field. A null value keeps the row,
                // because only an explicit false is skipped.
                if (orgTable.Fields.ContainsKey("_FOLDER") && row.GetBool("_FOLDER") == false) continue;   // _FOLDER = false — группа

                var name = nameCol != null ? TextField(row, orgTable, nameCol) : "";
                // If the text field reads as blank, the raw string of the same column is tried; if
                // that is also blank, the short description is used.
                if (string.IsNullOrWhiteSpace(name) && nameCol != null) name = (row.GetString(nameCol) ?? "").Trim();
                var shortName = (row.GetString("_DESCRIPTION") ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name)) name = shortName;
                var regDate = regDateCol != null ? row.GetDateTime(regDateCol) : null;
                // The row's position in the argument list decides what each card field means, so
                // the order must match OrgCardRow.
                orgs[hex] = new OrgCardRow(
                    (row.GetString("_CODE") ?? "").Trim(),
                    shortName,
                    name,
                    innCol != null ? (row.GetString(innCol) ?? "").Trim() : "",
                    vatCol != null ? (row.GetString(vatCol) ?? "").Trim() : "",
                    okvedCol != null ? (row.GetString(okvedCol) ?? "").Trim() : "",
                    okvedNameCol != null ? TextField(row, orgTable, okvedNameCol).Trim() : "",
                    regDate is { } rd && rd > new DateTime(1900, 1, 1) ? rd.ToString("yyyy-MM-dd") : "",
                    regNumCol != null ? (row.GetString(regNumCol) ?? "").Trim() : "",
                    mainAccCol != null ? Hex(row.GetRawBytes(mainAccCol)) : "",   // пока — _IDRREF основного счёта, ниже заменяется номером
                    ipCol != null && row.GetBool(ipCol) == true,
                    new List<OrgAccountRow>(),
                    new List<OrgFounderRow>());
                order.Add(hex);
            }
        }
        // р/с — из справочника БанковскиеСчета по владельцу
        var accObj = meta.FindObject("Reference", "БанковскиеСчета");
        if (accObj != null && db.Tables.TryGetValue(accObj.Physical, out var accTbl))
        {
            var accF = meta.AttrFields(accObj.Uuid);
            // Two possible spellings of the owner column. If neither exists, owner stays null and
            // no accounts are attached at all.
            var owner = accTbl.Fields.ContainsKey("_OWNERIDRREF") ? "_OWNERIDRREF"
                        : accTbl.Fields.ContainsKey("_OWNERID_RRREF") ? "_OWNERID_RRREF" : null;
            var numCol  = PlainCol(accTbl, accF, "НомерСчета");
            var bankCol = RefColAny(accTbl, accF, "Банк");
            var curCol  = RefColAny(accTbl, accF, "ВалютаДенежныхСредств", "Валюта");
            var typeCol = RefColAny(accTbl, accF, "ВидСчета");      // Расчетный / Депозитный
            var lockCol = PlainCol(accTbl, accF, "Закрыт");
            var endCol  = PlainCol(accTbl, accF, "ДатаЗакрытия");
            // Built only so each account can show its bank's _CODE next to the bank's
            // representation from Repr.
            var bankCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);  // _IDRREF банка → код банка
            var bankObj = meta.FindObject("Reference", "Банки");
            if (bankObj != null && db.Tables.TryGetValue(bankObj.Physical, out var bankTbl))
                foreach (var row in bankTbl.Rows())
                {
                    if (row.IsEmpty) continue;
                    var hex = Hex(row.GetRawBytes("_IDRREF"));
                    if (hex.Length != 32) continue;
                    bankCode[hex] = (row.GetString("_CODE") ?? "").Trim();
                }
            if (owner != null)
                foreach (var row in accTbl.Rows())
                {
                    if (row.IsEmpty || row.GetBool("_MARKED") == true) continue;
                    var org = Hex(row.GetRawBytes(owner));
                    // Only accounts owned by an organization already carded are kept; any other
                    // owner is skipped.
                    if (!orgs.TryGetValue(org, out var card)) continue;
                    var bank = bankCol != null ? Hex(row.GetRawBytes(bankCol)) : "";
                    var id = Hex(row.GetRawBytes("_IDRREF"));
                    // An explicit Закрыт flag wins. Otherwise the closing date counts only if it
                    // is after 2002-01-01 and not after today, so a date in the future or an empty
                    // date leaves the account open.
                    var closed = lockCol != null && row.GetBool(lockCol) == true;
                    if (!closed && endCol != null)   // дата закрытия — только правдоподобная и не в будущем
                        closed = row.GetDateTime(endCol) is { } end && end > new DateTime(2002, 1, 1) && end <= DateTime.Today;
                    // OrgCardRow is a record, but its accounts list is a reference, so adding here
                    // updates the card stored in orgs.
                    card.accounts.Add(new OrgAccountRow(
                        numCol != null ? (row.GetString(numCol) ?? "").Trim() : (row.GetString("_DESCRIPTION") ?? "").Trim(),
                        Repr(bank),
                        bankCode.TryGetValue(bank, out var bc) ? bc : "",
                        curCol != null ? Repr(Hex(row.GetRawBytes(curCol))) : "",
                        typeCol != null ? meta.EnumValueSynonym(RefToGuid(Hex(row.GetRawBytes(typeCol)))) : "",
                        closed,
                        id.Length == 32 && id.Equals(card.mainAccount, StringComparison.OrdinalIgnoreCase)));
                }
        }
        // Second pass: the stored main-account reference is replaced by the number of the account
        // flagged main. If no account was flagged, the value becomes empty. `with` copies the list
        // references, so accounts and founders are kept.
        foreach (var hex in order)
        {
            var card = orgs[hex];
            orgs[hex] = card with { mainAccount = card.accounts.FirstOrDefault(a => a.main)?.number ?? "" };
        }
        // учредители — первый регистр сведений или справочник с «Учредител» в имени, давший хотя бы одну строку
        var foundersSource = "";
        // Information registers are searched before catalogs, so a register that yields founders
        // takes precedence over a catalog.
        foreach (var kind in new[] { "InfoRg", "Reference" })
        {
            foreach (var obj in meta.ObjectsOfKind(kind))
            {
                if (!obj.Name.Contains("Учредител", StringComparison.OrdinalIgnoreCase) || !db.Tables.TryGetValue(obj.Physical, out var fTbl)) continue;
                var fields = meta.AttrFields(obj.Uuid);
                // The owner column is resolved in order: Организация or Владелец attribute, then
                // _OWNERIDRREF, then _OWNERID_RRREF.
                var ownerCol = RefColAny(fTbl, fields, "Организация", "Владелец");
                if (ownerCol == null && fTbl.Fields.ContainsKey("_OWNERIDRREF")) ownerCol = "_OWNERIDRREF";
                if (ownerCol == null && fTbl.Fields.ContainsKey("_OWNERID_RRREF")) ownerCol = "_OWNERID_RRREF";
                var personCol = RefColAny(fTbl, fields, "Учредитель", "ФизическоеЛицо", "Контрагент", "Лицо", "УчредительФизЛицо", "УчредительЮрЛицо");
                var shareCol = PlainCol(fTbl, fields, "ДоляВУставномКапитале", "Доля", "ДоляУчастия", "ПроцентУчастия", "ДоляПроцент");
                var sumCol = PlainCol(fTbl, fields, "СуммаВклада", "СуммаДоли", "Сумма", "РазмерВклада");
                // An information register without a person column is skipped. A catalog without
                // one falls back to its _DESCRIPTION as the founder name.
                if (personCol == null && kind == "InfoRg") continue;
                var added = 0;
                foreach (var row in fTbl.Rows())
                {
                    // A register has no deletion mark; only catalog rows are checked for it.
                    if (row.IsEmpty || row.Has("_MARKED") && row.GetBool("_MARKED") == true) continue;
                    var org = ownerCol != null ? Hex(row.GetRawBytes(ownerCol)) : "";
                    OrgCardRow? card = null;
                    if (org.Length == 32) orgs.TryGetValue(org, out card);
                    // When exactly one organization exists, a row without a resolvable owner is
                    // assigned to it.
                    if (card == null && orgs.Count == 1) card = orgs[order[0]];   // единственная организация — владелец по умолчанию
                    if (card == null) continue;
                    var name = personCol != null ? Repr(Hex(row.GetRawBytes(personCol))) : (row.GetString("_DESCRIPTION") ?? "").Trim();
                    // Rows with an empty name are skipped, so an unresolved person reference adds
                    // no founder.
                    if (name.Length == 0) continue;
                    // A missing share or amount column gives 0.
                    var share = shareCol != null ? (double)row.GetNumeric(shareCol) : 0d;
                    var amount = sumCol != null ? (double)row.GetNumeric(sumCol) : 0d;
                    // Founder names are compared exactly. The first row for a name wins, and a
                    // later row with a different share is dropped.
                    if (card.founders.Any(f => f.name == name)) continue;
                    card.founders.Add(new OrgFounderRow(name, share, amount));
                    added++;
                }
                // The search stops at the first object that added at least one founder. An object
                // whose rows were all skipped or duplicates lets the search go on.
                if (added > 0)
                {
                    foundersSource = obj.Name;
                    break;
                }
            }
            if (foundersSource.Length > 0) break;
        }

        // Cards are sorted by code with ordinal comparison, so code "10" comes before "9".
        return new OrgCardResult(order.Select(h => orgs[h]).OrderBy(o => o.code, StringComparer.Ordinal).ToList(), foundersSource);
    }

    /// <summary>Обзор «пометки и непроведённые»: помеченные (без проведения) и непроведённые документы по типам — до углублённого разбора;
    /// closedBefore — дата закрытия учёта (непроведённые до неё — просроченные);
    /// futureFrom — проведённые с датой на неё или позже.</summary>
    public static List<MarkScanItem> MarkScan(string oneCdPath, DateTime? closedBefore = null, DateTime? futureFrom = null)
    {
        var env = GetEnv(oneCdPath);
        var meta = env.Meta();
        var res = new List<MarkScanItem>();
        // Overdue and future-dated counts are computed only when at least one of the two dates is
        // given. Otherwise they are returned as null.
        var drilldown = closedBefore.HasValue || futureFrom.HasValue;
        foreach (var (name, table) in env.Db.Tables)
        {
            // The anchored patterns accept main tables like _Document12 but not tabular-part
            // tables like _Document12_VT34.
            var isRef = Regex.IsMatch(name, @"^_Reference\d+$", RegexOptions.IgnoreCase);
            var isDoc = Regex.IsMatch(name, @"^_Document\d+$", RegexOptions.IgnoreCase);
            if (!isRef && !isDoc) continue;
            var hasMarked = table.Fields.ContainsKey("_MARKED");
            // Posting state is considered only for documents, since catalogs have no _POSTED
            // field.
            var hasPosted = isDoc && table.Fields.ContainsKey("_POSTED");
            if (!hasMarked && !hasPosted) continue;
            // The date column is looked up case-insensitively, and only when drill-down is on and
            // the table has _POSTED.
            var dtName = drilldown && hasPosted ? table.Fields.Keys.FirstOrDefault(k => k.Equals("_DATE_TIME", StringComparison.OrdinalIgnoreCase)) : null;
            int marked = 0, unposted = 0, overdue = 0, postedFuture = 0;
            foreach (var row in table.Rows())
            {
                if (row.IsEmpty) continue;
                var isMarked = hasMarked && row.GetBool("_MARKED") == true;
                if (isMarked) marked++;
                // A marked document is counted only as marked and never as unposted, overdue or
                // future-dated.
                if (hasPosted && !isMarked)
                {
                    var isPosted = row.GetBool("_POSTED") == true;
                    if (!isPosted) unposted++;
                    // Rows without a date are left out of the overdue and future counts, but still
                    // count as unposted.
                    if (dtName != null && row.GetDateTime(dtName) is { } dt)
                    {
                        // Overdue means unposted and strictly before closedBefore. Future means
                        // posted and on or after futureFrom.
                        if (!isPosted && closedBefore is { } cb && dt < cb) overdue++;
                        if (isPosted && futureFrom is { } ff && dt >= ff) postedFuture++;
                    }
                }
            }
            // An overdue count cannot be nonzero without an unposted count, so checking these
            // three counters is enough to drop tables with nothing to report.
            if (marked == 0 && unposted == 0 && postedFuture == 0) continue;
            // The physical name is used when metadata has no object for the table.
            var objName = meta.ByPhysical(name)?.Name ?? name;
            res.Add(new MarkScanItem(isRef ? "Reference" : "Document", objName, name, marked, unposted,
                dtName == null ? null : overdue, dtName == null ? null : postedFuture));
        }
        // Sorted by marked plus unposted. The future-dated count does not affect the order.
        return res.OrderByDescending(x => x.marked + x.unposted).ToList();
    }

    /// <summary>Даты из строки параметров (ISO yyyy-MM-dd), иначе null.</summary>
    public static DateTime? ArgDate(IReadOnlyDictionary<string, string> args, string key) =>
        args.TryGetValue(key, out var sv) && DateTime.TryParseExact((sv ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dv) ? dv : null;

    /// <summary>
    /// Lists documents of one type filtered by mode, period and a purpose pattern, adds
    /// counterparty and settlement account, and returns the newest 1000 rows, or 5000 in posted
    /// mode.
    /// </summary>
    public static List<DocRegItem> DocRegistry(string oneCdPath, string entity, string mode, DateTime? from = null, DateTime? to = null, string? q = null)
    {
        var env = GetEnv(oneCdPath);
        var meta = env.Meta();
        // A leading "Document_" prefix is stripped, so "Document_X" and "X" select the same type.
        var want = entity.StartsWith("Document_", StringComparison.OrdinalIgnoreCase) ? entity[9..] : entity;
        IOneCTable? tbl = null;
        ConfigMeta.Obj? dObj = null;   // объект документа по метаданным
        foreach (var (phys, t) in env.Db.Tables)
            if (Regex.IsMatch(phys, @"^_Document\d+$", RegexOptions.IgnoreCase))
            {
                var o = meta.ByPhysical(phys);
                if (o != null && string.Equals(o.Name, want, StringComparison.OrdinalIgnoreCase)) { tbl = t; dObj = o; break; }
            }
        // An unknown type name throws instead of returning an empty list.
        if (tbl == null) throw new ArgumentException($"тип документа «{entity}» не найден");
        // Mode "posted" keeps posted, unmarked rows; "deleted" keeps marked rows; any other value
        // keeps rows that are neither posted nor marked.
        var postedMode = mode.Equals("posted", StringComparison.OrdinalIgnoreCase);
        var markedMode = mode.Equals("deleted", StringComparison.OrdinalIgnoreCase);
        // The number and date columns fall back to their default names when the table lacks a
        // field of that name.
        string? noteF = null, agreeSumF = null, refF = null, numberF = tbl.Fields.Keys.FirstOrDefault(k => k.Equals("_NUMBER", StringComparison.OrdinalIgnoreCase)) ?? "_NUMBER";
        var dateF = tbl.Fields.Keys.FirstOrDefault(k => k.Equals("_DATE_TIME", StringComparison.OrdinalIgnoreCase)) ?? "_DATE_TIME";
        string? cpF = null;
        // Any metadata failure is swallowed. Sum, purpose, settlement and counterparty columns
        // then stay null, and rows come out without them.
        try
        {
            var fields = dObj != null ? meta.AttrFields(dObj.Uuid) : new Dictionary<string, int>();
            // The first of the three sum attributes found in the table is used.
            foreach (var nm in new[] { "СуммаДокумента", "СуммаОперации", "Сумма" })
                if (fields.TryGetValue(nm, out var k) && tbl.Fields.ContainsKey("_Fld" + k))
                { agreeSumF = "_Fld" + k; break; }
            if (fields.TryGetValue("НазначениеПлатежа", out var nf) && tbl.Fields.ContainsKey("_Fld" + nf)) noteF = "_Fld" + nf;
            if (fields.TryGetValue("СчетУчетаРасчетовСКонтрагентом", out var rf) && tbl.Fields.ContainsKey("_Fld" + rf + "RREF")) refF = "_Fld" + rf + "RREF";
            // A counterparty column may be a single reference (RREF suffix) or a composite one
            // (_RRREF suffix). The first attribute with either form wins.
            foreach (var nm in new[] { "Контрагент", "Поставщик", "Покупатель" })
                if (fields.TryGetValue(nm, out var ck))
                {
                    if (tbl.Fields.ContainsKey("_Fld" + ck + "RREF")) { cpF = "_Fld" + ck + "RREF"; break; }
                    if (tbl.Fields.ContainsKey("_Fld" + ck + "_RRREF")) { cpF = "_Fld" + ck + "_RRREF"; break; }   // составной тип ссылки
                }
        }
        catch { /* без метаданных — отбор без дополнительных колонок */ }
        // The number is read only when its field type is NVC or NC; otherwise every row's number
        // is empty.
        var numberNum = tbl.Fields.TryGetValue(numberF, out var ntf) && ntf.Type is "NVC" or "NC";
        // The counterparty and account dictionaries are loaded only when a matching column exists.
        var cpById = cpF != null ? env.Cp().CpById : null;
        // Counterparty references equal to this 32-zero string leave all counterparty fields
        // empty.
        var zeroRef = new string('0', 32);
        var acc = refF != null ? env.Core.AccById : null;
        Regex? purposeRe = null;   // q — регулярное выражение по назначению платежа
        if (!string.IsNullOrWhiteSpace(q))
        {
            // The pattern is matched case-insensitively with a 200 ms timeout. An invalid pattern
            // leaves purposeRe null, so no purpose filter is applied.
            try { purposeRe = new Regex(q, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)); }
            catch { purposeRe = null; }
        }
        // The upper bound is exclusive at the start of the next day, so any time on day D as `to`
        // includes all of day D.
        var toExcl = to?.Date.AddDays(1);
        var rows = new List<DocRegItem>();
        var docRefs = new List<string>();   // _IDRREF документов (hex) — по тем же индексам, что rows
        foreach (var row in tbl.Rows())
        {
            if (row.IsEmpty) continue;
            var marked = row.GetBool("_MARKED") == true;
            var posted = tbl.Fields.ContainsKey("_POSTED") && row.GetBool("_POSTED") == true;
            if (postedMode ? !posted || marked : markedMode ? !marked : posted || marked) continue;
            var dt = row.GetDateTime(dateF);
            // When any bound is given, rows without a date are excluded.
            if (from.HasValue && (dt == null || dt < from.Value)) continue;          // период: к "по" включительно
            if (toExcl.HasValue && (dt == null || dt >= toExcl.Value)) continue;
            var purpose = noteF != null ? TextField(row, tbl, noteF).Trim() : "";
            if (purposeRe != null && !purposeRe.IsMatch(purpose)) continue;
            var settleCode = "";
            var settleName = "";
            if (refF != null) {                                                      // счёт расчётов — код и название из плана счетов
                var ar = Hex(row.GetRawBytes(refF!));
                // Only a 32-character reference found in the chart of accounts fills the code and
                // name; otherwise both stay empty.
                if (ar.Length == 32 && acc!.TryGetValue(ar, out var c)) { settleCode = c.Item1; settleName = c.Item2; }
            }
            var number = numberNum ? (row.GetString(numberF!) ?? "").Trim() : "";
            double? sum = agreeSumF != null ? (double)row.GetNumeric(agreeSumF) : null;       // сумма документа, если есть
            var cpName = ""; var cpRef = ""; var cpInn = "";
            if (cpF != null) {                                                    // контрагент документа
                var rh = Hex(row.GetRawBytes(cpF!));
                if (rh.Length == 32 && rh != zeroRef)
                {
                    cpRef = RefToGuid(rh);
                    if (cpById!.TryGetValue(rh, out var rv)) { cpName = rv.Item1; cpInn = rv.Item2; }
                }
            }
            rows.Add(new DocRegItem(
                RefToGuid(Hex(row.GetRawBytes("_IDRREF"))),
                number,
                dt?.ToString("yyyy-MM-ddTHH:mm:ss") ?? "",
                sum,
                "",
                false,
                cpRef, cpName, cpInn, purpose, settleCode, settleName));
            // docRefs must stay in step with rows, so that index i in both refers to the same
            // document for the posting pass below.
            docRefs.Add(Hex(row.GetRawBytes("_IDRREF")));
        }
        // Only posted documents have register entries, so the fallback runs only in posted mode.
        if (postedMode)
        {
            // незаполненный счёт расчётов — из проводок документа: дебет проводки с кредитом 5x и наибольшей суммой
            if (rows.Any(x => x.settleAcc.Length == 0))
            {
                var rowOfDoc = new Dictionary<string, int>();
                // Maps each document reference to its row index, but only for rows still missing a
                // settlement account.
                for (var i = 0; i < rows.Count; i++) if (rows[i].settleAcc.Length == 0) rowOfDoc[docRefs[i]] = i;
                var core = env.Core;
                var settleByRow = new Dictionary<int, (decimal sum, string code, string name)>();
                foreach (var row in core.Reg.Rows())
                {
                    // Inactive entries are skipped. An entry with a null _ACTIVE value is kept.
                    if (row.IsEmpty || row.GetBool("_ACTIVE") == false) continue;
                    // The same period filter is applied to the entry's period, so entries outside
                    // the range cannot fill a row.
                    if (from.HasValue || toExcl.HasValue)
                    {
                        if (row.GetDateTime(core.PeriodF) is not { } rdp) continue;
                        if (from.HasValue && rdp < from.Value) continue;
                        if (toExcl.HasValue && rdp >= toExcl.Value) continue;
                    }
                    if (!rowOfDoc.TryGetValue(Hex(row.GetRawBytes("_RECORDERRREF")), out var ri)) continue;
                    // The credit account code must start with "5"; the debit account of such an
                    // entry becomes the candidate settlement account.
                    if (!core.AccById.TryGetValue(Hex(row.GetRawBytes("_ACCOUNTCTRREF")), out var crV) || !crV.Item1.StartsWith("5")) continue;
                    if (!core.AccById.TryGetValue(Hex(row.GetRawBytes("_ACCOUNTDTRREF")), out var accV)) continue;
                    var sum1 = Math.Abs(row.GetNumeric(core.SumF));
                    // The largest absolute sum wins and ties keep the first entry. For example,
                    // entries of 100 and -250 choose the -250 entry's debit account.
                    if (!settleByRow.TryGetValue(ri, out var cur) || sum1 > cur.sum) settleByRow[ri] = (sum1, accV.Item1, accV.Item2);
                }
                foreach (var (ri, kv) in settleByRow) rows[ri] = rows[ri] with { settleAcc = kv.code, settleAccName = kv.name };
            }
        }
        // Dates are ISO strings, so sorting them as text gives newest first, and rows without a
        // date sort last. The limit is applied after sorting, so the newest rows are kept.
        return rows.OrderByDescending(x => x.date).Take(postedMode ? 5000 : 1000).ToList();
    }
}
