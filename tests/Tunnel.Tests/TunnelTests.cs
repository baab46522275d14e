using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Tunnel.Tests;

/// <summary>Тоннель базы прямого чтения против кабинета-заглушки: команды идут через её POST /stub/command/{code}.</summary>
public class TunnelTests
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(70) };
    private const string From = "2025-01-01", To = "2025-05-31";

    // Сеть — в пуле потоков: поток теста держит цикл сообщений окон.
    private static T Run<T>(Func<Task<T>> f) => Task.Run(f).GetAwaiter().GetResult();

    /// <summary>config.json: вход в учётную запись заглушки по url и база прямого чтения на учебном .1CD
    /// с кодом организации этой учётной записи, без ключа канала.</summary>
    private static AppConfig SignedInBase(string url)
    {
        var app = TestEnv.CabinetConfig();
        // Auth, portal and cabinet all point at the same stub.
        app.SupabaseUrl = app.PortalUrl = app.CabinetUrl = url;
        var (s, err) = Run(() => AccountAuth.SignInAsync(app, TestEnv.Email, TestEnv.Password));
        Assert.True(s != null, err);
        var (bases, _) = Run(() => Portal.ListBasesAsync(s!.AccessToken));
        app.AccountEmail = s!.Email;
        app.AccountRefresh = s.RefreshToken;
        var dir = Directory.CreateDirectory(Path.Combine(AppConfig.Dir, "base")).FullName;
        SampleBase.Write(dir);
        // The first base with a non-empty code is taken, so the tunnel joins a channel the stub
        // knows.
        app.Bases.Add(new BridgeConfig { ClientCode = bases.First(b => b.Code.Length > 0).Code, BaseName = "Учебная", Kind = BaseKind.File, DirectRead = true, FilePath = dir });
        app.Save();
        // Reloaded so the runner sees exactly what was saved.
        return AppConfig.Load();
    }

    private static BridgeRunner Connected(AppConfig app)
    {
        var r = new BridgeRunner(app, app.Bases[0]);
        r.Start();
        Assert.True(TestEnv.Pump(() => r.TunnelStatus == "подключён", 20000), r.TunnelStatus);
        // A ping round trip proves the channel is subscribed, not just the socket open.
        Table(Command(app.SupabaseUrl, app.Bases[0], new { recipe = "ping" }));
        return r;
    }

    /// <summary>Команда кабинета в канал базы; ответ — payload результата агента.</summary>
    private static JsonElement Command(string url, BridgeConfig cfg, object cmd)
    {
        // Статус «подключён» ставит уже открытый сокет, канал подписывается следом: 404 «нет агента» — повтор.
        var (status, body) = Run(async () =>
        {
            for (int i = 0; ; i++)
            {
                using var resp = await Http.PostAsync(url + "/stub/command/" + cfg.ClientCode,
                    new StringContent(JsonSerializer.Serialize(cmd), Encoding.UTF8, "application/json"));
                // At most 51 tries 100 ms apart, about 5 s. After that the last response is
                // returned as is, 404 included.
                if (resp.StatusCode != HttpStatusCode.NotFound || i == 50) return (resp.StatusCode, await resp.Content.ReadAsStringAsync());
                await Task.Delay(100);
            }
        });
        Assert.True(status == HttpStatusCode.OK, body);
        return JsonDocument.Parse(body).RootElement;
    }

    private static JsonElement Table(JsonElement result)
    {
        // The agent's error text becomes the assertion message.
        Assert.True(result.GetProperty("ok").GetBoolean(), result.GetProperty("error").GetString());
        return JsonDocument.Parse(result.GetProperty("table").GetString()!).RootElement;
    }

    [Fact]
    public void StartLinksChannelByItselfAndAnswers()
    {
        var app = SignedInBase(TestEnv.Cabinet);
        var cfg = app.Bases[0];
        // No channel key yet: Start must obtain it by itself and save it.
        Assert.Equal("", cfg.ChannelToken);
        // Рядом серверная база: файла .1CD у неё нет, и прогревать нечего.
        app.Bases.Add(new BridgeConfig { ClientCode = "FYAB-SQL0-0001", Kind = BaseKind.Sql, SqlServer = "127.0.0.1,1", SqlBase = "none" });
        var console = Console.Out;
        var log = new StringWriter();
        // Synchronized because tunnels write to the console from several threads.
        Console.SetOut(TextWriter.Synchronized(log));
        var shell = Program.Start(app, out var main);
        using (main) using (shell)
        {
            try
            {
                shell.Show();
                var runner = main.RunnerOf(cfg)!;
                Assert.True(TestEnv.Pump(() => runner.TunnelStatus == "подключён", 20000), runner.TunnelStatus);
                Assert.True(runner.TunnelConnected);
                Assert.True(TunnelClient.JwtExp(cfg.ChannelToken) > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Assert.Contains(cfg.ChannelToken, File.ReadAllText(Path.Combine(AppConfig.Dir, "config.json")));
                // Тоннели пишут config.json из своих задач одновременно: ни одна запись не теряется.
                Parallel.For(0, 32, _ => app.Save());

                var pong = Table(Command(TestEnv.Cabinet, cfg, new { recipe = "ping" }));
                Assert.True(pong.GetProperty("pong").GetBoolean());
                Assert.Equal(Program.AppVersion, pong.GetProperty("version").GetString());

                var rows = Table(Command(TestEnv.Cabinet, cfg, new { recipe = "balances", to = To }));
                // Expected balances cover legs up to and including To, drop zero nets and use
                // ordinal code order. Debit minus credit is compared as double.
                var want = SampleBase.Legs().Where(l => l.Date < DateTime.Parse(To).AddDays(1))
                    .GroupBy(l => l.Acc.Code).ToDictionary(g => g.Key, g => g.Sum(l => l.Sum)).Where(kv => kv.Value != 0)
                    .OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList();
                Assert.Equal(want.Select(kv => kv.Key), rows.EnumerateArray().Select(r => r.GetProperty("code").GetString()));
                Assert.Equal(want.Select(kv => (double)kv.Value),
                    rows.EnumerateArray().Select(r => r.GetProperty("debit").GetDouble() - r.GetProperty("credit").GetDouble()));
                Assert.DoesNotContain("Прогрев", log.ToString());

                // Отчёт, который ждёт замка 1С, не держит сокет: ping отвечает сразу.
                Task<JsonElement> busy;
                // Holding the COM lock makes the balances report block inside the agent. The
                // finally releases it, so busy can finish before its Result is read.
                Monitor.Enter(ComGate.Lock);
                try
                {
                    busy = Task.Run(() => Command(TestEnv.Cabinet, cfg, new { recipe = "balances", to = From }));
                    // Gives the blocked command time to reach the agent before the ping is timed.
                    Thread.Sleep(1000);
                    var sw = Stopwatch.StartNew();
                    Table(Command(TestEnv.Cabinet, cfg, new { recipe = "ping" }));
                    Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10), sw.Elapsed.ToString());
                }
                finally { Monitor.Exit(ComGate.Lock); }
                Table(busy.Result);
            }
            finally { main.ExitApp(); Console.SetOut(console); }
        }
    }

    [Fact]
    public void CacheServesRepeatAndZipPacksBigResult()
    {
        var app = SignedInBase(TestEnv.Cabinet);
        var cfg = app.Bases[0];
        var runner = Connected(app);
        try
        {
            var cmd = new { recipe = "audit_entries", from = From, to = To, args = new { cache = "600" }, zip = true };
            var first = Command(TestEnv.Cabinet, cfg, cmd);
            string rows = Table(first).GetRawText();
            // Короче 16384 символов — не сжимается.
            Assert.False(first.TryGetProperty("z", out _));
            // Length > 2 rules out an empty "[]" table.
            Assert.True(rows.Length is > 2 and < ResultZip.MinChars);

            // Файла базы больше нет: повтор отдаёт кэш, команда без срока кэша — ошибку.
            var db = Path.Combine(cfg.FilePath, "1Cv8.1CD");
            // Without the .1CD file, any fresh read fails, so a successful answer can only come
            // from the cache.
            File.Move(db, db + ".away");
            Assert.Equal(rows, Table(Command(TestEnv.Cabinet, cfg, cmd)).GetRawText());
            var miss = Command(TestEnv.Cabinet, cfg, new { recipe = "audit_entries", from = From, to = To });
            Assert.False(miss.GetProperty("ok").GetBoolean());
            Assert.Contains("не найден", miss.GetProperty("error").GetString());

            // На учебной базе ни один рецепт не длиннее 16384 символов: большой отчёт кладём в кэш агента.
            string big = "[" + rows.Substring(1, rows.Length - 2) + "," + rows.Substring(1, rows.Length - 2) + "]";
            // The key is client code, recipe, period and empty arguments. The command below still
            // hits it with cache=600, so the cache argument does not enter the key.
            RecipeCache.Put(cfg.ClientCode, "audit_entries", new DateTime(2025, 2, 1), DateTime.Parse(To), new Dictionary<string, string>(), big);
            var zipped = Command(TestEnv.Cabinet, cfg, new { recipe = "audit_entries", from = "2025-02-01", to = To, args = new { cache = "600" }, zip = true });
            Assert.True(zipped.GetProperty("ok").GetBoolean());
            // When the result is zipped, table is empty and the data is only in z.
            Assert.Equal("", zipped.GetProperty("table").GetString());
            using var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(zipped.GetProperty("z").GetString()!)), CompressionMode.Decompress);
            Assert.Equal(big, new StreamReader(gz, Encoding.UTF8).ReadToEnd());
        }
        finally { runner.Stop(); }
    }

    [Fact]
    public void GuardRejectsAndBadRequestIdIsDropped()
    {
        var app = SignedInBase(TestEnv.Cabinet);
        var cfg = app.Bases[0];
        var runner = Connected(app);
        try
        {
            var r = Command(TestEnv.Cabinet, cfg, new { recipe = "drop_all" });
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.Equal("Неизвестный рецепт «drop_all».", r.GetProperty("error").GetString());
            r = Command(TestEnv.Cabinet, cfg, new { recipe = "balances", args = new { sql = "1" } });
            Assert.False(r.GetProperty("ok").GetBoolean());
            Assert.Equal("Недопустимый аргумент «sql».", r.GetProperty("error").GetString());
            // A rejected command still returns an empty array as its table.
            Assert.Equal("[]", r.GetProperty("table").GetString());

            // requestId через /stub/command не задать — кабинетом выступает свой сокет в том же топике.
            using var ws = new ClientWebSocket();
            Run(async () => { await ws.ConnectAsync(new Uri(TestEnv.Cabinet.Replace("http", "ws") + "/realtime/v1/websocket?apikey=anon&vsn=1.0.0"), CancellationToken.None); return 0; });
            string topic = "realtime:dallavik-tunnel-" + cfg.ClientCode;
            // Joins the base's topic with its own channel token, just as the cabinet does.
            Send(ws, new { topic, @event = "phx_join", payload = new { access_token = cfg.ChannelToken, config = new { broadcast = new { ack = false } } }, @ref = "1", join_ref = "1" });
            // The malformed id is sent first, so by the time good-1 is answered it has had its
            // turn and must get no reply.
            foreach (var id in new[] { "bad id/../1", "good-1" })
                Send(ws, new { topic, @event = "broadcast", payload = new { type = "broadcast", @event = "command", payload = new { recipe = "ping", requestId = id } }, @ref = id, join_ref = "1" });
            var answered = new List<string>();
            var until = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < until && !answered.Contains("good-1"))
            {
                var f = Receive(ws, until);
                if (f?.GetProperty("event").GetString() == "broadcast" && f.Value.GetProperty("payload").GetProperty("event").GetString() == "result")
                    answered.Add(f.Value.GetProperty("payload").GetProperty("payload").GetProperty("requestId").GetString()!);
            }
            Assert.Equal(new[] { "good-1" }, answered);
        }
        finally { runner.Stop(); }
    }

    private static void Send(ClientWebSocket ws, object frame) => Run(async () =>
    {
        await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(frame))), WebSocketMessageType.Text, true, CancellationToken.None);
        return 0;
    });

    private static JsonElement? Receive(ClientWebSocket ws, DateTime until) => Run(async () =>
    {
        // 64 KiB reads, appended until EndOfMessage, so fragmented frames arrive whole.
        var buf = new byte[1 << 16];
        var ms = new MemoryStream();
        // The deadline cancels the read, and null means nothing arrived in time.
        using var cts = new CancellationTokenSource(until - DateTime.UtcNow);
        try
        {
            WebSocketReceiveResult got;
            do { got = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token); ms.Write(buf, 0, got.Count); } while (!got.EndOfMessage);
            return (JsonElement?)JsonDocument.Parse(ms.ToArray()).RootElement;
        }
        catch (OperationCanceledException) { return null; }
    });

    [Fact]
    public void ReconnectsAfterCabinetRestart()
    {
        int port;
        // Port 0 gets a free port, which is released so the stub can bind and later rebind the
        // same URL.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        string url = "http://127.0.0.1:" + port;
        var cabinet = StartCabinet(url);
        BridgeRunner? runner = null;
        try
        {
            var app = SignedInBase(url);
            runner = Connected(app);
            cabinet.Kill();
            cabinet.WaitForExit();
            // The tunnel must notice the lost socket within 5 s.
            Assert.True(TestEnv.Pump(() => !runner.TunnelConnected, 5000));
            cabinet = StartCabinet(url);
            // Сокет пересобирает сторож тоннеля: тик раз в 30 с и 5 с до попытки.
            Assert.True(TestEnv.Pump(() => runner.TunnelStatus == "подключён" && runner.TunnelConnected, 60000), runner.TunnelStatus);
            Assert.Equal(Program.AppVersion, Table(Command(url, app.Bases[0], new { recipe = "ping" })).GetProperty("version").GetString());
        }
        finally
        {
            runner?.Stop();
            // Kill may throw if the process has already exited.
            try { cabinet.Kill(); } catch { }
        }
    }

    /// <summary>Своя заглушка кабинета (та же командная строка, что у тестовой команды) — её можно остановить и поднять.</summary>
    private static Process StartCabinet(string url)
    {
        // Five levels up from the test binaries, to the folder holding stubs.
        var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TunnelTests).Assembly.Location)!, "../../../../.."));
        var p = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(root, "stubs/Cabinet/bin/Debug/net10.0/Cabinet.dll")}\" --urls {url} --account {TestEnv.Email}:{TestEnv.Password} --anon-key {TestEnv.AnonKey}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        p.BeginOutputReadLine();
        // Waits until the manifest answers with success, i.e. the stub is serving.
        bool up = TestEnv.Pump(() => Run(async () =>
        {
            try { using var r = await Http.GetAsync(url + "/update/manifest.json"); return r.IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        }));
        // Prevents a half-started stub from outliving a failed test.
        if (!up) p.Kill();
        Assert.True(up, "заглушка кабинета не поднялась на " + url);
        return p;
    }
}
