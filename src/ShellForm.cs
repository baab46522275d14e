namespace Tunnel;

/// <summary>Единое окно: в нём сразу кабинет (без домашней страницы), поверх — окно входа после ×.</summary>
internal sealed class ShellForm : FramelessForm
{
    private readonly AppConfig _app;
    private readonly MainForm _settings;
    private readonly CabinetView _view;
    private readonly Label _status;
    private readonly DownloadBar _dl;
    private readonly TitleBar _bar;
    private LoginOverlay? _overlay;
    private ShellMenu? _menu;
    private DateTime _menuClosedAt = DateTime.MinValue;

    public ShellForm(AppConfig app, MainForm settings, Icon icon)
    {
        L.Set(app.Lang);
        _app = app;
        _settings = settings;
        Text = L.T("title");
        Icon = icon;
        CaptionHeight = TitleBar.Height0;
        // Окно рассчитано на примерно 1456×908 в физических пикселях (прежняя настройка
        // на 100% масштабе). Значения ниже — в DIP; Ui.ScaleTree переведёт их в нужный DPI.
        var area = Screen.PrimaryScreen?.WorkingArea.Size ?? new Size(1600, 900);
        // Work area is converted to DIP by dividing by Ui.K, so the caps below compare like with
        // like; e.g. a 2560×1400 area at K=1.6 gives 1600×875 DIP, so the window is min(1456,
        // 1472)×min(908, 787) = 1456×787.
        var ds = new Size((int)(area.Width / Ui.K), (int)(area.Height / Ui.K));
        Size = new Size(Math.Min(1456, (int)(ds.Width * 0.92)), Math.Min(908, (int)(ds.Height * 0.9)));
        MinimumSize = new Size(900, 620);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = MainForm.Bg; ForeColor = MainForm.TextMain;
        Font = new Font("Segoe UI", 9f);

        _bar = new TitleBar();
        _bar.Settings.Click += (_, _) => ToggleMenu();
        _bar.Login.Click += (_, _) => ShowLogin();
        _status = new Label { Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = MainForm.TextMuted, BackColor = MainForm.Bg, Padding = new Padding(16, 0, 16, 0),
            Font = new Font("Segoe UI", 8.25f), Text = "", Visible = false };
        _dl = new DownloadBar { Dock = DockStyle.Bottom, Visible = false };

        _view = new CabinetView(_app);
        _bar.Back.Click += (_, _) => _view.GoBack();
        _bar.Forward.Click += (_, _) => _view.GoForward();
        _bar.Home.Click += (_, _) => GoHomeAsync();
        // Download, status, page and history events may arrive off the UI thread, so each hops
        // over with BeginInvoke and is dropped once the form is disposed.
        _view.FileDownloading += name => { if (!IsDisposed) BeginInvoke(() => _dl.ShowStarted(name)); };
        _view.FileDownloaded += path => { if (!IsDisposed) BeginInvoke(() => _dl.ShowDone(path)); };
        _view.StatusChanged += text => { if (!IsDisposed) BeginInvoke(() => SetStatus(text.Length > 0 ? text : DefaultHint())); };
        _view.PageBackground += c => { if (!IsDisposed) BeginInvoke(() => ApplyChrome(c)); };
        _view.LanguageChanged += code => { if (!IsDisposed) BeginInvoke(() => OnPageLanguage(code)); };
        _view.UrlChanged += url => { if (!IsDisposed) BeginInvoke(() => OnPageUrl(url)); };
        _view.ClientChanged += id => { if (!IsDisposed) BeginInvoke(() => { _pageClient = id ?? ""; }); };
        _view.HistoryChanged += (back, fwd) =>
        { if (IsDisposed) return; BeginInvoke(() => { _bar.Back.Enabled = back; _bar.Forward.Enabled = fwd; }); };
        _view.AddBaseRequested += (code, name) => { if (IsDisposed) return; BeginInvoke(() =>
        { _settings.ShowSettings(this); _settings.StartAddBase(code, name); }); };
        _view.SignedInOnPage += (email, refresh) =>
        {
            // The page reports its session on every load; only a new, non-empty refresh token is
            // taken, so an unchanged session triggers no save or status change.
            if (refresh.Length == 0 || refresh == _app.AccountRefresh) return;
            if (IsDisposed) return;
            BeginInvoke(() =>
            {
                // An empty email keeps the stored one, so a token refresh without an address does
                // not blank the account line.
                _app.AccountEmail = email.Length > 0 ? email : _app.AccountEmail;
                _app.AccountRefresh = refresh;
                // A failed save is swallowed: the in-memory account still changes and the window
                // carries on.
                try { _app.Save(); } catch { }
                SyncLoginButton();
                _settings.OnAccountChanged();
                SetStatus(email.Length > 0 ? L.T("signedIn", email) : L.T("signedInShort"));
                Console.WriteLine("Сессия кабинета подхвачена приложением: " + email);
            });
        };
        _view.SessionLost += () =>
        {
            if (IsDisposed) return;
            BeginInvoke(() =>
            {
                _app.AccountEmail = ""; _app.AccountRefresh = "";
                try { _app.Save(); } catch { }
                SyncLoginButton();
                _settings.OnAccountChanged();
                // Order matters: the config is cleared and the settings window told before the
                // view is marked signed out and the login overlay opens.
                _view.MarkSignedOut();
                SetStatus(L.T("sessionLost"));
                ShowLogin();
            });
        };

        // The view is added first and the bar last: with docking, later controls claim edges
        // first, so the bar and bottom strips take their space and the view fills what is left.
        Controls.Add(Ui.Fit(_view, this));
        Controls.Add(Ui.Fit(_dl, this));
        Controls.Add(Ui.Fit(_status, this));
        Controls.Add(Ui.Fit(_bar, this));
        MakeCaption(_bar);
        ApplyLanguage();
        // Starting from MainForm.Bg sets _lastBg, so a page reporting the same colour later is
        // skipped by the guard in ApplyChrome.
        ApplyChrome(MainForm.Bg);
        // Scaling runs after every child is added, so all DIP sizes set above are converted in one
        // pass.
        Ui.ScaleTree(this);

        L.Changed += ApplyLanguage;
        // L.Changed is a static event; without unsubscribing, a disposed form would stay
        // referenced and be called on each language change.
        Disposed += (_, _) => L.Changed -= ApplyLanguage;
        // Неактивное окно — заголовок трёх кнопок становится серым.
        ActiveChanged += () => { _bar.Active = WindowActive; _bar.Invalidate(); };
        Shown += async (_, _) => await StartAsync();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // _bar is null while the base constructor sets sizes, before the field is assigned, hence
        // the check.
        if (_bar is not null) { _bar.PerformLayout(); _bar.Invalidate(); }
    }

    private Color _lastBg = Color.Empty;
    private Color _head, _ink, _muted, _line, _btn, _btnHover;

    /// <summary>Оболочка сливается со страницей: фон окна и заголовок берут фон страницы.</summary>
    private void ApplyChrome(Color pageBg)
    {
        // The page may report its background repeatedly; repainting only on a real change avoids
        // redundant full invalidation.
        if (_lastBg == pageBg) return;
        _lastBg = pageBg;
        // На тёмной странице шапка осветляется, на светлой — чуть темнеет.
        double lum = (0.2126 * pageBg.R + 0.7152 * pageBg.G + 0.0722 * pageBg.B) / 255.0;
        bool dark = lum < 0.5;
        _head = Shift(pageBg, dark ? 10 : -8);
        _ink = dark ? MainForm.TextMain : Color.FromArgb(23, 32, 51);
        _muted = dark ? MainForm.TextMuted : Color.FromArgb(102, 112, 138);
        _line = dark ? Shift(_head, 22) : Shift(_head, -28);
        _btn = dark ? Shift(pageBg, 22) : Color.White;
        _btnHover = dark ? Shift(pageBg, 34) : Shift(pageBg, -14);
        BackColor = pageBg;
        _bar.BackColor = _head;
        _bar.Ink = _ink; _bar.Muted = _muted; _bar.Line = _line;
        foreach (var c in new[] { _bar.Min, _bar.Max, _bar.Close })
        { c.Ink = _ink; c.Muted = _muted; c.HoverFill = dark ? Shift(_head, 18) : Shift(_head, -16);
          c.PressFill = dark ? Shift(_head, 28) : Shift(_head, -26); }
        foreach (var b in new[] { _bar.Back, _bar.Forward, _bar.Home })
        { b.Ink = _ink; b.Muted = _muted; b.HoverFill = dark ? Shift(_head, 18) : Shift(_head, -16);
          b.PressFill = dark ? Shift(_head, 28) : Shift(_head, -26); }
        _bar.Settings.Fill = _btn; _bar.Settings.HoverFill = _btnHover; _bar.Settings.Ink = _ink; _bar.Settings.Line = _line;
        _status.BackColor = pageBg; _status.ForeColor = _muted;
        _dl.ApplyColors(_head, _ink, _btn, _btnHover);
        SetFrameTheme(dark, _line);
        Invalidate(true);
    }

    private static Color Shift(Color c, int delta)
    {
        // Each channel is shifted by the same amount and clamped to 0…255, so Shift(white, 10)
        // stays white.
        int Ch(int v) => Math.Clamp(v + delta, 0, 255);
        return Color.FromArgb(Ch(c.R), Ch(c.G), Ch(c.B));
    }

    private void SetStatus(string text)
    {
        _status.Text = text;
        _status.Visible = text.Length > 0;
        // The flag marks that the status shows the generic hint, so a language change can
        // retranslate it without overwriting other messages.
        _hintShown = text.Length > 0 && text == DefaultHint();
    }

    /// <summary>Подсказка при отсутствии входа — «Не авторизован», пока не открыт кабинет.
    /// У вошедшего подсказки нет.</summary>
    private string DefaultHint() =>
        _app.AccountRefresh.Length == 0 && !_inCabinet ? L.T("notSignedIn") : "";
    private bool _hintShown;
    private bool _inCabinet;   // показана страница кабинета (/fincore/...)
    private bool _langLocked;  // язык зафиксирован — страница не переключает

    /// <summary>Язык, выбранный на самой странице, — приложение берёт его как своё,
    /// чтобы кнопка сайта и кнопка RU/EN в окне всегда показывали одно и то же.</summary>
    private void OnPageLanguage(string code)
    {
        // L.Set returns false when the language is already current, so the config is saved only on
        // a real switch; a locked language ignores the page entirely.
        if (_langLocked || !L.Set(code)) return;        // уже показываем этот язык
        _app.Lang = L.Code;
        try { _app.Save(); } catch { }
    }

    private void ApplyLanguage()
    {
        Text = L.T("title");
        _bar.Title = L.T("title");
        _bar.Settings.Text = L.T("settings");
        _bar.Login.Text = L.T("signIn");
        _bar.SetNavTips(L.T("back"), L.T("forward"), L.T("home"));
        _bar.PerformLayout();
        _bar.Invalidate();
        if (_hintShown) SetStatus(DefaultHint());
    }

    private async Task GoHomeAsync()
    {
        // Inside the cabinet, home navigates within the page without a reload; a signed-in user
        // outside it gets the cabinet loaded, and everyone else gets the landing page.
        if (_inCabinet)
            await _view.ShowCabinetPageAsync("/fincore");   // Главное в кабинете — внутренняя навигация, без перезагрузки
        else if (_app.AccountRefresh.Length > 0)
            await _view.ShowCabinetAsync("/fincore");       // вошедший: кнопка «Домой» открывает его кабинет
        else
            await _view.ShowLandingAsync();
    }

    // ---------------- плашка настроек ----------------

    private void ToggleMenu()
    {
        if (_menu is { Visible: true }) { _menu.Close(); return; }
        // Кнопка настроек закрывает открытое меню первой: клик по ней уводит фокус с
        // плашки, и плашка закрывается своим собственным кликом «снаружи» — без этой
        // отметки следующий клик считал бы её закрытой и открывал заново.
        if ((DateTime.UtcNow - _menuClosedAt).TotalMilliseconds < 300) return;
        // A fresh menu is built each time so the account line and items reflect the current
        // sign-in state and colours.
        _menu?.Dispose();
        bool signedIn = _app.AccountRefresh.Length > 0;
        ShellMenu m = new(_btn, _ink, _muted, _line, _btnHover);
        if (signedIn && _app.AccountEmail.Length > 0)
        { m.AddNote(_app.AccountEmail); m.AddSeparator(); }
        m.Add(L.T("connect"), PillIcon.Plug, () => OpenSettings(true));
        m.Add(L.T("bridge"), PillIcon.Options, () => OpenSettings(false));
        m.AddSeparator();
        // Browser, sign-out and the email line appear only with a stored refresh token.
        if (signedIn) m.Add(L.T("browser"), PillIcon.Browser, () => OpenInBrowserAsync());
        m.Add(L.T("reload"), PillIcon.Reconnect, () => _view.HardReloadAsync());
        if (_showHome) m.Add(L.T("home"), PillIcon.Home, () => _view.ShowLandingAsync());
        if (signedIn)
        {
            m.AddSeparator();
            m.Add(L.T("signOut"), PillIcon.Exit, SignOut);
        }
        m.AddSeparator();
        m.AddNote(L.T("version", Program.AppVersion));
        // The close time is recorded for the 300 ms guard in ToggleMenu.
        m.Closed += (_, _) => { _bar.Settings.Open = false; _menuClosedAt = DateTime.UtcNow; };
        _menu = m;
        _bar.Settings.Open = true;
        m.Show(_bar.Settings, new Point(_bar.Settings.Width, _bar.Settings.Height + Ui.S(6)),
               ToolStripDropDownDirection.BelowLeft);
    }

    /// <summary>Для автоснимка документации: попросить плашку открыться или закрыться.</summary>
    internal void SetMenuForShot(bool open)
    {
        if (open)
        {
            // Для снимка защита от двойного открытия не нужна.
            _menuClosedAt = DateTime.MinValue;
            if (_menu is not { Visible: true }) ToggleMenu();
        }
        else
        {
            _menu?.Close();
        }
    }

    /// <summary>Для автоснимка: навести указатель на кнопку — либо снять подсветку.</summary>
    internal void HoverForShot(WinButton.Kind? kind)
    {
        _bar.Min.Hover = kind == WinButton.Kind.Minimize;
        _bar.Max.Hover = kind == WinButton.Kind.Maximize;
        _bar.Close.Hover = kind == WinButton.Kind.Close;
    }
    /// <summary>Для автоснимка: состояние навигации и подсветка её кнопок.</summary>
    internal void SetNavForShot(bool back, bool forward, NavButton.Kind? hover)
    {
        _bar.Back.Enabled = back;
        _bar.Forward.Enabled = forward;
        _bar.Back.Hover = hover == NavButton.Kind.Back;
        _bar.Forward.Hover = hover == NavButton.Kind.Forward;
        _bar.Home.Hover = hover == NavButton.Kind.Home;
    }
    /// <summary>Экранные координаты кнопки навигации — для показа всплывающей подсказки.</summary>
    internal Point NavCenterForShot(NavButton.Kind kind)
    {
        var b = kind switch { NavButton.Kind.Back => _bar.Back, NavButton.Kind.Forward => _bar.Forward, _ => _bar.Home };
        return b.PointToScreen(new Point(b.Width / 2, b.Height / 2));
    }

    /// <summary>Для автоснимка: оболочку одной страницы окрасить как другую — снимок
    /// полей рамки и заголовка под тот же макет, что редактировали руками.</summary>
    internal void ApplyChromeForShot(Color pageBg)
    {
        // Resetting the last colour forces a repaint even when the same background is passed
        // again.
        _lastBg = Color.Empty;          // обойти защиту «цвет без изменений»: для снимка надо именно перекрасить
        ApplyChrome(pageBg);
    }

    /// <summary>Для автоснимка кабинета: зафиксировать язык, чтобы страница
    /// его принимала, а не переключала обратно — снимок надо делать именно
    /// на этом языке, тем же путём, что у живого приложения.</summary>
    internal void SetLanguageForShot(string code)
    {
        // Locking happens before the switch so that the page's own language report cannot override
        // it.
        _langLocked = true;          // иначе страница его перебьёт
        L.Set(code);
    }

    private async Task StartAsync()
    {
        SyncLoginButton();
        // With no refresh token the landing page is shown with the not-signed-in hint; otherwise
        // the cabinet opens directly.
        if (_app.AccountRefresh.Length == 0) { await _view.ShowLandingAsync(); SetStatus(L.T("notSignedIn")); }
        else await _view.ShowCabinetAsync("/fincore");
    }

    /// <summary>Кнопка «Войти…» видна, пока вход не выполнен.</summary>
    private void SyncLoginButton()
    {
        _bar.Login.Visible = _app.AccountRefresh.Length == 0;
        _bar.PerformLayout();
    }

    /// <summary>Страница, на которой сейчас стоит кабинет, — чтобы «в браузере» открывал то же, а не из «Главного».</summary>
    private string _pagePath = "/fincore";
    private string _pageClient = "";

    private bool _showHome;

    /// <summary>Кабинет говорит, какой путь открыт: по нему решаем, показывать ли «Домой», и запоминаем
    /// страницу для «Открыть в браузере». Выход из кабинета — ровно то, что делает сайт по кнопке «Выйти».</summary>
    private void OnPageUrl(string url)
    {
        string path = "";
        // An unparsable URL is used as-is as the path, so the prefix checks below still run.
        try { path = new Uri(url).AbsolutePath; } catch { path = url; }
        // Only cabinet paths are remembered, so opening in a browser after leaving the cabinet
        // reopens the last cabinet page.
        if (path.StartsWith("/fincore", StringComparison.OrdinalIgnoreCase)) _pagePath = path;
        // Кабинет сам показывает напоминание о входе — лишняя подсказка в статус-баре не нужна.
        bool offCabinet = path.StartsWith("/login", StringComparison.OrdinalIgnoreCase) ||
                          path.StartsWith("/logout", StringComparison.OrdinalIgnoreCase);
        bool inCabinet = path.StartsWith("/fincore", StringComparison.OrdinalIgnoreCase);
        _inCabinet = inCabinet;
        // A login or logout path while a token is stored means the site signed out; the app clears
        // its account to match, but does not navigate home, since the landing page is part of the
        // site too.
        if (offCabinet && _app.AccountRefresh.Length > 0)
        {
            // Вышли с сайта (перешли на /login, нажав «Выйти» в шапке). «Домой» при этом делать нельзя:
            // лэндинг — тоже сайт, был бы второй выход.
            _app.AccountEmail = ""; _app.AccountRefresh = "";
            try { _app.Save(); } catch { }
            SyncLoginButton();
            _settings.OnAccountChanged();
            _view.MarkSignedOut();
            SetStatus(L.T("signedOutSite"));
        }
        // Home is offered only outside the cabinet and off the site root; "/" trims to empty and
        // hides it.
        _showHome = !inCabinet && path.Trim('/').Length > 0;
    }

    /// <summary>Истёкла сессия — спросить заново (на месте, без выхода из кабинета) и снова открыть кабинет.</summary>
    internal void ShowLoginForRelogin()
    {
        _app.AccountEmail = ""; _app.AccountRefresh = "";
        try { _app.Save(); } catch { }
        SyncLoginButton();
        _settings.OnAccountChanged();
        _view.MarkSignedOut();
        // The window may be hidden in the tray or minimised, so it is restored before the login
        // overlay is shown.
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        SetStatus(L.T("sessionLost"));
        ShowLogin();
    }

    /// <summary>Окно входа поверх кабинета.</summary>
    private void ShowLogin()
    {
        // An existing overlay is reused and only refocused, so repeated prompts never stack.
        if (_overlay is { IsDisposed: false }) { _overlay.FocusEmail(); return; }
        _overlay = Ui.Fit(new LoginOverlay(_app) { Dock = DockStyle.Fill }, this);
        _overlay.Done += LoginDone;
        _overlay.Register += async () => { CloseOverlay(); await _view.ShowRegisterAsync(); };
        Controls.Add(Ui.Fit(_overlay, this));
        _overlay.BringToFront();
        _overlay.FocusEmail();
    }

    /// <summary>Конец входа — в карточке или в окне настроек.</summary>
    internal async void LoginDone(bool ok)
    {
        // The overlay closes first in both outcomes; the cabinet opens only on a successful
        // sign-in.
        CloseOverlay(); SyncLoginButton(); _settings.OnAccountChanged(); if (ok) await _view.ShowCabinetAsync("/fincore");
    }

    private void CloseOverlay()
    {
        // Safe to call twice: the field is nulled after the control is removed and disposed.
        if (_overlay is null) return;
        Controls.Remove(_overlay);
        _overlay.Dispose();
        _overlay = null;
    }

    /// <summary>Выйти из аккаунта — как «Выйти» на сайте: сессия кабинета стирается целиком
    /// и окно возвращается на главную. Спрашиваем подтверждение — без него
    /// легко вылететь случайно.</summary>
    private void SignOut()
    {
        if (MessageBox.Show(this, L.T("signOutAsk"), L.T("title"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _app.AccountEmail = ""; _app.AccountRefresh = "";
        try { _app.Save(); } catch { }
        SyncLoginButton();
        _settings.OnAccountChanged();
        // The call is not awaited, so the status below is set while the page is still navigating.
        _view.SignOutToLandingAsync();
        SetStatus(L.T("signedOut"));
    }

    private async Task OpenInBrowserAsync()
    {
        string path = _pagePath.Length > 0 ? _pagePath : "/fincore";
        // The client id is appended to the query only when the page reported one.
        if (_pageClient.Length > 0) path += "?client=" + _pageClient;
        string failure = await _view.OpenInBrowserAsync(path);
        if (failure.Length > 0)
            MessageBox.Show(this, failure, L.T("browser"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void OpenSettings(bool addBase)
    {
        _settings.ShowSettings(this);
        if (addBase) _settings.StartAddBase(null, null);
    }

    // Крестик сворачивает в трей: подключение может требоваться постоянно, в дневном
    // использовании искать окно незачем. Полностью закрыть – через меню трея.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close while the app is not really exiting is turned into hiding; closes by
        // the system or through the tray exit go through.
        if (e.CloseReason == CloseReason.UserClosing && !_settings.ReallyExiting)
        {
            e.Cancel = true;
            Hide();          // окно вернётся в тот же размер – трей только прячет, не «разворачивает»
        }
        else base.OnFormClosing(e);
    }
}
