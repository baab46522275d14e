using Microsoft.Data.SqlClient;
using Tunnel.OneCd;

namespace Tunnel;

/// <summary>Читатель серверной базы без платформы: те же рецепты, что у DirectOneCReader,
/// но таблицы 1С читаются из базы MS SQL (источник «sql:»), ОСВ — SqlOsvDirect.</summary>
sealed class SqlOneCReader : DirectOneCReader
{
    private readonly string _connStr;

    public SqlOneCReader(BridgeConfig cfg) : base(cfg)
    {
        // Пустой логин — вход Windows, иначе логин и пароль SQL; значения экранирует построитель строки.
        var b = new SqlConnectionStringBuilder { DataSource = cfg.SqlServer, InitialCatalog = cfg.SqlBase };
        if (cfg.SqlLogin.Length == 0) b.IntegratedSecurity = true;
        else { b.UserID = cfg.SqlLogin; b.Password = cfg.SqlPassword; }
        _connStr = b.ConnectionString;
    }

    protected override string Kind => "SQL";
    protected override string Source => "sql:" + _connStr;
    protected override List<OsvRow> Osv(DateTime from, DateTime to) => SqlOsvDirect.BuildOsv(_connStr, from, to);

    public override bool Probe(out string info)
    {
        try
        {
            using var db = new SqlDirect(_connStr);
            info = $"прямое чтение SQL — база «{db.Database}» открыта, объектов метаданных: {db.ReadDbNames().Count}";
            return true;
        }
        catch (Exception ex) { info = ex.Message; return false; }
    }
}
