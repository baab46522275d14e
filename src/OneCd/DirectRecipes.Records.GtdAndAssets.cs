/*
 * Declares sealed positional records nested in the DirectRecipes partial class, each holding one
 * row of values; being records, two rows with equal field values compare equal.
 */
namespace Tunnel.OneCd
{
    public static partial class DirectRecipes
    {
        public sealed partial record ContractReqItem;
        public sealed record NoContractDocItem(string date, string docType, string docNum, string cpName, double sum);
        public sealed record GtdItem(string docRef, string docNumber, string date, string supplier, string gtdNumber, double customsValue, double duty, double vat, double fee, int goods, string customsName, string currency, double rate, double docSum, string settleAccount, string expenseAccount);
        public sealed record InventoryCountItem(int count);
        /// <summary>
        /// Callers may omit period, which then stays null.
        /// </summary>
        public sealed record GtdVatItem(string docRef, double accrued, double deducted, string? period = null);
        public sealed record FixedAssetItem(string osRef, string name, string invNo, double cost, double depreciation, double residual);
    }
}
