namespace Tunnel.OneCd;

/// <summary>
/// Единый источник рецептов прямого чтения информационной базы 1С (файлового варианта).
/// </summary>
public static partial class DirectRecipes
{
    /// <summary>Строка справочника документа 1С:Бухгалтерии 3.0 (Документ.*).</summary>
    public sealed partial record DocRegItem
    {
    }

    /// <summary>Строка справочника (Справочник.Контрагенты / Организации).</summary>
    public sealed record CatalogRow(string @ref, string? code, string? name, string? inn, string? owner);

    /// <summary>Обороты счёта по парам корр.</summary>
    public sealed record CrossItem(string dr, string cr, string? drName, string? crName, double amount);

    /// <summary>Итог по счёту за период.</summary>
    public sealed record MainLedgerAccItem(
        string? code,
        string? name,
        bool offBalance,
        double openDr,
        double openCr,
        double turnDr,
        double turnCr,
        double closeDr,
        double closeCr,
        double[] monthDr,
        double[] monthCr);

    /// <summary>Субконто.</summary>
    public sealed record SubcontoItem(
        string? account,
        string? cpRef,
        string? cp,
        string? contractRef,
        string? contract,
        double drKopeks,
        double crKopeks,
        string accountName = "");

    /// <summary>
    /// Итог по корр.счёту для «Анализа счета»: сторона, корр.счёт с его именем,
    /// субконто и сумма.
    /// </summary>
    public sealed partial record AccAnItem(
        string side,
        string corr,
        string? corrName,
        string? sub,
        double sum);
}
