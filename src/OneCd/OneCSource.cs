/*
 * Defines read access to a 1C data source: a disposable source exposes tables by name, each table
 * gives its field descriptions and a sequence of rows, and each row returns typed values by field
 * name.
 */
namespace Tunnel.OneCd;

public interface IOneCRow
{
    bool IsEmpty { get; }
    bool Has(string name);
    FieldDescription Field(string name);
    string GetString(string name);
    byte[] GetRawBytes(string name);
    bool? GetBool(string name);
    DateTime? GetDateTime(string name);
    decimal GetNumeric(string name);
    byte[]? GetBlobBytes(string name);
}

public interface IOneCSource : IDisposable
{
    IReadOnlyDictionary<string, IOneCTable> Tables { get; }
}

public interface IOneCTable
{
    string Name { get; }
    IReadOnlyDictionary<string, FieldDescription> Fields { get; }
    IEnumerable<IOneCRow> Rows();
}
