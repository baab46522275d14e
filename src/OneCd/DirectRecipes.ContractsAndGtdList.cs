/*
 * Builds report rows from one accounting database, reached through an Env obtained per path:
 * contract balances for one counterparty, a listing of the contracts catalog, documents whose
 * settlement postings have no contract, and customs declarations. The register-based reports make
 * one pass over core.Reg rows. Each keeps rows whose debit or credit account is in a
 * settlement-account set, then reads extra-dimension bodies keyed "recorder|line|side", with side
 * 0 for debit and 1 for credit. GtdList first fills its lookup dictionaries (section totals, line
 * counts, paired receipt documents and their counterparties, declaration numbers) and only then
 * scans the declaration table, so those passes must run before its final loop. The helpers at the
 * end resolve column names from metadata attribute numbers, and an empty string means the column
 * or value is absent.
 */
namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    // Contract balances of one counterparty up to the end of day `to`.
    // One pass over the register: turnovers with period < from are "opening" (debit − credit),
    // period ≥ from — debit/credit turnover.
    public static List<ContractBalItem> CpContracts(string oneCdPath, DateTime from, DateTime to,
        string cpKey, string[]? prefixes = null)
    {
        // endDay is an exclusive bound at midnight after the day of `to`, so rows from any time on
        // that day still pass the `period >= endDay` test.
        DateTime endDay = to.Date.AddDays(1);
        Env env = GetEnv(oneCdPath);
        var core = env.Core;
        var cp = env.Cp();
        var ed = env.EdRich();                // recorder|line|side -> ext-dim bodies
        var extDim = env.ExtDim();
        RefRepr repr = env.Repr();

        var cpId = ResolveCpId(cp, cpKey);  // GUID or ИНН -> counterparty GUID
        // A 32-character result is taken as a found counterparty id; any other length means the
        // key matched nothing.
        if (cpId.Length != 32) throw new ArgumentException("контрагент «" + cpKey + "» не найден (GUID или ИНН)");
        // Without prefixes the settlement accounts (SettlePrefixes) are scanned.
        var settleAccs = core.AccById.Where(kv => IsMoney(kv.Value.Code, prefixes ?? SettlePrefixes))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Code);

        // Keyed by contract hex, with "" collecting postings that have no contract; a missing key
        // yields a zeroed tuple from TryGetValue, so accumulation starts at zero.
        var sums = new Dictionary<string, (int exId, decimal opening, decimal turnDt, decimal turnCt)>();
        foreach (var row in core.Reg.Rows())
        {
            // Rows are dropped only when _ACTIVE is explicitly false; a null flag keeps the row.
            if (row.IsEmpty || row.GetBool("_ACTIVE") == false) continue;
            var period = row.GetDateTime(core.PeriodF);
            // Rows before `from` are deliberately kept here, because they feed the opening
            // balance.
            if (period == null || period >= endDay) continue;
            string rRef = Hex(row.GetRawBytes("_RECORDERRREF"));
            int ln = (int)row.GetNumeric("_LINENO");
            string drId = Hex(row.GetRawBytes("_ACCOUNTDTRREF")), crId = Hex(row.GetRawBytes("_ACCOUNTCTRREF"));
            bool mD = settleAccs.ContainsKey(drId), mC = settleAccs.ContainsKey(crId);
            if (!mD && !mC) continue;
            // A missing key leaves dsD/dsC null, and SideCp then receives null bodies.
            ed.TryGetValue(rRef + "|" + ln + "|0", out var dsD);
            ed.TryGetValue(rRef + "|" + ln + "|1", out var dsC);
            // A side counts only if its account is a settlement account and that side's
            // counterparty dimension equals cpId.
            bool isD = mD && SideCp(extDim, drId, dsD) == cpId;
            bool isC = mC && SideCp(extDim, crId, dsC) == cpId;
            if (isD && isC) continue;            // movement between the counterparty's own accounts
            if (!isD && !isC) continue;
            decimal sum = row.GetNumeric(core.SumF);
            // The contract comes from whichever side matched; isC alone selects the credit account
            // and bodies.
            var contract = SideContract(extDim, isD ? drId : crId, isD ? dsD : dsC);
            string key = contract?.Item2 ?? "";
            sums.TryGetValue(key, out var acc);
            // When no contract is found, exId keeps its earlier value for this key.
            acc.exId = contract?.Item1 ?? acc.exId;
            bool before = period < from;
            // Debit raises the balance and credit lowers it. Example: debit 100 and credit 30
            // before `from` give opening 70.
            if (isD) { if (before) acc.opening += sum; else acc.turnDt += sum; }
            else if (before) acc.opening -= sum; else acc.turnCt += sum;
            sums[key] = acc;
        }
        var list = new List<ContractBalItem>();
        foreach (var (contractHex, v) in sums)
        {
            // Continuing the example, debit 50 and credit 20 in the period give closing 70 + 50 −
            // 20 = 100.
            decimal closing = v.opening + v.turnDt - v.turnCt;
            if (v.opening == 0 && v.turnDt == 0 && v.turnCt == 0 && closing == 0) continue; // skip id-only rows
            // Only real contract keys get a name and GUID; the "" bucket is emitted with empty
            // strings.
            string nm = contractHex.Length == 32 ? repr.Get(v.exId, contractHex).text : "";
            list.Add(new ContractBalItem(contractHex.Length == 32 ? RefToGuid(contractHex) : "",
                nm, (double)v.opening, (double)v.turnDt, (double)v.turnCt, (double)closing));
        }
        // Ordering by absolute closing ranks large credit balances alongside large debit ones.
        return list.OrderByDescending(x => Math.Abs(x.closing)).ToList();
    }

    // Contracts catalog: number, date, deletion mark and owner.
    public static List<ContractReqItem> ContractReqs(string oneCdPath)
    {
        Env env = GetEnv(oneCdPath);
        // Реквизиты Номер/Дата — по именам из метаданных.
        ConfigMeta meta = env.Meta();
        // If FindObject finds nothing, the code falls back to a case-insensitive match on the
        // catalog name.
        var ctObj = meta.FindObject("Reference", "ДоговорыКонтрагентов")
                    ?? meta.Catalogs.FirstOrDefault(x => x.Name.Equals("ДоговорыКонтрагентов", StringComparison.OrdinalIgnoreCase));
        var list = new List<ContractReqItem>();
        // An empty list is returned when the catalog or its physical table is missing.
        if (ctObj == null || !env.Db.Tables.TryGetValue(ctObj.Physical, out var ct)) return list;
        var attrFields = meta.AttrFields(ctObj.Uuid);
        // An attribute's column is used only if the table really has "_Fld"+n; otherwise "" leaves
        // the number or date blank.
        string nF = attrFields.TryGetValue("Номер", out var ni) && ct.Fields.ContainsKey("_Fld" + ni) ? "_Fld" + ni : "";
        string dF = attrFields.TryGetValue("Дата", out var di) && ct.Fields.ContainsKey("_Fld" + di) ? "_Fld" + di : "";
        string? ownerF = ct.Fields.Keys.FirstOrDefault(k => k.Equals("_OWNERIDRREF", StringComparison.OrdinalIgnoreCase));
        // GlobalRepr is loaded only when an owner column exists, and the `repr!` at the owner
        // lookup relies on this.
        var repr = ownerF != null ? env.GlobalRepr() : null;   // only with an owner column
        // _FOLDER is preferred over _ISFOLDER, and null is passed to IsGroup when neither exists.
        string? folderF = ct.Fields.ContainsKey("_FOLDER") ? "_FOLDER" : ct.Fields.ContainsKey("_ISFOLDER") ? "_ISFOLDER" : null;
        foreach (var row in ct.Rows())
        {
            if (row.IsEmpty) continue;
            if (IsGroup(row, folderF)) continue; // a group is not a contract
            var refHex = Hex(row.GetRawBytes("_IDRREF"));
            var name = row.GetString("_DESCRIPTION") ?? "";
            var num = nF != "" ? (row.GetString(nF) ?? "").Trim() : "";
            var dt = dF != "" ? row.GetDateTime(dF) : null;
            // Dates in year 1, such as DateTime.MinValue, are output as "".
            var date = dt is { Year: > 1 } d ? d.ToString("yyyy-MM-dd") : "";
            // A row counts as marked only when the flag is explicitly true.
            bool marked = row.GetBool("_MARKED") == true;
            // Владелец — представлением по ссылке.
            var own = "";
            if (ownerF != null)
            {
                string ownHex = Hex(row.GetRawBytes(ownerF));
                // The owner text is filled only for a 32-character reference found in the global
                // representation dictionary.
                if (ownHex.Length == 32 && repr!.TryGetValue(ownHex, out var ownRepr)) own = ownRepr;
            }
            list.Add(new ContractReqItem(refHex.Length == 32 ? RefToGuid(refHex) : "", name, num, date, marked, own));
        }
        return list;
    }

    // Documents with settlement postings in the period whose contract subconto is empty
    // (counterparty known), summed per document.
    public static List<NoContractDocItem> NoContractDocs(string oneCdPath, DateTime from, DateTime to)
    {
        Env env = GetEnv(oneCdPath);
        IOneCSource db = env.Db;
        var core = env.Core;
        var cp = env.Cp();
        var ed = BuildEdRich(db, core);
        var ext = env.ExtDim();
        var repr = new RefRepr(db, env.Meta());
        var docs = env.Docs();

        DateTime endDay = to.Date.AddDays(1);
        // Settlement accounts here come from ReconSettlePrefixes, not the optional prefixes that
        // CpContracts accepts.
        var settleAccs = core.AccById.Where(kv => IsMoney(kv.Value.Code, ReconSettlePrefixes)).ToDictionary(kv => kv.Key, kv => kv.Value.Code);
        // Keyed by recorder hex, so each document yields one row no matter how many postings it
        // has.
        var agg = new Dictionary<string, (DateTime date, string docType, string docNum, string cpName, decimal sum)>();
        foreach (var row in core.Reg.Rows())
        {
            if (row.IsEmpty || row.GetBool("_ACTIVE") == false) continue;
            var period = row.GetDateTime(core.PeriodF);
            // Unlike CpContracts, only rows inside the half-open range from..endDay are used.
            if (period == null || period < from || period >= endDay) continue;
            string rRef = Hex(row.GetRawBytes("_RECORDERRREF"));
            int ln = (int)row.GetNumeric("_LINENO");
            string drId = Hex(row.GetRawBytes("_ACCOUNTDTRREF")), crId = Hex(row.GetRawBytes("_ACCOUNTCTRREF"));
            bool mD = settleAccs.ContainsKey(drId), mC = settleAccs.ContainsKey(crId);
            if (!mD && !mC) continue;
            ed.TryGetValue(rRef + "|" + ln + "|0", out var dsD);
            ed.TryGetValue(rRef + "|" + ln + "|1", out var dsC);
            // The debit side is tried first. The break below stops the credit side once one side
            // is counted, so a posting never adds its sum twice.
            foreach (var (isD, accKey, ds) in new[]{(true, drId, dsD), (false, crId, dsC)})
            {
                // The account must have extra dimension 2 (the contract) configured; accounts
                // without that dimension cannot lack a contract.
                if (!settleAccs.ContainsKey(accKey) || !ext.TryGetValue(accKey, out var ats) || !ats.ContainsKey(2)) continue;
                // Dimension 1 must hold a counterparty present in CpById; otherwise the side is
                // skipped.
                if (ExtBody(ext, accKey, 1, ds) is not { } cpxv || !cp.CpById.ContainsKey(cpxv.refHex)) continue; // no контрагента
                if (ExtBody(ext, accKey, 2, ds) != null) continue; // договор указан — не в отчёте
                decimal sum1 = row.GetNumeric(core.SumF);
                // The first qualifying posting of a document fixes its date, type label, number
                // and counterparty name; later postings only add to sum. Example: postings of 100
                // and −40 give 60.
                if (!agg.TryGetValue(rRef, out var a))
                {
                    int tt = Be4(row.GetRawBytes("_RECORDERTREF"));
                    a = (period.Value, DocLabel(env, tt), docs.Get(tt, rRef), repr.Get(cpxv.exId, cpxv.refHex).text, 0m);
                }
                a.sum += sum1;
                agg[rRef] = a;
                break;
            }
        }
        // Rows are ordered by absolute sum, so negative totals rank by size as well.
        return agg.Values.Select(a => new NoContractDocItem(a.date.ToString("yyyy-MM-dd"), a.docType, a.docNum, a.cpName, (double)a.sum))
            .OrderByDescending(x => Math.Abs(x.sum)).ToList();
    }

    // Counterparty of each given receipt document: one scan of its table, stopping once all are found.
    static Dictionary<string, string> GtdBatchCpIds(Env env, ConfigMeta.Obj post, HashSet<string> postIds)
    {
        var db = env.Db;
        var good = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An empty map is returned when there are no ids or the receipt table is missing.
        if (postIds.Count == 0 || !db.Tables.TryGetValue(post.Physical, out var postT)) return good;
        string cpF = "";
        // The first attribute named Контрагент whose reference column exists in the table supplies
        // the column.
        foreach (var (nm, fn) in env.Meta().AttrFieldPairs(post.Uuid))
            if (nm.Equals("Контрагент", StringComparison.OrdinalIgnoreCase) && postT.Fields.ContainsKey("_Fld" + fn + "RREF")) { cpF = "_Fld" + fn + "RREF"; break; }
        if (cpF.Length == 0) return good;
        foreach (var row in postT.Rows())
        {
            if (row.IsEmpty) continue;
            string id = Hex(row.GetRawBytes("_IDRREF"));
            if (!postIds.Contains(id)) continue;
            string cp = Hex(row.GetRawBytes(cpF));
            // Only 32-character counterparty values are stored. If some id never gets one, the
            // count never matches and the scan runs to the end.
            if (cp.Length == 32) good[id] = cp;
            if (good.Count == postIds.Count) break;   // все нашлись — дальше не сканируем
        }
        return good;
    }

    // Customs declarations (ГТДИмпорт) for the period: section totals of customs value, duty and VAT,
    // line count, supplier (from the paired receipt document if any), currency, rate, sum and account codes.
    public static List<GtdItem> GtdList(string oneCdPath, DateTime from, DateTime to)
    {
        // Returns 0 for an absent column or a reference column, so numbers are read only from
        // plain columns.
        decimal NumOf(string col, IOneCRow row) =>
            col.Length <= 0 || col.EndsWith("RREF", StringComparison.OrdinalIgnoreCase) ? 0m : row.GetNumeric(col);

        Env env = GetEnv(oneCdPath);
        IOneCSource db = env.Db;
        ConfigMeta meta = env.Meta();
        var global = env.GlobalRepr();
        var doc = meta.FindObject("Document", "ГТДИмпорт");
        // An empty list is returned when the declaration metadata or its table is missing.
        if (doc == null || !db.Tables.TryGetValue(doc.Physical, out var docT)) return new List<GtdItem>();
        var af = meta.AttrFields(doc.Uuid);
        // AttrCol returns "" for a missing attribute, and the readers below turn "" into "" or 0.
        string supCol = AttrCol(af, docT, "Контрагент"), gtdCol = AttrCol(af, docT, "НомерГТД"), dutyCol = AttrCol(af, docT, "ТаможенныйСбор");
        string curCol = AttrCol(af, docT, "ВалютаДокумента"), rateCol = AttrCol(af, docT, "КурсДокумента"), multCol = AttrCol(af, docT, "КратностьДокумента");
        string sumCol = AttrCol(af, docT, "СуммаДокумента"), acc1Col = AttrCol(af, docT, "СчетУчетаРасчетовСКонтрагентом"), acc2Col = AttrCol(af, docT, "СчетУчетаРасходовБУ");
        var accById = env.Core.AccById;
        // Each number may be null when the attribute is absent from metadata.
        int? tgF = TabAttr(af, "ТаможеннаяСтоимость"), duF = TabAttr(af, "СуммаПошлины"), vaF = TabAttr(af, "СуммаНДС");

        // Section subtotals per document: customs value, duty, VAT.
        var sect = new Dictionary<string, (decimal tg, decimal duty, decimal vat)>();
        // The section table is found by its customs-value column; with tgF null no table is found
        // and all totals stay zero.
        if (ItemSectionTable(db, doc, tgF, false) is { } ss)
        {
            var (ssT, owF) = ss;
            foreach (var r in ssT.Rows())
            {
                if (r.IsEmpty) continue;
                string own = Hex(r.GetRawBytes(owF));
                sect.TryGetValue(own, out var s);
                // The tg column is read without a check because the table was chosen by that
                // column; duty and VAT columns are checked first.
                if (tgF is { } t0) s.tg += r.GetNumeric("_Fld" + t0);
                if (duF is { } d0 && ssT.Fields.ContainsKey("_Fld" + d0)) s.duty += r.GetNumeric("_Fld" + d0);
                if (vaF is { } v0 && ssT.Fields.ContainsKey("_Fld" + v0)) s.vat += r.GetNumeric("_Fld" + v0);
                sect[own] = s;
            }
        }

        // Goods lines: line count per declaration and the receipt document (ПоступлениеТоваровУслуг)
        // of the lowest-numbered line that refers to one.
        var lineCount = new Dictionary<string, int>();   // line count per ГТД document
        var pairBest = new Dictionary<string, (int ln, string post)>();
        var post = meta.FindObject("Document", "ПоступлениеТоваровУслуг");
        // The goods table is found through the Номенклатура reference column, and owner hex links
        // its rows to declarations.
        if (ItemSectionTable(db, doc, TabAttr(af, "Номенклатура"), true) is { } it)
        {
            var (istT, itOwF) = it;
            int? partyF = TabAttr(af, "ДокументПартии");
            // The batch document is a composite reference split into an _RRREF id column and an
            // _RTREF type column; pairing needs both.
            string dokF = partyF is { } p1 && istT.Fields.ContainsKey("_Fld" + p1 + "_RRREF") ? "_Fld" + p1 + "_RRREF" : "";
            string dokTypeF = partyF is { } p2 && istT.Fields.ContainsKey("_Fld" + p2 + "_RTREF") ? "_Fld" + p2 + "_RTREF" : "";
            string lineF = istT.Fields.Keys.FirstOrDefault(k => k.StartsWith("_LineNo", StringComparison.OrdinalIgnoreCase)) ?? "";
            foreach (var irow in istT.Rows())
            {
                if (irow.IsEmpty) continue;
                string itId = Hex(irow.GetRawBytes(itOwF));
                lineCount.TryGetValue(itId, out var c);
                // Lines are counted before the pairing filters, so every non-empty line counts
                // even without a receipt.
                lineCount[itId] = c + 1;
                if (post == null || dokF.Length == 0 || dokTypeF.Length == 0) continue;
                // A line is paired only when its type value equals the receipt document's Num.
                if (Be4(irow.GetRawBytes(dokTypeF)) != post.Num) continue;
                string postId = Hex(irow.GetRawBytes(dokF));
                if (postId.Length == 32 && postId.Any(ch => ch != '0'))  // not EMPTYREF
                {
                    // Without a line-number column every line gets int.MaxValue, and the strict
                    // `<` then keeps the first pairing line seen.
                    int ln = lineF.Length > 0 ? (int)irow.GetNumeric(lineF) : int.MaxValue;
                    if (!pairBest.TryGetValue(itId, out var pb) || ln < pb.ln) pairBest[itId] = (ln, postId); // first matching line wins
                }
            }
        }
        // One batch scan of the receipt table resolves counterparties for all paired receipts;
        // with no pairs it yields an empty map.
        var goodCp = post != null && pairBest.Count > 0 ? GtdBatchCpIds(env, post, pairBest.Values.Select(x => x.post).ToHashSet(StringComparer.OrdinalIgnoreCase)) : [];

        var endDay = to.Date.AddDays(1);
        // Column names are matched case-insensitively, falling back to the standard names.
        string numCol = docT.Fields.Keys.FirstOrDefault(k => k.Equals("_NUMBER", StringComparison.OrdinalIgnoreCase)) ?? "_NUMBER";
        string datCol = docT.Fields.Keys.FirstOrDefault(k => k.Equals("_DATE_TIME", StringComparison.OrdinalIgnoreCase)) ?? "_DATE_TIME";
        var gtdNums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Справочник НомераГТД: _Description, при пустом — _Code.
        var gtdRefMeta = meta.FindObject("Reference", "НомераГТД");
        // The number lookup is built only if the declaration has the number attribute and the
        // НомераГТД catalog table exists.
        if (gtdCol.Length > 0 && gtdRefMeta != null && db.Tables.TryGetValue(gtdRefMeta.Physical, out var gtdT))
        {
            bool dscrCol = gtdT.Fields.ContainsKey("_DESCRIPTION"), codeCol = gtdT.Fields.ContainsKey("_CODE");
            foreach (var gr in gtdT.Rows())
            {
                if (gr.IsEmpty) continue;
                string gid = Hex(gr.GetRawBytes("_IDRREF"));
                if (gid.Length != 32) continue;
                string gt = dscrCol ? (gr.GetString("_DESCRIPTION") ?? "").Trim() : "";
                if (gt.Length == 0 && codeCol) gt = (gr.GetString("_CODE") ?? "").Trim();
                if (gt.Length > 0) gtdNums[gid] = gt;
            }
        }
        var list = new List<GtdItem>();
        foreach (var row in docT.Rows())
        {
            if (row.IsEmpty) continue;
            if (row.GetBool("_MARKED") == true) continue;
            // Marked documents are always skipped; unposted ones are skipped only when the table
            // has a _POSTED column.
            if (docT.Fields.ContainsKey("_POSTED") && row.GetBool("_POSTED") != true) continue; // только проведённые
            var date = row.GetDateTime(datCol);
            // A date must fall in the half-open range from..endDay; a missing date skips the row.
            if (date == null || date < from || date >= endDay) continue;
            var refHex = Hex(row.GetRawBytes("_IDRREF"));
            sect.TryGetValue(refHex, out var s);
            lineCount.TryGetValue(refHex, out var cnt);
            string supReq = ResolveDocField(supCol, row, global);   // supplier from the document's own requisite
            // The paired receipt's counterparty wins when its representation is non-blank;
            // otherwise the declaration's own requisite is used, and supReq is also output on its
            // own.
            string supplier = pairBest.TryGetValue(refHex, out var pb) && goodCp.TryGetValue(pb.post, out var g) && global.TryGetValue(g, out var rcptSup) && rcptSup.Trim().Length > 0
                           ? rcptSup.Trim()
                           : supReq;
            decimal denom = NumOf(multCol, row); decimal rate = NumOf(rateCol, row);
            // The rate is divided by the multiplier: rate 90 with multiplier 100 gives 0.9. A
            // multiplier of 0 or less counts as 1, and a rate of 0 or less gives 0.
            double bd = rate > 0 ? (double)(rate / (denom > 0 ? denom : 1m)) : 0.0;

            list.Add(new GtdItem(
                RefToGuid(refHex),
                (row.GetString(numCol) ?? "").Trim(),
                date.Value.ToString("yyyy-MM-dd"),
                supplier,
                GtdNumber(row, gtdCol, gtdNums),
                (double)s.tg, (double)s.duty, (double)s.vat,
                dutyCol.Length > 0 && !dutyCol.EndsWith("RREF") ? (double)row.GetNumeric(dutyCol) : 0.0,
                cnt,
                supReq,
                ResolveDocField(curCol, row, global),
                bd,
                (double)NumOf(sumCol, row),
                AccCodeOf(acc1Col, row, accById),
                AccCodeOf(acc2Col, row, accById)));
        }
        // Dates are "yyyy-MM-dd" strings, so string ordering puts the newest declarations first.
        return list.OrderByDescending(x => x.date).ToList();
    }

    /// <summary>Столбец реквизита name в таблице t: "_Fld{n}", иначе ссылочный; "" — нет.</summary>
    static string AttrCol(IReadOnlyDictionary<string, int> af, IOneCTable t, string name)
        => PlainCol(t, af, name) ?? RefColAny(t, af, name) ?? "";

    /// <summary>Номер Fld реквизита (в том числе реквизита табличной части); null — нет.</summary>
    static int? TabAttr(IReadOnlyDictionary<string, int> af, string name)
        => af.TryGetValue(name, out var n) ? n : null;

    /// <summary>Табличная часть документа с колонкой реквизита fld и столбец ссылки на документ.</summary>
    static (IOneCTable table, string ownerCol)? ItemSectionTable(IOneCSource db, ConfigMeta.Obj doc, int? fld, bool isRef)
    {
        // A section table's owner column is the document's physical name plus "_IDRREF".
        var ownerCol = doc.Physical + "_IDRREF";
        // isRef appends "RREF" because reference attributes are stored under that suffixed column
        // name.
        return fld is { } f && FindOwnerVt(db, doc.Physical, "_Fld" + f + (isRef ? "RREF" : ""), ownerCol) is { } t
            ? (t, ownerCol) : null;
    }

    /// <summary>Реквизит шапки: ссылка — представлением по общему словарю, строка — как есть.</summary>
    static string ResolveDocField(string col, IOneCRow row, Dictionary<string, string> global)
    {
        if (col.Length == 0) return "";
        // A non-reference column is returned as trimmed text.
        if (!col.EndsWith("RREF", StringComparison.OrdinalIgnoreCase)) return (row.GetString(col) ?? "").Trim();
        // A reference unknown to the global dictionary gives "".
        return global.TryGetValue(Hex(row.GetRawBytes(col)), out var v) ? v.Trim() : "";
    }

    /// <summary>Номер ГТД: ссылка — по справочнику НомераГТД, строка — как есть.</summary>
    static string GtdNumber(IOneCRow row, string col, Dictionary<string, string> gtdNums)
    {
        if (col.Length == 0) return "";
        if (!col.EndsWith("RREF", StringComparison.OrdinalIgnoreCase)) return (row.GetString(col) ?? "").Trim();
        // The reference is resolved through the dictionary built from the НомераГТД catalog; an
        // unknown reference gives "".
        return gtdNums.TryGetValue(Hex(row.GetRawBytes(col)), out var v) ? v : "";
    }

    /// <summary>Код счёта из реквизита-ссылки на план счетов; "" — нет.</summary>
    static string AccCodeOf(string col, IOneCRow row, Dictionary<string, (string Code, string Name, bool OffBalance, int OrderType)> acc)
        => col.EndsWith("RREF", StringComparison.OrdinalIgnoreCase) && acc.TryGetValue(Hex(row.GetRawBytes(col)), out var a) ? a.Code : "";
}
