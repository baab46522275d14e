namespace Tunnel;

/// <summary>
/// Debit and credit stay in separate fields for opening, turnover and closing, and constructor
/// arguments must follow this declared order.
/// </summary>
internal sealed record OsvCurLine(string currency, double openDr, double openCr,
    double turnDr, double turnCr, double closeDr, double closeCr);

internal sealed record BalRow(string code, string name, double debit, double credit);

internal sealed record ChartAccRow(string code, string name, int kind, bool offBalance);

internal sealed record InvCountRow(int count);

internal sealed record GtdVatRow(string docRef, double accrued, double deducted);

/// <summary>
/// The date is kept as text, so any sorting or comparing of lots is by string unless the caller
/// parses it.
/// </summary>
internal sealed record AgingLotRow(string cpRef, string date, double dr, double cr);

internal sealed record FixedAssetRow(string osRef, string name, string invNo,
    double cost, double depreciation, double residual);
