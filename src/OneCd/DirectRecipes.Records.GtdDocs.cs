/*
 * Immutable positional records nest into one result shape: a GtdDocResult holds GtdDocItem
 * entries, and each entry carries its own GtdSecItem and GtdGoodItem lists.
 */
using System.Collections.Generic;
namespace Tunnel.OneCd;
public static partial class DirectRecipes
{
    public sealed record GtdSecItem(double customsValue, double dutyRate, double dutySum, double vatRate, double vatSum);
    /// <summary>
    /// vatAccount is the only optional parameter, so callers may build a line without passing it.
    /// </summary>
    public sealed record GtdGoodItem(
        int lineNo, string itemName, double qty,
        double invoiceValue, double dutySum, double vatSum,
        string batchDoc, string account, string warehouse, string vatAccount = "");
    /// <summary>
    /// docDate is held as text and is not parsed here.
    /// </summary>
    public sealed record GtdDocItem(
        string docGuid, string docNum, string docDate,
        string gtdNum, string cpName, string cpInn, string customsName, string currency,
        double rate, double feeSum, double fineSum,
        List<GtdSecItem> sections, List<GtdGoodItem> items);

    public sealed record GtdDocResult(List<GtdDocItem> docs);
}
