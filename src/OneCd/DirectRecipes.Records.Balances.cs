namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    // ===== Дебиторка / Кредиторка (список контрагентов Дт/Кт/сальдо + валютные строки) =====
    public sealed partial record DebtItem(string counterparty, string inn, double debit, double credit, double balance,
        IReadOnlyList<CpCurLine>? curLines = null, string cpRef = "", IReadOnlyList<DebtAccLine>? accounts = null);
    /// <summary>
    /// One account line of a counterparty's debt: the balance carried on that account alone, listed
    /// in DebtItem.accounts next to the counterparty totals.
    /// </summary>
    public sealed record DebtAccLine(string account, double balance);

    // ===== Обороты по контрагентам (начЗнач/оборотДт/оборотКт/конЗнач + валютные строки) =====
    public sealed record CpTurnItem(string cpRef, string name, string inn,
        double opening, double turnDt, double turnCt, double closing, IReadOnlyList<CpCurLine>? curLines = null);
    /// <summary>
    /// Per-currency line shared by DebtItem and CpTurnItem. In CpTurnItem it may be null when no
    /// currency lines were supplied.
    /// </summary>
    public sealed record CpCurLine(string currency, double opening, double turnDt, double turnCt, double closing);

    // ===== ПланСчетов (код/наименование/тип/забаланс — чистый список) =====
    public sealed record ChartAccItem(string code, string name, int kind, bool offBalance);

    // ===== Денежные средства: остатки и обороты =====
    public sealed record CashItem(string code, string name, double balance, double inflow, double outflow);
}
