using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Tunnel;

/// <summary>
/// Вход в учётную запись кабинета: сервис входа {SupabaseUrl}/auth/v1 с ключом apikey.
/// Пароль никуда не сохраняется — хранится только refresh-токен.
/// </summary>
internal static class AccountAuth
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    public sealed class Session
    {
        public string Email { get; init; } = "";
        public string AccessToken { get; init; } = "";
        public string RefreshToken { get; init; } = "";
    }

    /// <summary>Статус последнего обновления сессии; 0 — ответа не было (нет связи).</summary>
    public static int LastRefreshStatus { get; private set; }

    /// <summary>Вход по почте и паролю → (сессия, "") или (null, текст ошибки).</summary>
    public static async Task<(Session? session, string error)> SignInAsync(AppConfig app, string email, string password)
    {
        try
        {
            var (status, doc) = await PostAsync(app, "/token?grant_type=password", new { email, password }).ConfigureAwait(false);
            using (doc)
            {
                if (status is >= 200 and < 300) return (Read(doc.RootElement), "");
                return (null, ErrorText(doc.RootElement, status));
            }
        }
        catch (Exception ex)
        {
            return (null, "Нет связи с сайтом: " + ex.Message);
        }
    }

    /// <summary>Обмен подтверждения входа через сайт (token_hash) на сессию.</summary>
    public static async Task<Session?> VerifyMagicLinkAsync(AppConfig app, string tokenHash)
    {
        try
        {
            var (status, doc) = await PostAsync(app, "/verify", new { type = "magiclink", token_hash = tokenHash }).ConfigureAwait(false);
            using (doc) return status is >= 200 and < 300 ? Read(doc.RootElement) : null;
        }
        catch { return null; }
    }

    /// <summary>Новая сессия по refresh-токену (сервер выдаёт и новый refresh-токен).</summary>
    public static async Task<Session?> RefreshAsync(AppConfig app, string refreshToken)
    {
        LastRefreshStatus = 0;
        try
        {
            var (status, doc) = await PostAsync(app, "/token?grant_type=refresh_token", new { refresh_token = refreshToken }).ConfigureAwait(false);
            LastRefreshStatus = status;
            using (doc) return status is >= 200 and < 300 ? Read(doc.RootElement) : null;
        }
        catch { return null; }
    }

    private static async Task<(int status, JsonDocument doc)> PostAsync(AppConfig app, string path, object body)
    {
        using var r = new HttpRequestMessage(HttpMethod.Post, app.SupabaseUrl.TrimEnd('/') + "/auth/v1" + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        r.Headers.Add("apikey", app.SupabaseAnonKey);
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", app.SupabaseAnonKey);
        using var resp = await Http.SendAsync(r).ConfigureAwait(false);
        string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        return ((int)resp.StatusCode, JsonDocument.Parse(text.Length > 0 ? text : "{}"));
    }

    private static Session? Read(JsonElement e)
    {
        string access = Portal.Str(e, "access_token"), refresh = Portal.Str(e, "refresh_token");
        if (access.Length == 0 || refresh.Length == 0) return null;
        string email = e.TryGetProperty("user", out var u) && u.ValueKind == JsonValueKind.Object ? Portal.Str(u, "email") : "";
        return new Session { Email = email, AccessToken = access, RefreshToken = refresh };
    }

    private static string ErrorText(JsonElement e, int status)
    {
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var name in new[] { "error_description", "msg", "message", "error" })
            {
                var s = Portal.Str(e, name);
                if (s.Length > 0) return s;
            }
        return $"Сервис входа ответил ошибкой {status}.";
    }
}
