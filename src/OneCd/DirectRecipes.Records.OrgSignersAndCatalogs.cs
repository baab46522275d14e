/*
 * Declares positional records nested in DirectRecipes that group per-month amounts, organization
 * signers and accounts, catalog descriptions and metadata rows into named fields.
 */
using System.Collections.Generic;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    public sealed record EmpMonthItem(string month, double accrued, double paid, double balance);
    public sealed record SignerRow(string name, string position);
    public sealed record OrgSignersResult(string fullName, string inn, string address, SignerRow director, SignerRow accountant);
    public sealed record CatalogInfo(string name, string synonym, string table);
    /// <summary>
    /// Record equality compares attrs by list reference, not by contents, so two rows holding equal
    /// attribute names in different lists are unequal.
    /// </summary>
    public sealed record MetaFindRow(string kind, string name, string physical, long rows, List<string> attrs);
    public sealed record OrgAccountRow(string number, string bank, string mfo, string currency, string kind, bool closed, bool main);
}
