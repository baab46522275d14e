using System.Reflection;
using System.Text;

namespace Tunnel.Tests;

/// <summary>Учётная запись: вход в карточке и в окне настроек, вход через сайт, обновление и потеря сессии, выход.</summary>
public class AccountTests
{
    private static readonly HttpClient Http = new();

    // Сетевые вызовы — в пуле потоков: поток теста держит окна.
    private static T Run<T>(Func<Task<T>> call) => Task.Run(call).Result;

    private static ShellForm Open(AppConfig app, out MainForm main)
    {
        // Program.Start gives both windows. The test owns them and disposes both.
        var shell = Program.Start(app, out main);
        shell.Show();
        return shell;
    }

    /// <summary>config.json, уже вошедший в учётную запись стенда.</summary>
    private static AppConfig SignedIn()
    {
        var app = TestEnv.CabinetConfig();
        var s = Run(() => AccountAuth.SignInAsync(app, TestEnv.Email, TestEnv.Password)).session!;
        app.AccountEmail = s.Email; app.AccountRefresh = s.RefreshToken;
        app.Save();
        return AppConfig.Load();
    }

    // OnClick у HeadButton защищён — нажатие как от мыши.
    private static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });

    private static HeadButton Head(ShellForm shell, string key) =>
        TestEnv.All(shell).OfType<HeadButton>().First(b => b.Text == L.T(key));

    private static PillButton Pill(Control root, string text) =>
        TestEnv.All(root).OfType<PillButton>().First(b => b.Text == text);

    /// <summary>Карточка входа, открытая кнопкой «Войти» в заголовке.</summary>
    private static LoginOverlay Card(ShellForm shell)
    {
        Click(Head(shell, "signIn"));
        return TestEnv.All(shell).OfType<LoginOverlay>().Single();
    }

    private static void Fill(LoginOverlay card, string email, string password)
    {
        // Relies on field order: the first RoundField is the email, the second the password.
        var f = TestEnv.All(card).OfType<RoundField>().ToList();
        f[0].Box.Text = email; f[1].Box.Text = password;
    }

    private static bool Shows(Control root, string text) =>
        TestEnv.All(root).OfType<Label>().Any(l => l.Visible && l.Text.StartsWith(text));

    private static bool InCabinet(ShellForm shell) =>
        TestEnv.PageOf(shell).StartsWith(TestEnv.Cabinet + "/fincore?token_hash=");

    private static ShellMenu Menu(ShellForm shell)
    {
        Click(Head(shell, "settings"));
        // The menu is read only after the settings button has been clicked, because that click is
        // what opens it.
        return (ShellMenu)typeof(ShellForm).GetField("_menu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(shell)!;
    }

    [Fact]
    public void PasswordSignInClosesCardAndKeepsOnlyRefreshToken()
    {
        var shell = Open(TestEnv.CabinetConfig(), out var main);
        using (main) using (shell)
        {
            var card = Card(shell);
            Fill(card, TestEnv.Email, TestEnv.Password);
            Pill(card, "Войти").PerformClick();
            Assert.True(TestEnv.Pump(() => card.IsDisposed && InCabinet(shell)));
            Assert.False(Head(shell, "signIn").Visible);
            Assert.Equal(TestEnv.Email, Menu(shell).Items[0].Text);
            Assert.Contains(TestEnv.All(main).OfType<Label>(), l => l.Text == TestEnv.Email);   // строка учётной записи в окне настроек
            var saved = File.ReadAllText(Path.Combine(AppConfig.Dir, "config.json"));
            // Only the refresh token may reach disk. The password must never appear in
            // config.json.
            Assert.DoesNotContain(TestEnv.Password, saved);
            Assert.Equal(TestEnv.Email, AppConfig.Load().AccountEmail);
            // The stored refresh token must still be accepted by the stand, not just be non-empty.
            Assert.NotNull(Run(() => AccountAuth.RefreshAsync(AppConfig.Current, AppConfig.Current.AccountRefresh)));
        }
    }

    [Fact]
    public void WrongPasswordShowsStandInErrorInCard()
    {
        var shell = Open(TestEnv.CabinetConfig(), out var main);
        using (main) using (shell)
        {
            var card = Card(shell);
            Fill(card, TestEnv.Email, "wrong");
            Pill(card, "Войти").PerformClick();
            Assert.True(TestEnv.Pump(() => Shows(card, "Неверная почта или пароль.")));
            Assert.False(card.IsDisposed);
            // A failed sign-in must store no refresh token.
            Assert.Equal("", AppConfig.Load().AccountRefresh);
        }
    }

    [Fact]
    public void EmptyFieldAsksForBoth()
    {
        var shell = Open(TestEnv.CabinetConfig(), out var main);
        using (main) using (shell)
        {
            var card = Card(shell);
            Fill(card, TestEnv.Email, "");
            Pill(card, "Войти").PerformClick();
            Assert.True(Shows(card, "Введите почту и пароль."));
            Assert.True(Pill(card, "Войти").Enabled);   // запроса не было
        }
    }

    [Fact]
    public void SiteSignInAfterConfirmationAtStandIn()
    {
        var shell = Open(TestEnv.CabinetConfig(), out var main);
        // Браузера здесь нет: xdg-open берёт из BROWSER команду, которая записывает адрес страницы.
        string opened = Path.Combine(AppConfig.Dir, "opened.txt"), browser = Path.Combine(AppConfig.Dir, "browser.sh");
        File.WriteAllText(browser, "echo \"$1\" >> '" + opened + "'\n");
        // `BROWSER` is process-wide, so the finally clears it to keep it from leaking into other
        // tests.
        Environment.SetEnvironmentVariable("BROWSER", "sh " + browser);
        using (main) using (shell)
        try
        {
            var card = Card(shell);
            Pill(card, "Войти через сайт").PerformClick();
            Assert.True(TestEnv.Pump(() => Shows(card, "В браузере войдите") && File.Exists(opened)));
            var page = File.ReadAllText(opened).Trim();
            Assert.StartsWith(TestEnv.Cabinet + "/dallavik/settings/app-login?k=", page);
            // Подтверждение на странице стенда — как это сделал бы человек в браузере.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            { ["k"] = page.Substring(page.IndexOf("?k=") + 3), ["email"] = TestEnv.Email, ["password"] = TestEnv.Password });
            Assert.Contains("Вход подтверждён", Run(async () => await (await Http.PostAsync(page, form)).Content.ReadAsStringAsync()));
            // A longer limit than the other Pump calls, because the card only learns of the
            // confirmation made outside it.
            Assert.True(TestEnv.Pump(() => card.IsDisposed && InCabinet(shell), 15000));
            Assert.Equal(TestEnv.Email, AppConfig.Load().AccountEmail);
            Assert.NotEqual("", AppConfig.Current.AccountRefresh);
        }
        finally { Environment.SetEnvironmentVariable("BROWSER", null); }
    }

    [Fact]
    public void RestartWithSessionOpensCabinetAndRotatesToken()
    {
        var app = SignedIn();
        string old = app.AccountRefresh;
        var shell = Open(app, out var main);
        using (main) using (shell)
        {
            Assert.True(TestEnv.Pump(() => InCabinet(shell)));
            var saved = AppConfig.Load().AccountRefresh;
            // Opening with a session refreshes it. The rotated token replaces the old one in
            // config.json.
            Assert.NotEqual(old, saved);
            // The rotated token must itself be accepted.
            Assert.NotNull(Run(() => AccountAuth.RefreshAsync(app, saved)));
            Assert.Empty(TestEnv.All(shell).OfType<LoginOverlay>());
            // ⌂ внутри кабинета — страница на настроенном адресе кабинета.
            Assert.True(TestEnv.Pump(() => (bool)typeof(ShellForm).GetField("_inCabinet", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(shell)!));
            Click(TestEnv.All(shell).OfType<TitleBar>().Single().Home);
            Assert.True(TestEnv.Pump(() => TestEnv.PageOf(shell) == TestEnv.Cabinet + "/fincore"), TestEnv.PageOf(shell));
        }
    }

    [Fact]
    public void RefusedRefreshTokenAsksToSignInAgain()
    {
        var app = TestEnv.CabinetConfig();
        // A token the stand refuses. At start this must clear both email and token and bring back
        // the login card.
        app.AccountEmail = TestEnv.Email; app.AccountRefresh = "spent-token";
        app.Save();
        var shell = Open(AppConfig.Load(), out var main);
        using (main) using (shell)
        {
            Assert.True(TestEnv.Pump(() => TestEnv.All(shell).OfType<LoginOverlay>().Any()));
            Assert.True(Shows(shell, L.T("sessionLost")));
            Assert.True(Head(shell, "signIn").Visible);
            var back = AppConfig.Load();
            Assert.Equal("", back.AccountRefresh);
            Assert.Equal("", back.AccountEmail);
        }
    }

    [Fact]
    public void SignOutAsksThenClearsAccountAndShowsLanding()
    {
        var shell = Open(SignedIn(), out var main);
        using (main) using (shell)
        {
            Assert.True(TestEnv.Pump(() => InCabinet(shell)));
            var item = Menu(shell).Items.OfType<ToolStripMenuItem>().First(i => i.Text == L.T("signOut"));
            string asked = "";
            // OnForm is set up before the click because the confirmation dialog is modal and
            // blocks PerformClick until answered.
            TestEnv.OnForm<Form>(f => f.Modal, f => { asked = f.Text; f.DialogResult = DialogResult.No; });
            item.PerformClick();
            Assert.Equal(L.T("title"), asked);
            // Answering No must leave the session untouched.
            Assert.NotEqual("", AppConfig.Load().AccountRefresh);

            TestEnv.OnForm<Form>(f => f.Modal, f => f.DialogResult = DialogResult.Yes);
            item.PerformClick();
            Assert.True(TestEnv.Pump(() => TestEnv.PageOf(shell) == TestEnv.Cabinet + "/logout?to=landing"));
            Assert.Equal("", AppConfig.Load().AccountRefresh);
            Assert.Equal("", AppConfig.Current.AccountEmail);
            Assert.True(Head(shell, "signIn").Visible);
            Assert.True(Shows(shell, L.T("signedOut")));
        }
    }

    [Fact]
    public void SettingsWindowSignInThroughLoginForm()
    {
        var shell = Open(TestEnv.CabinetConfig(), out var main);
        using (main) using (shell)
        {
            main.ShowSettings(shell);
            // The handler fills and submits the modal login form opened by the click below.
            TestEnv.OnForm<Form>(f => f.Modal, f =>
            {
                var boxes = TestEnv.All(f).OfType<TextBox>().ToList();
                boxes[0].Text = TestEnv.Email; boxes[1].Text = TestEnv.Password;
                Pill(f, "Войти").PerformClick();
            });
            Pill(main, "Войти…").PerformClick();
            Assert.True(Shows(main, TestEnv.Email));
            // After sign-in the settings window shows the email in place of the sign-in button.
            Assert.False(Pill(main, "Войти…").Visible);
            Assert.NotEqual("", AppConfig.Load().AccountRefresh);
            // Главное окно заканчивает вход так же, как после карточки: кабинет, без «Войти» и подсказки.
            Assert.True(TestEnv.Pump(() => InCabinet(shell)));
            Assert.False(Head(shell, "signIn").Visible);
            Assert.False(Shows(shell, L.T("notSignedIn")));
        }
    }

    [Fact]
    public void AccessTakesOnlyRefusalAsLostSession()
    {
        var app = TestEnv.CabinetConfig();
        string Access() => Run(() => Portal.AccessAsync(app)).Error;
        const string retry = "Нет связи с сайтом — проверьте интернет и нажмите «Обновить страницу».";
        Assert.Equal("Вы не вошли в учётную запись кабинета.", Access());
        app.AccountRefresh = "spent-token";
        // Only a refusal by the stand counts as a lost session. Other failures below must give the
        // retry message instead.
        Assert.Equal(Portal.AuthLost, Access());   // 400 от стенда
        // Лимит запросов (429) — не отказ: свой маленький сервер отвечает только 429.
        using var limit = new System.Net.HttpListener();
        int port = FreePort();
        limit.Prefixes.Add($"http://127.0.0.1:{port}/");
        limit.Start();
        // Answers exactly one request. After Stop the same address refuses connections, and that
        // must read the same as the 429.
        _ = Task.Run(() => { var c = limit.GetContext(); c.Response.StatusCode = 429; c.Response.Close(); });
        app.SupabaseUrl = $"http://127.0.0.1:{port}";
        Assert.Equal(retry, Access());
        limit.Stop();
        Assert.Equal(retry, Access());   // нет связи
    }

    [Fact]
    public void PortalExplainsStatuses()
    {
        var app = SignedIn();
        string access = Run(() => Portal.AccessAsync(app)).Token;
        // An unreadable access token must be reported as an outdated session.
        Assert.Equal("Сессия устарела — войдите в агент заново.", Run(() => Portal.ListBasesAsync("bad")).Error);
        Assert.Equal("Организация не найдена в вашем кабинете.", Run(() => Portal.LinkExistingAsync(access, "no-such")).Error);
        Assert.Equal("Кабинет ответил ошибкой 400.", Run(() => Portal.WebLinkAsync(access, "fincore")).Error);
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. It is released at once so the listener above
        // can bind it.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
