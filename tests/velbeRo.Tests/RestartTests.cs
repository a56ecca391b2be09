using System.Diagnostics;

/// <summary>
/// The jobs that end or restart the program run velbeRo.exe as a process of its own, on a display
/// of its own, where its hotkey is free and trayer docks its icon.
/// </summary>
public sealed class RestartTests : IDisposable
{
    private readonly string _configFolder = X.NewFolder();
    private readonly string _display;
    private readonly Process _server;
    private readonly Process _tray;

    public RestartTests()
    {
        int number = Enumerable.Range(50, 50).First(n => !File.Exists($"/tmp/.X{n}-lock"));
        _display = $":{number}";
        _server = X.Start("Xvfb", $"{_display} -screen 0 1024x768x24 -nolisten tcp");
        X.WaitUntil(() => File.Exists($"/tmp/.X11-unix/X{number}"));
        _tray = X.Start("trayer", "", _display);
    }

    private string ConfigFile => Path.Combine(_configFolder, "velbeRo", "config.json");

    private Process StartProgram() =>
        X.Start("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "velbeRo.exe")}\"", _display, _configFolder);

    /// <summary>
    /// Hovering the docked icon shows its tooltip, a window named after the tray text, whose first
    /// line names the hotkey.
    /// </summary>
    private string TrayText(string firstLine)
    {
        string text = "";
        X.WaitUntil(() =>
        {
            X.Run("xdotool", "mousemove 500 500 sleep 0.2 mousemove 13 755 sleep 1", _display);
            string window = X.Run("xdotool", $"search --name \"^velbeRo \\| {firstLine}\"", _display).Split('\n')[0];
            text = window.Length == 0 ? "" : X.Run("xdotool", $"getwindowname {window}", _display);
            return text.Length > 0;
        }, 20000);
        return text;
    }

    /// <summary>
    /// Opens the tray menu with a right click on the docked icon and walks it with keys.
    /// </summary>
    private void UseMenu(string keys)
    {
        Thread.Sleep(500);
        X.Run("xdotool", "mousemove 13 755 click 3", _display);
        Thread.Sleep(1000);
        X.Run("xdotool", $"key {keys}", _display);
    }

    [Fact]
    public void ExitSavesRestoresEveryWindowAndEnds()
    {
        using var window = new OtherWindow(_display);
        using var program = StartProgram();
        TrayText("Ctrl\\+Alt\\+T");
        X.WaitUntil(() => window.Opacity == X.Alpha(192));

        UseMenu("Up Return");

        Assert.True(program.WaitForExit(10000));
        Assert.Equal(0, program.ExitCode);
        Assert.Equal(X.Alpha(255), window.Opacity);
        Assert.True(File.Exists(ConfigFile));
    }

    [Fact]
    public void LanguageIsSavedAndTheProgramRestartsInIt()
    {
        using var program = StartProgram();
        TrayText("Ctrl\\+Alt\\+T");

        // Language, then Deutsch below System default and its separator.
        UseMenu("Up Up Up Right Down Return");
        Assert.True(program.WaitForExit(10000));
        Assert.Contains("\"Language\": \"de\"", File.ReadAllText(ConfigFile));
        Assert.StartsWith("velbeRo | Strg+Alt+T\nDeckkraft: 75%", TrayText("Strg\\+Alt\\+T"));

        // System default comes back in the system's language, English where no file fits.
        UseMenu("Up Up Up Right Return");
        X.WaitUntil(() => File.ReadAllText(ConfigFile).Contains("\"Language\": null"));
        Assert.StartsWith("velbeRo | Ctrl+Alt+T\nOpacity: 75%", TrayText("Ctrl\\+Alt\\+T"));
        UseMenu("Up Return");
    }

    [Fact]
    public void SettingsSurviveARestartAndAnUnreadableFileGivesTheDefaults()
    {
        using var window = new OtherWindow(_display);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);

        void StartAndExit(string config, string hotkey, string opacityText, byte alpha)
        {
            File.WriteAllText(ConfigFile, config);
            using var program = StartProgram();
            Assert.EndsWith(opacityText, TrayText(hotkey));
            X.WaitUntil(() => window.Opacity == X.Alpha(alpha));
            UseMenu("Up Return");
            Assert.True(program.WaitForExit(10000));
        }

        StartAndExit("{ \"Opacity\": 100, \"Language\": \"de\" }", "Strg\\+Alt\\+T", "Deckkraft: 39%", 100);
        StartAndExit("{ \"Opacity\": ", "Ctrl\\+Alt\\+T", "Opacity: 75%", 192);
    }

    public void Dispose()
    {
        _tray.Kill();
        // Ended with SIGTERM, the server removes its lock and socket.
        X.Run("kill", _server.Id.ToString());
        _server.WaitForExit();
    }
}
