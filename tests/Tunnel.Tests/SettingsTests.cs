using System.Reflection;

namespace Tunnel.Tests;

/// <summary>Окно настроек: мастер добавления базы, правка и удаление баз, пароль доступа, проверка обновлений.</summary>
public class SettingsTests
{
    /// <summary>
    /// This reads a private instance field by name. A renamed field fails only at run time, with a
    /// NullReferenceException.
    /// </summary>
    private static T F<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>Ответить на окно сообщения; вернёт его текст.</summary>
    private static Func<string> AnswerBox(DialogResult answer)
    {
        // AnswerBox must be called before the click that opens the box, since it only registers a
        // handler. It returns a function because the text is filled in only when the box appears.
        // The text is gathered from every private string field of the box, joined with spaces.
        string text = "";
        TestEnv.OnForm<Form>(f => f.GetType().Name.Contains("MessageBox"), f =>
        {
            text = string.Join(" ", f.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f) as string));
            f.DialogResult = answer;
        });
        return () => text;
    }

    private static PillButton Btn(Control root, string text) =>
        TestEnv.All(root).OfType<PillButton>().First(b => b.Text == text);

    private static AppConfig SignedIn()
    {
        var app = TestEnv.CabinetConfig();
        var (s, err) = TestEnv.Wait(AccountAuth.SignInAsync(app, TestEnv.Email, TestEnv.Password));
        Assert.True(s != null, err);
        app.AccountEmail = s!.Email; app.AccountRefresh = s.RefreshToken;
        app.Save();
        return app;
    }

    private static string Sample()
    {
        var dir = Path.Combine(AppConfig.Dir, "base");
        Directory.CreateDirectory(dir);
        SampleBase.Write(dir);
        return dir;
    }

    [Fact]
    public void WizardAddsCabinetBaseAndItsTunnelConnects()
    {
        // Без await: окна теста живут в одном потоке с остальными тестами.
        var app = SignedIn();
        var folder = Sample();
        var (access, refresh, _) = TestEnv.Wait(Portal.AccessAsync(app));
        // Storing the refresh token returned by AccessAsync keeps the saved config on the latest
        // token.
        app.AccountRefresh = refresh;
        app.Save();
        var (bases, _) = TestEnv.Wait(Portal.ListBasesAsync(access));
        var org = bases.First(b => b.Code.Length > 0);
        var shell = Program.Start(app, out var main);
        using (main) using (shell)
        {
            shell.Show();
            main.ShowSettings(shell);
            string probe = "";
            TestEnv.OnForm<WizardForm>(w =>
            {
                var list = F<DarkPicker>(w, "_org");
                // Index 0 is the new-organization entry and index 1 is manual code entry, so a
                // count above 2 means at least one cabinet organization has loaded.
                Assert.True(TestEnv.Pump(() => list.Enabled && list.Items.Count > 2));
                // Новая организация, «Далее», «Назад», «Далее» — в кабинете она заводится один раз.
                list.SelectedIndex = 0;
                F<TextBox>(w, "_name").Text = "ООО «Новая»";
                // Ending on Back returns the wizard to step 1, so the later picks start from a
                // clean state. The single new organization asserted at the end shows this round
                // trip did not create it twice.
                foreach (var b in new[] { "_bNext", "_bBack", "_bNext", "_bBack" }) F<PillButton>(w, b).PerformClick();
                F<TextBox>(w, "_name").Text = "";
                // The item text must match the list format "Name · ИНН Inn" exactly, or IndexOf
                // returns -1.
                list.SelectedIndex = list.Items.IndexOf(org.Name + " · ИНН " + org.Inn);
                F<PillButton>(w, "_bNext").PerformClick();
                F<TextBox>(w, "_file").Text = folder;
                F<PillButton>(w, "_bNext").PerformClick();
                F<PillButton>(w, "_bProbe").PerformClick();
                var result = F<Label>(w, "_probeResult");
                // Either outcome ends the wait. The text is copied out and asserted after the
                // wizard closes.
                TestEnv.Pump(() => result.Text.StartsWith("Подключение успешно") || result.Text.StartsWith("Не удалось"));
                probe = result.Text;
                F<PillButton>(w, "_bNext").PerformClick();
            });
            main.StartAddBase(null, null);

            Assert.StartsWith("Подключение успешно: прямое чтение .1CD", probe);
            var b = Assert.Single(app.Bases);
            Assert.Equal(org.Code, b.ClientCode);
            Assert.True(b.DirectRead);
            Assert.Equal(BaseKind.File, b.Kind);
            Assert.Contains(org.Code, File.ReadAllText(Path.Combine(AppConfig.Dir, "config.json")));
            var runner = main.RunnerOf(b)!;
            Assert.True(TestEnv.Pump(() => runner.TunnelConnected, 30000), runner.TunnelStatus);
            Assert.Single(TestEnv.Wait(Portal.ListBasesAsync(access)).Bases, x => x.Name == "ООО «Новая»");
        }
    }

    [Fact]
    public void WizardRefusesManualCodeInWrongFormat()
    {
        var app = SignedIn();
        using var w = new WizardForm(app);
        w.Show();
        var list = F<DarkPicker>(w, "_org");
        Assert.True(TestEnv.Pump(() => list.Enabled && list.Items.Count > 2));
        // Сначала организация из кабинета (её ключ канала получен), затем «Назад».
        list.SelectedIndex = 2;
        F<PillButton>(w, "_bNext").PerformClick();
        // After Back, a manual code must not keep the channel key of the organization picked
        // before. The empty ChannelToken asserted below checks this.
        F<PillButton>(w, "_bBack").PerformClick();
        list.SelectedIndex = 1;   // «Ввести код вручную»
        F<TextBox>(w, "_code").Text = "FYAB-12";
        var text = AnswerBox(DialogResult.OK);
        F<PillButton>(w, "_bNext").PerformClick();
        Assert.Contains("FYAB-XXXX-XXXX", text());
        Assert.Equal("Шаг 1 из 3 · Организация", F<Label>(w, "_stepLabel").Text);

        // Верный код вручную — база без ключа канала прежней организации.
        F<TextBox>(w, "_code").Text = "FYAB-TEST-0001";
        F<PillButton>(w, "_bNext").PerformClick();
        F<TextBox>(w, "_file").Text = AppConfig.Dir;
        F<PillButton>(w, "_bNext").PerformClick();
        F<SwitchBox>(w, "_skipProbe").Checked = true;
        F<PillButton>(w, "_bNext").PerformClick();
        // A code that keeps the FYAB-XXXX-XXXX shape passes. The skipped probe lets the wizard
        // finish without connecting.
        Assert.Equal(("FYAB-TEST-0001", ""), (w.Result!.ClientCode, w.Result.ChannelToken));
    }

    [Fact]
    public void OptionsListEditRemoveBases()
    {
        TestEnv.NewDir();
        var app = AppConfig.Load();
        app.Bases.Add(new BridgeConfig { ClientCode = "FYAB-AAAA-0001", BaseName = "Первая", DirectRead = true });
        app.Bases.Add(new BridgeConfig { ClientCode = "FYAB-BBBB-0002", BaseName = "Вторая", DirectRead = true });
        app.Save();
        var shell = Program.Start(app, out var main);
        using (main) using (shell)
        {
            main.ShowSettings(shell);
            var oldCfg = app.Bases[0];

            TestEnv.OnForm<OptionsForm>(o =>
            {
                Assert.Contains(TestEnv.All(o).OfType<Label>(), l => l.Text == "FYAB-BBBB-0002");
                F<TextBox>(o, "_interval").Text = "2";
                Btn(o, "Сохранить").PerformClick();
            });
            Btn(main, "Параметры…").PerformClick();
            // The interval is in milliseconds, so 2 hours gives 2 × 3,600,000 = 7,200,000.
            Assert.Equal(2 * 3600_000, F<System.Windows.Forms.Timer>(main, "_autoUpdate").Interval);   // идущий таймер

            // Код другой базы (регистр не важен) — отказ с сообщением, как в окне параметров.
            F<ListBox>(main, "_bases").SelectedIndex = 0;
            TestEnv.OnForm<SettingsForm>(s =>
            {
                // The other base's code is typed in lower case, so the duplicate check must ignore
                // case.
                TestEnv.All(s).OfType<TextBox>().First(t => t.Text == "FYAB-AAAA-0001").Text = "fyab-bbbb-0002";
                Btn(s, "Сохранить").PerformClick();
            });
            var refused = AnswerBox(DialogResult.OK);
            Btn(main, "Изменить…").PerformClick();
            Assert.Contains("Код клиента «fyab-bbbb-0002» уже используется другой базой.", refused());
            // A refused edit leaves the original object in the list.
            Assert.Same(oldCfg, app.Bases[0]);

            TestEnv.OnForm<SettingsForm>(s =>
            {
                TestEnv.All(s).OfType<TextBox>().First(t => t.Text == "Первая").Text = "Новое имя";
                Btn(s, "Сохранить").PerformClick();
            });
            Btn(main, "Изменить…").PerformClick();
            Assert.Equal("Новое имя", app.Bases[0].BaseName);
            Assert.Contains("Новое имя", File.ReadAllText(Path.Combine(AppConfig.Dir, "config.json")));
            // Saving an edit replaces the config object. The old object has no runner any more and
            // the new one has one.
            Assert.Null(main.RunnerOf(oldCfg));   // изменённая база — тоннель перезапущен
            Assert.NotNull(main.RunnerOf(app.Bases[0]));

            var second = app.Bases[1];
            F<ListBox>(main, "_bases").SelectedIndex = 1;
            AnswerBox(DialogResult.Yes);
            Btn(main, "Удалить").PerformClick();
            Assert.DoesNotContain(second, app.Bases);
            Assert.Null(main.RunnerOf(second));
            Assert.DoesNotContain("FYAB-BBBB-0002", File.ReadAllText(Path.Combine(AppConfig.Dir, "config.json")));
        }

        // Правка в окне всех баз доходит до инлайн-строки той же базы.
        for (int i = 0; i < 5; i++) app.Bases.Add(new BridgeConfig { ClientCode = "FYAB-CCCC-000" + i, BaseName = "База " + i });
        using var o = new OptionsForm(app);
        o.Show();
        TestEnv.OnForm<FramelessForm>(f => f.Text.StartsWith("Все базы"), win =>
        {
            TestEnv.OnForm<SettingsForm>(s =>
            {
                TestEnv.All(s).OfType<TextBox>().First(t => t.Text == "Новое имя").Text = "Из окна всех баз";
                Btn(s, "Сохранить").PerformClick();
            });
            Btn(win, "Изменить…").PerformClick();
            win.Close();
        });
        Btn(o, "Показать все базы (6)").PerformClick();
        Assert.Contains(TestEnv.All(o).OfType<Label>(), l => l.Text == "Из окна всех баз · файловая");
    }

    [Fact]
    public void AccessPasswordGuardsSettingsWindow()
    {
        TestEnv.NewDir();
        var app = AppConfig.Load();
        var shell = Program.Start(app, out var main);
        using (main) using (shell)
        {
            main.ShowSettings(shell);
            TestEnv.OnForm<PasswordForm>(p =>
            {
                // The same value goes into every text box, so the entry and any confirmation field
                // match.
                foreach (var t in TestEnv.All(p).OfType<TextBox>()) t.Text = "тайна";
                Btn(p, "Сохранить").PerformClick();
            });
            Btn(main, "Пароль доступа…").PerformClick();
            var saved = File.ReadAllText(Path.Combine(AppConfig.Dir, "config.json"));
            Assert.NotEqual("", app.AccessPasswordHash);
            Assert.DoesNotContain("тайна", saved);
            // Hiding first means Visible after ShowSettings reflects only whether the password was
            // accepted.
            main.Hide();

            // Неверный пароль — окно не открывается.
            TestEnv.OnForm<PasswordForm>(p =>
            {
                TestEnv.All(p).OfType<TextBox>().First().Text = "не та";
                AnswerBox(DialogResult.OK);
                Btn(p, "Войти").PerformClick();
            });
            main.ShowSettings(shell);
            Assert.False(main.Visible);

            TestEnv.OnForm<PasswordForm>(p =>
            {
                TestEnv.All(p).OfType<TextBox>().First().Text = "тайна";
                Btn(p, "Войти").PerformClick();
            });
            main.ShowSettings(shell);
            Assert.True(main.Visible);

            // Пустой пароль снимает защиту.
            TestEnv.OnForm<PasswordForm>(p => Btn(p, "Сохранить").PerformClick());
            Btn(main, "Пароль доступа…").PerformClick();
            Assert.Equal("", app.AccessPasswordHash);
        }
    }

    [Fact]
    public void ManifestCheckTellsNewerFromCurrent()
    {
        var app = TestEnv.CabinetConfig();
        using var o = new OptionsForm(app);
        o.Show();
        F<TextBox>(o, "_updUrl").Text = TestEnv.Cabinet + "/update/manifest.json";
        Btn(o, "Проверить сейчас").PerformClick();
        var result = F<Label>(o, "_checkResult");
        Assert.True(TestEnv.Pump(() => result.Text != "Проверяю…"));
        Assert.Equal($"Доступна версия 9.9.9 (текущая {Program.AppVersion}).", result.Text);

        // With the current version in the query, the manifest must not be reported as newer.
        app.Update.Url = TestEnv.Cabinet + "/update/manifest.json?version=" + Program.AppVersion;
        // После окна в потоке свой контекст WinForms: ждём с прокачкой сообщений.
        var same = TestEnv.Wait(Updater.QueryAsync(app));
        Assert.Null(same.Error);
        Assert.False(same.Newer);
        // A missing manifest must come back as an error, not as "no update".
        app.Update.Url = TestEnv.Cabinet + "/nothing.json";
        Assert.NotNull(TestEnv.Wait(Updater.QueryAsync(app)).Error);
    }

    [Fact]
    public void FoundUpdateDownloadsHandsOnAndExits()
    {
        // Агент целиком, отдельным процессом: под Mono его папка данных — $XDG_CONFIG_HOME/Tunnel.
        var home = TestEnv.NewDir();
        // This points the test at the same data folder the child process uses, so the test can
        // read the files it writes.
        AppConfig.Dir = Path.Combine(home, "Tunnel");
        var app = AppConfig.Load();
        app.Update.Url = TestEnv.Cabinet + "/update/manifest.json";   // 9.9.9 — новее
        app.Save();
        string opened = Path.Combine(home, "opened.txt"), browser = Path.Combine(home, "browser.sh");
        // This fake browser appends its first argument to opened.txt, which records the path the
        // agent asked to open.
        File.WriteAllText(browser, "echo \"$1\" >> '" + opened + "'\n");
        var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"") { UseShellExecute = false };
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
        psi.EnvironmentVariables["BROWSER"] = "sh " + browser;
        using var p = System.Diagnostics.Process.Start(psi)!;
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
        var file = Path.Combine(AppConfig.Dir, "update", "Tunnel-9.9.9.zip");
        Assert.True(File.Exists(file));
        // The script runs in its own process and may write after the agent has exited, so the test
        // waits for the file.
        Assert.True(TestEnv.Pump(() => File.Exists(opened)));
        Assert.Equal(file, File.ReadAllText(opened).Trim());
    }
}
