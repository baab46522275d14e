using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    /// <summary>
    /// Money fields ending in K are whole numbers held as long, while quantities stay double. Dates
    /// are kept as strings, so no date parsing or time zone rule applies here.
    /// </summary>
    public sealed record GoodsWhItem(
        string account, string warehouse, string nomRef, string nomName,
        string unit, double qty, long sumK, long avgCostK,
        long lastPurchasePriceK, string lastPurchaseDate,
        long lastSalePriceK, string lastSaleDate);

    public sealed record GoodsWhSumItem(string warehouse, double qty, long sumK, int items);
    /// <summary>
    /// Per-warehouse totals travel beside the detail rows.
    /// </summary>
    public sealed record GoodsWhResult(List<GoodsWhItem> rows, List<GoodsWhSumItem> warehouses);

    public sealed record CpItem(string cpRef, string name, string inn);

    /// <summary>
    /// Opening, in, out and close are carried separately.
    /// </summary>
    public sealed record GoodsItem(
        string nomRef, string name, string account, string unit, string ikpu,
        bool service, string vat, double qtyOpen, double qtyIn, double qtyOut,
        double qtyClose, double sumOpen, double sumIn, double sumOut, double sumClose);

    public sealed record ItemHistItem(string date, string docType, string docNum,
        string account, double dt, double kt, double qtyDt, double qtyKt);
}
