using System.Globalization;
using System.Text.Json;
using static Tunnel.Tests.SampleBase;
using static Tunnel.Tests.SampleFolder;

namespace Tunnel.Tests;

/// <summary>
/// Учебная база в своей папке (одна на класс тестов) и прямой читатель .1CD к ней, как его строит программа.
/// Ответ рецепта сравнивается построчно: строка — значения полей через «|», вложенные списки — в [ ].
/// </summary>
public sealed class SampleFolder : IDisposable
{
    /// <summary>
    /// End is the day after To, and every check uses &lt; End, so postings at any time on To are
    /// counted.
    /// </summary>
    public static readonly DateTime From = new(2025, 2, 1), To = new(2025, 4, 30), End = To.AddDays(1);
    /// <summary>
    /// Every fixture instance gets a unique folder under the temp path, and Dispose removes it.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "tunnel-tests", Guid.NewGuid().ToString("N"));

    public SampleFolder()
    {
        Directory.CreateDirectory(Dir);
        SampleBase.Write(Dir);
    }

    internal static IOneCReader Reader(string dir) =>
        OneCReaderFactory.Create(new BridgeConfig { Kind = BaseKind.File, DirectRead = true, FilePath = dir });

    /// <summary>Рецепт за From–To; args — «ключ=значение».</summary>
    public bool Read(string recipe, out string json, params string[] args) =>
        Reader(Dir).ReadReport(recipe, From, To, args.ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1)), out json);

    public string Fail(string recipe, params string[] args)
    {
        Assert.False(Read(recipe, out var json, args));
        return json;
    }

    /// <summary>Строки ответа (поля props), упорядоченные.</summary>
    public string[] Rows(string recipe, string props, params string[] args)
    {
        Assert.True(Read(recipe, out var json, args), json);
        // Both sides are sorted ordinally, so the recipe's own row order does not matter.
        return Sorted(JsonDocument.Parse(json).RootElement.EnumerateArray().Select(r => string.Join("|", props.Split(',').Select(p => Str(r.GetProperty(p))))));
    }

    public static string[] Sorted(IEnumerable<string> rows) => rows.OrderBy(x => x, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Numbers go through double with "R" in the invariant culture, matching F for decimals, so
    /// 0.1m and a JSON 0.1 compare equal. Null becomes "", as F(null) does.
    /// </summary>
    private static string Str(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.GetDouble().ToString("R", CultureInfo.InvariantCulture),
        JsonValueKind.Null => "",
        JsonValueKind.True or JsonValueKind.False => v.GetBoolean().ToString(),
        JsonValueKind.Array => "[" + string.Join(";", v.EnumerateArray().Select(Str)) + "]",
        JsonValueKind.Object => string.Join(",", v.EnumerateObject().Select(p => Str(p.Value))),
        _ => v.GetString()!,
    };

    public static string F(object? v) => v switch
    {
        null => "",
        decimal d => ((double)d).ToString("R", CultureInfo.InvariantCulture),
        ValueTuple<decimal, decimal> t => F(t.Item1) + "|" + F(t.Item2),
        _ => v.ToString()!,
    };

    /// <summary>Ожидаемая строка; O — объект вложенного списка, A — сам список.</summary>
    public static string L(params object?[] v) => string.Join("|", v.Select(F));
    public static string O(params object?[] v) => string.Join(",", v.Select(F));
    /// <summary>
    /// An empty list gives null, which F renders as "". This matches a JSON null; an empty JSON
    /// array would give "[]" and fail.
    /// </summary>
    public static string? A(IEnumerable<string> items) => items.Any() ? "[" + string.Join(";", items) + "]" : null;

    // Ожидаемые цифры — из сторон проводок (Legs): до End, с сальдо до From и оборотами за период.
    public static IEnumerable<Leg> On(params string[] prefixes) => Legs().Where(l => l.Date < End && prefixes.Any(l.Acc.Code.StartsWith));
    public static bool In(DateTime d) => d >= From && d < End;
    public static decimal Open(IEnumerable<Leg> g) => g.Where(l => l.Date < From).Sum(l => l.Sum);
    public static decimal Dt(IEnumerable<Leg> g) => g.Where(l => In(l.Date) && l.Debit).Sum(l => l.Sum);
    /// <summary>
    /// Credit legs carry negative sums, so the sign is flipped: a credit of 100 is stored as −100
    /// and Ct returns 100.
    /// </summary>
    public static decimal Ct(IEnumerable<Leg> g) => -g.Where(l => In(l.Date) && !l.Debit).Sum(l => l.Sum);
    /// <summary>
    /// Net covers every leg before End, which makes it the closing balance.
    /// </summary>
    public static decimal Net(IEnumerable<Leg> g) => g.Sum(l => l.Sum);
    public static bool Moved(IEnumerable<Leg> g) => Open(g) != 0 || Dt(g) != 0 || Ct(g) != 0;
    /// <summary>Сальдо в колонки Дт/Кт по виду счёта: 0 — в Дт, 1 — в Кт, 2 — по знаку.</summary>
    public static (decimal, decimal) Split(decimal net, int kind) => kind == 0 || kind == 2 && net >= 0 ? (net, 0m) : (0m, -net);

    public void Dispose() => Directory.Delete(Dir, true);
}

public class DirectReaderTests : IClassFixture<SampleFolder>
{
    private readonly SampleFolder _s;

    public DirectReaderTests(SampleFolder s) => _s = s;

    [Fact]
    public void PingAndErrorPaths()
    {
        var gone = Path.Combine(_s.Dir, "нет");
        var reader = Reader(gone);
        Assert.IsType<DirectOneCReader>(reader);
        var none = new Dictionary<string, string>();
        // Sent in upper case, so this also checks that recipe names match without regard to case.
        Assert.True(reader.ReadReport("PING", From, To, none, out var json));
        Assert.StartsWith("{\"pong\":true,", json);
        Assert.False(reader.ReadReport("balances", From, To, none, out json));
        Assert.Equal("Прямое чтение .1CD (balances): файл базы .1CD не найден: " + Path.Combine(gone, "1Cv8.1CD"), json);
        Assert.True(Reader(_s.Dir).Probe(out _));
        Assert.Equal("Неизвестный рецепт «goods_moves» — прямое чтение .1CD его не поддерживает. Обновите мост.", _s.Fail("goods_moves"));
        // A value that is only whitespace counts as a missing argument.
        Assert.Equal("Прямое чтение .1CD (account_osv): нужен аргумент args.account", _s.Fail("account_osv", "account= "));
    }

    [Fact]
    public void OsvWithCurrencyLines()
    {
        // Currency lines are in ordinal order of currency name and always split by sign (kind 2),
        // whatever the account's kind.
        string? Cur(IEnumerable<Leg> g) => A(g.Where(l => l.Cur != null).GroupBy(l => l.Cur!.Name).OrderBy(c => c.Key, StringComparer.Ordinal).Select(c =>
        {
            decimal o = c.Where(l => l.Date < From).Sum(l => l.Val), dt = c.Where(l => In(l.Date) && l.Debit).Sum(l => l.Val),
                ct = -c.Where(l => In(l.Date) && !l.Debit).Sum(l => l.Val);
            var ((od, oc), (cd, cc)) = (Split(o, 2), Split(o + dt - ct, 2));
            return O(c.Key, od, oc, dt, ct, cd, cc);
        }));
        var exp = On("").GroupBy(l => l.Acc).Where(Moved)
            .Select(g => L(g.Key.Code, g.Key.Name, Split(Open(g), g.Key.Kind), Dt(g), Ct(g), Split(Net(g), g.Key.Kind), g.Key.Off, Cur(g)));
        Assert.Equal(Sorted(exp), _s.Rows("osv", "code,name,openDr,openCr,turnDr,turnCr,closeDr,closeCr,offBalance,curLines"));
        // For 6010 in USD: opening credit 2000, debit turnover 1000, no credit turnover, so the
        // closing credit is 2000 − 1000 = 1000.
        Assert.Contains(exp, r => r.StartsWith("6010|") && r.EndsWith("[USD,0,2000,1000,0,0,1000]"));
    }

    [Fact]
    public void BalancesChartAndCurrencyBalances()
    {
        // Unlike osv, there is no Moved filter. An account is dropped only when both columns of
        // its closing split are zero.
        var bal = On("").GroupBy(l => l.Acc).Select(g => (g.Key, s: Split(Net(g), g.Key.Kind))).Where(x => x.s != (0m, 0m));
        Assert.Equal(Sorted(bal.Select(x => L(x.Key.Code, x.Key.Name, x.s))), _s.Rows("balances", "code,name,debit,credit"));
        Assert.Equal(Sorted(Accounts.Select(a => L(a.Code, a.Name, a.Kind, a.Off))), _s.Rows("chart_accounts", "code,name,kind,offBalance"));
        // Grouped by account and currency pair, with amounts up to End; curAmount sums Val and sum
        // sums Sum.
        var fx = On("").Where(l => l.Cur != null).GroupBy(l => (l.Acc, l.Cur)).Select(g => L(g.Key.Acc.Code, g.Key.Acc.Name, g.Key.Cur!.Name, g.Sum(l => l.Val), Net(g)));
        Assert.Equal(Sorted(fx), _s.Rows("currency_balances", "account,name,currency,curAmount,sum"));
    }

    [Fact]
    public void CashflowAndMonthlySeries()
    {
        var cash = On("5").GroupBy(l => l.Acc).Where(Moved).Select(g => L(g.Key.Code, g.Key.Name, Net(g), Dt(g), Ct(g)));
        Assert.Equal(Sorted(cash), _s.Rows("cashflow", "code,name,balance,inflow,outflow"));
        // The three months end with To's month, to match months=3. closeSum is the balance at each
        // month's end.
        var months = new[] { 2, 3, 4 }.Select(m => new DateTime(2025, m, 1)).Select(m =>
        {
            var g = On("5").Where(l => l.Date < m.AddMonths(1)).ToList();
            return L(m.ToString("yyyy-MM"), g.Where(l => l.Debit && l.Date >= m).Sum(l => l.Sum), -g.Where(l => !l.Debit && l.Date >= m).Sum(l => l.Sum), Net(g));
        });
        Assert.Equal(Sorted(months), _s.Rows("monthly_series", "month,inSum,outSum,closeSum", "months=3"));
    }

    [Fact]
    public void CrossTableAndMainLedger()
    {
        // Only active postings that have a credit account, dated within the period, grouped by the
        // pair of accounts.
        var cross = Postings.Where(p => p.Active && p.Ct != null && In(p.Doc.Date)).GroupBy(p => (p.Dt, p.Ct!))
            .Select(g => L(g.Key.Dt.Code, g.Key.Item2.Code, g.Key.Dt.Name, g.Key.Item2.Name, g.Sum(p => p.Sum)));
        Assert.Equal(Sorted(cross), _s.Rows("cross_table", "dr,cr,drName,crName,amount"));
        var year = new DateTime(2025, 1, 1);
        // Months 1 to 4 from the start of the year. Credit sums are negated to come out positive.
        // The list always has four items, so A never returns null here.
        string? Months(IEnumerable<Leg> g, bool debit) =>
            A(Enumerable.Range(1, 4).Select(m => F(g.Where(l => l.Debit == debit && l.Date >= year && l.Date.Month == m).Sum(l => debit ? l.Sum : -l.Sum))));
        var ledger = On("").GroupBy(l => l.Acc).Select(g =>
        {
            // The main ledger opens at the start of the year, not at From. Credit turnover comes
            // from close = o + dt − ct: with o=100, dt=50 and Net=120, ct is 30.
            decimal o = g.Where(l => l.Date < year).Sum(l => l.Sum), dt = g.Where(l => l.Debit && l.Date >= year).Sum(l => l.Sum), ct = dt + o - Net(g);
            return L(g.Key.Code, g.Key.Name, g.Key.Off, Split(o, g.Key.Kind), dt, ct, Split(Net(g), g.Key.Kind), Months(g, true), Months(g, false));
        });
        Assert.Equal(Sorted(ledger), _s.Rows("main_ledger", "code,name,offBalance,openDr,openCr,turnDr,turnCr,closeDr,closeCr,monthDr,monthCr"));
    }

    [Fact]
    public void AccountOsvAndAnalysis()
    {
        // Grouped by the first subconto. The ! assumes every 4010 leg has one.
        var exp = Sorted(On("4010").GroupBy(l => l.Sub1!).Select(g => L(g.Key.Guid, g.Key.Name, g.Key["ИНН"], Open(g), Dt(g), Ct(g), Net(g))));
        const string props = "cpRef,name,inn,opening,turnDt,turnCt,closing";
        // Точный код, родитель с субсчетами и префикс кода выбирают один и тот же счёт 4010.
        Assert.Equal(exp, _s.Rows("account_osv", props, "account=4010"));
        Assert.Equal(exp, _s.Rows("account_osv", props, "account=4000"));
        Assert.Equal(exp, _s.Rows("account_osv", props, "account=40"));
        // The correspondent is the other side of the posting. Subconto names are joined with " ·
        // ", and sums are absolute.
        var an = On("4010").Where(l => In(l.Date)).GroupBy(l => (l.Debit, corr: l.Debit ? l.P.Ct! : l.P.Dt, sub: string.Join(" · ", l.Sub.Select(x => x!.Name))))
            .Select(g => L(g.Key.Debit ? "dt" : "kt", g.Key.corr.Code, g.Key.corr.Name, g.Key.sub, Math.Abs(Net(g))));
        Assert.Equal(Sorted(an), _s.Rows("account_analysis", "side,corr,corrName,sub,sum", "account=4010"));
    }

    [Fact]
    public void SubcontoTurnoversDefaultToSettlementAccounts()
    {
        // Only legs with a first subconto count. A missing second subconto gives blank contract
        // columns.
        string[] Exp(params string[] pfx) => Sorted(On(pfx).Where(l => In(l.Date) && l.Sub1 != null).GroupBy(l => (l.Acc, l.Sub1, l.Sub2))
            .Select(g => L(g.Key.Acc.Code, g.Key.Sub1!.Guid, g.Key.Sub1.Name, g.Key.Sub2?.Guid ?? "", g.Key.Sub2?.Name ?? "", Dt(g), Ct(g), g.Key.Acc.Name)));
        const string props = "account,cpRef,cp,contractRef,contract,drKopeks,crKopeks,accountName";
        // Without an accounts argument, the recipe covers the 40, 43, 60 and 63 prefixes.
        Assert.Equal(Exp("40", "43", "60", "63"), _s.Rows("subconto_turnovers", props));
        Assert.Equal(Exp("6010"), _s.Rows("subconto_turnovers", props, "accounts=6010"));
    }
}
