namespace Tunnel.Tests;

public class StartTests
{
    /// <summary>
    /// Showing the shell starts its page load and status updates, which the tests then wait for.
    /// </summary>
    private static ShellForm Open(AppConfig app, out MainForm main)
    {
        var shell = Program.Start(app, out main);
        shell.Show();
        return shell;
    }

    [Fact]
    public void SignedOutStartShowsLandingWithHint()
    {
        // A fresh data directory with no config.json, so Load starts from defaults.
        TestEnv.NewDir();
        var shell = Open(AppConfig.Load(), out var main);
        using (main) using (shell)
        {
            Assert.True(TestEnv.Pump(() => TestEnv.PageOf(shell) == "https://cabinet.example/"));
            var status = TestEnv.All(shell).OfType<Label>().First(l => l.Dock == DockStyle.Bottom);
            Assert.Equal(L.T("notSignedIn"), status.Text);
            Assert.True(status.Visible);
        }
    }

    [Fact]
    public void CloseHidesToTrayAndTrayExitEnds()
    {
        TestEnv.NewDir();
        var shell = Open(AppConfig.Load(), out var main);
        using (main) using (shell)
        {
            // Close only hides the window. The shell stays undisposed until ExitApp.
            shell.Close();
            Assert.False(shell.IsDisposed);
            Assert.False(shell.Visible);
            main.ExitApp();
            Assert.True(main.ReallyExiting);
            Assert.True(shell.IsDisposed);
        }
    }

    [Fact]
    public void ConfigRoundTripAndMissingFile()
    {
        var dir = TestEnv.NewDir();
        var app = AppConfig.Load();
        Assert.Empty(app.Bases);
        Assert.Equal("https://portal.example", app.PortalUrl);
        app.AccountEmail = "a@b.c";
        app.Bases.Add(new BridgeConfig { ClientCode = "FYAB-AB12-CD34", Kind = BaseKind.Sql, DirectRead = true });
        app.Update.IntervalHours = 12;
        app.Save();
        Assert.True(File.Exists(Path.Combine(dir, "config.json")));
        var back = AppConfig.Load();
        Assert.Equal("a@b.c", back.AccountEmail);
        Assert.Equal(BaseKind.Sql, back.Bases.Single().Kind);
        Assert.True(back.Bases[0].DirectRead);
        Assert.Equal(12, back.Update.IntervalHours);
        // Load also replaces AppConfig.Current with the instance it returns.
        Assert.Same(back, AppConfig.Current);
    }

    [Fact]
    public void ReaderFactoryRoutesByKind()
    {
        // Null routes to COM, and UseCom wins over DirectRead. A file base needs DirectRead for
        // the direct reader; an SQL base needs a server and a base for the SQL reader.
        Assert.IsType<ComOneCReader>(OneCReaderFactory.Create(null));
        Assert.IsType<ComOneCReader>(OneCReaderFactory.Create(new BridgeConfig { Kind = BaseKind.File, UseCom = true, DirectRead = true }));
        Assert.IsType<DirectOneCReader>(OneCReaderFactory.Create(new BridgeConfig { Kind = BaseKind.File, DirectRead = true }));
        Assert.IsType<ComOneCReader>(OneCReaderFactory.Create(new BridgeConfig { Kind = BaseKind.File }));
        Assert.IsType<SqlOneCReader>(OneCReaderFactory.Create(new BridgeConfig { Kind = BaseKind.Sql, SqlServer = "h", SqlBase = "b" }));
        Assert.IsType<ComOneCReader>(OneCReaderFactory.Create(new BridgeConfig { Kind = BaseKind.Sql, UseCom = true }));
    }
}
