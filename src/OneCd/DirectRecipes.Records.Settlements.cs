/*
 * Positional, immutable records that carry settlement report rows: monthly cash totals, aging
 * balances, reconciliation entries, aging lots, contract balances and contract details. They hold
 * values only and compare by value.
 */
namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    public sealed record MonthCashItem(string month, double inSum, double outSum, double closeSum);

    public sealed record AgingItem(string cpRef, string name, string inn, double bal0, double bal30, double bal60, double bal90);

    public sealed record ReconItem(string date, string docType, string docNum, string contract, string account, double dt, double kt);

    public sealed record AgingLotItem(string cpRef, string date, double dr, double cr);

    /// <summary>
    /// Closing is stored as given and is not checked against opening plus or minus the turnovers.
    /// </summary>
    public sealed record ContractBalItem(
        string contractRef, string contract, double opening, double turnDt, double turnCt, double closing);

    public sealed partial record ContractReqItem(
        string @ref, string name, string number, string date, bool deleted, string cpName);
}
