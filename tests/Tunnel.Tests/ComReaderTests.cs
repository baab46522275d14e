using System.Text.Json;

namespace Tunnel.Tests;

/// <summary>Читатель «через 1С (COM)» на заглушке COM-соединения (stubs/OneCCom) с её примером
/// файла данных: ожидаемые числа — из строк stubs/OneCCom/sample/onec-com.json по правилам ComOneCReader.</summary>
public class ComReaderTests
{
    private static readonly Dictionary<string, string> NoArgs = new();

    /// <summary>Файловая база «через 1С (COM)»; sample — положить ли в её папку пример файла данных.</summary>
    private static IOneCReader Reader(bool sample = true)
    {
        // Each call gets its own empty folder, so the base with the data file and the one without
        // it never share state.
        var dir = TestEnv.NewDir();
        if (sample)
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(ComReaderTests).Assembly.Location)!,
                "../../../../../stubs/OneCCom/sample/onec-com.json"), Path.Combine(dir, "onec-com.json"));
        var reader = OneCReaderFactory.Create(new BridgeConfig { Kind = BaseKind.File, UseCom = true, FilePath = dir });
        // The factory must pick the COM reader for a file base with UseCom set. Otherwise these
        // tests would exercise a different reader.
        Assert.IsType<ComOneCReader>(reader);
        return reader;
    }

    private static JsonElement Report(IOneCReader reader, string recipe, Dictionary<string, string>? args = null)
    {
        // The reader's json doubles as the assertion message, so a failed read shows the error
        // text. All reports here use the same fixed three-month period.
        Assert.True(reader.ReadReport(recipe, new DateTime(2024, 1, 1), new DateTime(2024, 3, 31), args ?? NoArgs, out var json), json);
        return JsonDocument.Parse(json).RootElement;
    }

    /// <summary>
    /// Single throws when no row or several rows match, so every lookup also asserts that the value
    /// is unique.
    /// </summary>
    private static JsonElement Row(JsonElement rows, string field, string value) =>
        rows.EnumerateArray().Single(r => r.GetProperty(field).GetString() == value);

    [Fact]
    public void ProbeShowsConfigurationFromMetadata()
    {
        Assert.True(Reader().Probe(out var info), info);
        Assert.Equal("конфигурация «Бухгалтерия» 3.0.1.1 (Бухгалтерия (пример))", info);
    }

    [Fact]
    public void BaseWithoutDataFileGivesReaderError()
    {
        // This reader has no data file. It is reused below to show that ping works without one.
        var reader = Reader(sample: false);
        Assert.False(reader.Probe(out var info));
        Assert.StartsWith("COM-ошибка: Нет файла данных базы: ", info);
        Assert.False(reader.ReadReport("osv", DateTime.Today, DateTime.Today, NoArgs, out var json));
        Assert.StartsWith("COM-ошибка: Нет файла данных базы: ", json);
        // Ошибка запроса в открытой базе — текстом платформы (в примере нет плана счетов).
        Assert.False(Reader().ReadReport("chart_accounts", DateTime.Today, DateTime.Today, NoArgs, out json));
        Assert.Equal("COM-ошибка: Ошибка в тексте запроса: таблица не найдена «ПланСчетов.Хозрасчетный»", json);
        // ping не открывает базу
        Assert.True(reader.ReadReport("ping", DateTime.Today, DateTime.Today, NoArgs, out json));
        var pong = JsonDocument.Parse(json).RootElement;
        Assert.True(pong.GetProperty("pong").GetBoolean());
        Assert.Equal(Program.AppVersion, pong.GetProperty("version").GetString());
    }

    [Fact]
    public void OsvKeepsForeignCurrencyLinesAndBalancesAsGiven()
    {
        var reader = Reader();
        var osv = Report(reader, "osv");
        Assert.Equal(9, osv.GetArrayLength());
        Assert.True(Row(osv, "code", "006").GetProperty("offBalance").GetBoolean());
        var r4010 = Row(osv, "code", "4010");
        // Closing debit is opening plus debit turnover minus credit turnover: 5,000,000 +
        // 8,000,000 − 6,000,000 = 7,000,000.
        Assert.Equal(new[] { 5000000d, 0, 8000000, 6000000, 7000000, 0 },
            new[] { "openDr", "openCr", "turnDr", "turnCr", "closeDr", "closeCr" }.Select(f => r4010.GetProperty(f).GetDouble()));
        // EUR на 4010 — одни нули: строки нет; «сум» на 5210 — национальная валюта: тоже нет
        Assert.Equal(JsonValueKind.Null, r4010.GetProperty("curLines").ValueKind);
        var cur = Row(osv, "code", "5210").GetProperty("curLines").EnumerateArray().Single();
        Assert.Equal("USD", cur.GetProperty("currency").GetString());
        Assert.Equal(1000, cur.GetProperty("closeDr").GetDouble());

        var bal = Report(reader, "balances");
        Assert.Equal(8, bal.GetArrayLength());
        Assert.Equal(3500000, Row(bal, "code", "0230").GetProperty("credit").GetDouble());
        Assert.Equal(8800000, Row(bal, "code", "5110").GetProperty("debit").GetDouble());
    }

    [Fact]
    public void DebtorsGroupByCounterpartyWithAccountLines()
    {
        var reader = Reader();
        var debtors = Report(reader, "debtors");
        // Альфа: 4010 Дт 4 500 000 и 4310 Кт 500 000 — одна строка; Гамма с нулями — нет строки
        Assert.Equal(new[] { "ООО «Альфа»", "ЧП «Бета»" },
            debtors.EnumerateArray().Select(r => r.GetProperty("counterparty").GetString()));
        var alfa = debtors[0];
        Assert.Equal("301234567", alfa.GetProperty("inn").GetString());
        Assert.Equal(4500000, alfa.GetProperty("debit").GetDouble());
        Assert.Equal(500000, alfa.GetProperty("credit").GetDouble());
        // The balance is debit minus credit: 4,500,000 − 500,000 = 4,000,000. The credit on 4310
        // shows up as a negative account line.
        Assert.Equal(4000000, alfa.GetProperty("balance").GetDouble());
        Assert.Equal(new[] { "4010:4500000", "4310:-500000" }, alfa.GetProperty("accounts").EnumerateArray()
            .Select(a => a.GetProperty("account").GetString() + ":" + a.GetProperty("balance").GetDouble()));
        Assert.Equal(2500000, debtors[1].GetProperty("balance").GetDouble());

        var cps = Report(reader, "counterparties");
        // This lists all three counterparties, including the one with zero balances that debtors
        // leaves out.
        Assert.Equal(3, cps.GetArrayLength());
        Assert.Equal("c0000000-0000-4000-8000-000000000003", Row(cps, "name", "ООО «Гамма»").GetProperty("cpRef").GetString());
        Assert.Equal("302345678", Row(cps, "name", "ЧП «Бета»").GetProperty("inn").GetString());
    }

    [Fact]
    public void EmployeesAndFixedAssetsBySubconto()
    {
        var reader = Reader();
        var emp = Report(reader, "employees");
        Assert.Equal(new[] { "Иванов Иван Иванович", "Петрова Анна Сергеевна" },
            emp.EnumerateArray().Select(r => r.GetProperty("name").GetString()));
        // долг по зарплате — КонКт минус КонДт 6710; должность — по физлицу из среза РаботникиОрганизаций
        var iv = emp[0];
        Assert.Equal("f0000000-0000-4000-8000-000000000001", iv.GetProperty("physRef").GetString());
        Assert.Equal(3000000, iv.GetProperty("accrued").GetDouble());
        Assert.Equal(2700000, iv.GetProperty("paid").GetDouble());
        // The balance is accrued minus paid: 3,000,000 − 2,700,000 = 300,000.
        Assert.Equal(300000, iv.GetProperty("balance").GetDouble());
        Assert.Equal("Главный бухгалтер", iv.GetProperty("position").GetString());
        Assert.Equal("Отдел продаж", emp[1].GetProperty("department").GetString());

        var fa = Report(reader, "fixed_assets");
        Assert.Equal(new[] { "Станок токарный", "Автомобиль грузовой" },
            fa.EnumerateArray().Select(r => r.GetProperty("name").GetString()));
        // износ на 02 — кредитовое сальдо со сменой знака; остаточная = стоимость − износ
        var lathe = fa[0];
        Assert.Equal("00001", lathe.GetProperty("invNo").GetString());
        // Residual is cost minus depreciation: 8,000,000 − 2,500,000 = 5,500,000.
        Assert.Equal(new[] { 8000000d, 2500000, 5500000 },
            new[] { "cost", "depreciation", "residual" }.Select(f => lathe.GetProperty(f).GetDouble()));
        Assert.Equal(3000000, fa[1].GetProperty("residual").GetDouble());
    }

    [Fact]
    public void PlatformSeesConnectorAsRegistered()
    {
        // The ProgID resolves to the stub's connector type, so the platform treats it as
        // registered. Register then returns ok with the "already registered" text.
        Assert.Equal("OneCCom.ComConnector", OneCPlatform.ComType("V83.COMConnector")?.FullName);
        Assert.Equal("COM-соединение 1С зарегистрировано", OneCPlatform.StatusLine());
        var (ok, msg) = OneCPlatform.Register();
        Assert.True(ok);
        Assert.Equal("COM-соединение 1С уже зарегистрировано.", msg);
    }
}
