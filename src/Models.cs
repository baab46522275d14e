/*
 * Immutable positional records that carry per-month figures, counterparty balances, settlement
 * documents and ledger entries as report rows; being records, they compare by value.
 */
namespace Tunnel
{
    // ==================================================================
    //  РАЗМЕРНЫЕ ЗАПИСИ (помесячные срезы и построчные расчёты отчётов)
    // ==================================================================

    internal sealed record EmpMonthRow(string month, double accrued, double paid, double balance);

    /// <summary>
    /// The four balances are separate fields, so adding a bucket changes the constructor signature
    /// for every caller.
    /// </summary>
    internal sealed record AgingRow(
        string  cpRef, string name, string inn,
        double bal0, double bal30, double bal60, double bal90);

    internal sealed record CpRow(string cpRef, string name, string inn);

    internal sealed record MonthCashRow(string month, double inSum, double outSum, double closeSum);

    internal sealed record SettleDocRow(
        string  date, string docType, string docNum,
        string  cpInn, string cpName, string account,
        double total, string side);

    /// <summary>
    /// cpRef is the only nullable field among these records, so entries may lack a counterparty.
    /// </summary>
    internal sealed record AuditEntryRow(
        string  date, string docType, string docNum,
        double  sum,  string dtAcc,  string ktAcc,
        string? cpRef);
}
