using System.IO.Compression;
using Tunnel.OneCd;

namespace Tunnel.Tests;

/// <summary>
/// Серверная база (прямое чтение MS SQL через stubs/SqlClient на PostgreSQL) так, как её открывают
/// мастер, окно настроек и туннель — читателем из OneCReaderFactory: проверка подключения и отчёты,
/// которые сходятся с отчётами по той же базе в файле .1CD.
/// </summary>
public class SqlReaderTests : IClassFixture<SqlFixture>
{
    private readonly SqlFixture _f;

    public SqlReaderTests(SqlFixture f) => _f = f;

    [Fact]
    public void Probe_ShowsBase_WrongPasswordIsConnectionError()
    {
        var want = $"прямое чтение SQL — база «{_f.Database}» открыта, объектов метаданных: {DbNamesCount()}";
        Assert.True(OneCReaderFactory.Create(_f.Config(SqlFixture.Login, SqlFixture.Password)).Probe(out var info), info);
        Assert.Equal(want, info);
        // Пустой логин — вход Windows: сервер видит текущего пользователя ОС.
        Assert.True(OneCReaderFactory.Create(_f.Config("", "")).Probe(out info), info);
        Assert.Equal(want, info);
        Assert.False(OneCReaderFactory.Create(_f.Config(SqlFixture.Login, "wrong")).Probe(out info));
        Assert.Contains($"password authentication failed for user \"{SqlFixture.Login}\"", info);
    }

    [Fact]
    public void Reports_SameAsFileBase()
    {
        var sql = OneCReaderFactory.Create(_f.Config(SqlFixture.Login, SqlFixture.Password));
        Assert.IsType<SqlOneCReader>(sql);
        var file = OneCReaderFactory.Create(new BridgeConfig { FilePath = _f.Folder, DirectRead = true });
        DateTime from = new(2025, 1, 1), to = new(2025, 5, 31);
        var args = new Dictionary<string, string>();
        foreach (var recipe in new[] { "osv", "balances", "debtors", "counterparties" })
        {
            Assert.True(file.ReadReport(recipe, from, to, args, out var want), want);
            Assert.True(sql.ReadReport(recipe, from, to, args, out var got), got);
            Assert.StartsWith("[{", want);
            Assert.Equal(want, got);
        }
    }

    // Объектов в DBNames файла .1CD: столько же должна насчитать проверка серверной базы.
    private int DbNamesCount()
    {
        using var cd = new OneCdReader(Path.Combine(_f.Folder, "1Cv8.1CD"));
        var blob = cd.Tables["PARAMS"].Rows().First(r => !r.IsEmpty && r.GetString("FILENAME") == "DBNames").GetBlobBytes("BINARYDATA")!;
        using var z = new StreamReader(new DeflateStream(new MemoryStream(blob), CompressionMode.Decompress));
        return DbNames.Parse(z.ReadToEnd()).Count;
    }
}
