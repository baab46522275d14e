namespace Tunnel;

/// <summary>Вид базы 1С: файловая или SQL.</summary>
internal enum BaseKind
{
    /// <summary>
    /// Values are explicit, so they must stay stable if stored or compared as numbers.
    /// </summary>
    File = 0,
    Sql = 1,
}

/// <summary>
/// Единое чтение 1С для файловой и SQL-базы. Три входа:
///   ReadSales(from,to,out result) — выборка продаж;
///   Probe(out info) — проба соединения;
///   ReadReport(recipe,from,to,args,out json) — отчёт по рецепту.
/// </summary>
internal interface IOneCReader
{
    /// <summary>
    /// Each method reports success by its return value and puts text or JSON in the out parameter.
    /// </summary>
    bool Probe(out string info);
    bool ReadSales(DateTime from, DateTime to, out string result);
    bool ReadReport(string recipe, DateTime from, DateTime to,
        IReadOnlyDictionary<string, string> args, out string json);
}
