// Stand-in for Microsoft.Data.SqlClient, written for this project: no MS SQL Server can run here, so
// the project's T-SQL goes to a local PostgreSQL through Npgsql, with the few dialect points it uses
// translated (TSql.cs). Names in brackets keep their case in PostgreSQL and bare names fold to lower
// case, so a base loaded there spells 1C's tables and columns as the code does (_Acc18, _IDRRef) and
// Params in lower case. Only the members the project's code calls.
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : IDisposable
{
    internal readonly NpgsqlConnection Pg;

    public SqlConnection(string connectionString) => Pg = new NpgsqlConnection(ToNpgsql(connectionString));

    public string Database => Pg.Database;

    public void Open() => Pg.Open();

    public void Dispose() => Pg.Dispose();

    // Server=host, host,port or host:port; Database; User ID/Password, or Integrated Security, where
    // Npgsql takes the user from PGUSER or the account the program runs under.
    private static string ToNpgsql(string connectionString)
    {
        var s = new SqlConnectionStringBuilder(connectionString);
        var pg = new NpgsqlConnectionStringBuilder { Host = s.DataSource, Database = s.InitialCatalog };
        var cut = s.DataSource.LastIndexOfAny(new[] { ',', ':' });
        if (cut > 0)
        {
            pg.Host = s.DataSource.Substring(0, cut).Trim();
            pg.Port = int.Parse(s.DataSource.Substring(cut + 1).Trim());
        }
        if (!s.IntegratedSecurity)
        {
            pg.Username = s.UserID;
            pg.Password = s.Password;
        }
        return pg.ConnectionString;
    }
}

public sealed class SqlCommand : IDisposable
{
    private readonly NpgsqlCommand _cmd;

    public SqlCommand(string cmdText, SqlConnection connection)
    {
        _cmd = new NpgsqlCommand(TSql.ToPostgres(cmdText), connection.Pg);
        Parameters = new SqlParameterCollection(_cmd.Parameters);
    }

    public SqlParameterCollection Parameters { get; }

    /// <summary>Секунды; 0 — без ограничения.</summary>
    public int CommandTimeout { get => _cmd.CommandTimeout; set => _cmd.CommandTimeout = value; }

    public SqlDataReader ExecuteReader() => new(_cmd.ExecuteReader());

    /// <summary>Первая колонка первой строки; null, если строк нет, DBNull — пустое значение.</summary>
    public object? ExecuteScalar() => _cmd.ExecuteScalar();

    public void Dispose() => _cmd.Dispose();
}

public sealed class SqlParameterCollection
{
    private readonly NpgsqlParameterCollection _list;

    internal SqlParameterCollection(NpgsqlParameterCollection list) => _list = list;

    // "@t" in the text and in the name: Npgsql takes the name with or without the '@'.
    public void AddWithValue(string parameterName, object value) => _list.AddWithValue(parameterName, value);
}

/// <summary>
/// Строки ответа. Значения — как их отдаёт Npgsql: bytea → byte[], boolean → bool, numeric → decimal,
/// timestamp → DateTime, целые → int/long, пусто → DBNull; колонка DATA_TYPE — имена типов SQL Server.
/// </summary>
public sealed class SqlDataReader : IDisposable
{
    private readonly NpgsqlDataReader _r;
    private readonly bool[] _typeName;

    internal SqlDataReader(NpgsqlDataReader r)
    {
        _r = r;
        _typeName = Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i).Equals("data_type", StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public bool Read() => _r.Read();

    public int GetOrdinal(string name) => _r.GetOrdinal(name);

    public bool IsDBNull(int i) => _r.IsDBNull(i);

    public int GetInt32(int i) => _r.GetInt32(i);

    public string GetString(int i) => (string)GetValue(i);

    public object GetValue(int i)
    {
        var v = _r.GetValue(i);
        return _typeName[i] && v is string t ? TSql.TypeName(t) : v;
    }

    public int GetValues(object[] values)
    {
        var n = Math.Min(values.Length, _r.FieldCount);
        for (var i = 0; i < n; i++) values[i] = GetValue(i);
        return n;
    }

    public void Dispose() => _r.Dispose();
}
