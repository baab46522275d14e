/*
 * Talks to the portal site over HTTP. It turns the stored account refresh token into an access
 * token, runs the two-step app login (a start request, then pickup requests), lists and links
 * cabinet bases, fetches browser login links and posts cloud-reserve operations. Every HTTP
 * request here goes through the single shared HttpClient against AppConfig.Current.PortalUrl, and
 * Req attaches the Bearer token that callers get from AccessAsync. The request methods catch
 * exceptions from sending and parsing and return error text in a tuple or record instead. Str
 * reads JSON string fields, so an empty string stands for "absent" throughout.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Tunnel;

/// <summary>
/// Связь с сайтом: привязка базы (code) и облачный резерв.
/// </summary>
internal static class Portal
{
    // Один общий клиент на всё приложение.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Текст ошибки, когда сервер отверг прежний токен входа.
    /// </summary>
    public const string AuthLost = "Не удалось подтвердить вход — войдите заново.";

    // Запрос с токеном (path — «/api/tunnel/link», без хоста).
    private static HttpRequestMessage Req(HttpMethod method, string path,
                                          string accessToken, string? json = null)
    {
        // The URL is plain string concatenation, so path is expected to start with a slash and
        // carry no host.
        var r = new HttpRequestMessage(method, AppConfig.Current.PortalUrl + path);
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // Only requests given a JSON string get a body, so the GET in ListBasesAsync is sent
        // without content.
        if (json is not null)
        {
            r.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        return r;
    }

    /// <summary>
    /// Turns an HTTP status into user-facing text. 401, 403, 404 and 503 get dedicated messages,
    /// and any other code falls back to a message that embeds the number, so a 500 reply shows
    /// "500".
    /// </summary>
    private static string Explain(HttpStatusCode code)
    {
        switch ((int)code)
        {
            case 401:
                return "Сессия устарела — войдите в агент заново.";
            case 403:
                return "Эта учётная запись не может заводить организации. Заведите базу в кабинете.";
            case 404:
                return "Организация не найдена в вашем кабинете.";
            case 503:
                return "Кабинет временно не отвечает — попробуйте позже.";
            default:
                return $"Кабинет ответил ошибкой {(int)code}.";
        }
    }

    /// <summary>
    /// Токен входа → (token, refresh, "") или ("","", сообщение об ошибке).
    /// </summary>
    public static async Task<(string Token, string Refresh, string Error)>
        AccessAsync(AppConfig app)
    {
        // With no stored refresh token there is nothing to exchange, so this returns an error at
        // once without any network call.
        if (app.AccountRefresh.Length == 0)
        {
            return ("", "", "Вы не вошли в учётную запись кабинета.");
        }
        // On success the new session's refresh token is returned alongside the access token, so
        // the caller can store it in place of the old one.
        var session = await AccountAuth.RefreshAsync(app, app.AccountRefresh)
            .ConfigureAwait(false);
        if (session is not null)
        {
            return (session.AccessToken, session.RefreshToken, "");
        }
        // Только явный отказ сервера (4xx, кроме 429) значит, что прежний
        // токен больше не подходит. Сбой связи или лимит (429) — просто
        // «попробуйте позже».
        int s = AccountAuth.LastRefreshStatus;
        // For example, a 400 or 403 gives AuthLost and the user must sign in again, while a 429 or
        // a 502 gives the retry-later connectivity message.
        return s >= 400 && s < 500 && s != 429
            ? ("", "", AuthLost)
            : ("", "", "Нет связи с сайтом — проверьте интернет и нажмите «Обновить страницу».");
    }

    /// <summary>
    /// Начать вход приложения через сайт.
    /// </summary>
    public static async Task<string> AppLoginStartAsync(string k, string host)
    {
        // This request has no Bearer token because it runs before any login. Any 2xx reply counts
        // as accepted and returns an empty string.
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                start = true,
                k,
                host,
            });
            var r = new HttpRequestMessage(HttpMethod.Post, AppConfig.Current.PortalUrl + "/api/tunnel/app-login")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            using var resp = await Http.SendAsync(r).ConfigureAwait(false);
            return resp.IsSuccessStatusCode ? "" :
                $"Сайт не принял запрос входа ({(int)resp.StatusCode}).";
        }
        catch (Exception ex)
        {
            return "Нет связи с сайтом: " + ex.Message;
        }
    }

    /// <summary>
    /// These are the pickup outcomes: Pending comes from 202, Gone from 404, Ready from a success
    /// reply carrying token_hash, and Error covers everything else.
    /// </summary>
    public enum AppLoginState { Pending, Ready, Gone, Error }

    /// <summary>
    /// Posts to the same endpoint as AppLoginStartAsync; only the body shape differs, with
    /// loginSecret sent instead of start, k and host.
    /// </summary>
    public static async Task<(AppLoginState State, string TokenHash, string Error)>
        AppLoginPickupAsync(string loginSecret)
    {
        try
        {
            var json = JsonSerializer.Serialize(new { loginSecret });
            var r = new HttpRequestMessage(HttpMethod.Post, AppConfig.Current.PortalUrl + "/api/tunnel/app-login")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            using var resp = await Http.SendAsync(r).ConfigureAwait(false);
            int code = (int)resp.StatusCode;
            // 202 is tested before IsSuccessStatusCode because it is itself a success code and
            // would otherwise reach the JSON parsing below.
            if (code == 202) return (AppLoginState.Pending, "", "");
            if (code == 404) return (AppLoginState.Gone, "", "");
            if (!resp.IsSuccessStatusCode)
                return (AppLoginState.Error, "", $"Сайт ответил ошибкой {code}.");
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // If a success body is not valid JSON, Parse throws and the catch reports it as Error
            // with the exception message.
            using var doc = JsonDocument.Parse(body);
            string tokenHash = Str(doc.RootElement, "token_hash");
            return tokenHash.Length > 0
                ? (AppLoginState.Ready, tokenHash, "")
                : (AppLoginState.Error, "", "Сайт не вернул подтверждение.");
        }
        catch (Exception ex)
        {
            return (AppLoginState.Error, "", "Нет связи с сайтом: " + ex.Message);
        }
    }

    /// <summary>
    /// Each field is filled through Str, so any property that is missing or not a string becomes an
    /// empty string.
    /// </summary>
    public record Base(
        string ClientId, string Name, string Inn, string Code, string ServerBase);

    /// <summary>
    /// Список баз кабинета для выбора.
    /// </summary>
    public static async Task<(List<Base> Bases, string Error)> ListBasesAsync(string accessToken)
    {
        try
        {
            using var resp = await Http
                .SendAsync(Req(HttpMethod.Get, "/api/tunnel/link", accessToken))
                .ConfigureAwait(false);
            // The body is read before the status check even though only a successful reply uses
            // it.
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // On failure the list is empty and the error text comes from Explain.
                return ([], Explain(resp.StatusCode));
            }

            var list = new List<Base>();
            using var doc = JsonDocument.Parse(body);
            // If the "bases" property is missing or is not an array, the result is an empty list
            // with no error text.
            if (doc.RootElement.TryGetProperty("bases", out var arr)
                && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in arr.EnumerateArray())
                {
                    list.Add(new Base(
                        Str(it, "clientId"), Str(it, "name"), Str(it, "inn"),
                        Str(it, "code"), Str(it, "serverBase")));
                }
            }
            return (list, "");
        }
        catch (Exception ex)
        {
            return ([], "Нет связи с кабинетом: " + ex.Message);
        }
    }

    public record Link(string ClientId, string Name, string Code, string Token);

    /// <summary>
    /// Привязать выбранную базу кабинета и получить её короткий код.
    /// </summary>
    public static Task<(Link? Link, string Error)> LinkExistingAsync(
        string accessToken, string clientId)
        => PostLinkAsync(accessToken,
            JsonSerializer.Serialize(new { clientId }));

    /// <summary>
    /// Sends name and inn to the same link endpoint to create a new organisation. A 403 reply maps
    /// through Explain to the "cannot create organisations" text.
    /// </summary>
    public static Task<(Link? Link, string Error)> CreateAsync(string accessToken,
                                                              string name, string inn)
        => PostLinkAsync(accessToken, JsonSerializer.Serialize(new { name, inn }));

    /// <summary>
    /// Shared by LinkExistingAsync and CreateAsync, which differ only in the JSON body they pass
    /// in.
    /// </summary>
    private static async Task<(Link? Link, string Error)> PostLinkAsync(
        string accessToken, string json)
    {
        try
        {
            using var resp = await Http
                .SendAsync(Req(HttpMethod.Post, "/api/tunnel/link", accessToken, json))
                .ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (null, Explain(resp.StatusCode));
            }
            using var doc = JsonDocument.Parse(body);
            var e = doc.RootElement;
            string code = Str(e, "code");
            // Code is the one required field. ClientId, name and token may come back empty and the
            // Link is still returned.
            if (code.Length == 0)
            {
                return (null, "Кабинет не вернул код подключения.");
            }
            return (new Link(Str(e, "clientId"), Str(e, "name"),
                             code, Str(e, "token")), "");
        }
        catch (Exception ex)
        {
            return (null, "Нет связи с кабинетом: " + ex.Message);
        }
    }

    /// <summary>
    /// Ссылка входа в кабинет для браузера. Ошибка — текст как есть.
    /// </summary>
    public static async Task<(string Url, string Error)> WebLinkAsync(
        string accessToken, string target)
    {
        try
        {
            string json = JsonSerializer.Serialize(new { target });
            using var resp = await Http
                .SendAsync(Req(HttpMethod.Post, "/api/tunnel/web-link", accessToken, json))
                .ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return ("", Explain(resp.StatusCode));
            }
            using var doc = JsonDocument.Parse(body);
            string url = Str(doc.RootElement, "url");
            // A success reply without a non-empty "url" string is treated as a failure.
            return url.Length > 0 ? (url, "") : ("", "Кабинет не вернул ссылку входа.");
        }
        catch (Exception ex)
        {
            return ("", "Нет связи с кабинетом: " + ex.Message);
        }
    }

    /// <summary>
    /// CanAskClobus can be true only on a failed reply whose body sets canAskClobus to true. Tin
    /// and ClientId are filled only on success.
    /// </summary>
    public sealed record CloudResult(
        bool Ok, string ClientId, string Tin, string Error, bool CanAskClobus);

    /// <summary>
    /// Sends op "connect" with the cloud address and credentials in the JSON body of the
    /// authenticated cloud request.
    /// </summary>
    public static Task<CloudResult> CloudConnectAsync(string accessToken, string clientId,
                                                      string name, string url,
                                                      string user, string pwd)
        => CloudPostAsync(accessToken,
            JsonSerializer.Serialize(new
            {
                op = "connect", clientId, name, url, user, pwd,
            }));

    /// <summary>
    /// Sends op "clobus" to the same cloud endpoint. The code parameter goes out as captchaCode.
    /// </summary>
    public static async Task<(bool Ok, string Text)> ClobusRequestAsync(
        string accessToken, string clientId, string login, string code)
    {
        // Serialization runs before the try block, so only sending and parsing failures are caught
        // here.
        string json = JsonSerializer.Serialize(new
        {
            op = "clobus", clientId, login, captchaCode = code,
        });
        try
        {
            using var resp = await Http
                .SendAsync(Req(HttpMethod.Post, "/api/tunnel/cloud", accessToken, json))
                .ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Parsed before the status check so the server's own "error" text is shown when
            // present; only when it is missing, not a string or the error body is no JSON does
            // Explain supply the generic wording.
            using var doc = JsonDocument.Parse(resp.IsSuccessStatusCode || body.TrimStart().StartsWith("{") ? body : "{}");
            var e = doc.RootElement;
            if (!resp.IsSuccessStatusCode)
            {
                string err = Str(e, "error");
                return (false, err.Length > 0 ? err : Explain(resp.StatusCode));
            }
            // A successful reply whose "text" is missing or not a string yields Ok true with an
            // empty text.
            return (true, Str(e, "text"));
        }
        catch (Exception ex)
        {
            return (false, "Нет связи с кабинетом: " + ex.Message);
        }
    }

    private static async Task<CloudResult> CloudPostAsync(string accessToken, string json)
    {
        try
        {
            using var resp = await Http
                .SendAsync(Req(HttpMethod.Post, "/api/tunnel/cloud", accessToken, json))
                .ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The body is parsed before the status check so a failed reply can carry its own
            // "error" text and "canAskClobus" flag; a non-JSON error body gets the status
            // explanation.
            using var doc = JsonDocument.Parse(resp.IsSuccessStatusCode || body.TrimStart().StartsWith("{") ? body : "{}");
            var e = doc.RootElement;
            if (!resp.IsSuccessStatusCode)
            {
                string err = Str(e, "error");
                // Only a JSON literal true sets the flag. A string "true" or the number 1 leaves
                // it false.
                bool askClobus = e.TryGetProperty("canAskClobus", out var flag)
                    && flag.ValueKind == JsonValueKind.True;
                return new CloudResult(false, "", "",
                    err.Length > 0 ? err : Explain(resp.StatusCode), askClobus);
            }
            // CanAskClobus is always false on success.
            return new CloudResult(true, Str(e, "clientId"), Str(e, "tin"), "", false);
        }
        catch (Exception ex)
        {
            return new CloudResult(false, "", "", "Нет связи с кабинетом: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Returns the property's string value, or an empty string when it is missing or not a string.
    /// For example, {"code": 123} and {"code": null} both give "". The element must be a JSON
    /// object, because TryGetProperty throws InvalidOperationException on other kinds.
    /// </summary>
    internal static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
