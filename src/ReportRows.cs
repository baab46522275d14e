/*
 * Declares immutable positional record types that each carry one row of report data, such as trial
 * balance, turnover sheet, cash, currency balance, reconciliation, counterparty turnover and debt
 * rows; some nest optional per-currency or per-account line lists.
 */
namespace Tunnel;

/// <summary>
/// One currency's slice of an OsvRow, with the same opening, turnover and closing debit and credit
/// columns.
/// </summary>
internal sealed record OsvCurLine(string currency, double openDr, double openCr,
    double turnDr, double turnCr, double closeDr, double closeCr);

internal sealed record BalRow(string code, string name, double debit, double credit);

internal sealed record ChartAccRow(string code, string name, int kind, bool offBalance);

internal sealed record InvCountRow(int count);

internal sealed record GtdVatRow(string docRef, double accrued, double deducted);

internal sealed record AgingLotRow(string cpRef, string date, double dr, double cr);

internal sealed record FixedAssetRow(string osRef, string name, string invNo,
    double cost, double depreciation, double residual);

/// <summary>
/// Record equality compares curLines by reference, so two rows whose currency lines match but sit
/// in different lists are not equal; the list itself stays mutable.
/// </summary>
internal sealed record OsvRow(string code, string name, double openDr, double openCr,
    double turnDr, double turnCr, double closeDr, double closeCr, bool offBalance, List<OsvCurLine>? curLines);

internal sealed record CashRow(string code, string name, double balance, double inflow, double outflow);

internal sealed record FxBalRow(string account, string name, string currency, double curAmount, double sum);

internal sealed record ReconRow(string date, string docType, string docNum, string contract, string account,
    double dt, double kt);

/// <summary>
/// opening and closing are debit minus credit; curLines may be null when no currency lines were
/// supplied.
/// </summary>
internal sealed record CpTurnRow(string cpRef, string name, string inn, double opening, double turnDt,
    double turnCt, double closing, IReadOnlyList<OneCd.DirectRecipes.CpCurLine>? curLines);

/// <summary>
/// Nothing here ties balance to debit and credit; it is stored as given.
/// </summary>
internal sealed record DebtRow(string counterparty, string inn, double debit, double credit, double balance,
    IReadOnlyList<OneCd.DirectRecipes.CpCurLine>? curLines, string cpRef,
    IReadOnlyList<OneCd.DirectRecipes.DebtAccLine>? accounts);
