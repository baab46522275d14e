using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Tunnel;

/// <summary>Встроенное окно браузера на WebView2: лендинг и кабинет внутри
/// приложения, без отдельного окна браузера. Свой профиль и своя кука, то есть
/// вход в кабинет отдельный от обычного браузера.</summary>
internal sealed class CabinetView : UserControl
{
    private readonly AppConfig _app;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    // Пояснение поверх пустого окна, когда страницу открыть не вышло
    // (нет движка WebView2 или обрыв связи). Раньше оно жило ВНУТРИ чипа
    // в шапке — узкая полоска обрезала фразу на половине слова и обрывала
    // строку мыши. Теперь это спокойный блок по центру с обеими фразами и
    // кнопками перезагрузки и открытия в браузере. Кнопки — обычные
    // PillButton, а не Ui.Button: WebView2 лежит поверх формы, и нативная
    // кнопка под ним перехватывает нажатия.
    private readonly Panel _pane = new() { Dock = DockStyle.Fill, Visible = false, BackColor = MainForm.Bg };
    private readonly Label _paneText = new()
    {
        AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = MainForm.TextMain, BackColor = MainForm.Bg, Font = new("Segoe UI", 10f),
    };
    private readonly PillButton _paneReload = new() { Text = "Обновить страницу", Icon = PillIcon.Reconnect, Primary = true, Height = 40, Width = 210 };
    private readonly PillButton _paneBrowser = new() { Text = "Открыть в браузере", Icon = PillIcon.Browser, Height = 40, Width = 210 };

    private bool _ready;
    // страховка от вечного «Загрузка…»: если за 25 с страница так и не
    // отдала ошибку, но и не загрузилась — показываем объяснение
    private const int LoadTimeoutMs = 25000;
    private readonly System.Windows.Forms.Timer _watchdog = new() { Interval = LoadTimeoutMs };

    public event Action<string>? UrlChanged;      // адресная строка для показа
    public event Action<string>? FileDownloaded;  // куда сохранился скачанный файл
    public event Action<string>? FileDownloading; // скачивание идёт — чтобы не казалось, что тишина
    public event Action<string>? ClientChanged;   // pid организации с открытой страницы
    public event Action<string>? StatusChanged;   // строка состояния (статус входа)
    public event Action? SessionLost;             // кабинет больше не выдаёт ссылку — сессия приложения умерла
    // Фон открытой страницы (её CSS-background) — хром окна берёт этот цвет,
    // иначе получается, что окно визуально выпадает из системы (меняется со
    // сменой темы на лендинге/в кабинете).
    public event Action<Color>? PageBackground;
    // Вход сделали на загруженной странице (форма в кабинете, а не наш
    // браузер): креды уходят, чтобы «В браузере» открывал кабинет тем же
    // человеком, пока жив refresh_token.
    public event Action<string, string>? SignedInOnPage;
    // Язык на странице сменили — окно хрома подтягивает свой (офлайн-ярлык,
    // титульная строка) за ним.
    public event Action<string>? LanguageChanged;

    // WatcherScript следит за страницей: тема (фон, который отдаёт лендинг
    // или кабинет) и кука сессии. Тема — чтобы фон окна совпадал с фоном
    // страницы при любом переключении (и при прямом заходе на /login тоже).
    // Сессия (@supabase/ssr): длинное значение режется на sb-…-auth-token.0,
    // .1, …; при коротком — одна кука sb-…-auth-token. access_token берём
    // прямо из куки (JSON/base64), как это делает сам клиент — 28.09: узнавать
    // о входе через localStorage было нечем, отсюда и заглушка «Войти» в шапке
    // у уже вошедшего человека.
    private const string WatcherScript = """
            (function () {
              var lastBg = '';
              var send = function () {
                try {
                  var el = document.body || document.documentElement;
                  var c = getComputedStyle(el).backgroundColor;
                  if (!c || c === 'rgba(0, 0, 0, 0)' || c === 'transparent')
                    c = getComputedStyle(document.documentElement).backgroundColor;
                  if (c && c !== lastBg) { lastBg = c; window.chrome.webview.postMessage('bg:' + c); }
                } catch (e) {}
              };
              // Сессия кабинета лежит В КУКАХ (@supabase/ssr пишет sb-…-auth-token,
              // при длинном значении — кусками .0/.1). Сначала искал её в
              // localStorage и не находил — отсюда и «Войти» в шапке у уже
              // вошедшего человека (28.09).
              var sentAuth = '';
              var readSession = function () {
                try {
                  var parts = {}, base = null;
                  document.cookie.split('; ').forEach(function (c) {
                    var i = c.indexOf('=');
                    if (i < 0) return;
                    var k = c.slice(0, i), v = c.slice(i + 1);
                    var m = k.match(/^(sb-.*-auth-token)(?:\.(\d+))?$/);
                    if (!m) return;
                    base = m[1];
                    parts[m[2] === undefined ? '0' : m[2]] = v;
                  });
                  if (!base) return null;
                  var raw = Object.keys(parts).sort(function (a, b) { return a - b; })
                    .map(function (k) { return parts[k]; }).join('');
                  try { raw = decodeURIComponent(raw); } catch (e) {}
                  if (raw.indexOf('base64-') === 0) {
                    var b64 = raw.slice(7).replace(/-/g, '+').replace(/_/g, '/');
                    raw = decodeURIComponent(escape(atob(b64)));
                  }
                  return JSON.parse(raw);
                } catch (e) { return null; }
              };
              // Какая организация открыта: кабинет держит выбор в куке fk-client.
              // Без неё кнопка «В браузере» открывала ПЕРВУЮ попавшуюся фирму
              // человека, а не ту, что на экране (жалоба владельца 29.09).
              var sentClient = '';
              var sendClient = function () {
                try {
                  var m = document.cookie.match(/(?:^|; )fk-client=([^;]+)/);
                  var v = m ? decodeURIComponent(m[1]) : '';
                  if (v !== sentClient) { sentClient = v; window.chrome.webview.postMessage('client:' + v); }
                } catch (e) {}
              };
              var sendAuth = function () {
                try {
                  var v = readSession();
                  var rt = v && (v.refresh_token || (v.currentSession && v.currentSession.refresh_token));
                  var em = v && ((v.user && v.user.email) || (v.currentSession && v.currentSession.user && v.currentSession.user.email));
                  if (rt && rt !== sentAuth) {
                    sentAuth = rt;
                    window.chrome.webview.postMessage('auth:' + (em || '') + '|' + rt);
                  }
                } catch (e) {}
              };
              // Язык: кабинет держит выбор в куке fk-lang, лендинг — в
              // localStorage fc-lang; что РЕАЛЬНО показано, говорит <html lang>
              // (у лендинга «uz» для обеих узбекских графики — уточняем по выбору).
              var sentLang = '';
              var sendLang = function () {
                try {
                  var pref = '';
                  var m = document.cookie.match(/(?:^|; )fk-lang=([^;]+)/);
                  if (m) pref = decodeURIComponent(m[1]);
                  if (!pref) { try { pref = localStorage.getItem('fc-lang') || ''; } catch (e) {} }
                  var h = (document.documentElement.lang || '').toLowerCase();
                  var v = h;
                  if (h === 'uz-cyrl' || (h === 'uz' && pref === 'uzc')) v = 'uzc';
                  if (!h) v = pref;
                  if (v && v !== sentLang) { sentLang = v; window.chrome.webview.postMessage('lang:' + v); }
                } catch (e) {}
              };
              send();
              sendAuth();
              sendClient();
              sendLang();
              document.addEventListener('DOMContentLoaded', function () { send(); sendAuth(); sendClient(); sendLang(); });
              setInterval(sendAuth, 4000);
              setInterval(sendClient, 2000);  // организацию переключают на лету
              setInterval(sendLang, 2000);    // язык тоже
              setInterval(send, 1000);   // тему меняют без перезагрузки страницы
              try {
                new MutationObserver(function () { send(); sendLang(); }).observe(document.documentElement,
                  { attributes: true, attributeFilter: ['data-theme', 'class', 'lang'] });
                window.matchMedia('(prefers-color-scheme: dark)').addEventListener('change', send);
              } catch (e) {}
            })();
            """;

    public CabinetView(AppConfig app)
    {
        _app = app;
        Dock = DockStyle.Fill;
        BackColor = MainForm.Bg;
        _pane.Controls.AddRange(Ui.FitAll(_pane, _paneText, _paneReload, _paneBrowser));
        _pane.Resize += (_, _) => LayoutPane();
        _paneReload.Click += async (_, _) => await HardReloadAsync();
        _paneBrowser.Click += async (_, _) =>
        {
            // The button is disabled while the link is fetched so that repeated clicks do not open
            // several browser tabs.
            _paneBrowser.Enabled = false;
            var failure = await OpenInBrowserAsync(_lastTarget);
            _paneBrowser.Enabled = true;
            if (failure.Length > 0) StatusChanged?.Invoke(failure);
        };
        _watchdog.Tick += (_, _) =>
        {
            // The timer is one-shot: it stops on its first tick, so the message appears once per
            // navigation.
            _watchdog.Stop();
            // окно не обещает вечную загрузку: объясняем и предлагаем обновить
            ShowText("Страница всё ещё грузится — похоже, что-то пошло не так.\n\nПроверьте интернет и нажмите «Обновить страницу». Мост при этом работает: данные в кабинет идут как обычно.");
        };
        // The pane is added before the browser. ShowText still calls BringToFront and hides the
        // browser, because the WebView2 window would otherwise cover the pane.
        Controls.Add(Ui.Fit(_pane, this));
        Controls.Add(Ui.Fit(_web, this));
    }

    // Выкладка пояснения по центру панели: текст сверху, под ним две кнопки.
    private void LayoutPane()
    {
        int W = _pane.Width, H = _pane.Height;
        // The text block is at most 640 px wide, scaled, with 32 px margins on each side. On a
        // narrow pane it shrinks to the width minus 24, but never below 120. For example, at W =
        // 1000 and 100% scale, textW = 640 and textX = 180.
        int textW = Math.Min(W - Ui.S(64), Ui.S(640));
        if (textW < Ui.S(200)) textW = Math.Max(Ui.S(120), W - Ui.S(24));
        int textX = (W - textW) / 2;
        int textH = Ui.S(130);
        // The text and the button row below it are centred vertically as one block, 130 + 52 high,
        // but never start less than 24 px from the top.
        int textY = Math.Max(Ui.S(24), (H - textH - Ui.S(52)) / 2);
        _paneText.SetBounds(textX, textY, textW, textH);
        int gap = Ui.S(12);
        int total = _paneReload.Width + gap + _paneBrowser.Width;
        // Two 210-px buttons with a 12-px gap take 432 px. At W = 1000 the row therefore starts at
        // x = 284.
        int bx = (W - total) / 2, by = textY + textH + Ui.S(8);
        _paneReload.Location = new(bx, by);
        _paneBrowser.Location = new(bx + _paneReload.Width + gap, by);
    }

    private static string ProfileDir =>
        Path.Combine(AppConfig.Dir, Program.UiShotMode ? "webview-shot" : "webview");

    /// <summary>Можно ли такой адрес открывать во встроенном окне: только по схеме
    /// адреса кабинета (https) и только наш сайт или его поддомены. Окну с кукой
    /// сессии чужие страницы открывать нельзя, иначе кука уйдёт не туда. Остальное
    /// открывает обычный браузер.</summary>
    internal bool IsPortal(string uri)
    {
        var site = new Uri(_app.CabinetUrl);
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme != site.Scheme)
            return false;
        // Only URLs whose host equals the cabinet's host or ends with "." plus it pass; a host like
        // "evilcabinet.example" fails because the dot is required. Pages outside this set never
        // get the window's session cookie, and messages from them are dropped.
        var host = site.Host;
        return string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase)
            || u.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Инициализирует WebView2. Без компонента Microsoft Edge WebView2
    /// (его поставляет Windows 11 и свежий Edge) или с повреждённым профилем
    /// окно не открывается. Тогда показываем понятную плашку, а не падаем:
    /// мост работает, и кабинет открывается в браузере одной кнопкой.</summary>
    public async Task<bool> EnsureAsync()
    {
        if (_ready) return true;
        try
        {
            // The profile folder must exist before the environment is created on it.
            Directory.CreateDirectory(ProfileDir);
            await _web.EnsureCoreWebView2Async(await MakeEnvAsync());
        }
        catch (Exception ex)
        {
            string ver = "";
            try { ver = CoreWebView2Environment.GetAvailableBrowserVersionString() ?? ""; } catch { }
            // An empty version string means no runtime is installed. A non-empty one means the
            // runtime exists but start-up failed, for example because of a broken profile, so the
            // advice is different.
            ShowText(ver.Length == 0
                ? "В этой системе нет компонента Microsoft Edge WebView2, поэтому страница не открывается в окне.\n\n"
                  + "Мост при этом работает: данные в кабинет идут как обычно.\n"
                  + "Откройте кабинет в браузере — там всё на месте.\n\nПодробности: " + ex.Message
                : "Не удалось открыть страницу в окне (движок " + ver + " установлен).\n\n"
                  + "Мост работает: данные в кабинет идут как обычно.\n"
                  + "Попробуйте «Обновить» или откройте кабинет в браузере.\n\nПодробности: " + ex.Message);
            return false;
        }

        AllowOurPermissions();
        _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;   // копировать/вставить
        _web.CoreWebView2.Settings.AreDevToolsEnabled = false;             // у клиента — нет
        _web.CoreWebView2.Settings.IsStatusBarEnabled = false;

        // новые окна нашего сайта открываем здесь, остальные — в обычном браузере
        _web.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            // All new-window requests are handled here, so WebView2 never opens its own popup
            // window. Site links stay in this view and the rest go to the system browser.
            e.Handled = true;
            if (IsPortal(e.Uri)) _web.CoreWebView2.Navigate(e.Uri);
            else Program.OpenUrlExternal(e.Uri);
        };

        // страховка: страница не ответила на реальный переход (перенаправление
        // не сбрасывает таймер — оно тоже нужный ответ)
        _web.CoreWebView2.NavigationStarting += (_, e) =>
        {
            // The timer is restarted only for a new navigation, not a redirect, so a chain of
            // redirects still counts against the first 25 s. Stop before Start resets a timer that
            // is already running.
            if (!e.IsRedirected) { _watchdog.Stop(); _watchdog.Start(); }
        };

        // пришли байты — страница пошла, стража отдыхает
        _web.CoreWebView2.ContentLoading += (_, _) => _watchdog.Stop();

        _web.CoreWebView2.HistoryChanged += (_, _) =>
            HistoryChanged?.Invoke(_web.CoreWebView2.CanGoBack, _web.CoreWebView2.CanGoForward);

        // страница закончила загрузку — убрать «загрузка…» и показать адрес
        _web.CoreWebView2.NavigationCompleted += async (_, e) =>
        {
            _watchdog.Stop();
            // A navigation cancelled by a newer one or turned into a download is no failure.
            if (!e.IsSuccess && e.WebErrorStatus is not (CoreWebView2WebErrorStatus.OperationCanceled or CoreWebView2WebErrorStatus.ConnectionAborted))
            {
                ShowText("Страница не открылась.\n\nПроверьте интернет и нажмите «Обновить страницу».\nМост работает: данные в кабинет идут как обычно.");
                return;
            }
            StatusChanged?.Invoke("");
            // The background is read once right away so the window chrome matches the page without
            // waiting for the watcher's 1 s interval.
            await DetectThemeAsync();
            await InstallWatcherNowAsync();
        };

        // скачивание: сообщаем имя файла и чем оно закончилось
        _web.CoreWebView2.DownloadStarting += (_, e) =>
        {
            // The download counts as a response. Without this stop, the watchdog would fire 25 s
            // later over a page that already answered with a file.
            _watchdog.Stop();  // на скачке тоже есть ответ — страница жива
            // Handled = true suppresses WebView2's own download UI. Progress is reported only
            // through FileDownloading and FileDownloaded.
            e.Handled = true;
            var op = e.DownloadOperation;
            string name = "";
            try { name = Path.GetFileName(op.ResultFilePath); } catch { }
            FileDownloading?.Invoke(name);
            op.StateChanged += (_, _) =>
            {
                // Only Completed and Interrupted are reported. The in-progress states raise no
                // event.
                if (op.State == CoreWebView2DownloadState.Completed)
                    FileDownloaded?.Invoke(op.ResultFilePath ?? "");
                else if (op.State == CoreWebView2DownloadState.Interrupted)
                    StatusChanged?.Invoke("Файл не скачался — попробуйте ещё раз");
            };
        };

        _web.CoreWebView2.SourceChanged += (_, _) => UrlChanged?.Invoke(_web.CoreWebView2.Source ?? "");

        // процесс страницы упал — предлагаем открыть её заново
        _web.CoreWebView2.ProcessFailed += (_, _) =>
        {
            _watchdog.Stop();
            ShowText("Страница перестала отвечать.\n\nНажмите «Обновить страницу» — окно откроет её заново.");
        };

        _web.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            // Messages from any page other than the site are ignored before parsing, so the
            // "auth:" credentials and "addbase:" keys can only come from the site's own pages.
            if (!IsPortal(e.Source)) return;   // слушаем только свой сайт
            try
            {
                var msg = e.TryGetWebMessageAsString();
                if (msg.StartsWith("bg:", StringComparison.Ordinal))
                {
                    if (ParseCssColor(msg[3..]) is Color c) PageBackground?.Invoke(c);
                }
                else if (msg.StartsWith("client:", StringComparison.Ordinal))
                {
                    ClientChanged?.Invoke(msg[7..]);
                }
                else if (msg.StartsWith("lang:", StringComparison.Ordinal))
                {
                    LanguageChanged?.Invoke(msg[5..]);
                }
                else if (msg.StartsWith("auth:", StringComparison.Ordinal))
                {
                    var p = msg[5..];
                    var i = p.IndexOf('|');
                    // The split is on the first '|', and i > 0 demands a non-empty email part. The
                    // watcher always sends "auth:" + email + "|" + token, so a session without an
                    // email (empty before the bar) is dropped here.
                    if (i > 0) SignedInOnPage?.Invoke(p[..i], p[(i + 1)..]);
                }
                else if (msg.StartsWith("addbase:", StringComparison.Ordinal))
                {
                    // карточка базы открыла форму «Добавить базу» — базу и код
                    // положит рабочее место при входе. Формат проверяем — чужие
                    // сообщения со страницы не доходят; подпись обрезаем.
                    var p = msg[8..];
                    var i = p.IndexOf('|');
                    // Without a '|', the whole payload is taken as the key. The key is upper-cased
                    // before the pattern check, so "fyab-ab12-cd34" is accepted as
                    // "FYAB-AB12-CD34".
                    var key = (i > 0 ? p[..i] : p).Trim().ToUpperInvariant();
                    var name = i > 0 ? p[(i + 1)..].Trim() : "";
                    // The event fires only for a key of exactly the form FYAB-XXXX-XXXX. The label
                    // is cut to 200 characters, and anything else is silently ignored.
                    if (System.Text.RegularExpressions.Regex.IsMatch(key, "^FYAB-[A-Z0-9]{4}-[A-Z0-9]{4}$"))
                        AddBaseRequested?.Invoke(key, name.Length > 200 ? name[..200] : name);
                }
            }
            catch { }
        };

        // The script runs on every new document from here on. The page already loaded during setup
        // does not get it, which is why NavigationCompleted also runs it directly through
        // InstallWatcherNowAsync.
        await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WatcherScript);
        // _ready is set only after every handler is attached. A failed attempt leaves it false, so
        // the next EnsureAsync tries to initialise again.
        _ready = true;
        return true;
    }

    // Опции окружения WebView2: разрешаем страницам сайта обращаться к
    // локальной сети — иначе Edge может отказать в обращении к localhost
    // со страницы из интернета.
    internal static Task<CoreWebView2Environment> MakeEnvAsync()
    {
        var opts = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments =
                "--disable-features=BlockInsecurePrivateNetworkRequests," +
                "PrivateNetworkAccessSendPreflights,PrivateNetworkAccessRespectPreflightResults",
        };
        // The profile lives in its own folder, so its cookies are separate from the system
        // browser. UI screenshot mode uses a different folder so it never touches the real
        // session.
        return CoreWebView2Environment.CreateAsync(null, ProfileDir, opts);
    }

    private void AllowOurPermissions()
    {
        _web.CoreWebView2.PermissionRequested += (_, e) =>
        {
            // Every permission request is answered right away: allowed for the site's pages,
            // denied for everything else, with no prompt shown to the user.
            e.State = IsPortal(e.Uri) ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };
    }

    public async Task ShowLandingAsync()
    {
        if (!await EnsureAsync()) return;
        _last = Last.Landing;  // запоминаем страницу, чтобы «Обновить» её перечитывала
        HideText();
        StatusChanged?.Invoke("");
        _web.CoreWebView2.Navigate(_app.CabinetUrl + "/");
    }

    /// <summary>Выход: открыть /logout?to=landing, чтобы сайт закрыл сессию
    /// входа, и показать лендинг. to=landing — чтобы после выхода
    /// показалась витрина, а не вход кабинета.</summary>
    public async Task SignOutToLandingAsync()
    {
        if (!await EnsureAsync()) return;
        _last = Last.Landing;
        // After signing out, the next cabinet open or reload goes to the default page instead of
        // the page that was open before sign-out.
        _lastTarget = "/dallavik";   // после нового входа — в кабинет, а не назад
        HideText();
        StatusChanged?.Invoke("");
        _web.CoreWebView2.Navigate(_app.CabinetUrl + "/logout?to=landing");
    }

    public async Task ShowRegisterAsync()
    {
        if (!await EnsureAsync()) return;
        _last = Last.Register;
        HideText();
        StatusChanged?.Invoke("Регистрация — заполните форму, потом нажмите «Войти»");
        _web.CoreWebView2.Navigate(_app.CabinetUrl + "/register");
    }

    public async Task ShowCabinetAsync(string target = "/dallavik")
    {
        if (!await EnsureAsync()) return;
        _last = Last.Cabinet;
        _lastTarget = target;
        HideText();
        StatusChanged?.Invoke("Открываем кабинет…");

        var (url, err) = await FreshLinkAsync(target);
        if (url.Length == 0)
        {
            StatusChanged?.Invoke("");
            // Portal's AuthLost text is what marks a dead app session.
            if (err == Portal.AuthLost)
            {
                // сессия приложения умерла — просим войти заново
                ShowText("Сессия приложения устарела — войдите заново.\n\nНажмите «Войти» в шапке окна; «Открыть в браузере» откроет страницу входа на сайте.");
                SessionLost?.Invoke();
                return;
            }
            ShowText((err.Length > 0 ? err : "Кабинет не выдал ссылку входа.")
                   + "\n\nНажмите «Обновить страницу» — попробуем ещё раз.");
            return;
        }
        _web.CoreWebView2.Navigate(url);
    }

    public async Task<string> OpenInBrowserAsync(string target = "/dallavik")
    {
        var (url, err) = await FreshLinkAsync(target);
        // The method always returns "", so the caller's check for a non-empty message never
        // reports anything. Status is sent through StatusChanged here instead.
        if (url.Length > 0) { Program.OpenUrlExternal(url); return ""; }

        // Кабинета не достичь — страницу входа открыть можно всегда.
        Program.OpenUrlExternal(_app.CabinetUrl + "/login?next=" + Uri.EscapeDataString(target));
        // The same AuthLost check as in ShowCabinetAsync.
        if (err == Portal.AuthLost)
            SessionLost?.Invoke();
        StatusChanged?.Invoke((err.Length > 0 ? err : "Кабинет не выдал ссылку входа.") + " Открыта страница входа в браузере.");
        return "";
    }

    // Без сессии приложения кабинет больше не даёт ссылку
    // входа (401) — окно показывает объяснение и «Войти», «В браузере» открывает
    // обычный вход. Обновляем сессию входа клиента и берём свежую ссылку.
    private async Task<(string url, string err)> FreshLinkAsync(string target)
    {
        // Both network calls run on the thread pool. The awaits return to the UI thread, so the
        // caller can touch controls afterwards.
        var (access, newAccountRefresh, refreshErr) = await Task.Run(() => Portal.AccessAsync(_app));
        if (refreshErr.Length > 0)
            return ("", refreshErr);
        // The stored refresh token is replaced and saved only when a new, different one arrives. A
        // failed save is ignored, and the new value still stays in memory for this run.
        if (newAccountRefresh.Length > 0 && newAccountRefresh != _app.AccountRefresh)
        {
            _app.AccountRefresh = newAccountRefresh;
            try { _app.Save(); } catch { }
        }
        return await Task.Run(() => Portal.WebLinkAsync(access, target));
    }

    private async Task InstallWatcherNowAsync()
    {
        try { await _web.CoreWebView2.ExecuteScriptAsync(WatcherScript); } catch { }
    }

    private async Task DetectThemeAsync()
    {
        try
        {
            // фон body, а если его нет — самого документа
            var raw = await _web.CoreWebView2.ExecuteScriptAsync("getComputedStyle(document.body || document.documentElement).backgroundColor");
            // ExecuteScriptAsync returns a JSON string, so the surrounding quotes are stripped.
            // For example, "\"rgb(18, 18, 18)\"" becomes rgb(18, 18, 18).
            if (ParseCssColor(raw.Trim('"')) is Color c) PageBackground?.Invoke(c);
        }
        catch { }
    }

    /// <summary>Разбор CSS-цвета (rgb/rgba) в Color.</summary>
    private static Color? ParseCssColor(string css)
    {
        try
        {
            var open = css.IndexOf('(');
            var close = css.IndexOf(')');
            // Text with no parentheses, such as "transparent", gives null, and the caller then
            // leaves the window colour unchanged.
            if (open < 0 || close < open) return null;
            var parts = css[(open + 1)..close].Split(',');
            if (parts.Length < 3) return null;
            // Invariant culture keeps "12.5" parsing on systems where the comma is the decimal
            // separator. The values are truncated and clamped, so "rgb(300, 12.9, -4)" becomes
            // 255, 12, 0. Any alpha part is ignored.
            int r = (int)double.Parse(parts[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
            int g = (int)double.Parse(parts[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
            int b = (int)double.Parse(parts[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
            return Color.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
        }
        catch { return null; }
    }

    public async Task HardReloadAsync()
    {
        // None and Landing both fall to the landing page. A Cabinet reload asks for a fresh
        // sign-in link, not the old URL.
        switch (_last)
        {
            case Last.Register: await ShowRegisterAsync(); break;
            case Last.Cabinet: await ShowCabinetAsync(_lastTarget); break;
            default: await ShowLandingAsync(); break;
        }
    }

    /// <summary>
    /// The task is discarded on purpose. Exceptions from EnsureAsync are caught inside it, but
    /// anything else would be unobserved.
    /// </summary>
    public void Reload() => _ = HardReloadAsync();

    public event Action<bool, bool>? HistoryChanged;   // можно ли назад / вперёд
    public event Action<string, string>? AddBaseRequested; // ключ + подпись из карточки базы
    public void GoBack()
    {
        // Before initialisation CoreWebView2 is null, so _ready must be checked first.
        if (!_ready || !_web.CoreWebView2.CanGoBack) return;
        HideText();
        _web.CoreWebView2.GoBack();
    }

    public void GoForward()
    {
        if (!_ready || !_web.CoreWebView2.CanGoForward) return;
        HideText();
        _web.CoreWebView2.GoForward();
    }

    public async Task ShowCabinetPageAsync(string target = "/dallavik")
    {
        if (!await EnsureAsync()) return;
        _last = Last.Cabinet;
        _lastTarget = target;
        HideText();
        StatusChanged?.Invoke("");
        // Unlike ShowCabinetAsync, this navigates directly with no sign-in link, relying on the
        // existing cookie in the profile.
        _web.CoreWebView2.Navigate(_app.CabinetUrl + target);
    }

    // Страница, которую показывали, — чтобы «Обновить» и возврат в окно
    // перечитали нужную (каждый из переходов выше запоминает её сам).
    private Last _last = Last.None;
    private string _lastTarget = "/dallavik";

    public void MarkSignedOut()
    {
        _last = Last.Landing;
        _lastTarget = "/dallavik";
    }

    private enum Last { None, Landing, Register, Cabinet }

    private void ShowText(string text)
    {
        _paneText.Text = text;
        _pane.Visible = true;
        _pane.BringToFront();
        LayoutPane();
        // The browser is hidden, not just covered, because its native window is drawn above
        // sibling controls.
        _web.Visible = false;
    }

    private void HideText()
    {
        _pane.Visible = false;
        _web.Visible = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Each dispose is wrapped separately so that one failure does not stop the other.
            try { _watchdog.Dispose(); } catch { }
            try { _web.Dispose(); } catch { }
        }
        base.Dispose(disposing);
    }
}
