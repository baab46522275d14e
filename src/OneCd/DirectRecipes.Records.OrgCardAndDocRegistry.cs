/*
 * Declares immutable positional records nested in DirectRecipes for organization cards with their
 * accounts and founders, mark scan counts, and document registry entries. OrgCardResult pairs the
 * card list with a foundersSource string.
 */
using System.Collections.Generic;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    public sealed record OrgFounderRow(string name, double sharePct, double amount);

    public sealed record OrgCardRow(string code, string name, string fullName, string inn,
        string vatCode, string oked, string okedName, string regDate, string regNumber,
        string mainAccount, bool isEntrepreneur, List<OrgAccountRow> accounts, List<OrgFounderRow> founders);

    public sealed record OrgCardResult(List<OrgCardRow> orgs, string foundersSource);

    /// <summary>
    /// The two nullable counts default to null, so callers can omit them.
    /// </summary>
    public sealed record MarkScanItem(string kind, string name, string physical, int marked, int unposted,
        int? unpostedBefore = null, int? postedFuture = null);

    public sealed partial record DocRegItem(string @ref, string number, string date,
        double? sum, string note, bool manual, string cpRef, string cpName, string cpInn,
        string purpose = "", string settleAcc = "", string settleAccName = "");
}
