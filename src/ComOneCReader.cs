/*
 * Reads accounting data from a 1C infobase through the COM connector and returns it either as a
 * short text summary or as JSON. Each public entry point (Probe, ReadSales, ReadReport) opens its
 * own connection with Connect and releases it in its finally block, so no connection is kept
 * between calls. All calls go through the Prop/SetP/Meth late-binding helpers, which route to
 * Invoke. ReadReport maps a recipe name to one private Query method. That method builds 1C query
 * text, reads the selection row by row with Next, aggregates the rows into records and returns a
 * list or object, which is serialized with JsonOpts. Errors are caught at the entry points and
 * turned into a message in the out parameter with a false return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static Tunnel.OneCd.DirectRecipes;

namespace Tunnel;

/// <summary>
/// Чтение конфигурации 1С через COM (V83.COMConnector).
/// </summary>
internal sealed class ComOneCReader : IOneCReader
{
    /// <summary>
    /// Connection settings. Only Connect reads them: the kind chooses the file or server form of
    /// the connection string, and the user name and password are added to either form.
    /// </summary>
    private readonly BridgeConfig _cfg;

    public ComOneCReader(BridgeConfig cfg) => _cfg = cfg;

    /// <summary>Все late-binding вызовы — с культурой ru-RU (русские имена членов).</summary>
    private static readonly System.Globalization.CultureInfo Ru =
        System.Globalization.CultureInfo.GetCultureInfo(1049);

    /// <summary>
    /// Reads a property by its 1C name with no arguments. The result is whatever the COM object
    /// returns, so callers convert it with S, D or B.
    /// </summary>
    private static object? Prop(object o, string n) =>
        Invoke(o, n, System.Reflection.BindingFlags.GetProperty, Array.Empty<object?>());

    /// <summary>
    /// Assigns a property. Used to set a query's text before its parameters are set and before it
    /// is run.
    /// </summary>
    private static void SetP(object o, string n, object? v) =>
        Invoke(o, n, System.Reflection.BindingFlags.SetProperty, new object?[] { v });

    /// <summary>
    /// Calls a method by name with the given arguments. A call that returns nothing yields null, so
    /// callers that need a result add the null-forgiving operator.
    /// </summary>
    private static object? Meth(object o, string n, params object?[] a) =>
        Invoke(o, n, System.Reflection.BindingFlags.InvokeMethod, a);

    /// <summary>InvokeMember оборачивает исключение коннектора в TargetInvocationException — наружу идёт
    /// оно само, чтобы COMException с текстом платформы дошёл до catch (COMException).</summary>
    private static object? Invoke(object o, string n, System.Reflection.BindingFlags how, object?[] a)
    {
        // Late binding runs on the object's runtime type. A TargetInvocationException without an
        // inner exception does not match the filter and reaches the caller unchanged.
        try { return o.GetType().InvokeMember(n, how, null, o, a, null, Ru, null); }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is { } inner)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inner).Throw(); throw; }
    }

    /// <summary>
    /// Opens a new connection and returns the connection object, or null when the connector type
    /// cannot be found. Every caller treats null as "connector unavailable" and releases a non-null
    /// result itself.
    /// </summary>
    private object? Connect()
    {
        // The same type lookup as in Probe. A null here means no connection is attempted.
        var comType = OneCPlatform.ComType("V83.COMConnector");
        if (comType is null) return null;

        // Values are placed between double quotes in the connection string, a quote inside doubled,
        // so a path or password may hold one.
        static string Q(string v) => v.Replace("\"", "\"\"");
        // BaseKind.File selects the File= form; any other kind builds the Srvr=/Ref= form from
        // SqlServer and SqlBase. Example: a file path P gives File="P";Usr="…";Pwd="…";.
        var connStr = _cfg.Kind == BaseKind.File
            ? $"File=\"{Q(_cfg.FilePath)}\";Usr=\"{Q(_cfg.OneCUser)}\";Pwd=\"{Q(_cfg.OneCPassword)}\";"
            : $"Srvr=\"{Q(_cfg.SqlServer)}\";Ref=\"{Q(_cfg.SqlBase)}\";Usr=\"{Q(_cfg.OneCUser)}\";Pwd=\"{Q(_cfg.OneCPassword)}\";";
        // The connector is created from the type found above and called through dynamic, so
        // Connect is bound at run time. A failed login surfaces as an exception, which the calling
        // entry point catches.
        dynamic connector = Activator.CreateInstance(comType)!;
        return connector.Connect(connStr);
    }

    /// <summary>Проба: есть ли COM-коннектор и открывается ли база (имя, версия, синоним конфигурации).</summary>
    public bool Probe(out string info)
    {
        // Checked before any connection is attempted, so that without the connector info carries
        // the platform status line instead of a generic message.
        if (OneCPlatform.ComType("V83.COMConnector") is null)
        {
            info = OneCPlatform.StatusLine();
            return false;
        }
        object? conn = null;
        try
        {
            conn = Connect();
            if (conn is null) { info = "COMConnector недоступен."; return false; }
            // Name, synonym and version come from the configuration metadata. A missing name shows
            // as "?" and a missing synonym or version as empty text. The synonym is appended in
            // brackets only when it is non-empty.
            var md = Prop(conn, "Метаданные");
            var name = Prop(md, "Имя")?.ToString() ?? "?";
            var syn = Prop(md, "Синоним")?.ToString() ?? "";
            var ver = Prop(md, "Версия")?.ToString() ?? "";
            info = $"конфигурация «{name}» {ver}" + (string.IsNullOrEmpty(syn) ? "" : $" ({syn})");
            return true;
        }
        catch (COMException ex) { info = $"COM-ошибка: {ex.Message}"; return false; }
        catch (Exception ex) { info = $"Ошибка: {ex.Message}"; return false; }
        // The connection is released on every path, errors included.
        finally { if (conn is not null && Marshal.IsComObject(conn)) Marshal.ReleaseComObject(conn); }
    }

    /// <summary>
    /// Builds a one-line text summary of posted sales lines whose document date falls between from
    /// and the end of to's day. It counts the lines, adds up amount and VAT, counts distinct
    /// classifier codes and describes the first line's counterparty.
    /// </summary>
    public bool ReadSales(DateTime from, DateTime to, out string result)
    {
        object? conn = null;
        try
        {
            conn = Connect();
            if (conn is null) { result = "COMConnector недоступен."; return false; }

            // A new query object is created on the connection for this call. Its text must be set
            // before its parameters and before Выполнить.
            var q = Meth(conn, "NewObject", "Запрос")!;
            SetP(q, "Текст",
                @"
ВЫБРАТЬ
  Стр.Ссылка.Дата КАК Дата,
  Стр.Ссылка.Контрагент.Наименование КАК Контрагент,
  Стр.Ссылка.Контрагент.ИНН КАК ИНН,
  Стр.Номенклатура.КодИзКлассификатора КАК ИКПУ,
  Стр.Количество КАК Кол,
  Стр.Сумма КАК Сумма,
  Стр.СуммаНДС КАК СуммаНДС
ИЗ Документ.РеализацияТоваровУслуг.Товары КАК Стр
ГДЕ Стр.Ссылка.Дата МЕЖДУ &Н И &К И Стр.Ссылка.Проведен");
            // from is passed as given, time of day included; only the upper bound is stretched.
            Meth(q, "УстановитьПараметр", "Н", from);
            // The upper bound is the last second of to's day: any time on a given day becomes
            // 23:59:59 of that day, so documents from the whole day fall inside МЕЖДУ.
            Meth(q, "УстановитьПараметр", "К", to.Date.AddDays(1).AddSeconds(-1));
            // Выполнить returns the query result and Выбрать a cursor over it. Следующий moves the
            // cursor and returns false after the last row.
            var sel = Meth(Meth(q, "Выполнить")!, "Выбрать")!;
            // Totals are doubles; a missing amount counts as 0 through the ?? 0d fallback.
            int n = 0; double sum = 0, nds = 0;
            // Holds the distinct non-empty classifier codes. A repeated code adds nothing, so
            // ikpus.Count is the number of unique codes.
            var ikpus = new HashSet<string>();
            string first = "";
            while (Convert.ToBoolean(Meth(sel, "Следующий")))
            {
                n++;
                sum += Convert.ToDouble(Prop(sel, "Сумма") ?? 0d);
                nds += Convert.ToDouble(Prop(sel, "СуммаНДС") ?? 0d);
                var ikpu = Prop(sel, "ИКПУ")?.ToString();
                if (!string.IsNullOrEmpty(ikpu)) ikpus.Add(ikpu);
                // Only the first row read is described. With no rows, first stays empty and is
                // left out of the result.
                if (n == 1) first = $"{Prop(sel, "Контрагент")} · ИНН {Prop(sel, "ИНН")} · ИКПУ {ikpu}";
            }
            // Example: three lines with amounts 100, 200 and 300 and two distinct codes give "3
            // строк реализаций · 2 уник. ИКПУ · сумма 600 · НДС …". N0 rounds to whole numbers
            // with the current culture's group separators.
            result = $"{n} строк реализаций · {ikpus.Count} уник. ИКПУ · сумма {sum:N0} · НДС {nds:N0}" +
                     (n > 0 ? $"\n  первая: {first}" : "");
            return true;
        }
        catch (COMException ex) { result = $"COM-ошибка: {ex.Message}"; return false; }
        catch (Exception ex) { result = $"Ошибка: {ex.Message}"; return false; }
        finally { if (conn is not null && Marshal.IsComObject(conn)) Marshal.ReleaseComObject(conn); }
    }

    // ── Рецепты отчётов → JSON ─────────
    private const string SalaryAccount = "6710";
    /// <summary>
    /// Account-code prefixes that Acc turns into ПОДОБНО conditions; a prefix matches every code
    /// that starts with it. This set is the default for cp_turnovers and recon_act and the fixed
    /// set for settle_docs.
    /// </summary>
    private static readonly string[] SettleAccounts = { "40", "43", "60", "63" };
    /// <summary>
    /// Default prefixes for aging. In settle_docs they also mark a row as "sale".
    /// </summary>
    private static readonly string[] DebtorAccounts = { "40", "43" };
    /// <summary>
    /// Prefixes read by goods_items and item_history.
    /// </summary>
    private static readonly string[] GoodsAccounts = { "10", "11", "28", "29" };
    /// <summary>
    /// Prefixes read by monthly_series; cashflow filters with its own list.
    /// </summary>
    private static readonly string[] MoneyAccounts = { "50", "51", "52", "53", "54", "55", "56", "57" };

    /// <summary>
    /// Record properties are written in camelCase. The relaxed encoder leaves non-ASCII text such
    /// as Cyrillic names unescaped in the JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Runs one named report recipe and returns its rows as JSON in json. On failure json holds a
    /// plain error message, not JSON, and the method returns false.
    /// </summary>
    public bool ReadReport(string recipe, DateTime from, DateTime to,
        IReadOnlyDictionary<string, string> args, out string json)
    {
        object? conn = null;
        try
        {
            // ping is answered before Connect, so it works without the connector and only confirms
            // that this process answers. Recipe names are compared case-insensitively through
            // ToLowerInvariant.
            if (recipe.ToLowerInvariant() == "ping")
            {
                // Version and machine name are inserted as raw text into the JSON literal.
                json = $"{{\"pong\":true,\"version\":\"{Program.AppVersion}\",\"host\":\"{Environment.MachineName}\"}}";
                return true;
            }
            // Every other recipe, unknown names included, opens a connection first, so an unknown
            // name fails only after a successful connection.
            conn = Connect();
            if (conn is null) { json = "COMConnector недоступен."; return false; }

            // Each arm returns a list or object that becomes the JSON body. Required args (cp,
            // account, nom, phys) are read with Req, which throws ArgumentException when one is
            // missing. That exception, like the NotSupportedException for direct-only recipes,
            // lands in the generic catch and becomes "Ошибка: …". months is read with IntArg and
            // defaults to 6 for employee_months and 12 for monthly_series.
            object rows = recipe.ToLowerInvariant() switch
            {
                "osv" => QueryOsv(conn, from, to),
                "balances" => QueryBalances(conn, to),
                "chart_accounts" => QueryChartAccounts(conn),
                "inventory_count" => QueryInventoryCount(conn, from, to),
                "currency_balances" => QueryCurrencyBalances(conn, to),
                "cashflow" => QueryCashflow(conn, from, to),
                "debtors" => QueryDebtors(conn, to, new[] { "40", "43", "48" }),
                "creditors" => QueryDebtors(conn, to, new[] { "60", "63", "69" }),
                "cp_turnovers" => QueryCpTurnovers(conn, from, to, args),
                "recon_act" => QueryReconAct(conn, from, to, Req(args, "cp"), args),
                "account_osv" => QueryAccountOsv(conn, from, to, Req(args, "account")),
                "goods_items" => QueryGoodsItems(conn, from, to),
                "item_history" => QueryItemHistory(conn, from, to, Req(args, "nom")),
                "employees" => QueryEmployees(conn, from, to),
                "employee_months" => QueryEmployeeMonths(conn, to, Req(args, "phys"), IntArg(args, "months", 6)),
                "aging" => QueryAging(conn, to, args),
                "counterparties" => QueryCounterparties(conn),
                "monthly_series" => QueryMonthlySeries(conn, to, IntArg(args, "months", 12)),
                "settle_docs" => QuerySettleDocs(conn, from, to),
                "org_signers" => QueryOrgSigners(conn, to),
                "catalogs" => QueryCatalogs(conn),
                "audit_entries" => QueryAuditEntries(conn, from, to),
                "fixed_assets" => QueryFixedAssets(conn, to),
                "goods_wh" or "employees_card" or "gtd_doc" or "kiz_lines"
                    => throw new NotSupportedException($"рецепт «{recipe.ToLowerInvariant()}» — recipe direct-only: доступен только прямым чтением .1CD (directRead)"),
                _ => throw new ArgumentException($"неизвестный рецепт «{recipe}» (osv|balances|currency_balances|cashflow|debtors|creditors|cp_turnovers|recon_act|account_osv|goods_items|item_history|employees|employee_months|aging|counterparties|monthly_series|settle_docs|org_signers|catalogs|audit_entries|fixed_assets)")
            };
            // rows is typed as object, so the serializer writes the properties of the runtime
            // type.
            json = System.Text.Json.JsonSerializer.Serialize(rows, JsonOpts);
            return true;
        }
        catch (COMException ex) { json = $"COM-ошибка: {ex.Message}"; return false; }
        catch (Exception ex) { json = $"Ошибка: {ex.Message}"; return false; }
        // The connection is released on every path, also when a query throws.
        finally { if (conn is not null && Marshal.IsComObject(conn)) Marshal.ReleaseComObject(conn); }
    }

    /// <summary>
    /// Returns the trimmed value of a required argument. A missing, empty or whitespace-only value
    /// throws; for example, args.cp = "  " gives "нужен аргумент args.cp".
    /// </summary>
    private static string Req(IReadOnlyDictionary<string, string> args, string key) =>
        args.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v.Trim() : throw new ArgumentException($"нужен аргумент args.{key}");

    /// <summary>
    /// Positive integers are capped at 60. A missing, non-numeric, zero or negative value falls
    /// back to def. Example: "100" gives 60, while "0" and "x" give def.
    /// </summary>
    private static int IntArg(IReadOnlyDictionary<string, string> args, string key, int def) =>
        args.TryGetValue(key, out var v) && int.TryParse(v, out var n) && n > 0 ? Math.Min(n, 60) : def;

    /// <summary>Счета из args.accounts (префиксы через запятую) или дефолт.</summary>
    private static string[] AccountsArg(IReadOnlyDictionary<string, string>? args, string[] def)
    {
        // Example: accounts = "40, 43,,60" gives ["40", "43", "60"], with empty pieces dropped. A
        // value made only of commas gives an empty array, not the default.
        if (args is not null && args.TryGetValue("accounts", out var v) && !string.IsNullOrWhiteSpace(v))
            return v.Split(',').Select(s => s.Trim()).Where(s => s != "").ToArray();
        // With no accounts argument, or a blank one, the default array itself is returned.
        return def;
    }

    /// <summary>
    /// End of the given day: the date part plus one day minus one second, i.e. 23:59:59. Used as
    /// the inclusive upper bound of periods and as the moment of balance snapshots.
    /// </summary>
    private static DateTime Eod(DateTime d) => d.Date.AddDays(1).AddSeconds(-1);

    /// <summary>
    /// null becomes the empty string; any other value uses its ToString.
    /// </summary>
    private static string S(object? v) => v?.ToString() ?? "";

    private static bool B(object? v)
    {
        // null and any value Convert.ToBoolean rejects both read as false, so a missing or odd
        // flag never throws.
        try { return v is not null && Convert.ToBoolean(v); } catch { return false; }
    }

    /// <summary>
    /// Builds a bracketed OR of LIKE tests. Each prefix is passed through ArgGuard.AccountPrefix
    /// and inlined as a quoted literal ending in %. Example: prefixes 40 and 43 give (field ПОДОБНО
    /// "&lt;a&gt;%" ИЛИ field ПОДОБНО "&lt;b&gt;%"), where &lt;a&gt; and &lt;b&gt; are what
    /// AccountPrefix returns for each.
    /// </summary>
    private static string Acc(string field, params string[] prefixes) =>
        "(" + string.Join(" ИЛИ ", prefixes.Select(p => $"{field} ПОДОБНО \"{ArgGuard.AccountPrefix(p)}%\"")) + ")";

    /// <summary>Запрос с параметрами -> выборка.</summary>
    private object Q(object conn, string sql, params (string name, object value)[] ps)
    {
        // Each call builds its own query object, and parameters are set in the order given.
        var q = Meth(conn, "NewObject", "Запрос")!;
        SetP(q, "Текст", sql);
        foreach (var (name, value) in ps) Meth(q, "УстановитьПараметр", name, value);
        // Returns a cursor positioned before the first row; callers move it with Next.
        return Meth(Meth(q, "Выполнить")!, "Выбрать")!;
    }

    /// <summary>
    /// True while the cursor has another row; false after the last row and on an empty result.
    /// </summary>
    private bool Next(object sel) => Convert.ToBoolean(Meth(sel, "Следующий"));

    /// <summary>УникальныйИдентификатор ссылки -> строка (через глобальные String/XMLString).</summary>
    private string RefGuid(object conn, object? r)
    {
        // Returns an empty string for a null reference and on any failure, so callers fall back to
        // the presentation as the key.
        if (r is null) return "";
        try
        {
            var g = Meth(r, "УникальныйИдентификатор");
            if (g is null) return "";
            // String is tried first and XMLString second. The first call that does not throw
            // supplies the text, and a null result from it gives an empty string without trying
            // the other.
            foreach (var how in new[] { "String", "XMLString" })
                try { return Meth(conn, how, g)?.ToString() ?? ""; } catch { }
            return "";
        }
        catch { return ""; }
    }

    /// <summary>Ссылка на элемент справочника по GUID, реквизиту (например ИНН)
    /// или наименованию.</summary>
    private object FindRef(object conn, string catalog, string key, string? attr)
    {
        // catalog is read as a property of Справочники, so an unknown catalog name fails here.
        var refs = Prop(conn, "Справочники");
        var mgr = Prop(refs, catalog)!;
        // A key that parses as a GUID is turned into a reference directly with ПолучитьСсылку; no
        // attribute or name search is done for it.
        if (Guid.TryParse(key, out _))
        {
            // The GUID object is created through NewObject from the key string as given.
            var guid = Meth(conn, "NewObject", "УникальныйИдентификатор", key);
            return Meth(mgr, "ПолучитьСсылку", guid)!;
        }
        object? r = null;
        // When an attribute name is given (for example ИНН), the attribute search runs first. Its
        // errors are ignored, and the name search below runs as the fallback.
        if (attr is not null)
            try { r = Meth(mgr, "НайтиПоРеквизиту", attr, key); } catch { }
        // The name search passes true as its second argument. An empty reference from either
        // search counts as not found.
        if (r is null || IsEmptyRef(r))
            try { r = Meth(mgr, "НайтиПоНаименованию", key, true); } catch { }
        // Neither search produced a non-empty reference. The message suggests a GUID, plus the
        // attribute when one was given.
        if (r is null || IsEmptyRef(r))
            throw new ArgumentException($"«{key}» не найден в справочнике {catalog} " +
                $"(передайте GUID{(attr is not null ? " или " + attr : "")})");
        return r;
    }

    private bool IsEmptyRef(object r)
    {
        // A failed Пустая call reads as non-empty, so such a reference is treated as found.
        try { return Convert.ToBoolean(Meth(r, "Пустая")); } catch { return false; }
    }

    /// <summary>Реквизит объекта метаданных есть в конфигурации.</summary>
    private bool HasAttr(object conn, string fullName, string attr)
    {
        // Any failure in the metadata lookup, including an unknown full name, reads as "attribute
        // absent".
        try
        {
            var meta = Meth(Prop(conn, "Метаданные"), "НайтиПоПолномуИмени", fullName);
            // Only the Реквизиты collection of the metadata object is searched.
            return meta is not null && Meth(Prop(meta, "Реквизиты"), "Найти", attr) is not null;
        }
        catch { return false; }
    }

    /// <summary>Есть ли объект в метаданных подключённой базы.</summary>
    private bool HasMeta(object conn, string fullName)
    {
        // Any failure reads as "object absent".
        try { return Meth(Prop(conn, "Метаданные"), "НайтиПоПолномуИмени", fullName) is not null; }
        catch { return false; }
    }

    /// <summary>Имена измерений/ресурсов объекта метаданных: измерения регистра сведений
    /// «РаботникиОрганизаций» различаются в редакциях/конфигурациях
    /// (Работник vs Сотрудник, ДолжностьОрганизации vs Должность).</summary>
    private List<string> MetaNames(object metaObj, string collection)
    {
        // Names are gathered by index through Количество and Получить. A failure midway returns
        // the names gathered so far, and an absent collection returns an empty list.
        var list = new List<string>();
        try
        {
            var coll = Prop(metaObj, collection);
            var n = Convert.ToInt32(Meth(coll, "Количество"));
            for (var i = 0; i < n; i++)
                list.Add(S(Prop(Meth(coll, "Получить", i), "Имя")));
        }
        catch { }
        return list;
    }

    /// <summary>«Продажа 13 от 05.03.2025 0:00:00» → (Продажа, 13).</summary>
    private static (string type, string num) SplitDoc(string pres, string num)
    {
        var type = pres;
        // The number is looked up as an ordinal substring. An empty number skips the search.
        var idx = string.IsNullOrEmpty(num) ? -1 : pres.IndexOf(num, StringComparison.Ordinal);
        // The text is split only when the number is found after the first character; the type is
        // what precedes the number, trimmed. Example: presentation "Продажа 13 от …" with number
        // "13" gives type "Продажа".
        if (idx > 0) type = pres[..idx].Trim();
        else
        {
            // Fallback when the number is empty, not found or at the very start. The type is the
            // shortest prefix that is followed by whitespace, one token and " от ". Without a
            // match, the whole presentation stays as the type.
            var m = System.Text.RegularExpressions.Regex.Match(pres, @"^(.*?)\s+\S+\s+от\s+");
            if (m.Success) type = m.Groups[1].Value.Trim();
        }
        // The number is returned trimmed, even when the type came from the fallback.
        return (type, num.Trim());
    }

    /// <summary>Обороты по первому субконто (только контрагенты) на расчётных счетах
    /// (args.accounts или дефолт).</summary>
    private List<CpTurnRow> QueryCpTurnovers(object conn, DateTime from, DateTime to,
        IReadOnlyDictionary<string, string>? args = null)
    {
        // true keeps only rows whose first subconto is a counterparty reference. No extra
        // parameters are passed, since Acc inlines the prefixes.
        return QuerySubkontoTurnovers(conn, from, to,
            Acc("Счет.Код", AccountsArg(args, SettleAccounts)),
            true, null);
    }

    /// <summary>Обороты по первому субконто счёта и всех его субсчетов (Счет В ИЕРАРХИИ);
    /// если счёт не найден в плане — по префиксу кода.</summary>
    private List<CpTurnRow> QueryAccountOsv(object conn, DateTime from, DateTime to, string account)
    {
        try
        {
            // The account is looked up by code in the Хозрасчетный chart. When found, the
            // condition uses В ИЕРАРХИИ, so the account and all its subaccounts are included.
            var plan = Prop(Prop(conn, "ПланыСчетов"), "Хозрасчетный")!;
            var found = Meth(plan, "НайтиПоКоду", account);
            // Any error here, including a failed lookup, falls through to the prefix form below.
            if (found is not null && !IsEmptyRef(found))
                return QuerySubkontoTurnovers(conn, from, to,
                    "Счет В ИЕРАРХИИ (&СчетП)", false, ("СчетП", found));
        }
        catch { }
        // The code goes in as a parameter with % appended, so account "60" matches "60" and every
        // code starting with "60".
        return QuerySubkontoTurnovers(conn, from, to,
            "Счет.Код ПОДОБНО &КодП", false, ("КодП", account + "%"));
    }

    /// <summary>
    /// Reads balances and turnovers of the accounting register for the period, grouped by first
    /// subconto. accCond is pasted into the virtual table's account condition, and extraPs supplies
    /// any parameters it names. Н and К are always set to from and to the end of to's day.
    /// </summary>
    private List<CpTurnRow> QuerySubkontoTurnovers(object conn, DateTime from, DateTime to,
        string accCond, bool onlyCounterparties,
        params (string name, object value)[]? extraPs)
    {
        // The two empty arguments leave periodicity and the next parameter unset, so accCond lands
        // in the account-condition position. onlyCounterparties adds a ГДЕ clause that keeps only
        // counterparty subconto.
        var sel = Q(conn, $@"
ВЫБРАТЬ
  Т.Субконто1 КАК Кп, ПРЕДСТАВЛЕНИЕ(Т.Субконто1) КАК Имя, Т.Субконто1.ИНН КАК ИНН,
  Т.СуммаНачальныйОстатокДт КАК НачДт, Т.СуммаНачальныйОстатокКт КАК НачКт,
  Т.СуммаОборотДт КАК ОборотДт, Т.СуммаОборотКт КАК ОборотКт,
  Т.СуммаКонечныйОстатокДт КАК КонДт, Т.СуммаКонечныйОстатокКт КАК КонКт
ИЗ РегистрБухгалтерии.Хозрасчетный.ОстаткиИОбороты(&Н, &К, , , {accCond}) КАК Т{(onlyCounterparties ? "\nГДЕ Т.Субконто1 ССЫЛКА Справочник.Контрагенты" : "")}",
            new[] { ("Н", (object)from), ("К", (object)Eod(to)) }
                .Concat(extraPs ?? Array.Empty<(string, object)>()).ToArray());
        // агрегат по Кп: GUID ссылки, иначе представление
        var acc = new Dictionary<string, (string guid, string name, string inn, double nd, double ncr,
                                          double dt, double cr, double cd, double ccr)>();
        // The register can return several rows for one subconto, for example one per matching
        // account, so the rows are summed per key.
        while (Next(sel))
        {
            var guid = RefGuid(conn, Prop(sel, "Кп"));
            var nm = S(Prop(sel, "Имя"));
            // The key is the reference GUID when it can be read, otherwise the presentation. Rows
            // with no readable GUID but the same name merge.
            var key = guid.Length > 0 ? guid : nm;
            // A key not yet present yields the default tuple of zeros and nulls, so the first row
            // is added to zero.
            acc.TryGetValue(key, out var a);
            // guid, name and INN are overwritten from each row, so the last row read for a key
            // supplies them.
            acc[key] = (guid, nm, S(Prop(sel, "ИНН")),
                a.nd + D(Prop(sel, "НачДт")), a.ncr + D(Prop(sel, "НачКт")),
                a.dt + D(Prop(sel, "ОборотДт")), a.cr + D(Prop(sel, "ОборотКт")),
                a.cd + D(Prop(sel, "КонДт")), a.ccr + D(Prop(sel, "КонКт")));
        }
        // Opening and closing are net Dt minus Kt: opening Dt 100 and Kt 30 give 70. Rows with all
        // four figures zero are dropped. The rest are ordered by the sum of absolute turnovers,
        // largest first.
        return acc.Select(kv => new CpTurnRow(kv.Value.guid, kv.Value.name, kv.Value.inn,
            kv.Value.nd - kv.Value.ncr, kv.Value.dt, kv.Value.cr, kv.Value.cd - kv.Value.ccr, null))
            .Where(r => r.opening != 0 || r.turnDt != 0 || r.turnCt != 0 || r.closing != 0)
            .OrderByDescending(r => Math.Abs(r.turnDt) + Math.Abs(r.turnCt))
            .ToList();
    }

    /// <summary>Акт сверки: проводки по расчётным счетам (args.accounts или дефолт)
    /// с контрагентом, заданным GUID, ИНН или наименованием.</summary>
    private List<ReconRow> QueryReconAct(object conn, DateTime from, DateTime to, string cp,
        IReadOnlyDictionary<string, string>? args = null)
    {
        // The accounts list is used both in the table condition and in the ЭтоДт/ЭтоКт flags, so
        // both follow args.accounts.
        var accounts = AccountsArg(args, SettleAccounts);
        // cp is resolved before any query runs. FindRef throws when nothing matches, and the
        // caller turns that into an error message.
        var cpRef = FindRef(conn, "Контрагенты", cp, "ИНН");
        // Entries are limited to those where the counterparty is the first debit or first credit
        // subconto of a settlement account. ЭтоДт and ЭтоКт tell which side matched, and the
        // second subconto on that side gives the contract.
        var sel = Q(conn, $@"
ВЫБРАТЬ
  Т.Период КАК Дата, ПРЕДСТАВЛЕНИЕ(Т.Регистратор) КАК Док, Т.Регистратор.Номер КАК Номер,
  Т.СчетДт.Код КАК СчетДт, Т.СчетКт.Код КАК СчетКт,
  ВЫБОР КОГДА Т.СубконтоДт1 = &Кп И {Acc("Т.СчетДт.Код", accounts)} ТОГДА ИСТИНА ИНАЧЕ ЛОЖЬ КОНЕЦ КАК ЭтоДт,
  ВЫБОР КОГДА Т.СубконтоКт1 = &Кп И {Acc("Т.СчетКт.Код", accounts)} ТОГДА ИСТИНА ИНАЧЕ ЛОЖЬ КОНЕЦ КАК ЭтоКт,
  ПРЕДСТАВЛЕНИЕ(Т.СубконтоДт2) КАК ДоговорДт, ПРЕДСТАВЛЕНИЕ(Т.СубконтоКт2) КАК ДоговорКт,
  Т.Сумма КАК Сумма
ИЗ РегистрБухгалтерии.Хозрасчетный.ДвиженияССубконто(&Н, &К,
  (СубконтоДт1 = &Кп И {Acc("СчетДт.Код", accounts)}) ИЛИ (СубконтоКт1 = &Кп И {Acc("СчетКт.Код", accounts)})) КАК Т
УПОРЯДОЧИТЬ ПО Т.Период",
            ("Н", from), ("К", Eod(to)), ("Кп", cpRef));
        var rows = new List<ReconRow>();
        while (Next(sel))
        {
            // isDt decides the side for everything below: the contract, the account code and which
            // column gets the amount.
            var isDt = B(Prop(sel, "ЭтоДт"));
            if (isDt && B(Prop(sel, "ЭтоКт"))) continue; // внутренний оборот по самому контрагенту
            var sum = D(Prop(sel, "Сумма"));
            var (type, num) = SplitDoc(S(Prop(sel, "Док")), S(Prop(sel, "Номер")));
            // Debit-side matches go to the debit column and credit-side matches to the credit
            // column, with the other column 0. Dates are formatted yyyy-MM-dd.
            rows.Add(new ReconRow(
                Convert.ToDateTime(Prop(sel, "Дата")).ToString("yyyy-MM-dd"),
                type, num, S(Prop(sel, isDt ? "ДоговорДт" : "ДоговорКт")),
                S(Prop(sel, isDt ? "СчетДт" : "СчетКт")),
                isDt ? sum : 0, isDt ? 0 : sum));
        }
        // Rows stay in the query's period order.
        return rows;
    }

    /// <summary>Оборотная ведомость по номенклатуре на товарных счетах: количество и сумма,
    /// единица, ИКПУ, признак услуги и ставка НДС — если реквизит есть в конфигурации.
    /// Строки сводятся по ключу (Имя, Счет).</summary>
    private List<GoodsRow> QueryGoodsItems(object conn, DateTime from, DateTime to)
    {
        // Each optional attribute is probed in metadata, so the query names it only when the
        // configuration has it. Absent ones become empty strings or ЛОЖЬ in the select list.
        var unit = HasAttr(conn, "Справочник.Номенклатура", "БазоваяЕдиницаИзмерения");
        var ikpu = HasAttr(conn, "Справочник.Номенклатура", "КодИзКлассификатора");
        var vat = HasAttr(conn, "Справочник.Номенклатура", "СтавкаНДС");
        // ЭтоУслуга is preferred and Услуга is the fallback. With neither, every item reads as not
        // a service.
        var svcField = HasAttr(conn, "Справочник.Номенклатура", "ЭтоУслуга") ? "ЭтоУслуга"
            : HasAttr(conn, "Справочник.Номенклатура", "Услуга") ? "Услуга" : "";
        var sel = Q(conn, $@"
ВЫБРАТЬ
  Т.Субконто1 КАК Ном, ПРЕДСТАВЛЕНИЕ(Т.Субконто1) КАК Имя, Т.Счет.Код КАК Счет,
  {(unit ? "ПРЕДСТАВЛЕНИЕ(Т.Субконто1.БазоваяЕдиницаИзмерения)" : "\"\"")} КАК Ед,
  {(ikpu ? "Т.Субконто1.КодИзКлассификатора" : "\"\"")} КАК ИКПУ,
  {(svcField != "" ? "Т.Субконто1." + svcField : "ЛОЖЬ")} КАК Услуга,
  {(vat ? "ПРЕДСТАВЛЕНИЕ(Т.Субконто1.СтавкаНДС)" : "\"\"")} КАК НДС,
  Т.КоличествоНачальныйОстаток КАК КолНач, Т.КоличествоОборотДт КАК КолПриход,
  Т.КоличествоОборотКт КАК КолРасход, Т.КоличествоКонечныйОстаток КАК КолКон,
  Т.СуммаНачальныйОстатокДт КАК СумНачДт, Т.СуммаНачальныйОстатокКт КАК СумНачКт,
  Т.СуммаОборотДт КАК СумПриход, Т.СуммаОборотКт КАК СумРасход,
  Т.СуммаКонечныйОстатокДт КАК СумКонДт, Т.СуммаКонечныйОстатокКт КАК СумКонКт
ИЗ РегистрБухгалтерии.Хозрасчетный.ОстаткиИОбороты(&Н, &К, , , {Acc("Счет.Код", GoodsAccounts)}) КАК Т
ГДЕ Т.Субконто1 ССЫЛКА Справочник.Номенклатура",
            ("Н", from), ("К", Eod(to)));
        // агрегат по (Имя, Счет)
        var agg = new Dictionary<(string name, string account), GoodsRow>();
        // Rows with the same name and account are merged. Reference, unit, code, service flag and
        // VAT rate come from the first row seen for the key.
        while (Next(sel))
        {
            var key = (name: S(Prop(sel, "Имя")), account: S(Prop(sel, "Счет")));
            var p = agg.TryGetValue(key, out var found) ? found
                : new GoodsRow(RefGuid(conn, Prop(sel, "Ном")), key.name, key.account,
                    S(Prop(sel, "Ед")), S(Prop(sel, "ИКПУ")), B(Prop(sel, "Услуга")),
                    S(Prop(sel, "НДС")), 0, 0, 0, 0, 0, 0, 0, 0);
            // Quantities are added directly. Sums keep Dt minus Kt for opening and closing:
            // opening Dt 500 and Kt 0, then a second row with Dt 200, give sumOpen 700.
            agg[key] = p with
            {
                qtyOpen = p.qtyOpen + D(Prop(sel, "КолНач")),
                qtyIn = p.qtyIn + D(Prop(sel, "КолПриход")),
                qtyOut = p.qtyOut + D(Prop(sel, "КолРасход")),
                qtyClose = p.qtyClose + D(Prop(sel, "КолКон")),
                sumOpen = p.sumOpen + D(Prop(sel, "СумНачДт")) - D(Prop(sel, "СумНачКт")),
                sumIn = p.sumIn + D(Prop(sel, "СумПриход")),
                sumOut = p.sumOut + D(Prop(sel, "СумРасход")),
                sumClose = p.sumClose + D(Prop(sel, "СумКонДт")) - D(Prop(sel, "СумКонКт")),
            };
        }
        // Items with every figure zero are dropped. The rest are ordered by account code, then by
        // name.
        return agg.Values
            .Where(r => r.qtyOpen != 0 || r.qtyIn != 0 || r.qtyOut != 0 || r.qtyClose != 0
                     || r.sumOpen != 0 || r.sumIn != 0 || r.sumOut != 0 || r.sumClose != 0)
            .OrderBy(r => r.account).ThenBy(r => r.name)
            .ToList();
    }

    /// <summary>Движения позиции номенклатуры за период по товарным счетам:
    /// приход по дебету, расход по кредиту.</summary>
    private List<ItemHistRow> QueryItemHistory(object conn, DateTime from, DateTime to, string nom)
    {
        // Items get no attribute search, so nom must be a GUID or a name.
        var item = FindRef(conn, "Номенклатура", nom, null);
        // Both sides of goods accounts are read. ЭтоДт marks the rows where the item is on a
        // goods-account debit.
        var sel = Q(conn, $@"
ВЫБРАТЬ
  Т.Период КАК Дата, ПРЕДСТАВЛЕНИЕ(Т.Регистратор) КАК Док, Т.Регистратор.Номер КАК Номер,
  Т.СчетДт.Код КАК СчетДт, Т.СчетКт.Код КАК СчетКт,
  ВЫБОР КОГДА Т.СубконтоДт1 = &Ном И {Acc("Т.СчетДт.Код", GoodsAccounts)} ТОГДА ИСТИНА ИНАЧЕ ЛОЖЬ КОНЕЦ КАК ЭтоДт,
  Т.Сумма КАК Сумма, Т.КоличествоДт КАК КолДт, Т.КоличествоКт КАК КолКт
ИЗ РегистрБухгалтерии.Хозрасчетный.ДвиженияССубконто(&Н, &К,
  (СубконтоДт1 = &Ном И {Acc("СчетДт.Код", GoodsAccounts)}) ИЛИ (СубконтоКт1 = &Ном И {Acc("СчетКт.Код", GoodsAccounts)})) КАК Т
УПОРЯДОЧИТЬ ПО Т.Период",
            ("Н", from), ("К", Eod(to)), ("Ном", item));
        var rows = new List<ItemHistRow>();
        while (Next(sel))
        {
            // A row counts as an inflow only when ЭтоДт is true. Every other row is an outflow,
            // with its quantity taken from КолКт.
            var isDt = B(Prop(sel, "ЭтоДт"));
            var sum = D(Prop(sel, "Сумма"));
            var (type, num) = SplitDoc(S(Prop(sel, "Док")), S(Prop(sel, "Номер")));
            rows.Add(new ItemHistRow(Convert.ToDateTime(Prop(sel, "Дата")).ToString("yyyy-MM-dd"),
                type, num, S(Prop(sel, isDt ? "СчетДт" : "СчетКт")),
                isDt ? sum : 0, isDt ? 0 : sum,
                isDt ? D(Prop(sel, "КолДт")) : 0, isDt ? 0 : D(Prop(sel, "КолКт"))));
        }
        return rows;
    }

    /// <summary>Начисления/выплаты по 6710 по сотрудникам за период, с должностью
    /// и подразделением.</summary>
    private List<EmployeeRow> QueryEmployees(object conn, DateTime from, DateTime to)
    {
        // On the salary account, credit turnover is read as accrued, debit turnover as paid, and
        // the closing balance as Kt minus Dt.
        var sel = Q(conn, $@"
ВЫБРАТЬ Т.Субконто1 КАК Физ, ПРЕДСТАВЛЕНИЕ(Т.Субконто1) КАК Имя,
  Т.СуммаОборотКт КАК Начислено, Т.СуммаОборотДт КАК Выплачено,
  Т.СуммаКонечныйОстатокКт КАК ОстКт, Т.СуммаКонечныйОстатокДт КАК ОстДт
ИЗ РегистрБухгалтерии.Хозрасчетный.ОстаткиИОбороты(&Н, &К, , , {Acc("Счет.Код", SalaryAccount)}) КАК Т",
            ("Н", from), ("К", Eod(to)));
        var agg = new Dictionary<string, (string guid, string name, double acc, double pay, double bal)>();
        while (Next(sel))
        {
            var guid = RefGuid(conn, Prop(sel, "Физ"));
            var nm = S(Prop(sel, "Имя"));
            // Same keying as in the subconto turnovers: the GUID if readable, else the
            // presentation.
            var key = guid.Length > 0 ? guid : nm;
            agg.TryGetValue(key, out var a);
            // Example: two rows with Начислено 1000 and 500 for one person give acc 1500. bal adds
            // each row's closing Kt minus Dt.
            agg[key] = (guid, nm,
                a.acc + D(Prop(sel, "Начислено")), a.pay + D(Prop(sel, "Выплачено")),
                a.bal + D(Prop(sel, "ОстКт")) - D(Prop(sel, "ОстДт")));
        }
        // должность и подразделение — срез последних регистра РаботникиОрганизаций;
        // имена измерений/ресурсов различаются в редакциях → через метаданные
        var pos = QueryPositions(conn, to);
        // Position and department are looked up by the person's GUID; a row keyed by name has an
        // empty guid and gets empty strings. People with all three figures zero are dropped, and
        // the rest are ordered by accrued amount, largest first. The trailing EmployeeRow fields
        // are left empty or 0.
        return agg.Values
            .Where(a => a.acc != 0 || a.pay != 0 || a.bal != 0)
            .Select(a => new EmployeeRow(a.guid, a.name,
                pos.TryGetValue(a.guid, out var p) ? p.position : "",
                pos.TryGetValue(a.guid, out var p2) ? p2.dept : "",
                a.acc, a.pay, a.bal, "", "", "", "", "", "", 0))
            .OrderByDescending(r => r.accrued).ToList();
    }

    /// <summary>
    /// Maps a GUID to the latest position and department, taken from the register slice at the end
    /// of on's day. Any failure stops the work and returns whatever has been mapped so far. When
    /// the register or the employee dimension is absent, the map is empty.
    /// </summary>
    private Dictionary<string, (string position, string dept)> QueryPositions(
        object conn, DateTime on)
    {
        var map = new Dictionary<string, (string position, string dept)>();
        object? md;
        string? empDim, posRes, deptRes;
        object sel;
        try
        {
            md = Meth(Prop(conn, "Метаданные"), "НайтиПоПолномуИмени", "РегистрСведений.РаботникиОрганизаций");
            if (md is null) return map;
            // Dimensions and resources are searched together, so each field may be either.
            var names = MetaNames(md, "Измерения").Concat(MetaNames(md, "Ресурсы")).ToList();
            // The employee dimension must be named exactly Сотрудник or Работник. Position and
            // department take the first name that starts with the given stem.
            empDim = names.FirstOrDefault(n => n == "Сотрудник" || n == "Работник");
            posRes = names.FirstOrDefault(n => n.StartsWith("Должность"));
            deptRes = names.FirstOrDefault(n => n.StartsWith("Подразделение"));
            if (empDim is null) return map;
            // физлицо сотрудника — реквизит справочника СотрудникиОрганизаций,
            // имя реквизита различается в конфигурациях
            var fizAttr = new[] { "ФизЛицо", "Физлицо", "ФизическоеЛицо" }
                .FirstOrDefault(a => HasAttr(conn, "Справочник.СотрудникиОрганизаций", a));
            // Without a physical-person attribute, the Ф column repeats the employee reference.
            // Without position or department fields, an empty literal takes their place.
            var q = $@"
ВЫБРАТЬ Т.{empDim} КАК С, {(fizAttr != null ? $"Т.{empDim}.{fizAttr}" : $"Т.{empDim}")} КАК Ф,
  {(posRes != null ? $"ПРЕДСТАВЛЕНИЕ(Т.{posRes})" : "\"\"")} КАК Должн,
  {(deptRes != null ? $"ПРЕДСТАВЛЕНИЕ(Т.{deptRes})" : "\"\"")} КАК Подр
ИЗ {"РегистрСведений.РаботникиОрганизаций"}.СрезПоследних(&На) КАК Т";
            // The slice is taken at the last second of on's day.
            sel = Q(conn, q, ("На", Eod(on)));
            while (Next(sel))
            {
                // Both GUIDs map to the same pair. A GUID seen in several slice rows keeps the
                // last row's values.
                var p = (position: S(Prop(sel, "Должн")), dept: S(Prop(sel, "Подр")));
                // в карту — и ссылка сотрудника, и его физлицо
                foreach (var key in new[] { RefGuid(conn, Prop(sel, "С")), RefGuid(conn, Prop(sel, "Ф")) })
                    if (key.Length > 0) map[key] = p;
            }
        }
        catch { }
        return map;
    }

    /// <summary>Начисления/выплаты по 6710 помесячно за последние N месяцев до
    /// <paramref name="to"/> включительно для физлица по GUID или наименованию.</summary>
    private List<EmpMonthRow> QueryEmployeeMonths(object conn, DateTime to, string phys, int months)
    {
        // The window starts on the first day of to's month, moved back months−1 months. With
        // months 6, the window covers to's month and the five months before it.
        var from = new DateTime(to.Year, to.Month, 1).AddMonths(-(months - 1));
        // физлицо ищется в ФизическиеЛица, затем в СотрудникиОрганизаций — что есть в конфигурации
        var physCatalogs = new[] { "ФизическиеЛица", "СотрудникиОрганизаций" }
            .Where(c => HasMeta(conn, "Справочник." + c)).ToArray();
        // Catalogs are tried in order. One where the person is not found is skipped, and the first
        // catalog giving at least one month wins.
        foreach (var cat in physCatalogs)
        {
            object physRef;
            try { physRef = FindRef(conn, cat, phys, null); } catch { continue; }
            // Monthly periodicity, the salary-account condition and Субконто1 = &Физ restrict the
            // table to this person, one row per month.
            var sel = Q(conn, $@"
ВЫБРАТЬ Т.Период КАК Период, Т.СуммаОборотКт КАК Начислено, Т.СуммаОборотДт КАК Выплачено,
  Т.СуммаКонечныйОстатокКт КАК ОстКт, Т.СуммаКонечныйОстатокДт КАК ОстДт
ИЗ РегистрБухгалтерии.Хозрасчетный.ОстаткиИОбороты(&Н, &К, Месяц, , {Acc("Счет.Код", SalaryAccount)}, , Субконто1 = &Физ) КАК Т
УПОРЯДОЧИТЬ ПО Т.Период",
                ("Н", from), ("К", Eod(to)), ("Физ", physRef));
            var byMonth = new SortedDictionary<string, (double a, double p, double b)>();
            while (Next(sel))
            {
                // Rows are keyed by yyyy-MM. That fixed-width format sorts chronologically in the
                // SortedDictionary, and rows of the same month are summed.
                var key = Convert.ToDateTime(Prop(sel, "Период")).ToString("yyyy-MM");
                byMonth.TryGetValue(key, out var acc);
                byMonth[key] = (acc.a + D(Prop(sel, "Начислено")), acc.p + D(Prop(sel, "Выплачено")),
                    acc.b + D(Prop(sel, "ОстКт")) - D(Prop(sel, "ОстДт")));
            }
            var list = byMonth.Select(kv => new EmpMonthRow(kv.Key, kv.Value.a, kv.Value.p, kv.Value.b)).ToList();
            if (list.Count > 0) return list;
        }
        // When no catalog matched or none produced rows, the result is an empty list, which
        // serializes as [].
        return new List<EmpMonthRow>();
    }

    /// <summary>Возраст задолженности: сальдо расчётов с контрагентами (args.accounts,
    /// дефолт 40/43) на дату <paramref name="on"/> и на 30/60/90 дней раньше;
    /// side=credit — со сменой знака.</summary>
    private List<AgingRow> QueryAging(object conn, DateTime on, IReadOnlyDictionary<string, string>? args = null)
    {
        // Accounts default to DebtorAccounts. side is matched case-insensitively; any value other
        // than credit keeps the sign.
        var accounts = AccountsArg(args, DebtorAccounts);
        // side=credit — задолженность в пользу контрагента: знак сальдо перевёрнут
        var credit = args != null && args.TryGetValue("side", out var side)
            && side.Equals("credit", StringComparison.OrdinalIgnoreCase);
        // Four snapshots: index d is the balance at the end of the day 30·d days before on, so d =
        // 0, 1, 2 and 3 give on and 30, 60 and 90 days earlier.
        var buckets = new Dictionary<string, double>[4];
        // Name and INN come from the first snapshot in which a key appears.
        var meta = new Dictionary<string, (string guid, string name, string inn)>();
        for (var d = 0; d < 4; d++)
        {
            buckets[d] = new Dictionary<string, double>();
            // Balances-only virtual table at one moment, with the account condition inlined by Acc
            // and only counterparty subconto kept.
            var sel = Q(conn, @"
ВЫБРАТЬ Т.Субконто1 КАК Кп, ПРЕДСТАВЛЕНИЕ(Т.Субконто1) КАК Имя, Т.Субконто1.ИНН КАК ИНН,
  Т.СуммаОстатокДт КАК Дт, Т.СуммаОстатокКт КАК Кт
ИЗ РегистрБухгалтерии.Хозрасчетный.Остатки(&На, " + Acc("Счет.Код", accounts) + @") КАК Т
ГДЕ Т.Субконто1 ССЫЛКА Справочник.Контрагенты",
                ("На", Eod(on.AddDays(-30 * d))));
            while (Next(sel))
            {
                var guid = RefGuid(conn, Prop(sel, "Кп"));
                var nm = S(Prop(sel, "Имя"));
                var key = guid.Length > 0 ? guid : nm;
                // Net balance is Dt minus Kt, negated for side=credit: Dt 0 and Kt 400 give −400,
                // or 400 with side=credit. Rows of one key within a snapshot are added together.
                var b = D(Prop(sel, "Дт")) - D(Prop(sel, "Кт"));
                buckets[d][key] = buckets[d].GetValueOrDefault(key) + (credit ? -b : b);
                if (!meta.ContainsKey(key))
                    meta[key] = (guid, nm, S(Prop(sel, "ИНН")));
            }
        }
        // Every key seen in any snapshot gives one row, with 0 where a snapshot lacks it. Rows
        // that are zero in all four snapshots are dropped, and the rest are ordered by current
        // balance, largest first.
        return meta
            .Select(kv => new AgingRow(kv.Value.guid, kv.Value.name, kv.Value.inn,
                buckets[0].GetValueOrDefault(kv.Key), buckets[1].GetValueOrDefault(kv.Key),
                buckets[2].GetValueOrDefault(kv.Key), buckets[3].GetValueOrDefault(kv.Key)))
            .Where(r => r.bal0 != 0 || r.bal30 != 0 || r.bal60 != 0 || r.bal90 != 0)
            .OrderByDescending(r => r.bal0).ToList();
    }

    /// <summary>Справочник Контрагенты: GUID, наименование, ИНН.</summary>
    private List<CpRow> QueryCounterparties(object conn)
    {
        // без групп; если в справочнике нет ЭтоГруппа — запрос без фильтра
        object sel;
        // Any failure of the first query, whatever its cause, switches to the unfiltered query.
        try
        {
            sel = Q(conn, @"ВЫБРАТЬ К.Ссылка КАК Ссылка, К.Наименование КАК Имя, К.ИНН КАК ИНН
ИЗ Справочник.Контрагенты КАК К
ГДЕ НЕ К.ЭтоГруппа
УПОРЯДОЧИТЬ ПО К.Наименование");
        }
        catch
        {
            sel = Q(conn, @"ВЫБРАТЬ К.Ссылка КАК Ссылка, К.Наименование КАК Имя, К.ИНН КАК ИНН
ИЗ Справочник.Контрагенты КАК К
УПОРЯДОЧИТЬ ПО К.Наименование");
        }
        var list = new List<CpRow>();
        // Rows keep the order by name. The GUID is empty when it cannot be read.
        while (Next(sel))
            list.Add(new CpRow(RefGuid(conn, Prop(sel, "Ссылка")),
                S(Prop(sel, "Имя")), S(Prop(sel, "ИНН"))));
        return list;
    }

    /// <summary>Денежные счета помесячно за N месяцев до <paramref name="to"/>:
    /// обороты и конечный остаток; пустые месяцы — с остатком предыдущего.</summary>
    private List<MonthCashRow> QueryMonthlySeries(object conn, DateTime to, int months)
    {
        // Same window as in QueryEmployeeMonths: the first of to's month, moved back months−1
        // months.
        var from = new DateTime(to.Year, to.Month, 1).AddMonths(-(months - 1));
        var sel = Q(conn, $@"
ВЫБРАТЬ Т.Период КАК Период, Т.СуммаОборотДт КАК Дт, Т.СуммаОборотКт КАК Кт,
  Т.СуммаКонечныйОстатокДт КАК КонДт, Т.СуммаКонечныйОстатокКт КАК КонКт
ИЗ РегистрБухгалтерии.Хозрасчетный.ОстаткиИОбороты(&Н, &К, Месяц, , {Acc("Счет.Код", MoneyAccounts)}) КАК Т
УПОРЯДОЧИТЬ ПО Т.Период",
            ("Н", from), ("К", Eod(to)));
        // The net closing balance per month is Dt minus Kt, summed over that month's rows.
        var byPeriod = new SortedDictionary<string, (double dt, double kt, double bal)>();
        while (Next(sel))
        {
            var key = Convert.ToDateTime(Prop(sel, "Период")).ToString("yyyy-MM");
            byPeriod.TryGetValue(key, out var acc);
            byPeriod[key] = (acc.dt + D(Prop(sel, "Дт")), acc.kt + D(Prop(sel, "Кт")),
                acc.bal + D(Prop(sel, "КонДт")) - D(Prop(sel, "КонКт")));
        }
        var rows = new List<MonthCashRow>();
        // Balance carried into months that have no rows. Before the first month with data it stays
        // 0.
        var carry = 0d;
        // Steps month by month from the start of the window. Since from is a first of month and to
        // falls in its own month, the last step is to's month, giving exactly months rows.
        // Example: months 3 gives three rows; if only the first has data, the other two repeat its
        // balance with zero turnovers.
        for (var d = from; d <= to; d = d.AddMonths(1))
        {
            var key = d.ToString("yyyy-MM");
            if (byPeriod.TryGetValue(key, out var v))
            {
                carry = v.bal;
                rows.Add(new MonthCashRow(key, v.dt, v.kt, v.bal));
            }
            else rows.Add(new MonthCashRow(key, 0, 0, carry));
        }
        return rows;
    }

    /// <summary>Документы по расчётам в периоде (дебет/кредит 40/43/60/63): сумма по
    /// (документ, счёт); счёт — сторона контрагента; 40/43 — sale, иначе purchase.</summary>
    private List<SettleDocRow> QuerySettleDocs(object conn, DateTime from, DateTime to)
    {
        // Every entry that touches a settlement account on either side during the period.
        var sel = Q(conn, $@"
ВЫБРАТЬ
  Т.Период КАК Дата, ПРЕДСТАВЛЕНИЕ(Т.Регистратор) КАК Док, Т.Регистратор.Номер КАК Номер,
  Т.СчетДт.Код КАК СчетДт, Т.СчетКт.Код КАК СчетКт,
  ПРЕДСТАВЛЕНИЕ(Т.СубконтоДт1) КАК КпДт, Т.СубконтоДт1.ИНН КАК ИННДт,
  ПРЕДСТАВЛЕНИЕ(Т.СубконтоКт1) КАК КпКт, Т.СубконтоКт1.ИНН КАК ИННКт,
  Т.Сумма КАК Сумма
ИЗ РегистрБухгалтерии.Хозрасчетный.ДвиженияССубконто(&Н, &К,
  {Acc("СчетДт.Код", SettleAccounts)} ИЛИ {Acc("СчетКт.Код", SettleAccounts)}) КАК Т
УПОРЯДОЧИТЬ ПО Т.Период",
            ("Н", from), ("К", Eod(to)));
        var agg = new Dictionary<(string docKey, string account), SettleDocRow>();
        while (Next(sel))
        {
            var accDt = S(Prop(sel, "СчетДт"));
            // When the debit code starts with a settlement prefix, the debit side is the
            // counterparty side. Otherwise the credit side supplies account, name and INN.
            var debtor = SettleAccounts.Any(p => accDt.StartsWith(p));
            var acc = debtor ? accDt : S(Prop(sel, "СчетКт"));
            var docKey = S(Prop(sel, "Док"));
            // The key is the document presentation plus the account, so one document posting to
            // two settlement accounts gives two rows.
            var key = (docKey, acc);
            var sum = D(Prop(sel, "Сумма"));
            // Later entries only add their amount. Date, number, name and INN come from the first
            // entry of the key.
            if (agg.TryGetValue(key, out var cur))
                agg[key] = cur with { total = cur.total + sum };
            else
            {
                var (type, num) = SplitDoc(docKey, S(Prop(sel, "Номер")));
                // Example: account 4010 starts with 40 and gives "sale"; 6010 gives "purchase".
                var side = DebtorAccounts.Any(p => acc.StartsWith(p)) ? "sale" : "purchase";
                agg[key] = new SettleDocRow(
                    Convert.ToDateTime(Prop(sel, "Дата")).ToString("yyyy-MM-dd"),
                    type, num, S(Prop(sel, debtor ? "ИННДт" : "ИННКт")),
                    S(Prop(sel, debtor ? "КпДт" : "КпКт")), acc, sum, side);
            }
        }
        // Ordered by date string, then by number string. yyyy-MM-dd sorts chronologically, while
        // numbers compare as text.
        return agg.Values.OrderBy(r => r.date).ThenBy(r => r.docNum).ToList();
    }

    /// <summary>Все проводки за период; контрагент — из субконто Дт1 или Кт1.</summary>
    private List<AuditEntryRow> QueryAuditEntries(object conn, DateTime from, DateTime to)
    {
        // Without an account condition, the movements table returns every entry of the period. Кп
        // takes the first debit subconto when it is a counterparty, else the first credit one,
        // else NULL.
        var sel = Q(conn, @"
ВЫБРАТЬ
  Т.Период КАК Дата, ПРЕДСТАВЛЕНИЕ(Т.Регистратор) КАК Док, Т.Регистратор.Номер КАК Номер,
  Т.СчетДт.Код КАК СчетДт, Т.СчетКт.Код КАК СчетКт, Т.Сумма КАК Сумма,
  ВЫБОР КОГДА Т.СубконтоДт1 ССЫЛКА Справочник.Контрагенты ТОГДА Т.СубконтоДт1
        КОГДА Т.СубконтоКт1 ССЫЛКА Справочник.Контрагенты ТОГДА Т.СубконтоКт1
  КОНЕЦ КАК Кп
ИЗ РегистрБухгалтерии.Хозрасчетный.ДвиженияССубконто(&Н, &К) КАК Т
УПОРЯДОЧИТЬ ПО Т.Период",
            ("Н", from), ("К", Eod(to)));
        var rows = new List<AuditEntryRow>();
        while (Next(sel))
        {
            var (type, num) = SplitDoc(S(Prop(sel, "Док")), S(Prop(sel, "Номер")));
            // An entry without a counterparty gets an empty GUID, since RefGuid returns "" for
            // null and for any failed call.
            rows.Add(new AuditEntryRow(Convert.ToDateTime(Prop(sel, "Дата")).ToString("yyyy-MM-dd"),
                type, num, D(Prop(sel, "Сумма")), S(Prop(sel, "СчетДт")), S(Prop(sel, "СчетКт")),
                RefGuid(conn, Prop(sel, "Кп"))));
        }
        return rows;
    }

    /// <summary>Основные средства на дату: стоимость (01), амортизация (02) и остаточная
    /// стоимость по объектам ОС.</summary>
    private List<FixedAssetRow> QueryFixedAssets(object conn, DateTime on)
    {
        // Reads balances on accounts starting with 01 or 02, with off-balance accounts excluded.
        // ЭтоОС and ИнвНомер are filled only when the first subconto is a fixed-asset reference.
        var sel = Q(conn, @"
ВЫБРАТЬ
  Т.Субконто1 КАК ОС, ПРЕДСТАВЛЕНИЕ(Т.Субконто1) КАК Имя, Т.Счет.Код КАК Счет,
  ВЫБОР КОГДА Т.Субконто1 ССЫЛКА Справочник.ОсновныеСредства ТОГДА ИСТИНА ИНАЧЕ ЛОЖЬ КОНЕЦ КАК ЭтоОС,
  ВЫБОР КОГДА Т.Субконто1 ССЫЛКА Справочник.ОсновныеСредства ТОГДА Т.Субконто1.Код ИНАЧЕ NULL КОНЕЦ КАК ИнвНомер,
  Т.СуммаОстатокДт КАК Дт, Т.СуммаОстатокКт КАК Кт
ИЗ РегистрБухгалтерии.Хозрасчетный.Остатки(&На,
  (Счет.Код ПОДОБНО ""01%"" ИЛИ Счет.Код ПОДОБНО ""02%"") И НЕ Счет.Забалансовый) КАК Т",
            ("На", Eod(on)));
        var cost = new Dictionary<string, double>();
        var depr = new Dictionary<string, double>();
        var meta = new Dictionary<string, (string name, string inv)>();
        while (Next(sel))
        {
            var acc = S(Prop(sel, "Счет"));
            if (!System.Text.RegularExpressions.Regex.IsMatch(acc, @"^\d{4}")) continue; // только субсчета
            // Rows whose subconto is not a fixed asset get an empty GUID and are pooled under the
            // key "".
            var guid = B(Prop(sel, "ЭтоОС")) ? RefGuid(conn, Prop(sel, "ОС")) : "";
            if (guid.Length > 0 && !meta.ContainsKey(guid))
                meta[guid] = (S(Prop(sel, "Имя")), S(Prop(sel, "ИнвНомер")).Trim());
            // An account starting with 01 adds its Dt−Kt as cost; any other row, i.e. 02, adds
            // Kt−Dt as depreciation. So a credit balance of 300 on 02 reads as depreciation 300.
            var bal = D(Prop(sel, "Дт")) - D(Prop(sel, "Кт"));
            if (acc.StartsWith("01")) cost[guid] = cost.GetValueOrDefault(guid) + bal;
            else depr[guid] = depr.GetValueOrDefault(guid) - bal;
        }
        var rows = new List<FixedAssetRow>();
        // Keys come from both maps, so an asset with only cost or only depreciation still appears.
        foreach (var key in cost.Keys.Union(depr.Keys))
        {
            var c = cost.GetValueOrDefault(key);
            var d = depr.GetValueOrDefault(key);
            if (c == 0 && d == 0) continue;
            // The pooled "" key, and any key without metadata, is labelled "Без объекта ОС".
            // Residual is cost minus depreciation: cost 1000 and depreciation 300 give 700.
            var (name, inv) = key.Length > 0 && meta.TryGetValue(key, out var m)
                ? m : ("Без объекта ОС", "");
            rows.Add(new FixedAssetRow(key, name, inv, c, d, c - d));
        }
        // Ordered by cost, largest first.
        return rows.OrderByDescending(r => r.cost).ToList();
    }

    /// <summary>Организация (наименование, ИНН, адрес) и ответственные лица на дату —
    /// руководитель и бухгалтер из РегистрСведений.ОтветственныеЛицаОрганизаций.СрезПоследних.</summary>
    private OrgSignersInfo QueryOrgSigners(object conn, DateTime on)
    {
        // The full name is used when the catalog has that attribute. INN becomes an empty literal
        // when the attribute is absent.
        var nameExpr = HasAttr(conn, "Справочник.Организации", "НаименованиеПолное")
            ? "О.НаименованиеПолное" : "О.Наименование";
        var innExpr = HasAttr(conn, "Справочник.Организации", "ИНН") ? "О.ИНН" : "\"\"";
        // Only the first organization by code is used. With no organizations every field stays
        // empty and the address lookup is skipped.
        var org = Q(conn, $@"ВЫБРАТЬ ПЕРВЫЕ 1 О.Ссылка КАК Ссылка, {nameExpr} КАК Имя, {innExpr} КАК ИНН
ИЗ Справочник.Организации КАК О
УПОРЯДОЧИТЬ ПО О.Код");
        string legalName = "", innField = "", address = "";
        object? orgRef = null;
        if (Next(org))
        {
            legalName = S(Prop(org, "Имя"));
            innField = S(Prop(org, "ИНН"));
            orgRef = Prop(org, "Ссылка");
        }
        if (orgRef is not null)
        {
            // адрес — из табличной части КонтактнаяИнформация или из регистра,
            // смотря что есть в конфигурации
            foreach (var src in new[]
            {
                @"ВЫБРАТЬ ПЕРВЫЕ 1 КИ.Представление КАК П
ИЗ Справочник.Организации.КонтактнаяИнформация КАК КИ
ГДЕ КИ.Ссылка = &Орг И КИ.Тип = ЗНАЧЕНИЕ(Перечисление.ТипыКонтактнойИнформации.Адрес)",
                @"ВЫБРАТЬ ПЕРВЫЕ 1 КИ.Представление КАК П
ИЗ РегистрСведений.КонтактнаяИнформация КАК КИ
ГДЕ КИ.Объект = &Орг И КИ.Тип = ЗНАЧЕНИЕ(Перечисление.ТипыКонтактнойИнформации.Адрес)",
            })
            {
                // Each source is tried in order. One that fails or returns no row moves on to the
                // next; the first row found sets the address and stops the loop.
                try
                {
                    var adr = Q(conn, src, ("Орг", orgRef));
                    if (Next(adr)) { address = S(Prop(adr, "П")); break; }
                }
                catch { }
            }
        }
        var boss = new SignerInfo("", "");
        var acct = new SignerInfo("", "");
        // If the responsible-persons query fails, both signers stay empty.
        try
        {
            var sel = Q(conn, @"ВЫБРАТЬ ПРЕДСТАВЛЕНИЕ(Т.ОтветственноеЛицо) КАК Роль,
  ПРЕДСТАВЛЕНИЕ(Т.ФизическоеЛицо) КАК Имя, ПРЕДСТАВЛЕНИЕ(Т.Должность) КАК Должн
ИЗ РегистрСведений.ОтветственныеЛицаОрганизаций.СрезПоследних(&На) КАК Т",
                ("На", Eod(on)));
            while (Next(sel))
            {
                // Roles are matched by lowercased substrings of their presentation. When several
                // rows match the same role, the last row read wins.
                var role = S(Prop(sel, "Роль")).ToLowerInvariant();
                var info = new SignerInfo(S(Prop(sel, "Имя")), S(Prop(sel, "Должн")));
                if (role.Contains("руковод") || role.Contains("директор")) boss = info;
                else if (role.Contains("бухгалтер")) acct = info;
            }
        }
        catch { }
        return new OrgSignersInfo(legalName, innField, address, boss, acct);
    }

    /// <summary>Количество элементов основных справочников: имя → количество
    /// (−1 = справочника нет в конфигурации).</summary>
    private Dictionary<string, long> QueryCatalogs(object conn)
    {
        // JSON key paired with catalog name. Each catalog is counted on its own, so one failure
        // does not affect the others.
        var targets = new[]
        {
            (key: "counterparties", cat: "Контрагенты"),
            (key: "nomenclature", cat: "Номенклатура"),
            (key: "contracts", cat: "ДоговорыКонтрагентов"),
            (key: "organizations", cat: "Организации"),
            (key: "warehouses", cat: "Склады"),
        };
        var result = new Dictionary<string, long>();
        foreach (var (key, cat) in targets)
        {
            try
            {
                var sel = Q(conn, $"ВЫБРАТЬ КОЛИЧЕСТВО(*) КАК Ч ИЗ Справочник.{cat}");
                // A query with no row gives 0. Since the query has no filter, group elements are
                // counted as well.
                result[key] = Next(sel) ? Convert.ToInt64(Prop(sel, "Ч") ?? 0L) : 0L;
            }
            catch { result[key] = -1; }
        }
        return result;
    }

    private static double D(object? v) => v is null || v is DBNull ? 0 : Convert.ToDouble(v);

    /// <summary>
    /// Trial balance of the whole accounting register for the period: one row per returned account,
    /// in code order, with that account's currency lines from QueryOsvCurrency attached.
    /// </summary>
    private List<OsvRow> QueryOsv(object conn, DateTime from, DateTime to)
    {
        var q = Meth(conn, "NewObject", "Запрос")!;
        SetP(q, "Текст", @"
ВЫБРАТЬ
  Т.Счет.Код КАК Код, Т.Счет.Наименование КАК Наименование,
  Т.Счет.Забалансовый КАК Забалансовый,
  Т.СуммаНачальныйОстатокДт КАК НачДт, Т.СуммаНачальныйОстатокКт КАК НачКт,
  Т.СуммаОборотДт КАК ОборотДт, Т.СуммаОборотКт КАК ОборотКт,
  Т.СуммаКонечныйОстатокДт КАК КонДт, Т.СуммаКонечныйОстатокКт КАК КонКт
ИЗ РегистрБухгалтерии.Хозрасчетный.ОстаткиИОбороты(&Н, &К) КАК Т
УПОРЯДОЧИТЬ ПО Код");
        Meth(q, "УстановитьПараметр", "Н", from);
        // Same end-of-day upper bound as Eod.
        Meth(q, "УстановитьПараметр", "К", to.Date.AddDays(1).AddSeconds(-1));
        var sel = Meth(Meth(q, "Выполнить")!, "Выбрать")!;
        // валютные обороты по коду счёта → в строку оборотки
        var cur = QueryOsvCurrency(conn, from, to);
        var rows = new List<OsvRow>();
        while (Convert.ToBoolean(Meth(sel, "Следующий")))
        {
            var code = Prop(sel, "Код")?.ToString() ?? "";
            // cl stays null for an account with no currency lines, so OsvRow gets null rather than
            // an empty list.
            cur.TryGetValue(code, out var cl);
            rows.Add(new OsvRow(
                code,
                Prop(sel, "Наименование")?.ToString() ?? "",
                D(Prop(sel, "НачДт")), D(Prop(sel, "НачКт")),
                D(Prop(sel, "ОборотДт")), D(Prop(sel, "ОборотКт")),
                D(Prop(sel, "КонДт")), D(Prop(sel, "КонКт")),
                B(Prop(sel, "Забалансовый")),
                cl));
        }
        return rows;
    }

    /// <summary>Валютные обороты/остатки по счетам в разрезе валют (без национальной
    /// валюты и нулевых строк); если база их не поддерживает — пустая карта.</summary>
    private Dictionary<string, List<OsvCurLine>> QueryOsvCurrency(object conn, DateTime from, DateTime to)
    {
        // Map from account code to its currency lines, in query order (code, then currency name).
        var result = new Dictionary<string, List<OsvCurLine>>();
        try // базы без валютного учёта
        {
        var q = Meth(conn, "NewObject", "Запрос")!;
        // Amounts are summed per account code and currency name. Rows with an empty currency
        // reference are excluded in the query itself.
        SetP(q, "Текст", @"
ВЫБРАТЬ
  Т.Счет.Код КАК Код, Т.Валюта.Наименование КАК Валюта,
  СУММА(Т.ВалютнаяСуммаНачальныйОстатокДт) КАК НачДт, СУММА(Т.ВалютнаяСуммаНачальныйОстатокКт) КАК НачКт,
  СУММА(Т.ВалютнаяСуммаОборотДт) КАК ОбДт, СУММА(Т.ВалютнаяСуммаОборотКт) КАК ОбКт,
  СУММА(Т.ВалютнаяСуммаКонечныйОстатокДт) КАК КонДт, СУММА(Т.ВалютнаяСуммаКонечныйОстатокКт) КАК КонКт
ИЗ РегистрБухгалтерии.Хозрасчетный.ОстаткиИОбороты(&Н, &К) КАК Т
ГДЕ Т.Валюта <> ЗНАЧЕНИЕ(Справочник.Валюты.ПустаяСсылка)
СГРУППИРОВАТЬ ПО Т.Счет.Код, Т.Валюта.Наименование
УПОРЯДОЧИТЬ ПО Код, Валюта");
        Meth(q, "УстановитьПараметр", "Н", from);
        Meth(q, "УстановитьПараметр", "К", to.Date.AddDays(1).AddSeconds(-1));
        var sel = Meth(Meth(q, "Выполнить")!, "Выбрать")!;
        while (Convert.ToBoolean(Meth(sel, "Следующий")))
        {
            var code = Prop(sel, "Код")?.ToString() ?? "";
            var cur = Prop(sel, "Валюта")?.ToString() ?? "";
            // Rows with an empty code or currency name are skipped.
            if (code.Length == 0 || cur.Length == 0) continue;
            // национальная валюта (сум) — не валютная строка
            if (System.Text.RegularExpressions.Regex.IsMatch(cur,
                    "сум|so'?m|uzs", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
            var l = new OsvCurLine(cur,
                D(Prop(sel, "НачДт")), D(Prop(sel, "НачКт")),
                D(Prop(sel, "ОбДт")), D(Prop(sel, "ОбКт")),
                D(Prop(sel, "КонДт")), D(Prop(sel, "КонКт")));
            // Lines with all six figures zero are dropped, so an account can end up with no entry
            // in the map.
            if (l.openDr == 0 && l.openCr == 0 && l.turnDr == 0 && l.turnCr == 0
                && l.closeDr == 0 && l.closeCr == 0) continue;
            if (!result.TryGetValue(code, out var list)) { list = new(); result[code] = list; }
            list.Add(l);
        }
        }
        catch { /* валютный учёт не поддержан базой — возвратим пустую карту */ }
        return result;
    }

    /// <summary>
    /// Account balances at the end of on's day: one row per account in code order, with Dt and Kt
    /// kept separate.
    /// </summary>
    private List<BalRow> QueryBalances(object conn, DateTime on)
    {
        var q = Meth(conn, "NewObject", "Запрос")!;
        SetP(q, "Текст", @"
ВЫБРАТЬ Т.Счет.Код КАК Код, Т.Счет.Наименование КАК Наименование,
  Т.СуммаОстатокДт КАК Дт, Т.СуммаОстатокКт КАК Кт
ИЗ РегистрБухгалтерии.Хозрасчетный.Остатки(&На) КАК Т
УПОРЯДОЧИТЬ ПО Код");
        Meth(q, "УстановитьПараметр", "На", on.Date.AddDays(1).AddSeconds(-1));
        var sel = Meth(Meth(q, "Выполнить")!, "Выбрать")!;
        var rows = new List<BalRow>();
        while (Convert.ToBoolean(Meth(sel, "Следующий")))
        {
            rows.Add(new BalRow(
                Prop(sel, "Код")?.ToString() ?? "",
                Prop(sel, "Наименование")?.ToString() ?? "",
                D(Prop(sel, "Дт")), D(Prop(sel, "Кт"))));
        }
        return rows;
    }

    /// <summary>План счетов Хозрасчетный: код, наименование, вид
    /// (0 — активный, 1 — пассивный, 2 — активно-пассивный), забалансовый.</summary>
    private List<ChartAccRow> QueryChartAccounts(object conn)
    {
        // Вид is mapped to 0, 1 or 2 in the query; any kind other than active or passive becomes
        // 2.
        var sel = Q(conn, @"
ВЫБРАТЬ П.Код КАК Код, П.Наименование КАК Наименование, П.Забалансовый КАК Забаланс,
  ВЫБОР
    КОГДА П.Вид = ЗНАЧЕНИЕ(ВидСчета.Активный) ТОГДА 0
    КОГДА П.Вид = ЗНАЧЕНИЕ(ВидСчета.Пассивный) ТОГДА 1
    ИНАЧЕ 2
  КОНЕЦ КАК Вид
ИЗ ПланСчетов.Хозрасчетный КАК П
УПОРЯДОЧИТЬ ПО Код");
        var rows = new List<ChartAccRow>();
        // A null Забаланс reads as false.
        while (Next(sel))
            rows.Add(new ChartAccRow(S(Prop(sel, "Код")), S(Prop(sel, "Наименование")),
                (int)D(Prop(sel, "Вид")), Convert.ToBoolean(Prop(sel, "Забаланс") ?? false)));
        return rows;
    }

    /// <summary>Количество проведённых инвентаризаций товаров за период;
    /// −1 — документа нет в конфигурации или запрос не выполнился.</summary>
    private InvCountRow QueryInventoryCount(object conn, DateTime from, DateTime to)
    {
        try
        {
            // The bounds are the start of from's day and the last second of to's day.
            var sel = Q(conn, @"
ВЫБРАТЬ КОЛИЧЕСТВО(*) КАК Н ИЗ Документ.ИнвентаризацияТоваровНаСкладе КАК Д
ГДЕ Д.Проведен И Д.Дата МЕЖДУ &С И &По",
                ("С", from.Date), ("По", to.Date.AddDays(1).AddSeconds(-1)));
            // With no row the count is 0; D also turns a null count into 0.
            return new InvCountRow(Next(sel) ? (int)D(Prop(sel, "Н")) : 0);
        }
        catch
        {
            return new InvCountRow(-1);
        }
    }

    /// <summary>Остатки по счетам в разрезе валют на дату: код, наименование, валюта,
    /// валютный остаток (Дт−Кт), остаток в национальной валюте (Дт−Кт).</summary>
    private List<FxBalRow> QueryCurrencyBalances(object conn, DateTime on)
    {
        // Grouped by account and currency, with the nets computed in the query. Rows without a
        // currency are dropped below.
        var sel = Q(conn, @"
ВЫБРАТЬ
  Т.Счет.Код КАК Код, Т.Счет.Наименование КАК Наименование,
  Т.Валюта.Наименование КАК Валюта,
  СУММА(Т.ВалютнаяСуммаОстатокДт - Т.ВалютнаяСуммаОстатокКт) КАК ВалОст,
  СУММА(Т.СуммаОстатокДт - Т.СуммаОстатокКт) КАК СумОст
ИЗ РегистрБухгалтерии.Хозрасчетный.Остатки(&На) КАК Т
СГРУППИРОВАТЬ ПО Т.Счет, Т.Валюта
УПОРЯДОЧИТЬ ПО Код, Валюта",
            ("На", Eod(on)));
        var rows = new List<FxBalRow>();
        while (Next(sel))
        {
            var cur = S(Prop(sel, "Валюта"));
            var valAmt = D(Prop(sel, "ВалОст"));
            var sumAmt = D(Prop(sel, "СумОст"));
            if (string.IsNullOrEmpty(cur)) continue; // пустая валюта — не пара счёт×валюта
            if (valAmt == 0 && sumAmt == 0) continue; // валютные пары с нулевым остатком не передаем
            rows.Add(new FxBalRow(S(Prop(sel, "Код")), S(Prop(sel, "Наименование")), cur, valAmt, sumAmt));
        }
        return rows;
    }

    /// <summary>Денежные потоки: обороты по денежным счетам (50/51/52/53/55/57).</summary>
    private List<CashRow> QueryCashflow(object conn, DateTime from, DateTime to)
    {
        // Prefixes for this report only. QueryOsv runs in full, including its currency query, and
        // its rows are filtered here.
        var money = new[] { "50", "51", "52", "53", "55", "57" };
        // Balance is closing Dt minus Kt; turnovers stay separate.
        return QueryOsv(conn, from, to)
            .Where(r => money.Any(p => r.code.StartsWith(p)))
            .Select(r => new CashRow(r.code, r.name, r.closeDr - r.closeCr, r.turnDr, r.turnCr))
            .ToList();
    }

    /// <summary>Дебиторка/кредиторка по контрагентам (первое субконто) на дату.</summary>
    private List<DebtRow> QueryDebtors(object conn, DateTime on, string[] accounts)
    {
        // Account prefixes are passed as numbered parameters rather than inlined. Example:
        // {"40","43","48"} gives Счет.Код ПОДОБНО &П0 ИЛИ … ИЛИ Счет.Код ПОДОБНО &П2, with П0 =
        // "40%".
        var cond = string.Join(" ИЛИ ", accounts.Select((a, i) => $"Счет.Код ПОДОБНО &П{i}"));
        var q = Meth(conn, "NewObject", "Запрос")!;
        SetP(q, "Текст", @"
ВЫБРАТЬ
  ПРЕДСТАВЛЕНИЕ(Т.Субконто1) КАК Контрагент,
  Т.Субконто1.ИНН КАК ИНН,
  Т.Счет.Код КАК Счет,
  СУММА(Т.СуммаОстатокДт) КАК Дт,
  СУММА(Т.СуммаОстатокКт) КАК Кт
ИЗ РегистрБухгалтерии.Хозрасчетный.Остатки(&На, " + cond + @") КАК Т
СГРУППИРОВАТЬ ПО ПРЕДСТАВЛЕНИЕ(Т.Субконто1), Т.Субконто1.ИНН, Т.Счет.Код
УПОРЯДОЧИТЬ ПО Дт УБЫВ");
        // The balance moment is the end of on's day.
        Meth(q, "УстановитьПараметр", "На", on.Date.AddDays(1).AddSeconds(-1));
        for (var i = 0; i < accounts.Length; i++)
            Meth(q, "УстановитьПараметр", $"П{i}", accounts[i] + "%");
        var sel = Meth(Meth(q, "Выполнить")!, "Выбрать")!;

        // агрегат по контрагенту (имя, ИНН) с сальдо по каждому счёту
        var groups = new Dictionary<(string name, string inn), (double debit, double credit, Dictionary<string, double> byAccount)>();
        // Keys in the order first seen. The final sort is stable, so counterparties with equal
        // debit keep this order.
        var order = new List<(string, string)>();
        while (Convert.ToBoolean(Meth(sel, "Следующий")))
        {
            var d = D(Prop(sel, "Дт"));
            var c = D(Prop(sel, "Кт"));
            // Rows with both balances zero are skipped and do not create a group.
            if (d == 0 && c == 0) continue;
            // A null presentation becomes "—" and a null INN "". Counterparties are grouped by
            // name and INN, not by reference.
            var key = (name: Prop(sel, "Контрагент")?.ToString() ?? "—",
                       inn: Prop(sel, "ИНН")?.ToString() ?? "");
            // A new key starts with zero totals and its own per-account map, and is added to the
            // order list.
            if (!groups.TryGetValue(key, out var g)) { g = (0, 0, new Dictionary<string, double>(StringComparer.Ordinal)); order.Add(key); }
            var ac = Prop(sel, "Счет")?.ToString() ?? "";
            g.byAccount.TryGetValue(ac, out var prev);
            // The net Dt−Kt is accumulated per account. The map is shared by reference, so the
            // tuple written back keeps the update.
            g.byAccount[ac] = prev + (d - c);
            groups[key] = (g.debit + d, g.credit + c, g.byAccount);
        }
        var rows = new List<DebtRow>();
        foreach (var key in order)
        {
            var g = groups[key];
            // пары счёт→сальдо по убыванию модуля; нет ненулевых — null
            var accs = g.byAccount
                .Where(kv => kv.Value != 0)
                .OrderByDescending(kv => Math.Abs(kv.Value))
                .Select(kv => new DebtAccLine(kv.Key, kv.Value))
                .ToList();
            // balance is debit minus credit. The accounts list is null when every per-account net
            // is zero. Example: Dt 500 on 4010 and Kt 200 on 4310 give balance 300 and lines
            // (4010, 500), (4310, −200).
            rows.Add(new DebtRow(key.Item1, key.Item2, g.debit, g.credit, g.debit - g.credit, null, "",
                accs.Count > 0 ? accs : null));
        }
        // Ordered by total debit, largest first.
        return rows.OrderByDescending(r => r.debit).ToList();
    }
}
