using System.Globalization;
using System.Text.RegularExpressions;
using static Tunnel.Tests.SampleBase;
using static Tunnel.Tests.SampleFolder;

namespace Tunnel.Tests;

/// <summary>Расчёты с контрагентами, договоры и документы прямым чтением учебной базы.</summary>
public class SettlementTests : IClassFixture<SampleFolder>
{
    /// <summary>
    /// Account prefixes used as the default settlement set when a command gets no accounts
    /// argument. The same set feeds turnovers and settlement documents.
    /// </summary>
    private static readonly string[] Settle = { "40", "43", "60", "63" };
    private readonly SampleFolder _s;

    public SettlementTests(SampleFolder s) => _s = s;

    private static string Inn(Item cp) => (string)cp["ИНН"]!;
    private static string Day(DateTime d) => d.ToString("yyyy-MM-dd");

    /// <summary>Стороны контрагента на счетах pfx; проводка между двумя его счетами не в счёт.</summary>
    private static IEnumerable<Leg> CpLegs(Item cp, params string[] pfx) =>
        On(pfx).Where(l => l.Sub1 == cp).GroupBy(l => l.P).Where(g => g.Count() == 1).Select(g => g.Single());

    /// <summary>
    /// Each account is netted on its own before debit and credit are summed. Example: 40 nets +500
    /// and 60 nets -200, giving debit 500, credit 200, balance 300. A counterparty whose accounts
    /// all net to zero gives null and drops out through OfType.
    /// </summary>
    private static string[] Debts(params string[] pfx) => Sorted(On(pfx).GroupBy(l => l.Sub1!).Select(g =>
    {
        var acc = g.GroupBy(l => l.Acc.Code).Select(a => (code: a.Key, net: Net(a))).Where(a => a.net != 0).ToList();
        decimal d = acc.Where(a => a.net > 0).Sum(a => a.net), c = -acc.Where(a => a.net < 0).Sum(a => a.net);
        // A currency line carries only the total in its last place. The first three places are
        // always 0, and currencies with a zero total are left out.
        var cur = A(g.Where(l => l.Cur != null).GroupBy(l => l.Cur!.Name).Select(x => (x.Key, v: x.Sum(l => l.Val))).Where(x => x.v != 0).Select(x => O(x.Key, 0m, 0m, 0m, x.v)));
        // Accounts are listed by absolute net, largest first, so the sign does not affect order.
        return d == 0 && c == 0 ? null : L(g.Key.Name, Inn(g.Key), d, c, d - c, cur, g.Key.Guid, A(acc.OrderByDescending(a => Math.Abs(a.net)).Select(a => O(a.code, a.net))));
    }).OfType<string>());

    [Fact]
    public void DebtorsCreditorsAndCpTurnovers()
    {
        const string props = "counterparty,inn,debit,credit,balance,curLines,cpRef,accounts";
        // Debtors default to 40/43/48 and creditors to 60/63/69. An accounts argument replaces the
        // default set rather than extending it.
        Assert.Equal(Debts("40", "43", "48"), _s.Rows("debtors", props));
        Assert.Equal(Debts("60", "63", "69"), _s.Rows("creditors", props));
        Assert.Equal(Debts("63"), _s.Rows("debtors", props, "accounts=63"));
        Assert.Contains(Debts("60"), r => r.Contains("[USD,0,0,0,-1000]"));
        // For each currency: opening is legs before From, debit and credit are period legs, and
        // closing is all legs. Credit is negated so it reads positive.
        var turn = On(Settle).GroupBy(l => l.Sub1!).Select(g => L(g.Key.Guid, g.Key.Name, Inn(g.Key), Open(g), Dt(g), Ct(g), Net(g),
            A(g.Where(l => l.Cur != null).GroupBy(l => l.Cur!.Name).Select(c =>
                O(c.Key, c.Where(l => l.Date < From).Sum(l => l.Val), c.Where(l => In(l.Date) && l.Debit).Sum(l => l.Val), -c.Where(l => In(l.Date) && !l.Debit).Sum(l => l.Val), c.Sum(l => l.Val))))));
        Assert.Equal(Sorted(turn), _s.Rows("cp_turnovers", "cpRef,name,inn,opening,turnDt,turnCt,closing,curLines"));
    }

    [Fact]
    public void ReconActFindsCounterpartyByNameGuidOrInn()
    {
        // Credit legs carry a negative Sum, so kt is negated to read positive.
        string[] Exp(Item cp, params string[] pfx) => Sorted(CpLegs(cp, pfx).Where(l => In(l.Date)).Select(l =>
            L(Day(l.Date), l.P.Doc.Of.Synonym, l.P.Doc.Number, l.Sub2?.Name ?? "", l.Acc.Code, l.Debit ? l.Sum : 0, l.Debit ? 0 : -l.Sum)));
        const string props = "date,docType,docNum,contract,account,dt,kt";
        // The counterparty may be given by name, GUID or INN. Each form must give the same rows as
        // the expected set.
        Assert.Equal(Exp(Alfa, Settle), _s.Rows("recon_act", props, "cp=" + Alfa.Name));
        Assert.Equal(Exp(Beta, Settle), _s.Rows("recon_act", props, "cp=" + Beta.Guid));
        // Зачёт аванса 6010/4310 у Гаммы — по обе стороны её же счета: в акт не идёт.
        Assert.Equal(Exp(Gamma, Settle), _s.Rows("recon_act", props, "cp=" + Inn(Gamma)));
        Assert.Equal(Exp(Alfa, "63"), _s.Rows("recon_act", props, "cp=" + Inn(Alfa), "accounts=63"));
        Assert.Equal("Прямое чтение .1CD (recon_act): нужен аргумент args.cp", _s.Fail("recon_act"));
        Assert.Equal("Прямое чтение .1CD (recon_act): контрагент «999999999» не найден (GUID или ИНН)", _s.Fail("recon_act", "cp=999999999"));
    }

    [Fact]
    public void AgingByCounterpartyAndLots()
    {
        string[] Exp(int sign, params string[] pfx) => Sorted(On(pfx).GroupBy(l => l.Sub1!).Select(g =>
        {
            // bal0..bal90 are balances of legs dated before To+1, To-29, To-59 and To-89 days. If
            // To is 31 May, the cut-offs are 1 Jun, 2 May, 2 Apr and 3 Mar. sign = -1 turns
            // creditor balances positive.
            var b = Enumerable.Range(0, 4).Select(i => sign * g.Where(l => l.Date < To.AddDays(1 - 30 * i)).Sum(l => l.Sum)).ToArray();
            return b.All(x => x == 0) ? null : L(g.Key.Guid, g.Key.Name, Inn(g.Key), b[0], b[1], b[2], b[3]);
        }).OfType<string>());
        const string props = "cpRef,name,inn,bal0,bal30,bal60,bal90";
        Assert.Equal(Exp(1, "40", "43"), _s.Rows("aging", props));
        Assert.Equal(Exp(-1, "60", "63"), _s.Rows("aging", props, "side=credit", "accounts=60,63"));
        // Lots are period legs on 40/43/48, summed per counterparty and calendar day.
        var lots = On("40", "43", "48").Where(l => In(l.Date)).GroupBy(l => (l.Sub1!.Guid, Day(l.Date)))
            .Select(g => L(g.Key.Item1, g.Key.Item2, Dt(g), Ct(g)));
        Assert.Equal(Sorted(lots), _s.Rows("aging_lots", "cpRef,date,dr,cr"));
    }

    [Fact]
    public void ContractBalancesAndCatalogs()
    {
        // Legs without a contract group under a null key and appear with an empty ref and name.
        string[] Exp(Item cp, params string[] pfx) => Sorted(CpLegs(cp, pfx).GroupBy(l => l.Sub2).Where(Moved)
            .Select(g => L(g.Key?.Guid ?? "", g.Key?.Name ?? "", Open(g), Dt(g), Ct(g), Net(g))));
        const string props = "contractRef,contract,opening,turnDt,turnCt,closing";
        // Без accounts — все расчётные счета, с авансом 6310 без договора.
        Assert.Equal(Exp(Alfa, Settle), _s.Rows("cp_contracts", props, "cp=" + Inn(Alfa)));
        Assert.Equal(Exp(Alfa, "40"), _s.Rows("cp_contracts", props, "cp=" + Alfa.Guid, "accounts=40"));
        Assert.Equal("Прямое чтение .1CD (cp_contracts): нужен аргумент args.cp", _s.Fail("cp_contracts"));
        var reqs = Contracts.Items.Select(c => L(c.Guid, c.Name, c["Номер"], Day((DateTime)c["Дата"]!), c.Marked, c.Owner!.Name));
        Assert.Equal(Sorted(reqs), _s.Rows("contract_reqs", "ref,name,number,date,deleted,cpName"));
        // Group items are excluded. When the INN is empty, ПИНФЛ is shown in its place.
        var cps = Counterparties.Items.Where(c => !c.IsGroup).Select(c => L(c.Guid, c.Name, Inn(c).Length > 0 ? Inn(c) : c["ПИНФЛ"]));
        Assert.Equal(Sorted(cps), _s.Rows("counterparties", "cpRef,name,inn"));
    }

    [Fact]
    public void SettlementDocumentsAndAudit()
    {
        var period = On(Settle).Where(l => In(l.Date)).ToList();
        // Only accounts with more than one subconto are expected to need a contract. Distinct
        // counts a posting once even when both its legs match.
        var noContract = period.Where(l => l.Sub1 != null && l.Sub2 == null && l.Acc.Sub.Length > 1).GroupBy(l => l.P.Doc)
            .Select(g => L(Day(g.Key.Date), g.Key.Of.Synonym, g.Key.Number, g.First().Sub1!.Name, g.Select(l => l.P).Distinct().Sum(p => p.Sum)));
        Assert.Equal(Sorted(noContract), _s.Rows("no_contract_docs", "date,docType,docNum,cpName,sum"));
        // Postings with both legs on settlement accounts are dropped, since such postings give two
        // legs. What remains is grouped per document and account. Prefixes 40 and 43 mean sale,
        // anything else means purchase.
        var settle = period.GroupBy(l => l.P).Where(g => g.Count() == 1).Select(g => g.Single()).GroupBy(l => (l.P.Doc, l.Acc)).Select(g =>
            L(Day(g.Key.Doc.Date), g.Key.Doc.Of.Synonym, g.Key.Doc.Number, Inn(g.First().Sub1!), g.First().Sub1!.Name, g.Key.Acc.Code,
                g.Sum(l => l.P.Sum), g.Key.Acc.Code.StartsWith("40") || g.Key.Acc.Code.StartsWith("43") ? "sale" : "purchase"));
        Assert.Equal(Sorted(settle), _s.Rows("settle_docs", "date,docType,docNum,cpInn,cpName,account,total,side"));
        // A counterparty counts only as the first subconto. The debit side is tried before the
        // credit side.
        Item? Cp(Item?[] sub) => sub.FirstOrDefault()?.Of == Counterparties ? sub[0] : null;
        // Inactive postings and documents marked for deletion are left out of the audit.
        var audit = Postings.Where(p => p.Active && In(p.Doc.Date) && !p.Doc.Marked).Select(p => L(Day(p.Doc.Date), p.Doc.Of.Synonym, p.Doc.Number,
            p.Sum, p.Dt.Code, p.Ct?.Code ?? "", (Cp(p.DtSub) ?? Cp(p.CtSub))?.Guid ?? ""));
        Assert.Equal(Sorted(audit), _s.Rows("audit_entries", "date,docType,docNum,sum,dtAcc,ktAcc,cpRef"));
    }

    [Fact]
    public void DocRegistryByModeAndPurpose()
    {
        static string Row(Doc d, string acc = "")
        {
            var cp = d["Контрагент"] as Item;
            // The date keeps seconds and uses invariant culture. Purpose is filled only when the
            // document type has that attribute, and is empty otherwise.
            return L(d.Guid, d.Number, d.Date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), d["СуммаДокумента"], cp?.Guid ?? "",
                cp?.Name ?? "", cp == null ? "" : Inn(cp), d.Of.Attrs.Any(a => a.Name == "НазначениеПлатежа") ? d["НазначениеПлатежа"] ?? "" : "", acc);
        }
        const string props = "ref,number,date,sum,cpRef,cpName,cpInn,purpose,settleAcc";
        // With no mode, the registry lists documents that are neither posted nor marked for
        // deletion.
        Assert.Equal(Sorted(Docs.Where(d => d.Of == Sale && !d.Posted && !d.Marked).Select(d => Row(d))),
            _s.Rows("doc_registry", props, "entity=РеализацияТоваровУслуг"));
        // The entity is accepted with or without the Document_ prefix.
        Assert.Equal(Sorted(Docs.Where(d => d.Of == Receipt && d.Marked).Select(d => Row(d))),
            _s.Rows("doc_registry", props, "entity=Document_ПоступлениеТоваровУслуг", "mode=deleted"));
        // Проведённые за период, отбор по назначению платежа; счёт расчётов — дебет проводки с кредитом 5x.
        var paid = Docs.Where(d => d.Of == BankOut && d.Posted && In(d.Date) && Regex.IsMatch((string?)d["НазначениеПлатежа"] ?? "", "договор", RegexOptions.IgnoreCase))
            .Select(d => Row(d, Postings.Where(p => p.Doc == d && p.Ct!.Code.StartsWith("5")).OrderByDescending(p => p.Sum).First().Dt.Code)).ToList();
        // Guards against the comparison below passing on two empty sets.
        Assert.NotEmpty(paid);
        // The q filter is case-insensitive: ДОГОВОР must match договор.
        Assert.Equal(Sorted(paid), _s.Rows("doc_registry", props, "entity=ПлатежноеПоручениеИсходящее", "mode=posted", "q=ДОГОВОР"));
        Assert.Equal("Прямое чтение .1CD (doc_registry): нужен аргумент args.entity", _s.Fail("doc_registry"));
        Assert.Equal("Прямое чтение .1CD (doc_registry): тип документа «Счет» не найден", _s.Fail("doc_registry", "entity=Счет"));
    }
}
