using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using Tunnel.OneCd;

namespace Tunnel.Tests;

/// <summary>
/// Учебная база на сервере: PostgreSQL кластера тестов (PGHOST/PGPORT), к которому SqlOneCReader ходит
/// через stubs/SqlClient. Таблицы .1CD переписаны так, как их держит MS SQL: имена колонок 1С
/// (_IDRRef, _AccountDtRRef, _Fld12RRef), служебные таблицы без кавычек (Params). SQL-логин — роль
/// <see cref="Login"/>, которую сервер пускает только по паролю.
/// </summary>
public sealed class SqlFixture : IDisposable
{
    public const string Login = "onec_login", Password = "onec-secret";
    private static readonly string Host = Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1", Port = Environment.GetEnvironmentVariable("PGPORT") ?? "5432";
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "tunnel-tests", Guid.NewGuid().ToString("N")), Database = "onec_" + Guid.NewGuid().ToString("N").Substring(0, 12);

    public SqlFixture()
    {
        Directory.CreateDirectory(Folder);
        SampleBase.Write(Folder);
        using (var db = Open(Admin("postgres")))
            Exec(db, $"DO $$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '{Login}') THEN CREATE ROLE {Login} LOGIN PASSWORD '{Password}'; END IF; END $$");
        Load(Path.Combine(Folder, "1Cv8.1CD"), Admin(Database));
        using (var db = Open(Admin(Database))) Exec(db, $"GRANT SELECT ON ALL TABLES IN SCHEMA public TO {Login}");
    }

    /// <summary>Настройки серверной базы так, как их пишут мастер и окно настроек.</summary>
    internal BridgeConfig Config(string login, string password) => new()
    {
        Kind = BaseKind.Sql, SqlServer = Host + "," + Port, SqlBase = Database, SqlLogin = login, SqlPassword = password,
    };

    /// <summary>
    /// Создать базу PostgreSQL из строки подключения Npgsql и переписать в неё все таблицы файла .1CD:
    /// колонки в порядке полей, типы MS SQL (binary, numeric, nchar, nvarchar, datetime2, image, nvarchar(max)
    /// для строк неограниченной длины), логические поля — binary(1), как у 1С на MS SQL.
    /// </summary>
    public static void Load(string cd, string connStr)
    {
        using (var db = Open(new NpgsqlConnectionStringBuilder(connStr) { Database = "postgres" }.ConnectionString))
            Exec(db, $"CREATE DATABASE \"{new NpgsqlConnectionStringBuilder(connStr).Database}\"");
        using var src = new OneCdReader(cd);
        using var con = Open(connStr);
        using var tx = con.BeginTransaction();
        // Колонка домена отдаёт в INFORMATION_SCHEMA имя домена — так SqlOneCSource видит image.
        Exec(con, "CREATE DOMAIN image AS bytea");
        foreach (var t in src.Tables.Values)
        {
            var fields = t.Fields.Values.OrderBy(f => f.DataOffset).ToList();
            var cols = fields.Select(f => Name(t, f.Name)).ToList();
            Exec(con, $"CREATE TABLE {Name(t, t.Name)} (" + string.Join(", ", fields.Select((f, i) => cols[i] + " " + Type(f) + (f.NullExists ? "" : " NOT NULL"))) + ")");
            using var ins = new NpgsqlCommand($"INSERT INTO {Name(t, t.Name)} ({string.Join(", ", cols)}) VALUES ({string.Join(", ", cols.Select((_, i) => "@p" + i))})", con);
            foreach (var r in t.Rows().Where(r => !r.IsEmpty))
            {
                ins.Parameters.Clear();
                for (var i = 0; i < fields.Count; i++) ins.Parameters.AddWithValue("p" + i, Value(r, fields[i]));
                ins.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    /// <summary>
    /// Имя в SQL: служебные таблицы (Params, Config) и их колонки — без кавычек, как их пишет код;
    /// таблицы 1С — как есть, их колонки — в написании MS SQL: _IDRREF → _IDRRef, _LINENO → _LineNo.
    /// </summary>
    private static string Name(Table t, string name) =>
        !t.Name.StartsWith("_") ? name
        : "\"" + (name == t.Name ? name : Regex.Replace(name, "[A-Za-z]+", m => Word(m.Value.ToUpperInvariant()))) + "\"";

    private static readonly string[] Refs = { "IDRRef", "RRef", "TRef" };
    private static readonly Dictionary<string, string> Words = new()
    {
        ["LINENO"] = "LineNo", ["OFFBALANCE"] = "OffBalance", ["DIMKIND"] = "DimKind", ["TYPE"] = "TYPE", ["RTREF"] = "RTRef", ["RRREF"] = "RRRef",
    };

    // Слово из букв: ссылочный хвост (RRef, TRef, IDRRef) со стороной проводки перед ним (Dt/Ct),
    // остальное — с заглавной; составные слова и _TYPE/_RTRef/_RRRef составных ссылок — по словарю.
    private static string Word(string w)
    {
        if (Words.TryGetValue(w, out var whole)) return whole;
        var tail = Refs.FirstOrDefault(x => w.EndsWith(x.ToUpperInvariant())) ?? "";
        var head = w.Substring(0, w.Length - tail.Length);
        var side = tail.Length > 0 && (head.EndsWith("DT") || head.EndsWith("CT")) ? head.Substring(head.Length - 2) : "";
        head = head.Substring(0, head.Length - side.Length);
        return (Words.TryGetValue(head, out var s) ? s : Title(head)) + Title(side) + tail;
    }

    private static string Title(string w) => w.Length == 0 ? w : w.Substring(0, 1) + w.Substring(1).ToLowerInvariant();

    private static string Type(FieldDescription f) => f.Type switch
    {
        "B" or "L" => "bytea",
        "N" => $"numeric({f.Length},{f.Precision})",
        "NC" => $"char({f.Length})",
        "NVC" => $"varchar({f.Length})",
        "DT" => "timestamp",
        "I" => "image",
        "NT" => "text",
        _ => throw new ArgumentException("тип поля " + f.Type),
    };

    // Пустая дата (нули) — наименьшая дата, как в колонке NOT NULL у 1С.
    private static object Value(Row r, FieldDescription f)
    {
        if (r.GetRawBytes(f.Name) is not { } raw) return DBNull.Value;
        return f.Type switch
        {
            "N" => r.GetNumeric(f.Name),
            "NC" or "NVC" => r.GetString(f.Name)!,
            "DT" => r.GetDateTime(f.Name) ?? DateTime.MinValue,
            "I" => r.GetBlobBytes(f.Name)!,
            "NT" => Encoding.Unicode.GetString(r.GetBlobBytes(f.Name)!),
            _ => raw,
        };
    }

    /// <summary>Строка подключения Npgsql от имени текущего пользователя ОС (суперпользователь кластера тестов).</summary>
    private static string Admin(string database) => new NpgsqlConnectionStringBuilder
    {
        Host = Host, Port = int.Parse(Port),
        Username = Environment.UserName, Database = database, Pooling = false,
    }.ConnectionString;

    private static NpgsqlConnection Open(string connStr)
    {
        var db = new NpgsqlConnection(connStr);
        db.Open();
        return db;
    }

    private static void Exec(NpgsqlConnection db, string sql)
    {
        using var cmd = new NpgsqlCommand(sql, db);
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        NpgsqlConnection.ClearAllPools();
        using var db = Open(Admin("postgres"));
        Exec(db, $"DROP DATABASE \"{Database}\" WITH (FORCE)");
    }
}
