/*
 * Immutable positional records nested in DirectRecipes carry goods, per-warehouse totals and
 * counterparty fields, and their value equality compares every field.
 */
using System.Collections.Generic;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    /// <summary>
    /// Unlike the double sums in GoodsItem, sumK is a long, so filling it from those sums needs an
    /// explicit cast.
    /// </summary>
    public sealed record GoodsWhSumItem(string warehouse, double qty, long sumK, int items);
    public sealed record GoodsWhResult(List<GoodsWhItem> rows, List<GoodsWhSumItem> warehouses);

    public sealed record CpItem(string cpRef, string name, string inn);

    public sealed record GoodsItem(
        string nomRef, string name, string account, string unit, string ikpu,
        bool service, string vat, double qtyOpen, double qtyIn, double qtyOut,
        double qtyClose, double sumOpen, double sumIn, double sumOut, double sumClose);
}
