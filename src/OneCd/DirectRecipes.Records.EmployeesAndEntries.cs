/*
 * Positional records nested in a static partial class hold rows for item history, employees,
 * currency balances, settlement documents and audit entries, with value equality from the record
 * syntax.
 */
#nullable enable
namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    public sealed partial record ItemHistItem(
        string  date     = "",
        string  docType  = "",
        string  docNum   = "",
        string  account  = "",
        double  dt       = 0,
        double  kt       = 0,
        double  qtyDt    = 0,
        double  qtyKt    = 0
    );

    /// <summary>
    /// The first eight parameters are required; the rest default to "" or 0, so an absent value
    /// looks like an empty one, and salary is a long while the other amounts are doubles.
    /// </summary>
    public sealed record EmployeeItem(
        string  physRef,
        string  name,
        string  position,
        string  department,
        double  accrued,
        double  paid,
        double  balance,
        string  fireDate,
        // Augments — empty when source missing or 1С didn't return the field
        string  inn          = "",
        string  pinfl        = "",
        string  birthDate    = "",
        string  hireDate     = "",
        string  employmentType = "",
        long    salary       = 0
    );

    /// <summary>
    /// curAmount and sum are separate doubles.
    /// </summary>
    public sealed record FxBalItem(
        string account,
        string name,
        string currency,
        double curAmount,
        double sum
    );

    /// <summary>
    /// Any string is accepted for side.
    /// </summary>
    public sealed record SettleDocItem(
        string date,
        string docType,
        string docNum,
        string cpInn,
        string cpName,
        string account,
        double total,
        string side
    );


    public sealed partial record AuditEntryItem(
        string date,
        string docType,
        string docNum,
        double sum,
        string dtAcc,
        string ktAcc,
        string cpRef
    );
}
