// Stand-in for Microsoft.Data.SqlClient, written for this project (see SqlClient.cs): the T-SQL the
// project sends, turned into PostgreSQL.
using System.Text.RegularExpressions;

namespace Microsoft.Data.SqlClient;

internal static class TSql
{
    // Literals pass as they are; [name] → "name"; ISNULL( → COALESCE(; INFORMATION_SCHEMA.X → the same
    // view limited to the current schema, keeping the alias or taking the view's name as one.
    private static readonly Regex Token = new(
        @"'(?:[^']|'')*'|\[((?:[^\]]|\]\])*)\]|\bISNULL\s*\(|\bINFORMATION_SCHEMA\.(\w+)(\s+(?!(?:WHERE|JOIN|INNER|LEFT|ON|ORDER|GROUP)\b)\w+)?",
        RegexOptions.IgnoreCase);

    private static readonly Regex Top = new(@"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);

    // A column of a domain reports the domain's name, so a base can mark bytea columns as image or
    // binary (CREATE DOMAIN image AS bytea) the way SQL Server tells them apart.
    private const string Columns =
        "SELECT table_name, column_name, COALESCE(domain_name, data_type) AS data_type, numeric_scale, " +
        "character_maximum_length, is_nullable, ordinal_position FROM information_schema.columns";

    public static string ToPostgres(string sql)
    {
        // SELECT TOP n … → SELECT … LIMIT n (the project uses it only on the whole statement)
        var top = Top.Match(sql);
        if (top.Success) sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
        return Token.Replace(sql, m =>
            m.Value[0] == '\'' ? m.Value
            : m.Groups[1].Success ? "\"" + m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"") + "\""
            : m.Groups[2].Success ? "(" + (m.Groups[2].Value.Equals("COLUMNS", StringComparison.OrdinalIgnoreCase) ? Columns : "SELECT * FROM information_schema." + m.Groups[2].Value)
                + " WHERE table_schema = current_schema())" + (m.Groups[3].Success ? m.Groups[3].Value : " " + m.Groups[2].Value)
            : "COALESCE(");
    }

    /// <summary>Имя типа PostgreSQL из information_schema → имя, под которым его знает SQL Server.</summary>
    public static string TypeName(string pg) => pg switch
    {
        "character varying" or "text" => "nvarchar",
        "character" => "nchar",
        "boolean" => "bit",
        "timestamp without time zone" or "timestamp with time zone" => "datetime2",
        "bytea" => "varbinary",
        "integer" => "int",
        "double precision" => "float",
        _ => pg,   // numeric, bigint, smallint, real, date, money and domain names as they are
    };
}
