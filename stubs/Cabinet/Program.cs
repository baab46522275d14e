// Stand-in for the cabinet's servers, for tests and tries on this machine (loopback only):
// sign-in in the Supabase auth style, the portal API of the agent, the update manifest, the
// realtime socket (Realtime.cs) and a call that sends a report command to a base's channel.
//
//   dotnet run --project stubs/Cabinet -- --urls http://127.0.0.1:5080 --account user@example.com:secret
//
// Flags (besides ASP.NET's own, such as --urls):
//   --account e-mail:password   an account; repeat the flag for more. Each gets two organisations:
//                               «ООО «Ромашка»» with a connection code and «ИП Лютиков А. В.» without.
//   --anon-key KEY              the only apikey accepted (default: any non-empty apikey);
//   --update-version V          the version /update/manifest.json names (default 0.0.0);
//   --key-days N                life of a channel key in days (default 90; 0 gives keys already expired).
// The agent's config.json points SupabaseUrl, the portal and the update manifest at this address.
//
// Endpoints:
//   POST /auth/v1/token?grant_type=password {email,password} | ?grant_type=refresh_token {refresh_token}
//   POST /auth/v1/verify {type:"magiclink", token_hash}           (all three need the apikey header)
//   POST /api/tunnel/app-login {start:true,k,host} | {loginSecret}   (k = base64url(SHA-256(secret bytes)))
//   GET|POST /dallavik/settings/app-login?k=…                       page that confirms a site sign-in
//   GET|POST /api/tunnel/link, POST /api/tunnel/web-link, POST /api/tunnel/cloud (Bearer = access token)
//   POST /api/tunnel/renew                                          (Bearer = channel key)
//   GET /update/manifest.json[?version=V], GET /update/<file>
//   WS  /realtime/v1/websocket?apikey=…&token=…&vsn=1.0.0
//   POST /stub/confirm-login {k,email}                              confirms a site sign-in without the page
//   POST /stub/command/{code} {recipe,from,to,args,zip}             → the agent's result payload (504 after 60 s)
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var accounts = new Dictionary<string, string>(); // e-mail (lower case) → password
string anonKey = "", updateVersion = "0.0.0";
int keyDays = 90;
var rest = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    string a = args[i], v = i + 1 < args.Length ? args[i + 1] : "";
    if (a == "--account" && v.IndexOf(':') > 0) accounts[v[..v.IndexOf(':')].Trim().ToLowerInvariant()] = v[(v.IndexOf(':') + 1)..];
    else if (a == "--anon-key") anonKey = v;
    else if (a == "--update-version") updateVersion = v;
    else if (a == "--key-days") keyDays = int.Parse(v);
    else { rest.Add(a); continue; }
    i++;
}

var gate = new object();                      // guards everything below
var orgs = new List<Org>();
var refreshTokens = new Dictionary<string, string>();                    // refresh token → e-mail
var spentTokens = new Dictionary<string, (string Email, DateTime Until)>(); // rotated refresh tokens, still good for 10 s
var magicLinks = new Dictionary<string, (string Email, DateTime Until)>(); // token_hash → e-mail
var logins = new Dictionary<string, AppLogin>();                         // k → pending site sign-in
var renewed = new HashSet<string>();          // jti of channel keys already traded for new ones
// Derived from the accounts, so keys and seeded codes survive a restart with the same command line.
var keySecret = SHA256.HashData(Encoding.UTF8.GetBytes("stand-in:" + string.Join(",", accounts.Keys)));
var hub = new Hub();
int clobusRequests = 0;

foreach (var email in accounts.Keys)
{
    orgs.Add(new Org { Id = "org-" + SeedCode(email)[5..], Email = email, Name = "ООО «Ромашка»", Inn = "7701234567", Code = SeedCode(email) });
    orgs.Add(new Org { Email = email, Name = "ИП Лютиков А. В.", Inn = "770123456789" });
}

var builder = WebApplication.CreateBuilder(rest.ToArray());
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

// --- Sign-in (Supabase auth style) ---

app.MapPost("/auth/v1/token", (HttpRequest req, string? grant_type, JsonElement body) =>
{
    if (!KeyOk(req.Headers["apikey"])) return Fail(401, "no_api_key", "Неверный ключ API (apikey).");
    lock (gate)
    {
        if (grant_type == "password")
        {
            string em = S(body, "email").Trim().ToLowerInvariant(), pw = S(body, "password");
            if (em.Length == 0 || pw.Length == 0) return Fail(400, "validation_failed", "Введите почту и пароль.");
            if (!accounts.TryGetValue(em, out var p) || p != pw) return Fail(400, "invalid_credentials", "Неверная почта или пароль.");
            Console.WriteLine("Вход по паролю: " + em);
            return Session(em);
        }
        if (grant_type == "refresh_token")
        {
            // Rotation: the presented token is spent whether or not the caller keeps the new one; as with
            // the real service, a spent token still works for 10 s (parallel refreshes of one session).
            string rt = S(body, "refresh_token");
            if (refreshTokens.Remove(rt, out var owner)) spentTokens[rt] = (owner, DateTime.UtcNow.AddSeconds(10));
            else if (spentTokens.TryGetValue(rt, out var spent) && spent.Until > DateTime.UtcNow) owner = spent.Email;
            else return Fail(400, "refresh_token_not_found", "Сессия недействительна — войдите заново.");
            return Session(owner);
        }
        return Fail(400, "unsupported_grant_type", "Неизвестный способ входа: " + grant_type);
    }
});

app.MapPost("/auth/v1/verify", (HttpRequest req, JsonElement body) =>
{
    if (!KeyOk(req.Headers["apikey"])) return Fail(401, "no_api_key", "Неверный ключ API (apikey).");
    lock (gate)
    {
        if (S(body, "type") != "magiclink" || !magicLinks.Remove(S(body, "token_hash"), out var l) || l.Until < DateTime.UtcNow)
            return Fail(400, "otp_expired", "Ссылка входа недействительна или устарела.");
        Console.WriteLine("Вход по ссылке: " + l.Email);
        return Session(l.Email);
    }
});

// --- Sign-in through the site ---

app.MapPost("/api/tunnel/app-login", (JsonElement body) =>
{
    lock (gate)
    {
        if (body.TryGetProperty("start", out var st) && st.ValueKind == JsonValueKind.True)
        {
            string k = S(body, "k");
            if (k.Length == 0) return Results.BadRequest(new { error = "Нет k." });
            logins[k] = new AppLogin(S(body, "host"), DateTime.UtcNow.AddMinutes(10));
            Console.WriteLine($"Вход через сайт: запрос с {S(body, "host")}, страница /dallavik/settings/app-login?k={k}");
            return Results.Ok(new { });
        }
        // The pending request is kept under the hash of the secret; only the secret claims it.
        string hash;
        try { hash = B64(SHA256.HashData(UnB64(S(body, "loginSecret")))); }
        catch (FormatException) { return Results.NotFound(); }
        if (!logins.TryGetValue(hash, out var login) || login.Until < DateTime.UtcNow)
        {
            logins.Remove(hash);
            return Results.NotFound();
        }
        if (login.Email is null) return Results.StatusCode(202);
        logins.Remove(hash);
        return Results.Ok(new { token_hash = MagicLink(login.Email) });
    }
});

app.MapGet("/dallavik/settings/app-login", (string? k) => Page(k ?? "", ""));

app.MapPost("/dallavik/settings/app-login", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    string k = form["k"].ToString(), em = form["email"].ToString().Trim().ToLowerInvariant();
    if (!accounts.TryGetValue(em, out var pw) || pw != form["password"]) return Page(k, "Неверная почта или пароль.");
    string err = Confirm(k, em);
    return err.Length > 0 ? Page(k, err) : Html("<p>Вход подтверждён — вернитесь в приложение, оно войдёт само.</p>");
});

app.MapPost("/stub/confirm-login", (JsonElement body) =>
{
    string em = S(body, "email").Trim().ToLowerInvariant();
    if (!accounts.ContainsKey(em)) return Results.NotFound(new { error = "Нет такой учётной записи." });
    string err = Confirm(S(body, "k"), em);
    return err.Length > 0 ? Results.NotFound(new { error = err }) : Results.Ok(new { });
});

// --- Portal API (Bearer = access token) ---

app.MapGet("/api/tunnel/link", (HttpRequest req) =>
{
    if (Who(req) is not { } who) return Unauthorized();
    lock (gate)
        return Results.Ok(new
        {
            bases = orgs.Where(o => o.Email == who)
                .Select(o => new { clientId = o.Id, name = o.Name, inn = o.Inn, code = o.Code, serverBase = o.ServerBase })
                .ToList(),
        });
});

app.MapPost("/api/tunnel/link", (HttpRequest req, JsonElement body) =>
{
    if (Who(req) is not { } who) return Unauthorized();
    lock (gate)
    {
        string id = S(body, "clientId"), name = S(body, "name").Trim();
        Org? o;
        if (id.Length > 0)
        {
            o = orgs.Find(x => x.Id == id && x.Email == who);
            if (o is null) return Results.NotFound(new { error = "Организация не найдена." });
        }
        else if (name.Length == 0) return Results.BadRequest(new { error = "Укажите название организации." });
        else orgs.Add(o = new Org { Email = who, Name = name, Inn = S(body, "inn") });
        if (o.Code.Length == 0) o.Code = NewCode();
        Console.WriteLine($"Привязка: {who} → {o.Name} ({o.Code})");
        return Results.Ok(new { code = o.Code, clientId = o.Id, name = o.Name, token = ChannelKey(o) });
    }
});

app.MapPost("/api/tunnel/web-link", (HttpRequest req, JsonElement body) =>
{
    if (Who(req) is not { } who) return Unauthorized();
    string target = S(body, "target");
    if (!target.StartsWith('/')) return Results.BadRequest(new { error = "Адрес страницы должен начинаться с «/»." });
    lock (gate)
        return Results.Ok(new { url = $"{req.Scheme}://{req.Host}{target}{(target.Contains('?') ? '&' : '?')}token_hash={MagicLink(who)}" });
});

app.MapPost("/api/tunnel/cloud", async (HttpRequest req, JsonElement body) =>
{
    if (Who(req) is not { } who) return Unauthorized();
    string op = S(body, "op"), id = S(body, "clientId");
    Org? o = null;
    lock (gate)
        if (id.Length > 0 && (o = orgs.Find(x => x.Id == id && x.Email == who)) is null)
            return Results.Json(new { error = "Организация не найдена в вашем кабинете.", canAskClobus = false }, statusCode: 404);

    if (op == "clobus")
    {
        string login = S(body, "login"), captcha = S(body, "captchaCode");
        if (o is null) return Results.BadRequest(new { error = "Сначала выберите организацию." });
        if (login.Length == 0 || captcha.Length == 0) return Results.BadRequest(new { error = "Укажите логин и код Clobus." });
        int n = Interlocked.Increment(ref clobusRequests);
        Console.WriteLine($"Заявка в Clobus №{n}: {o.Name}, логин {login}");
        return Results.Ok(new { text = $"Заявка №{n} на открытие OData для «{o.Name}» отправлена в Clobus (логин {login}). Ответ придёт на почту кабинета." });
    }
    if (op != "connect") return Results.BadRequest(new { error = "Неизвестная операция: " + op });

    string url = S(body, "url"), name = S(body, "name").Trim();
    if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https"))
        return Results.BadRequest(new { error = "Адрес OData должен начинаться с https://", canAskClobus = false });
    if (o is null && name.Length == 0)
        return Results.BadRequest(new { error = "Укажите название организации.", canAskClobus = false });
    string probe = await ProbeODataAsync(u, S(body, "user"), S(body, "pwd"));
    if (probe.Length > 0)
        return Results.Json(new { error = probe, canAskClobus = u.Host.EndsWith("clobus.uz", StringComparison.OrdinalIgnoreCase) }, statusCode: 502);
    lock (gate)
    {
        if (o is null) orgs.Add(o = new Org { Email = who, Name = name });
        o.ServerBase = url;
        Console.WriteLine($"Облачная база: {o.Name} → {url}");
        return Results.Ok(new { clientId = o.Id, tin = o.Inn });
    }
});

app.MapPost("/api/tunnel/renew", (HttpRequest req) =>
{
    lock (gate)
    {
        // Any key we signed, expired or not, is traded once for a fresh one; the old one is dead after that.
        var c = Claims(Bearer(req));
        Org? o = c is { } e && S(e, "topic").Length > 0 ? orgs.Find(x => x.Id == S(e, "sub")) : null;
        if (o is null || !renewed.Add(S(c!.Value, "jti"))) return Results.Json(new { error = "Ключ канала не признан." }, statusCode: 401);
        Console.WriteLine($"Продление ключа канала: {o.Code}");
        return Results.Ok(new { token = ChannelKey(o) });
    }
});

// --- Updates ---

// ?version=V names another version in the manifest (a test can offer the agent's own one).
app.MapGet("/update/manifest.json", (HttpRequest req, string? version) =>
    Results.Ok(new { version = version ?? updateVersion, url = $"{req.Scheme}://{req.Host}/update/Tunnel-{updateVersion}.zip" }));

app.MapGet("/update/{file}", (string file) =>
{
    if (file != $"Tunnel-{updateVersion}.zip") return Results.NotFound();
    var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
    using (var w = new StreamWriter(zip.CreateEntry("version.txt").Open()))
        w.Write(updateVersion);
    return Results.File(ms.ToArray(), "application/zip", file);
});

// --- Realtime socket and the command call ---

app.Map("/realtime/v1/websocket", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    if (!KeyOk(ctx.Request.Query["apikey"])) { ctx.Response.StatusCode = 401; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    await hub.ServeAsync(ws, ctx.Request.Query["token"].ToString());
});

app.MapPost("/stub/command/{code}", (string code, JsonElement body) => hub.CommandAsync(code, body));

app.Lifetime.ApplicationStarted.Register(() =>
{
    Console.WriteLine("Стенд кабинета: " + string.Join(", ", app.Urls));
    foreach (var o in orgs) Console.WriteLine($"  {o.Email}: {o.Name}, ИНН {o.Inn}, код {(o.Code.Length > 0 ? o.Code : "—")}");
});
app.Run();
return;

// --- Helpers ---

bool KeyOk(string? key) => !string.IsNullOrEmpty(key) && (anonKey.Length == 0 || key == anonKey);

// Supabase auth errors carry the text in both error_description (older) and msg (newer).
IResult Fail(int status, string error, string text) =>
    Results.Json(new { code = status, error_code = error, error, error_description = text, msg = text }, statusCode: status);

IResult Unauthorized() => Results.Json(new { code = 401, message = "Invalid JWT" }, statusCode: 401);

IResult Session(string email)
{
    string refresh = B64(RandomNumberGenerator.GetBytes(24));
    refreshTokens[refresh] = email;
    string access = Sign(new { sub = email, email, role = "authenticated", exp = Now() + 3600 });
    return Results.Ok(new { access_token = access, token_type = "bearer", expires_in = 3600, refresh_token = refresh, user = new { email } });
}

string MagicLink(string email)
{
    string hash = Convert.ToHexString(RandomNumberGenerator.GetBytes(28)).ToLowerInvariant();
    magicLinks[hash] = (email, DateTime.UtcNow.AddMinutes(10));
    return hash;
}

string Confirm(string k, string email)
{
    lock (gate)
    {
        if (!logins.TryGetValue(k, out var l) || l.Until < DateTime.UtcNow)
            return "Запрос входа не найден или устарел — начните вход в приложении заново.";
        logins[k] = l with { Email = email };
        Console.WriteLine("Вход через сайт подтверждён: " + email);
        return "";
    }
}

IResult Page(string k, string error)
{
    AppLogin? l;
    lock (gate) l = logins.GetValueOrDefault(k);
    if (l is null || l.Until < DateTime.UtcNow) return Html("<p>Запрос входа не найден или устарел — начните вход в приложении заново.</p>");
    return Html($"""
        <p>Приложение на компьютере <b>{WebUtility.HtmlEncode(l.Host)}</b> просит войти в вашу учётную запись.</p>
        <p style="color:#c00">{WebUtility.HtmlEncode(error)}</p>
        <form method="post"><input type="hidden" name="k" value="{WebUtility.HtmlEncode(k)}">
        <p><input name="email" placeholder="Почта"></p><p><input name="password" type="password" placeholder="Пароль"></p>
        <p><button>Подтвердить вход</button></p></form>
        """);
}

static IResult Html(string body) =>
    Results.Content($"<!doctype html><meta charset=utf-8><title>Вход в приложение</title>{body}", "text/html; charset=utf-8");

// Who holds this access token (our signature, not expired), or null.
string? Who(HttpRequest req) =>
    Claims(Bearer(req)) is { } c && S(c, "email") is { Length: > 0 } email && c.GetProperty("exp").GetInt64() > Now() ? email : null;

static string Bearer(HttpRequest req)
{
    string h = req.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : "";
}

// A channel key: a JWT for the base's topic with a numeric exp.
string ChannelKey(Org o) => Sign(new
{
    sub = o.Id, code = o.Code, topic = "dallavik-tunnel-" + o.Code,
    iat = Now(), exp = Now() + keyDays * 86400L, jti = B64(RandomNumberGenerator.GetBytes(12)),
});

string Sign(object claims)
{
    string head = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray()) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(claims));
    return head + "." + B64(HMACSHA256.HashData(keySecret, Encoding.ASCII.GetBytes(head)));
}

// The claims of a token this stand-in signed (expiry not checked), or null.
JsonElement? Claims(string token)
{
    string[] p = token.Split('.');
    if (p.Length != 3 || p[2] != B64(HMACSHA256.HashData(keySecret, Encoding.ASCII.GetBytes(p[0] + "." + p[1])))) return null;
    return JsonDocument.Parse(UnB64(p[1])).RootElement;
}

// Only loopback addresses are tried; the stand-in never goes out to a provider.
static async Task<string> ProbeODataAsync(Uri u, string user, string pwd)
{
    if (!u.IsLoopback) return $"Стенд не выходит в сеть: OData на {u.Host} недоступен.";
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    using var rq = new HttpRequestMessage(HttpMethod.Get, u);
    rq.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pwd)));
    try
    {
        using var rs = await http.SendAsync(rq);
        return rs.IsSuccessStatusCode ? "" : rs.StatusCode == HttpStatusCode.Unauthorized
            ? "Логин или пароль 1С не подошли." : $"OData ответил ошибкой {(int)rs.StatusCode}.";
    }
    catch (Exception ex) { return "OData не отвечает: " + ex.Message; }
}

// The seeded organisation's code: fixed for an e-mail.
string SeedCode(string email)
{
    var h = SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant()));
    var c = h.Take(8).Select(b => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[b % 36]).ToArray();
    return $"FYAB-{new string(c, 0, 4)}-{new string(c, 4, 4)}";
}

string NewCode()
{
    const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    string code;
    do code = $"FYAB-{RandomNumberGenerator.GetString(abc, 4)}-{RandomNumberGenerator.GetString(abc, 4)}";
    while (orgs.Any(o => o.Code == code));
    return code;
}

static string S(JsonElement e, string name) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static byte[] UnB64(string s)
{
    s = s.Replace('-', '+').Replace('_', '/');
    return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
}

sealed class Org
{
    public string Id = Guid.NewGuid().ToString(), Email = "", Name = "", Inn = "", Code = "", ServerBase = "";
}

// A pending site sign-in; Email is set once the page confirms it.
sealed record AppLogin(string Host, DateTime Until, string? Email = null);
