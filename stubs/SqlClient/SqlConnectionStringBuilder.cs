// Stand-in for Microsoft.Data.SqlClient, written for this project (see SqlClient.cs): the connection
// string keys of SQL Server with their usual synonyms; SqlConnection turns them into Npgsql's.
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder() { }

    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    public string DataSource { get => Get("Data Source", "Server", "Address", "Addr"); set => Set(value, "Data Source", "Server", "Address", "Addr"); }

    public string InitialCatalog { get => Get("Initial Catalog", "Database"); set => Set(value, "Initial Catalog", "Database"); }

    public string UserID { get => Get("User ID", "UID", "User"); set => Set(value, "User ID", "UID", "User"); }

    public string Password { get => Get("Password", "PWD"); set => Set(value, "Password", "PWD"); }

    public bool IntegratedSecurity { get => Flag("Integrated Security", "Trusted_Connection"); set => Set(value ? "True" : "False", "Integrated Security", "Trusted_Connection"); }

    private string Get(params string[] keys)
    {
        foreach (var k in keys)
            if (TryGetValue(k, out var v)) return Convert.ToString(v) ?? "";
        return "";
    }

    // The first key is the one written; its synonyms are dropped so only one value stays.
    private void Set(string value, params string[] keys)
    {
        foreach (var k in keys) Remove(k);
        this[keys[0]] = value;
    }

    private bool Flag(params string[] keys) => Get(keys).Trim().ToLowerInvariant() is "true" or "yes" or "sspi";
}
