using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Supabase.Realtime;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.Models;
using Supabase.Realtime.Socket;
using static Supabase.Realtime.Constants;

namespace Tunnel
{
    /// <summary>
    /// Сквозной тоннель к платформе (хаб&спицы). Узбекский DallaVik — хаб: снаружи
    /// к нему никто не ходит. Мост держит исходящее соединение и на нём
    /// платформенный канал dallavik-tunnel-{client_code} — от Supabase (Realtime)
    /// к мосту прилетает команда {recipe, requestId, from, to}, мост читает отчёт
    /// из локальной 1С и шлёт результат обратно в этот же канал (table = "[]"
    /// когда 1С считает без движений, не ошибка). Таблицы платформы мост не
    /// трогает.
    ///
    /// Авторизация канала: на Realtime «private: true» с JWT-ключом канала (выдаётся
    /// кабинетом DallaVik1C) — каждое подключение берёт текущий ключ канала, чтобы
    /// продлённый ключ сам прижился при реконнекте. Ключа нет — к каналу не
    /// подключаемся.
    ///
    /// Живучесть: сокет и сам канал мониторит сторож (раз в 30 с heartbeat ≤ 75 с
    /// и тишина команд — ≤ 90 мин, кабинет опрашивает базы раз в час); при «мёртв»
    /// — полный реконнект с backoff 5/10/30 с до повторного подключения. При живом
    /// сокете и молчащем канале сторож дёргает точечный ремонт —
    /// phx_leave + phx_join канала поверх живого сокета; только после ChannelRepairMax
    /// безуспешных ремонтов или если ремонт не удался — полный reconnect-цикл.
    /// </summary>
    internal sealed class TunnelClient
    {
        private readonly AppConfig _app;
        private readonly BridgeConfig _cfg;
        private readonly IOneCReader _reader;
        private readonly BridgeRunner _state;

        // Жив ли сокет и подписан ли канал, сторож проверяет счётчиком, а не по
        // состоянию сокета: state тут врёт (OPEN сохраняется после сна ПК и тут же
        // становится дохлым). Heartbeat Realtime — 25 с; молчит 75 с (3 пропущенных)
        // — считаем сокет мёртвым. Команд нет 90 мин подряд при свежих pong'ах —
        // хаб мог молча сбросить топик, пересоздаём тоже: кабинет опрашивает базы
        // раз в час.
        private const int WatchdogPeriodSec = 30;
        private const int PongTimeoutSec = 75;
        private static readonly TimeSpan SilenceLimit = TimeSpan.FromMinutes(90);

        // Self-check: раз в 30 с сторож шлёт в свой же топик событие "selfcheck"
        // с подтверждением сервера; подтверждение пришло — канал с нами всё ещё живой.
        private const int SelfCheckTimeoutMs = 8000;
        // Два self-check'а подряд без ответа при живом сокете — канал мёртв.
        private const int SelfCheckFailMax = 2;
        // Ремонтов канала подряд без единого ответа — больше не чиню точечно, а
        // пересоздаю сокет целиком.
        private const int ChannelRepairMax = 2;

        // Подключение и подписка ограничены таймаутами: без них reconnect-цикл мог
        // зависнуть и так и не родить нового клиента.
        private const int ConnectTimeoutMs = 20000;
        private const int SubscribeTimeoutMs = 15000;

        private Client? _realtime;
        private RealtimeChannel? _channel;
        private RealtimeBroadcast<TunnelCommand>? _broadcast;
        private volatile bool _stopped;
        private System.Threading.Timer? _watchdog;
        private long _lastBeatTicks;
        private long _lastCommandTicks;
        private int _reconnecting; // CAS-гейт: одновременно идёт только один реконнект
        private int _probing;      // CAS-гейт: self-check'и не нанизываются
        private int _selfCheckFails; // подряд таймаутов self-check при живом сокете
        private int _repairAttempts; // ремонтов канала подряд без ответа на self-check
        // Поколение клиента: TearDown и успешный коннект меняют его — чужие коллбеки
        // от заменённого клиента тихо выбывают вместо повторных реконнектов.
        private int _gen;
        private static readonly int[] BackoffSec = { 5, 10, 30 };

        // --- Продление ключа канала: продлеваем, когда до истечения ключа осталось
        // не больше 30 дней; повтор — не чаще раза в 6 часов.
        private const long RenewAheadSec = 30L * 24 * 3600;
        private const int RenewRetryMinutes = 6 * 60; // 6 часов между повторными попытками одного ключа
        private static readonly HttpClient RenewHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private DateTime _renewLastTry;
        private int _renewing; // CAS-гейт: одновременно идёт только одно продление
        private const string NoKeyStatus = "нет ключа канала — войдите в приложение или нажмите «Поделиться доступом»";

        // --- Автовход по учётной записи приложения: ключ канала выдаётся сам, без
        // входа по ссылке из почты. Попытки — не чаще раза в 2 минуты.
        private DateTime _autoLinkLastTry;
        private static readonly SemaphoreSlim AutoLinkGate = new SemaphoreSlim(1, 1); // один автовход за раз

        public TunnelClient(AppConfig app, BridgeConfig cfg, IOneCReader reader, BridgeRunner state)
        {
            _app = app; _cfg = cfg; _reader = reader; _state = state;
            _lastBeatTicks = _lastCommandTicks = DateTime.UtcNow.Ticks;
            _renewLastTry = DateTime.MinValue;
            _autoLinkLastTry = DateTime.MinValue;
        }

        /// <summary>Срок действия JWT (exp, Unix-секунды); 0 — токен не читается.</summary>
        internal static long JwtExp(string jwt)
        {
            try
            {
                string[] parts = (jwt ?? "").Split('.');
                if (parts.Length != 3) return 0;
                // base64url uses '-' and '_' where standard base64 uses '+' and '/'.
                // Convert.FromBase64String only accepts the standard alphabet.
                string b64 = parts[1].Replace('-', '+').Replace('_', '/');
                // The payload is base64url without padding, so it is padded to a multiple of 4. A
                // 10-character segment gets (4 - 2) % 4 = 2 '=' characters; an 8-character segment
                // gets (4 - 0) % 4 = 0.
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
                // A missing exp, or a non-integer exp, also gives 0. Every caller treats 0 as
                // "token unreadable", never as a real expiry.
                return doc.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var v) ? v : 0;
            }
            catch { return 0; }
        }

        private bool RenewDue()
        {
            long exp = JwtExp(_cfg.ChannelToken);
            // A key without a readable exp is never renewed on schedule.
            if (exp == 0) return false;
            // Renewal starts once 30 days or less remain (RenewAheadSec = 2,592,000 s). A key
            // expiring in 29 days qualifies; one expiring in 31 days does not.
            if (exp - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > RenewAheadSec) return false;
            // _renewLastTry starts at DateTime.MinValue, so the first due check always passes.
            // After that, any attempt, successful or not, blocks the next one for 360 minutes.
            return (DateTime.UtcNow - _renewLastTry).TotalMinutes >= RenewRetryMinutes;
        }

        /// <summary>
        /// Авторизация канала по учётной записи кабинета: вход → свои базы
        /// (GET /api/bridge/mybases) → ключ для базы с кодом этого моста.
        /// false — ключ не выдан, причина уходит в журнал.
        /// </summary>
        private async Task<bool> AutoLinkAsync()
        {
            if (_app.AccountRefresh.Length == 0) return false; // без учётной записи ничего не выдают
            // The timestamp is set before waiting on the gate. A second caller within 2 minutes
            // gets false at once instead of queueing, and a failed attempt also counts toward the
            // interval.
            if ((DateTime.UtcNow - _autoLinkLastTry).TotalMinutes < 2) return false;
            _autoLinkLastTry = DateTime.UtcNow;
            // The gate is static, so it is shared by every TunnelClient in the process. Only one
            // auto-login runs at a time across all bases.
            await AutoLinkGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var (access, rotated, errLogin) = await Portal.AccessAsync(_app).ConfigureAwait(false);
                if (errLogin.Length > 0)
                {
                    Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: ключ канала сам не выдан — {errLogin}");
                    return false;
                }
                // The rotated refresh code is kept even if a later step fails. A failed Save is
                // ignored, so the in-memory value is still used for this session.
                if (rotated.Length > 0 && rotated != _app.AccountRefresh)
                {
                    _app.AccountRefresh = rotated; // вход вернул обновлённый код — подхватываем
                    try { _app.Save(); } catch { }
                }
                var (bases, errBases) = await Portal.ListBasesAsync(access).ConfigureAwait(false);
                if (errBases.Length > 0)
                {
                    Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: ключ канала сам не выдан — {errBases}");
                    return false;
                }
                // Совпадение по коду базы без регистра — как в самом кабинете.
                Portal.Base? mybase = bases.FirstOrDefault(b =>
                    b.Code.Equals(_cfg.ClientCode, StringComparison.OrdinalIgnoreCase));
                if (mybase == null)
                {
                    Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: в кабинете этой учётной записи такой базы нет — для чужой базы нажмите «Поделиться доступом».");
                    return false;
                }
                var (link, errLink) = await Portal.LinkExistingAsync(access, mybase.ClientId).ConfigureAwait(false);
                // Same acceptance rule as renewal: a token shorter than 20 characters or without a
                // readable exp is rejected, and the stored key is left untouched.
                if (link == null || link.Token.Length < 20 || JwtExp(link.Token) == 0)
                {
                    Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: ключ канала сам не выдан — {(errLink.Length > 0 ? errLink : "кабинет не вернул ключ")}");
                    return false;
                }
                _cfg.ChannelToken = link.Token;
                _app.Save(); // ключ переживает перезапуск
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: ключ канала получен автоматически (учётная запись приложения), действует до {DateTimeOffset.FromUnixTimeSeconds(JwtExp(link.Token)).UtcDateTime:dd.MM.yyyy}.");
                return true;
            }
            catch (Exception e) // сетевой сбой или битый JSON — ключ не выдан, повторим позже
            {
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: ключ канала сам не выдан — {e.Message}");
                return false;
            }
            finally { AutoLinkGate.Release(); }
        }

        /// <summary>
        /// Продление ключа канала: POST /api/tunnel/renew со старым токеном.
        /// 200 {token} — новый ключ сохраняется сразу; переподключение с ним
        /// делает вызывающий. 401/403 — кабинет старый ключ больше не признаёт:
        /// сообщение и перерыв до следующей попытки.
        /// </summary>
        /// <returns>true — ключ продлён и сохранён (клиент переподключить); false — ждём.</returns>
        private async Task<bool> RenewTokenAsync(string why)
        {
            // A second concurrent caller gets false immediately. Callers read that as "not
            // renewed" and do not reconnect.
            if (Interlocked.Exchange(ref _renewing, 1) == 1) return false;
            // The timestamp is set before the request, so a network error, a non-2xx response or a
            // bad body also waits the full 6 hours.
            _renewLastTry = DateTime.UtcNow;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, _app.CabinetUrl + "/api/tunnel/renew");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _cfg.ChannelToken);
                using var resp = await RenewHttp.SendAsync(req).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    int code = (int)resp.StatusCode;
                    bool keyDead = code == 401 || code == 403; // кабинет больше не признаёт устаревший ключ
                    Console.WriteLine(keyDead
                        ? $"[{_cfg.ClientCode}] Тоннель: ключ канала не продлён ({code}) — кабинет его больше не признаёт; войдите в приложение заново или нажмите «Поделиться доступом»."
                        : $"[{_cfg.ClientCode}] Тоннель: ключ канала не продлён ({code}), повторю позже ({why}).");
                    return false;
                }
                using var rj = JsonDocument.Parse(body);
                string token = rj.RootElement.TryGetProperty("token", out var tk) ? tk.GetString() ?? "" : "";
                // A 2xx response with no usable token returns false without a log line. The next
                // try still waits 6 hours because of _renewLastTry.
                if (token.Length < 20 || JwtExp(token) == 0) return false;

                _cfg.ChannelToken = token;
                _app.Save();
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: ключ канала продлён до {DateTimeOffset.FromUnixTimeSeconds(JwtExp(token)).UtcDateTime:dd.MM.yyyy} ({why}).");
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: ключ канала не продлён — {e.Message}; повторю позже.");
                return false;
            }
            finally { Interlocked.Exchange(ref _renewing, 0); }
        }

        public async Task RunAsync()
        {
            _stopped = false;
            if (string.IsNullOrWhiteSpace(_app.SupabaseUrl) || string.IsNullOrWhiteSpace(_app.SupabaseAnonKey))
            {
                _state.TunnelStatus = "не настроен (локальный режим)";
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: Supabase не настроен в config.json — работаю локально.");
                return;
            }
            try { await ConnectCoreAsync(); }
            catch (Exception e)
            {
                _state.TunnelStatus = $"ошибка ({e.Message})";
                _state.TunnelConnected = false;
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: ошибка подключения — {e.Message}");
                _ = ReconnectLoopAsync(e.Message);
            }
            StartWatchdog();
        }

        /// <summary>
        /// Подключение к Realtime и подписка на свой канал. Нет ключа канала —
        /// статус и возврат без подключения; таймаут сокета или подписки
        /// выбрасывается — вызывающий (RunAsync или реконнект-цикл) сам решает,
        /// повторять ли с backoff'ом.
        /// </summary>
        private async Task ConnectCoreAsync()
        {
            // The generation is bumped first. Callbacks and pending subscriptions from any earlier
            // client then see a mismatch and drop out.
            int gen = Interlocked.Increment(ref _gen);
            string jwt = _cfg.ChannelToken;
            bool usePrivate = !string.IsNullOrWhiteSpace(jwt);
            // Only a readable, already-passed exp triggers this, and at most once per 6 hours. If
            // renewal fails, the connection still goes ahead with the expired key.
            if (usePrivate && JwtExp(jwt) > 0 && JwtExp(jwt) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                && DateTime.UtcNow - _renewLastTry >= TimeSpan.FromMinutes(RenewRetryMinutes))
            {
                // Истёкший ключ — перед подключением просим продлить.
                if (await RenewTokenAsync("ключ истёк")) jwt = _cfg.ChannelToken;
            }
            // Auto-login runs only when there is no key at all. An expired key is never replaced
            // this way.
            if (!usePrivate && await AutoLinkAsync().ConfigureAwait(false)) // ключа нет — пробуем выдать сами
            {
                jwt = _cfg.ChannelToken;
                usePrivate = true;
            }
            if (!usePrivate)
            {
                // Без ключа канала к каналу не подключаемся: ключ выдастся сам при
                // входе в приложение или придёт через «Поделиться доступом».
                _state.TunnelConnected = false;
                _state.TunnelStatus = NoKeyStatus;
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: ключа канала нет — к каналу не подключаюсь. Войдите в приложение (ключ выдастся сам) или нажмите «Поделиться доступом».");
                return;
            }

            // api_key всегда анонимный ключ проекта; JWT ключа канала уходит в токен
            // клиента и в access_token phx_join своего топика.
            var clientOpt = new ClientOptions { Parameters = { ApiKey = _app.SupabaseAnonKey } };
            // The Encode lambda captures this variable, not a value. It reads the client's
            // serializer settings once the client exists and falls back to default Newtonsoft
            // settings before that.
            Client? clientRef = null; // encode-замыкание ссылается до создания клиента
            if (usePrivate)
            {
                clientOpt.Parameters.Token = jwt;
                // Encode дописывает config.private и access_token в phx_join-фрейм
                // топика dallavik-tunnel-{client_code}; остальные фреймы уходят как есть.
                string topicNeedle = "dallavik-tunnel-" + _cfg.ClientCode;
                clientOpt.Encode = (payload, send) =>
                {
                    var opt = clientRef?.SerializerSettings;
                    string frame = opt != null ? JsonConvert.SerializeObject(payload, opt) : JsonConvert.SerializeObject(payload);
                    // Only phx_join frames for a topic containing this base's topic name get
                    // config.private and access_token. Heartbeats, leaves and broadcasts go out
                    // unchanged.
                    if (payload is SocketRequest req && req.Event == "phx_join" && req.Topic?.Contains(topicNeedle) == true)
                    {
                        try
                        {
                            var j = Newtonsoft.Json.Linq.JObject.Parse(frame);
                            if (j["payload"] is Newtonsoft.Json.Linq.JObject pl)
                            {
                                var cfgNode = pl["config"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
                                cfgNode["private"] = true;
                                pl["config"] = cfgNode;
                                // This is the jwt captured when the client was built. A later
                                // point repair on the same client rejoins with this same key; a
                                // renewed key takes effect only through a full reconnect.
                                pl["access_token"] = jwt;
                                frame = j.ToString(Formatting.None);
                            }
                        }
                        catch { } // фрейм не разобрался — уходит как есть
                    }
                    send(frame);
                };
            }
            var realtime = new Client(_app.SupabaseUrl.Replace("https://", "wss://") + "/realtime/v1", clientOpt);
            clientRef = realtime;
            realtime.AddStateChangedHandler((_, socketState) =>
            {
                // Коллбек старого сокета после TearDown — не наш.
                if (_stopped || gen != Volatile.Read(ref _gen)) return;
                _state.TunnelConnected = socketState == SocketState.Open;
                switch (socketState)
                {
                    case SocketState.Open:
                        _state.TunnelStatus = string.IsNullOrWhiteSpace(_cfg.ChannelToken) ? NoKeyStatus : "подключён";
                        break;
                    case SocketState.Reconnect:
                        // сам реконнект — из сторожа; здесь только статус
                        _state.TunnelStatus = "переподключение…";
                        Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: соединение потеряно, переподключаюсь…");
                        break;
                    case SocketState.Close:
                        _state.TunnelStatus = "офлайн";
                        Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: соединение закрыто.");
                        break;
                }
            });

            // Ожидание коннекта ограничено: ConnectAsync не отменяется, и без таймаута
            // реконнект-цикл мог бы ждать вечно.
            var connecting = realtime.ConnectAsync();
            // On timeout the socket is closed and an exception thrown. The connecting task is
            // abandoned, not awaited.
            if (await Task.WhenAny(connecting, Task.Delay(ConnectTimeoutMs)) != connecting)
            {
                try { realtime.Disconnect(); } catch { }
                throw new TimeoutException($"сокет Realtime не открылся за {ConnectTimeoutMs / 1000} с");
            }
            // Awaiting again rethrows a failure from ConnectAsync, so the caller sees it; the failed
            // client is closed first, as on timeout.
            try { await connecting; } // успешное или упавшее подключение
            catch { try { realtime.Disconnect(); } catch { } throw; }

            // The channel key is also set as the client's auth token, after the socket is open.
            if (usePrivate)
                realtime.SetAuth(jwt);
            // _realtime must be assigned before subscribing. SubscribeChannelAsync checks it by
            // reference and throws if it differs.
            _realtime = realtime;

            // Heartbeat сокета — сигнал жизни для сторожа.
            realtime.Socket?.AddHeartbeatHandler((_, response) =>
            {
                // Поздний heartbeat осиротевшего сокета не делает старый сокет
                // свежим для нового клиента.
                if (gen != Volatile.Read(ref _gen)) return;
                // Only heartbeats from the current generation refresh the timestamp the watchdog
                // compares against PongTimeoutSec.
                Interlocked.Exchange(ref _lastBeatTicks, DateTime.UtcNow.Ticks);
            });

            await SubscribeChannelAsync(realtime, gen);

            // Counters are reset only after a successful subscribe. A failed connect throws before
            // this line and keeps the old counts.
            _selfCheckFails = 0;  // новый сокет — новый отсчёт, и ремонтов тоже
            _repairAttempts = 0;
            if (usePrivate)
            {
                _state.TunnelStatus = "подключён";
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: подключён, канал dallavik-tunnel-{_cfg.ClientCode} · жду команды {{recipe,from,to,args?}}");
            }
            else
            {
                _state.TunnelStatus = NoKeyStatus;
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: сокет открыт, но ключ канала отсутствует — команды платформы не дойдут. Войдите в приложение (ключ выдастся сам) или нажмите «Поделиться доступом» в карточке базы.");
            }
            _state.TunnelConnected = true;
        }

        /// <summary>
        /// Подписка на свой топик: прежний канал снимается, регистрируется свежий
        /// broadcast с обработчиком команд, join ограничен таймаутом. Общая для
        /// первого подключения и ремонта канала; gen-страж роняет подписку, если
        /// клиент пересоздан.
        /// </summary>
        private async Task SubscribeChannelAsync(Client realtime, int gen)
        {
            // The fields are cleared before the old channel is removed, so nothing sends through a
            // channel being dropped. Until the new join finishes, the watchdog sees no channel.
            var oldChannel = _channel;
            _channel = null;
            _broadcast = null;
            if (oldChannel != null)
            {
                try { realtime.Remove(oldChannel); } catch { }
            }

            var channel = realtime.Channel("dallavik-tunnel-" + _cfg.ClientCode);
            // In Supabase.Realtime the arguments are broadcastSelf = false and broadcastAck =
            // true. Our own sends are not echoed back, and Send waits for a server
            // acknowledgement, which self-check and result delivery rely on.
            var broadcast = channel.Register<TunnelCommand>(false, true);

            broadcast.AddBroadcastEventHandler((_, _) =>
            {
                if (_stopped || gen != Volatile.Read(ref _gen)) return;
                var cur = broadcast.Current();
                var d = cur?.Payload;
                if (d == null) return;
                string? recipe = Get(d, "recipe");
                string? requestId = Get(d, "requestId");
                // A payload without recipe or requestId is ignored. It does not count as command
                // activity.
                if (recipe == null || requestId == null) return; // не наша команда

                // Неверный requestId — команда отбрасывается молча.
                if (!ArgGuard.ValidRequestId(requestId)) return;

                // The silence timer is refreshed for any well-formed command, including ones
                // ArgGuard later rejects, because they still prove the channel delivers.
                Interlocked.Exchange(ref _lastCommandTicks, DateTime.UtcNow.Ticks);
                // Only the strings "1", "true" and "True" enable compression. Anything else, or no
                // zip field, sends plain text.
                bool zip = Get(d, "zip") is "1" or "true" or "True";
                var prms = ParseArgs(d.TryGetValue("args", out var av) ? av : null);
                // Белый список параметров до замка COM и до 1С — чужое отклоняется.
                string? err = ArgGuard.Check(recipe, Get(d, "from"), Get(d, "to"), prms);
                if (err != null)
                {
                    // Logs show at most the first 8 characters of requestId; shorter ids appear
                    // whole.
                    Console.WriteLine($"  ⟵ [{_cfg.ClientCode}] {recipe} [{requestId[..Math.Min(8, requestId.Length)]}] отклонён: {err}");
                    _ = RejectAsync(broadcast, requestId, err);
                    return;
                }
                // HandleAsync runs on the thread pool: a report that waits for the 1C lock or reads
                // for long does not hold the socket's thread, and heartbeats keep coming.
                _ = Task.Run(() => HandleAsync(broadcast, requestId, recipe, Get(d, "from"), Get(d, "to"), prms, zip));
            });

            // Ожидание join ограничено: без ответа на phx_join канал снимается и
            // ошибка уходит наружу, как при любом сбое join.
            var subscribing = channel.Subscribe(10000);
            if (await Task.WhenAny(subscribing, Task.Delay(SubscribeTimeoutMs)) != subscribing)
            {
                try { realtime.Remove(channel); } catch { }
                throw new TimeoutException($"канал не подписался за {SubscribeTimeoutMs / 1000} с (phx_join без ответа)");
            }
            await subscribing;

            // Клиент мог быть пересоздан, пока шёл join, — тогда наш канал снимаем.
            if (!ReferenceEquals(_realtime, realtime) || gen != Volatile.Read(ref _gen))
            {
                try { realtime.Remove(channel); } catch { }
                throw new InvalidOperationException("клиент Realtime пересоздан во время подписки");
            }

            _channel = channel;
            _broadcast = broadcast;
            // Both timestamps restart at subscribe. Otherwise the next watchdog tick could judge
            // the new channel by the old channel's silence.
            Interlocked.Exchange(ref _lastBeatTicks, DateTime.UtcNow.Ticks);
            Interlocked.Exchange(ref _lastCommandTicks, DateTime.UtcNow.Ticks);
        }

        // --- Сторож: независимый таймер раз в 30 с. Сокет закрыт, канал не подписан,
        // heartbeat молчит 75 с или команд нет 90 мин — полный реконнект с backoff
        // 5/10/30 с. Иначе — self-check канала; канал не подтверждает при живом
        // сокете — точечный ремонт (ChannelRepairMax попыток), только потом сокет.
        // Заодно плановое продление ключа канала. ---

        private void StartWatchdog()
        {
            if (_watchdog != null) return;
            var timerRef = new System.Threading.Timer(_ => WatchdogTick(), null,
                TimeSpan.FromSeconds(WatchdogPeriodSec), TimeSpan.FromSeconds(WatchdogPeriodSec));
            // Сторож мог запуститься параллельно — лишний таймер освобождается.
            if (Interlocked.CompareExchange(ref _watchdog, timerRef, null) != null)
                timerRef.Dispose();
        }

        private void WatchdogTick()
        {
            try
            {
                // No checks run while a reconnect is in progress; the half-built client would look
                // dead.
                if (_stopped || Interlocked.CompareExchange(ref _reconnecting, 0, 0) == 1) return;
                // A due renewal takes this tick. Socket checks and self-check resume on the next
                // tick, 30 s later.
                if (RenewDue())
                {
                    // Плановое продление ключа канала; удалось — переподключаемся
                    // с новым ключом.
                    _ = Task.Run(async () =>
                    {
                        if (await RenewTokenAsync("плановое продление"))
                            _ = ReconnectLoopAsync("новый ключ канала");
                    });
                    return;
                }
                var rt = _realtime;
                string? reason = null;
                if (rt == null) reason = "клиент не создан";
                else
                {
                    var sock = rt.Socket;
                    if (sock == null || !sock.IsConnected) reason = "сокет закрыт";
                    else
                    {
                        var channel = _channel;
                        if (channel == null || !channel.IsJoined) reason = "канал не подписан";
                        else if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastBeatTicks), DateTimeKind.Utc) > TimeSpan.FromSeconds(PongTimeoutSec))
                            reason = $"нет ответа на heartbeat {(DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastBeatTicks), DateTimeKind.Utc)).TotalSeconds:0} с";
                        else if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastCommandTicks), DateTimeKind.Utc) > SilenceLimit)
                            reason = $"{(DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastCommandTicks), DateTimeKind.Utc)).TotalMinutes:0} мин без единой команды (кабинет опрашивает базы раз в час) — канал мог оглохнуть";
                    }
                }
                if (reason != null)
                {
                    Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: сторож — {reason}; полное переподключение.");
                    _ = ReconnectLoopAsync(reason);
                    return;
                }
                // Self-check runs only after the socket, join, heartbeat and silence checks have
                // all passed.
                _ = SelfCheckAsync();
            }
            catch (Exception e) // глотать молча нельзя — ошибка видна в журнале
            {
                try { Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: сторож — ошибка проверки: {e.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Глубже сторожа: сокет и подписка канала живые, а сервер может перестать
        /// принимать broadcast — heartbeat этого не ловит. Self-check шлёт событие
        /// «selfcheck» в свой топик и ждёт подтверждения сервера.
        /// </summary>
        private async Task SelfCheckAsync()
        {
            // A self-check plus a repair can take up to 8 s + 15 s. This gate stops the next 30 s
            // tick from starting a second one.
            if (Interlocked.CompareExchange(ref _probing, 1, 0) == 1) return; // проверка прошлого тика ещё в полёте
            try
            {
                var broadcast = _broadcast;
                if (broadcast == null || _stopped) return;
                bool ok = false;
                try
                {
                    // The library timeout is raced against an equal outer delay. A send that never
                    // completes counts as a failure, not a hang.
                    var send = broadcast.Send("selfcheck", new { at = DateTime.UtcNow.ToString("O") }, SelfCheckTimeoutMs);
                    if (await Task.WhenAny(send, Task.Delay(SelfCheckTimeoutMs)) == send)
                        ok = await send;
                }
                catch { } // сокет мёртв — ловит следующий тик сторожа
                // A result that arrives during a reconnect belongs to a client being torn down, so
                // it neither counts as a failure nor resets the counters.
                if (_stopped || Interlocked.CompareExchange(ref _reconnecting, 0, 0) == 1) return; // идёт пересоздание — проверку не суди
                // Only a confirmed self-check clears _repairAttempts; a successful rejoin alone
                // does not.
                if (ok) { _selfCheckFails = 0; _repairAttempts = 0; return; }

                _selfCheckFails++;
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: сторож — канал не подтвердил self-check ({_selfCheckFails}/{SelfCheckFailMax}) при живом сокете.");
                // Failures 1, 3 and 5 only log; failure 2 starts repair 1, failure 4 starts repair
                // 2, and failure 6 forces a full reconnect. At 30 s per tick, that is about 3
                // minutes of a silent channel.
                if (_selfCheckFails < SelfCheckFailMax) return;
                _selfCheckFails = 0;

                // Два self-check'а подряд без ответа — точечный leave+join канала
                // поверх живого сокета; после ChannelRepairMax безуспешных ремонтов —
                // сокет целиком.
                if (_repairAttempts >= ChannelRepairMax)
                {
                    _repairAttempts = 0;
                    Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: сторож — точечный ремонт канала не помог; пересоздаю сокет целиком.");
                    _ = ReconnectLoopAsync("канал мёртв, rejoin не помог");
                    return;
                }
                _repairAttempts++;
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: сторож — канал мёртв при живом сокете; phx_leave + phx_join топика (ремонт {_repairAttempts}/{ChannelRepairMax}).");
                var rt = _realtime;
                if (rt == null) { _ = ReconnectLoopAsync("клиент исчез при ремонте канала"); return; }
                // The generation is snapshotted so a failure caused by a concurrent reconnect can
                // be told apart from a real repair failure.
                int repairGen = Volatile.Read(ref _gen);
                try { await SubscribeChannelAsync(rt, repairGen); Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: канал dallavik-tunnel-{_cfg.ClientCode} переподписан точечно — проверю следующим self-check'ом."); }
                catch (Exception e)
                {
                    if (repairGen != Volatile.Read(ref _gen)) return; // клиент уже пересоздан — ремонт не нужен
                    Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: точечный ремонт канала не удался ({e.Message}) — полное переподключение.");
                    _ = ReconnectLoopAsync("rejoin канала: " + e.Message);
                }
            }
            catch (Exception e)
            {
                try { Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: self-check — ошибка: {e.Message}"); } catch { }
            }
            finally { Interlocked.Exchange(ref _probing, 0); }
        }

        private async Task ReconnectLoopAsync(string reason, bool fast = false)
        {
            // A second caller returns immediately, including the fast retry requested by
            // DeliverAsync. The loop already running delivers the reconnect.
            if (Interlocked.Exchange(ref _reconnecting, 1) == 1) return;
            try
            {
            int attempt = 1;
            // fast — первая попытка через 1 с (повтор недоставленного ответа).
            while (!_stopped)
            {
                _state.TunnelConnected = false;
                _state.TunnelStatus = "переподключение…";
                // Teardown runs before every attempt, so a client left half-built by a failed
                // attempt is closed before the next one.
                TearDown();
                // Normal delays are 5, 10, 30, 30… s. With fast they are 1, 10, 30… s.
                int delay = fast && attempt == 1 ? 1 : BackoffSec[Math.Min(attempt - 1, BackoffSec.Length - 1)];
                Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: переподключение, попытка {attempt} через {delay} с — {reason}");
                await Task.Delay(TimeSpan.FromSeconds(delay));
                // Stop can arrive during the delay; no new client is built after that.
                if (_stopped) return;
                try
                {
                    await ConnectCoreAsync();
                    Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: переподключился (попытка {attempt}).");
                    return;
                }
                catch (Exception e) { reason = e.Message; }
                attempt++;
            }
            }
            catch (Exception e) // backstop: вывалился цикл — гейт сбрасывается, чтобы кто-то реанимировал
            {
                try { Console.WriteLine($"[{_cfg.ClientCode}] Тоннель: реконнект-цикл прерван — {e.Message}"); } catch { }
            }
            finally { Interlocked.Exchange(ref _reconnecting, 0); }
        }

        private void TearDown()
        {
            // This must come first. Callbacks the old client fires during Unsubscribe or
            // Disconnect already see a stale generation.
            Interlocked.Increment(ref _gen); // чужие коллбеки старого клиента теперь мимо
            _broadcast = null;
            var ch = _channel; _channel = null;
            // Канал лучше явно отписать — иначе старый экземпляр конкурирует с новым
            // на том же топике на стороне сервера.
            try { ch?.Unsubscribe(); } catch { }
            var rt = _realtime; _realtime = null;
            // Старый клиент закрываем явно.
            try { rt?.Disconnect(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "Programmatic Disconnect"); } catch { }
        }

        /// <summary>
        /// Ручное переподключение — тот же холодный реконнект: сокет закрывается,
        /// клиент собирается с нуля. Идёт через CAS-гейт _reconnecting: запрос,
        /// пока реконнект уже идёт, игнорируется.
        /// </summary>
        public Task ReconnectAsync()
        {
            // Without Supabase settings, RunAsync only sets the local-mode status and returns.
            if (string.IsNullOrWhiteSpace(_app.SupabaseUrl) || string.IsNullOrWhiteSpace(_app.SupabaseAnonKey))
                return RunAsync(); // без Supabase переподключение = полный перезапуск тоннеля

            _stopped = false; // снимаем остановку после Stop
            _state.TunnelConnected = false;
            _state.TunnelStatus = "переподключение…";
            StartWatchdog(); // страховка, если раньше не запускался
            _ = ReconnectLoopAsync("ручное переподключение");
            return Task.CompletedTask;
        }

        public void Stop()
        {
            // _stopped is set before teardown, so callbacks fired while closing return early
            // instead of reconnecting.
            _stopped = true;
            try { _watchdog?.Dispose(); } catch { }
            _watchdog = null;
            TearDown();
            _state.TunnelConnected = false;
            _state.TunnelStatus = "остановлен";
        }

        // --- Парсинг входящей команды Realtime ---

        private static string? Get(Dictionary<string, object?> d, string key)
            => d.TryGetValue(key, out var v) ? v?.ToString() : null;

        /// <summary>args бывает как объектом, так и JSON-строкой — читаем обоими путями.</summary>
        private static Dictionary<string, string> ParseArgs(object? o)
        {
            // Argument names match regardless of case.
            var prms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (o == null) return prms;
            try
            {
                // Both a JSON string and a JSON object whose ToString gives JSON text are handled.
                // Invalid JSON or a non-object yields an empty dictionary, never an exception.
                using var doc = JsonDocument.Parse(o.ToString() ?? "{}");
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    foreach (var p in doc.RootElement.EnumerateObject())
                        prms[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString();
            }
            catch { }
            return prms;
        }

        // --- Обработка команды ---

        /// <summary>Отказ проверки: отдаём ошибку в кабинет без таблицы — до замка и до 1С.</summary>
        private async Task RejectAsync(RealtimeBroadcast<TunnelCommand> broadcast, string requestId, string error)
        {
            try { await Task.WhenAny(broadcast.Send("result", new { requestId, ok = false, table = "[]", error }, 10_000), Task.Delay(12_000)); }
            catch (Exception sendEx)
            {
                Console.WriteLine($"  ⟶ [{_cfg.ClientCode}] отказ [{requestId[..Math.Min(8, requestId.Length)]}] не отправлен: {sendEx.Message}");
            }
        }

        private async Task HandleAsync(RealtimeBroadcast<TunnelCommand> broadcast, string requestId, string recipe, string? fromStr, string? toStr, Dictionary<string, string> args, bool zip)
        {
            // Команда «обновить программу»: сразу отвечаем текущей версией, проверку
            // обновления запускаем через 1,5 с — чтобы ответ ушёл до возможного
            // закрытия моста.
            if (recipe.Equals("update_now", StringComparison.OrdinalIgnoreCase))
            {
                string cur = Program.AppVersion;
                string shortId0 = requestId[..Math.Min(8, requestId.Length)];
                Console.WriteLine($"  ⟵ [{_cfg.ClientCode}] update_now [{shortId0}] (v{cur}) — проверяю манифест…");
                try
                { await Task.WhenAny(broadcast.Send("result", new { requestId, ok = true, table = "{\"current\":\"" + cur + "\",\"checking\":true}", error = "" }, 10_000), Task.Delay(12_000)); }
                catch (Exception e) { Console.WriteLine($"  ⟶ [{_cfg.ClientCode}] ответ update_now не отправлен: {e.Message}"); }
                // The reply is sent first and the update check starts 1.5 s later, because the
                // check may close the bridge.
                _ = Task.Run(async () => { await Task.Delay(1500); await Updater.CheckAsync(_app); });
                return;
            }
            var inv = CultureInfo.InvariantCulture;
            // Dates are parsed with the invariant culture. A missing or unparsable "to" becomes
            // today.
            DateTime to = DateTime.TryParse(toStr, inv, DateTimeStyles.None, out var t1) ? t1 : DateTime.Today;
            // A missing "from" defaults to the 1st of the "to" month; a "to" on the 17th gives a
            // "from" on the 1st of that month.
            DateTime from = DateTime.TryParse(fromStr, inv, DateTimeStyles.None, out var t0) ? t0 : new DateTime(to.Year, to.Month, 1);

            // A missing, non-numeric, zero or negative cache value disables the cache for this
            // request.
            int ttl = args.TryGetValue("cache", out var cs) && int.TryParse(cs, out var cv) ? cv : 0;
            if (ttl > 0)
            {
                string? cached = RecipeCache.Get(_cfg.ClientCode, recipe, from, to, args, ttl);
                if (cached != null)
                {
                    string shortId0 = requestId[..Math.Min(8, requestId.Length)];
                    string? z0 = ResultZip.Maybe(zip, cached);
                    Console.WriteLine($"  ⟵ [{_cfg.ClientCode}] {recipe} [{shortId0}] → из кэша ({cached.Length} б{ResultZip.Note(z0)})");
                    await DeliverAsync(broadcast, requestId, true, cached, "", z0, shortId0);
                    return;
                }
            }

            // ping идёт без замка; остальные отчёты ждут общий замок 1С до 60 с —
            // соединение с 1С однопоточное.
            bool ok;
            string? r;
            // ping skips the lock, so it answers even while a long report holds the COM lock.
            if (recipe.Equals("ping", StringComparison.OrdinalIgnoreCase))
                ok = _reader.ReadReport(recipe, from, to, args, out r);
            else if (Monitor.TryEnter(ComGate.Lock, TimeSpan.FromSeconds(60)))
            {
                try { ok = _reader.ReadReport(recipe, from, to, args, out r); }
                finally { Monitor.Exit(ComGate.Lock); }
            }
            else
            {
                ok = false;
                r = "мост занят другим отчётом — повторите через минуту";
            }
            string rows = ok ? r! : "[]";
            string err = ok ? "" : r!;
            // Empty results ("[]", length 2) and errors are never cached.
            if (ok && ttl > 0 && rows.Length > 2)
                RecipeCache.Put(_cfg.ClientCode, recipe, from, to, args, rows);

            string shortId = requestId[..Math.Min(8, requestId.Length)];
            string? z = ResultZip.Maybe(zip, rows);
            Console.WriteLine($"  ⟵ [{_cfg.ClientCode}] {recipe} [{shortId}] {from:yyyy-MM-dd}..{to:yyyy-MM-dd} → {(ok ? $"ok ({rows.Length} б{ResultZip.Note(z)})" : $"err: {err}")}");
            await DeliverAsync(broadcast, requestId, ok, rows, err, z, shortId);
        }

        /// <summary>
        /// Доставка ответа с подтверждением сервера. Не подтверждён — пробуем
        /// текущий канал, если он уже новый; иначе пересоздаём сокет и повторяем
        /// ответ в новом канале (ждём его до 25 с).
        /// </summary>
        /// <param name="z">Сжатый ответ (base64) или null.</param>
        private async Task DeliverAsync(RealtimeBroadcast<TunnelCommand> broadcast, string requestId, bool ok, string rows, string error, string? z, string idShort)
        {
            // The generation at send time decides later whether this method should start a
            // reconnect itself.
            int gen = Volatile.Read(ref _gen);
            try
            {
                if (await SendResultAsync(broadcast, requestId, ok, rows, error, z))
                    return;
            }
            catch (Exception e)
            {
                Console.WriteLine($"  ⟶ [{_cfg.ClientCode}] ответ [{idShort}] не отправлен: {e.Message}");
            }
            if (_stopped) return;
            // Канал мог смениться, пока шёл отчёт, — пробуем текущий.
            var cur = _broadcast;
            // If the channel was replaced while the report ran, the answer goes to the new channel
            // before any reconnect is forced.
            if (cur != null && cur != broadcast)
            {
                bool fresh; try { fresh = await SendResultAsync(cur, requestId, ok, rows, error, z); } catch { fresh = false; }
                if (fresh) { Console.WriteLine($"  ⟶ [{_cfg.ClientCode}] ответ [{idShort}] доставлен в новый канал."); return; }
                // The generation is re-read so a reconnect is requested only if nothing newer
                // appeared after this failed attempt.
                gen = Volatile.Read(ref _gen);
            }
            Console.WriteLine($"  ⟶ [{_cfg.ClientCode}] ответ [{idShort}] не подтверждён сервером — пересоздаю сокет и повторю ответ.");
            // If the generation already moved, another reconnect is under way; this method only
            // waits for it.
            if (Volatile.Read(ref _gen) == gen) _ = ReconnectLoopAsync("ответ не подтверждён сервером", fast: true);
            // 50 polls of 500 ms give the 25 s limit named in the log.
            for (int i = 0; i < 50 && !_stopped; i++)
            {
                await Task.Delay(500);
                var fresh = _broadcast;
                // A resend needs three things: a new generation, a broadcast in place, and no
                // reconnect still running.
                if (fresh != null && Volatile.Read(ref _gen) != gen && Volatile.Read(ref _reconnecting) != 1)
                {
                    bool again; try { again = await SendResultAsync(fresh, requestId, ok, rows, error, z); } catch { again = false; }
                    Console.WriteLine(again ? $"  ⟶ [{_cfg.ClientCode}] ответ [{idShort}] доставлен после переподключения." : $"  ⟶ [{_cfg.ClientCode}] ответ [{idShort}] не доставлен и после переподключения.");
                    return;
                }
            }
            if (!_stopped) Console.WriteLine($"  ⟶ [{_cfg.ClientCode}] ответ [{idShort}] не доставлен: новый канал не поднялся за 25 с.");
        }

        /// <summary>Отправка результата; ожидание подтверждения сервера ограничено 12 с.</summary>
        private static async Task<bool> SendResultAsync(RealtimeBroadcast<TunnelCommand> broadcast, string requestId, bool ok, string rows, string error, string? z)
        {
            // A compressed answer sends an empty table and puts the payload in z.
            object body = z == null
                ? new { requestId, ok, table = rows, error }
                : new { requestId, ok, table = "", error, z };
            var send = broadcast.Send("result", body, 10_000);
            // The outer 12 s limit is 2 s above the library's 10 s timeout. The result is false on
            // timeout or when the server does not acknowledge.
            return await Task.WhenAny(send, Task.Delay(12_000)) == send && await send;
        }
    }
}
