namespace Tunnel.Tests;

public class UiShotsTests
{
    [Fact]
    public void ShotsModeWritesEveryStateAsPng()
    {
        var data = TestEnv.NewDir();
        var dir = Path.Combine(data, "shots");
        // Автопроверка включена, и в манифесте новая версия: снимки её не запускают.
        var app = AppConfig.Load();
        app.Update.Url = TestEnv.Cabinet + "/update/manifest.json";
        app.Save();
        // Snapshot taken before shooting, to prove the shots leave config.json untouched.
        var config = File.ReadAllText(Path.Combine(data, "config.json"));
        var files = Program.Shots(AppConfig.Load(), dir);

        Assert.True(Program.UiShotMode);
        var names = new[] { "shell-menu", "shell-hover-minimize", "shell-hover-maximize", "shell-hover-close",
            "shell-nav-back", "shell-nav-forward", "shell-nav-home",
            "shell-lang-ru", "shell-lang-uz", "shell-lang-uzc", "shell-lang-en", "shell-lang-zh", "shell-lang-ko",
            "shell-dark", "shell-light", "wizard-step1", "wizard-step2", "wizard-step3" };
        // Exact names in this exact order, one file per state.
        Assert.Equal(names.Select(n => Path.Combine(dir, n + ".png")), files);
        foreach (var f in files)
        {
            var head = File.ReadAllBytes(f).Take(8).ToArray();
            // The fixed 8-byte PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, head);
            using var img = Image.FromFile(f);
            // A minimum size rules out empty or collapsed captures.
            Assert.True(img.Width > 400 && img.Height > 300, f);
        }
        // Состояния разные: меню, свет и язык меняют картинку.
        Assert.NotEqual(File.ReadAllBytes(files[0]), File.ReadAllBytes(Path.Combine(dir, "shell-dark.png")));
        Assert.NotEqual(File.ReadAllBytes(Path.Combine(dir, "shell-dark.png")), File.ReadAllBytes(Path.Combine(dir, "shell-light.png")));
        Assert.NotEqual(File.ReadAllBytes(Path.Combine(dir, "shell-lang-ru.png")), File.ReadAllBytes(Path.Combine(dir, "shell-lang-en.png")));
        // Язык — только для снимка: config.json не записан; обновление не скачано.
        Assert.Equal(config, File.ReadAllText(Path.Combine(data, "config.json")));
        Assert.False(Directory.Exists(Path.Combine(data, "update")));
    }
}
