namespace Tunnel;

using Tunnel.OneCd;

/// <summary>
/// Мост одной базы: читатель 1С и тоннель к кабинету. Статус тоннеля пишет TunnelClient
/// (с таймера сторожа и потоков сокета), окна его только читают.
/// </summary>
internal sealed class BridgeRunner
{
    private readonly BridgeConfig _cfg;
    private readonly IOneCReader _reader;
    private readonly TunnelClient _tunnel;

    public BridgeRunner(AppConfig app, BridgeConfig cfg)
    {
        _cfg = cfg;
        _reader = OneCReaderFactory.Create(cfg);
        _tunnel = new TunnelClient(app, cfg, _reader, this);
    }

    public string TunnelStatus { get; set; } = "не запущен";
    public bool TunnelConnected { get; set; }

    /// <summary>Тоннель в фоне; файловая база прямого чтения заодно прогревает кэш .1CD.</summary>
    public void Start()
    {
        if (_reader is DirectOneCReader and not SqlOneCReader)
            _ = Task.Run(() =>
            {
                // Под общим замком чтения: прогрев и отчёты читают один открытый файл.
                try { lock (ComGate.Lock) DirectRecipes.Warmup(Path.Combine(_cfg.FilePath, "1Cv8.1CD")); }
                catch (Exception e) { Console.WriteLine($"[{_cfg.ClientCode}] Прогрев .1CD не удался: {e.Message}"); }
            });
        _ = Task.Run(_tunnel.RunAsync);
    }

    public void Stop() => _tunnel.Stop();

    /// <summary>Ручное переподключение: сокет и канал собираются заново.</summary>
    public void Reconnect() => _ = _tunnel.ReconnectAsync();
}
