/*
 * Builds report JSON by reading the 1C database file directly. ReadReport lowercases the recipe
 * name and answers "ping" itself. It rejects names missing from Recipes, then dispatches through a
 * switch to OsvDirect or DirectRecipes, passing the table source from Source and arguments parsed
 * by the small helpers at the end. Results are serialized with the shared camel-case options.
 * Sales and probing a database whose file is absent go to a ComOneCReader created from the same
 * config. Kind, Source, Osv and Probe are virtual, so a subclass can change where tables come from
 * and keep this dispatch.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Tunnel.OneCd;

namespace Tunnel;

/// <summary>Читатель 1С без платформы: отчёты строятся прямым чтением файла .1CD.
/// Продажи, а также проверка базы, файла которой нет, идут через COM-соединение 1С.
/// Те же рецепты по базе MS SQL — SqlOneCReader (другой источник таблиц).</summary>
class DirectOneCReader : IOneCReader
{
    /// <summary>
    /// FilePath here is a directory; both Source and Probe append the fixed file name 1Cv8.1CD to
    /// it.
    /// </summary>
    private readonly BridgeConfig _cfg;
    /// <summary>
    /// Created in the constructor whether or not the COM connector is present. It is only used by
    /// Probe's fallback and by ReadSales.
    /// </summary>
    private readonly ComOneCReader _com; // для Probe() без файла базы и для ReadSales()

    public DirectOneCReader(BridgeConfig cfg) { _cfg = cfg; _com = new ComOneCReader(cfg); }

    /// <summary>Рецепты прямого чтения (их же пропускает ArgGuard).</summary>
    internal static readonly HashSet<string> Recipes = new()
    {
        "osv", "balances", "cashflow", "org_card", "catalogs", "gtd_list",
        "goods_wh", "chart_accounts", "monthly_series", "counterparties", "employees_card",
        "debtors", "gtd_doc", "gtd_vat", "creditors", "recon_act", "employees",
        "meta_find", "kiz_lines", "mark_scan", "cp_turnovers", "item_history",
        "catalog_list", "catalog_rows", "cp_contracts", "fixed_assets", "doc_registry",
        "aging", "account_osv", "goods_items", "settle_docs", "org_signers",
        "cross_table", "main_ledger", "currency_balances", "audit_entries",
        "contract_reqs", "employee_months", "inventory_count", "aging_lots",
        "no_contract_docs", "account_analysis", "subconto_turnovers",
    };

    /// <summary>Чем читаем — для сообщений.</summary>
    protected virtual string Kind => ".1CD";

    /// <summary>
    /// True when the ProgID resolves to a type. Where the runtime lacks COM, OneCPlatform.ComType
    /// searches assemblies beside the agent, so this can also be true there.
    /// </summary>
    private static bool ComAvailable()
        => OneCPlatform.ComType("V83.COMConnector") != null;

    /// <summary>Источник таблиц для DirectRecipes: путь к файлу .1CD.</summary>
    protected virtual string Source => Path.Combine(_cfg.FilePath, "1Cv8.1CD");

    /// <summary>
    /// The osv recipe alone is built by OsvDirect instead of DirectRecipes. Being virtual, a
    /// subclass can supply its own turnover sheet.
    /// </summary>
    protected virtual List<OsvRow> Osv(DateTime from, DateTime to) => OsvDirect.BuildOsv(Source, from, to);

    /// <summary>
    /// Order: the database file first, then COM if the platform is present, otherwise failure with
    /// the expected path in info.
    /// </summary>
    public virtual bool Probe(out string info)
    {
        // The path is built from the config directly, not through the virtual Source, so an
        // override of Source does not change what this method checks.
        var cd = Path.Combine(_cfg.FilePath, "1Cv8.1CD");
        if (File.Exists(cd))
        {
            // The size is reported in megabytes with at most one decimal: a 52,428,800-byte file
            // prints as 50, and a 1,572,864-byte file prints as 1.5.
            double mb = new FileInfo(cd).Length / (1024.0 * 1024.0);
            info = $"прямое чтение .1CD — файл базы найден ({mb:0.#} МБ), платформа 1С не требуется";
            return true;
        }
        // файла нет — но платформа есть: проверим базу через COM
        if (ComAvailable()) return _com.Probe(out info);
        // Reached only when the file is missing and the COM type cannot be resolved.
        info = "файл базы не найден: " + cd;
        return false;
    }

    /// <summary>
    /// Sales always go through COM, even when the .1CD file exists.
    /// </summary>
    public bool ReadSales(DateTime from, DateTime to, out string result)
        => _com.ReadSales(from, to, out result);

    public bool ReadReport(string recipe, DateTime from, DateTime to,
        IReadOnlyDictionary<string, string> args, out string json)
    {
        // Matching ignores case, so "OSV" and "osv" select the same branch. Messages still quote
        // the recipe as the caller wrote it.
        var key = recipe.ToLowerInvariant();
        if (key == "ping")
        {
            // Built by string interpolation, not the serializer. It is answered before the Recipes
            // check and without opening the file, so it works even when the database is missing.
            json = $"{{\"pong\":true,\"version\":\"{Program.AppVersion}\",\"host\":\"{Environment.MachineName}\"}}";
            return true;
        }
        // Recipes must stay in step with the switch below; a recipe added to only one place is
        // either rejected here or falls through to the default and fails as an exception.
        if (!Recipes.Contains(key))
        {
            // Unknown recipes fail with a message and a false result, not an exception.
            json = $"Неизвестный рецепт «{recipe}» — прямое чтение {Kind} его не поддерживает. Обновите мост.";
            return false;
        }

        // The try also covers evaluating Source and parsing arguments. For example, the
        // ArgumentException from Req for a missing argument becomes the returned message.
        try
        {
            // Source is evaluated once per request, and the same path goes to every recipe call
            // below.
            var f = Source;
            switch (key)
            {
                case "osv":
                    // Serializing as object makes the serializer use the runtime type of the
                    // result, so all its public properties are written.
                    json = JsonSerializer.Serialize<object>(Osv(from, to), JsonOpts);
                    break;
                case "balances":
                    // Tuple results are projected into record rows so the JSON gets named
                    // properties. Tuple fields such as code would not serialize by name.
                    json = JsonSerializer.Serialize(DirectRecipes.Balances(f, to).Select(x => new BalRow(x.code, x.name, x.debit, x.credit)), JsonOpts);
                    break;
                case "chart_accounts":
                    json = JsonSerializer.Serialize(DirectRecipes.ChartAccounts(f).Select(x => new ChartAccRow(x.code, x.name, x.kind, x.offBalance)), JsonOpts);
                    break;
                case "inventory_count":
                    // Unlike most recipes, this one yields a single object rather than an array.
                    json = JsonSerializer.Serialize(new InvCountRow(DirectRecipes.InventoryCount(f, from, to).count), JsonOpts);
                    break;
                case "debtors":
                case "creditors":
                    {
                        // Debtors and creditors share one query and differ only in their default
                        // account prefixes. An accounts argument replaces either default.
                        var defPfx = key == "debtors" ? DirectRecipes.DebtorPrefixes : DirectRecipes.CreditorPrefixes;
                        json = JsonSerializer.Serialize(DirectRecipes.Debtors(f, to, AccountsArg(args) ?? defPfx).Select(x => new DebtRow(x.counterparty, x.inn, x.debit, x.credit, x.balance, x.curLines, x.cpRef, x.accounts)), JsonOpts);
                        break;
                    }
                case "cp_turnovers":
                    // With no accounts argument, null is passed and DirectRecipes picks the
                    // accounts itself.
                    json = JsonSerializer.Serialize(DirectRecipes.CpTurnovers(f, from, to, AccountsArg(args)).Select(x => new CpTurnRow(x.cpRef, x.name, x.inn, x.opening, x.turnDt, x.turnCt, x.closing, x.curLines)), JsonOpts);
                    break;
                case "cashflow":
                    json = JsonSerializer.Serialize(DirectRecipes.Cashflow(f, from, to).Select(x => new CashRow(x.code, x.name, x.balance, x.inflow, x.outflow)), JsonOpts);
                    break;
                case "monthly_series":
                    // months defaults to 12, and IntArg caps it at 60.
                    json = JsonSerializer.Serialize(DirectRecipes.MonthlySeries(f, to, IntArg(args, "months", 12)).Select(x => new MonthCashRow(x.month, x.inSum, x.outSum, x.closeSum)), JsonOpts);
                    break;
                case "aging":
                    // The account prefixes come from accounts or the aging default. side=credit
                    // (any case) switches to the credit side.
                    json = JsonSerializer.Serialize(DirectRecipes.Aging(f, to, AgingPrefixes(args), AgingCredit(args)).Select(x => new AgingRow(x.cpRef, x.name, x.inn, x.bal0, x.bal30, x.bal60, x.bal90)), JsonOpts);
                    break;
                case "account_osv":
                    // The result uses the same row shape as cp_turnovers, so clients can render
                    // both alike.
                    json = JsonSerializer.Serialize(DirectRecipes.AccountOsv(f, from, to, Req(args, "account")).Select(x => new CpTurnRow(x.cpRef, x.name, x.inn, x.opening, x.turnDt, x.turnCt, x.closing, x.curLines)), JsonOpts);
                    break;
                case "recon_act":
                    // The counterparty argument cp is required; accounts is optional.
                    json = JsonSerializer.Serialize(DirectRecipes.ReconAct(f, from, to, Req(args, "cp"), AccountsArg(args)).Select(x => new ReconRow(x.date, x.docType, x.docNum, x.contract, x.account, x.dt, x.kt)), JsonOpts);
                    break;
                case "counterparties":
                    json = JsonSerializer.Serialize(DirectRecipes.Counterparties(f).Select(x => new CpRow(x.cpRef, x.name, x.inn)), JsonOpts);
                    break;
                case "goods_items":
                    json = JsonSerializer.Serialize(DirectRecipes.GoodsItems(f, from, to).Select(x => new GoodsRow(x.nomRef, x.name, x.account, x.unit, x.ikpu, x.service, x.vat, x.qtyOpen, x.qtyIn, x.qtyOut, x.qtyClose, x.sumOpen, x.sumIn, x.sumOut, x.sumClose)), JsonOpts);
                    break;
                case "item_history":
                    json = JsonSerializer.Serialize(DirectRecipes.ItemHistory(f, from, to, Req(args, "nom")).Select(x => new ItemHistRow(x.date, x.docType, x.docNum, x.account, x.dt, x.kt, x.qtyDt, x.qtyKt)), JsonOpts);
                    break;
                case "employees":
                    json = JsonSerializer.Serialize(DirectRecipes.Employees(f, from, to).Select(x => new EmployeeRow(x.physRef, x.name, x.position, x.department, x.accrued, x.paid, x.balance, x.fireDate, x.inn, x.pinfl, x.birthDate, x.hireDate, x.employmentType, x.salary)), JsonOpts);
                    break;
                case "currency_balances":
                    json = JsonSerializer.Serialize(DirectRecipes.CurrencyBalances(f, to).Select(x => new FxBalRow(x.account, x.name, x.currency, x.curAmount, x.sum)), JsonOpts);
                    break;
                case "settle_docs":
                    json = JsonSerializer.Serialize(DirectRecipes.SettleDocs(f, from, to).Select(x => new SettleDocRow(x.date, x.docType, x.docNum, x.cpInn, x.cpName, x.account, x.total, x.side)), JsonOpts);
                    break;
                case "audit_entries":
                    json = JsonSerializer.Serialize(DirectRecipes.AuditEntries(f, from, to).Select(x => new AuditEntryRow(x.date, x.docType, x.docNum, x.sum, x.dtAcc, x.ktAcc, x.cpRef)), JsonOpts);
                    break;
                case "cross_table":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.CrossTable(f, from, to), JsonOpts);
                    break;
                case "main_ledger":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.MainLedger(f, to), JsonOpts);
                    break;
                case "subconto_turnovers":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.SubcontoTurnovers(f, from, to, AccountsArg(args)), JsonOpts);
                    break;
                case "account_analysis":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.AccountAnalysisEd(f, from, to, Req(args, "account")), JsonOpts);
                    break;
                case "catalogs":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.Catalogs(f), JsonOpts);
                    break;
                case "mark_scan":
                    // The two dates are read from args by DirectRecipes.ArgDate under the names
                    // closedBefore and futureFrom.
                    json = JsonSerializer.Serialize<object>(DirectRecipes.MarkScan(f, DirectRecipes.ArgDate(args, "closedBefore"), DirectRecipes.ArgDate(args, "futureFrom")), JsonOpts);
                    break;
                case "doc_registry":
                    {
                        var entity = Req(args, "entity");
                        // Without mode, the default is "unposted".
                        var mode = args.TryGetValue("mode", out var md) ? md : "unposted";
                        // The comparison is exact and case-sensitive. Only "posted" forwards the
                        // from/to period; any other mode passes null dates, so the period is
                        // ignored.
                        bool posted = mode == "posted";
                        json = JsonSerializer.Serialize<object>(DirectRecipes.DocRegistry(f, entity, mode,
                            posted ? from : (DateTime?)null, posted ? to : (DateTime?)null,
                            args.TryGetValue("q", out var dq) ? dq : null), JsonOpts);
                        break;
                    }
                case "cp_contracts":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.CpContracts(f, from, to, Req(args, "cp"), AccountsArg(args)), JsonOpts);
                    break;
                case "contract_reqs":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.ContractReqs(f), JsonOpts);
                    break;
                case "no_contract_docs":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.NoContractDocs(f, from, to), JsonOpts);
                    break;
                case "gtd_list":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.GtdList(f, from, to), JsonOpts);
                    break;
                case "gtd_doc":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.GtdDocs(f, from, to), JsonOpts);
                    break;
                case "aging_lots":
                    json = JsonSerializer.Serialize(DirectRecipes.AgingLots(f, from, to, AccountsArg(args)).Select(x => new AgingLotRow(x.cpRef, x.date, x.dr, x.cr)), JsonOpts);
                    break;
                case "gtd_vat":
                    json = JsonSerializer.Serialize(DirectRecipes.GtdVat(f, from, to).Select(x => new GtdVatRow(x.docRef, x.accrued, x.deducted)), JsonOpts);
                    break;
                case "fixed_assets":
                    json = JsonSerializer.Serialize(DirectRecipes.FixedAssets(f, to).Select(x => new FixedAssetRow(x.osRef, x.name, x.invNo, x.cost, x.depreciation, x.residual)), JsonOpts);
                    break;
                case "kiz_lines":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.KizLines(f, from, to), JsonOpts);
                    break;
                case "employees_card":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.EmployeesCard(f, to), JsonOpts);
                    break;
                case "goods_wh":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.GoodsWh(f, to), JsonOpts);
                    break;
                case "org_signers":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.OrgSigners(f, to), JsonOpts);
                    break;
                case "org_card":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.OrgCard(f), JsonOpts);
                    break;
                case "meta_find":
                    // Here args is checked for null, and a missing q becomes an empty string.
                    json = JsonSerializer.Serialize<object>(DirectRecipes.MetaFind(f, args != null && args.TryGetValue("q", out var mq) ? mq : ""), JsonOpts);
                    break;
                case "employee_months":
                    // months defaults to 6 for this recipe, still capped at 60 by IntArg.
                    json = JsonSerializer.Serialize<object>(DirectRecipes.EmployeeMonths(f, to, Req(args, "phys"), IntArg(args, "months", 6)), JsonOpts);
                    break;
                case "catalog_list":
                    json = JsonSerializer.Serialize<object>(DirectRecipes.CatalogList(f), JsonOpts);
                    break;
                case "catalog_rows":
                    // The limit is 200 when missing, non-numeric, zero or negative, and there is
                    // no upper cap. Deleted rows are included only for the exact values "1" or
                    // "true".
                    json = JsonSerializer.Serialize<object>(DirectRecipes.CatalogRows(f, Req(args, "entity"), args.TryGetValue("q", out var catQ) ? catQ : "", args.TryGetValue("limit", out var catLim) && int.TryParse(catLim, out var catN) && catN > 0 ? catN : 200, args.TryGetValue("deleted", out var catDel) && (catDel == "1" || catDel == "true")), JsonOpts);
                    break;

                // Reachable only when a name is in Recipes but has no case here. The exception is
                // caught below and returned as a message.
                default: throw new ArgumentException(recipe);
            }
            // Any exception from a recipe or argument helper is turned into a false result, with
            // the recipe key and exception message in json.
            return true;
        }
        catch (Exception e) { json = $"Прямое чтение {Kind} ({key}): {e.Message}"; return false; }
    }


    // ---- аргументы рецептов ----------------------------------------------------

    private static string Req(IReadOnlyDictionary<string, string> args, string key)
    {
        // Missing, empty and whitespace-only values all throw. A value like " 60 " comes back
        // trimmed as "60".
        if (!args.TryGetValue(key, out var v) || string.IsNullOrWhiteSpace(v))
            throw new ArgumentException("нужен аргумент args." + key);
        return v.Trim();
    }

    private static int IntArg(IReadOnlyDictionary<string, string> args, string key, int def)
        => args.TryGetValue(key, out var v) && int.TryParse(v, out var n) && n > 0 ? Math.Min(n, 60) : def;

    private static string[]? AccountsArg(IReadOnlyDictionary<string, string> args)
        => args.TryGetValue("accounts", out var v) && !string.IsNullOrWhiteSpace(v)
            ? v.Split(',').Select(s => s.Trim()).Where(s => s != "").ToArray()
            : null;

    /// <summary>Префиксы счетов выборки старения: заданные в accounts, иначе — набор по умолчанию.</summary>
    private static string[] AgingPrefixes(IReadOnlyDictionary<string, string> args)
        => AccountsArg(args) ?? DirectRecipes.AgingDefaultPrefixes;

    /// <summary>side=credit — старение кредиторки; по умолчанию — дебиторка.</summary>
    private static bool AgingCredit(IReadOnlyDictionary<string, string> args)
        => args.TryGetValue("side", out var v) && v.Equals("credit", StringComparison.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
