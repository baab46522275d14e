/*
 * Reads a table's rows from a SQL Server database and exposes each row through typed accessors. At
 * construction the table orders its columns by data offset. Rows selects the columns in that order
 * and copies each row's values into an array. Each row finds a column's position through the
 * table's case-insensitive lookup and converts the value on request, treating DBNull and unknown
 * columns as missing.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace Tunnel.OneCd;

/// <summary>
/// OneC table implementation that reads from a SQL Server mirror of a 1CD
/// database. One SQL row == one table row.
///
/// Columns are selected in data-offset order and read back by ordinal.
/// </summary>
public sealed class SqlOneCTable : IOneCTable
{
    private readonly string _connStr;
    private readonly string[] _cols;

    public string Name { get; }
    public IReadOnlyDictionary<string, FieldDescription> Fields { get; }

    public SqlOneCTable(string connStr, string name, Dictionary<string, FieldDescription> fields)
    {
        _connStr = connStr;
        Name = name;
        Fields = fields;
        // Ordinal relies on this order matching the SELECT list built in Rows.
        _cols = fields.Values.OrderBy(f => f.DataOffset).Select(f => f.Name).ToArray();
    }

    public IEnumerable<IOneCRow> Rows()
    {
        // Doubling closing brackets keeps a name containing ] quoted as one identifier.
        var colList = string.Join(",", _cols.Select(c => "[" + c.Replace("]", "]]") + "]"));
        using var conn = new SqlConnection(_connStr);
        conn.Open();
        using var cmd = new SqlCommand($"SELECT {colList} FROM [{Name.Replace("]", "]]")}]", conn);
        // Zero removes the time limit, so long scans are not aborted.
        cmd.CommandTimeout = 0;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var vals = new object[_cols.Length];
            r.GetValues(vals);
            // The connection stays open until enumeration ends or the enumerator is disposed.
            yield return new SqlOneCRow(this, vals);
        }
    }

    /// <summary>
    /// Returns -1 when no column matches; the first match wins.
    /// </summary>
    internal int Ordinal(string col)
        => Array.FindIndex(_cols, c => c.Equals(col, StringComparison.OrdinalIgnoreCase));
}

public sealed class SqlOneCRow : IOneCRow
{
    private readonly SqlOneCTable _table;
    private readonly object[] _vals;

    public SqlOneCRow(SqlOneCTable table, object[] vals)
    {
        _table = table;
        _vals = vals;
    }

    public bool IsEmpty => false;

    public bool Has(string name) => _table.Fields.ContainsKey(name);
    public FieldDescription Field(string name) => _table.Fields[name];

    private object? Val(string name)
    {
        var i = _table.Ordinal(name);
        if (i < 0) return null;
        var v = _vals[i];
        return v is DBNull ? null : v;
    }

    public string? GetString(string name) => Val(name) is { } v ? v.ToString() : null;
    public byte[]? GetRawBytes(string name) => Val(name) as byte[];
    public byte[]? GetBlobBytes(string name) => Val(name) as byte[];

    public bool? GetBool(string name)
    {
        if (Val(name) is not { } v) return null;
        // For example, bytes {1} give true and an empty array gives false.
        return v is byte[] bytes ? bytes.Length > 0 && bytes[0] != 0
             : v is bool b ? b
             : Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Dates with a year past 3000 are shifted back by 2000 years.
    /// </summary>
    public DateTime? GetDateTime(string name)
    {
        if (Val(name) is not DateTime dt) return null;
        // For example, 4024-05-01 becomes 2024-05-01.
        return dt.Year > 3000 ? dt.AddYears(-2000) : dt;
    }

    /// <summary>
    /// Missing or null values give 0, not null.
    /// </summary>
    public decimal GetNumeric(string name)
        => Val(name) is { } v ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : 0;
}
