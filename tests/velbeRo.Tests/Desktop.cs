using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The X side of the tests: other processes' windows, and the opacity the program gives them.
/// </summary>
internal static class X
{
    public static uint Alpha(byte alpha) => alpha * 0x01010101u;

    public static Process Start(string file, string arguments, string? display = null, string? configFolder = null)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        if (display is not null)
        {
            start.EnvironmentVariables["DISPLAY"] = display;
        }

        if (configFolder is not null)
        {
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = configFolder;
        }

        return Process.Start(start)!;
    }

    public static string Run(string file, string arguments, string? display = null)
    {
        using var process = Start(file, arguments, display);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    public static uint? Opacity(string window, string? display = null)
    {
        string output = Run("xprop", $"-id {window} _NET_WM_WINDOW_OPACITY", display);
        int equals = output.IndexOf('=');
        return equals < 0 ? null : uint.Parse(output.Substring(equals + 1).Trim());
    }

    public static void WaitUntil(Func<bool> condition, int milliseconds = 3000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out");
            Thread.Sleep(100);
        }
    }

    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
}

/// <summary>
/// An xmessage window: a window of another process.
/// </summary>
internal sealed class OtherWindow : IDisposable
{
    private readonly Process _process;
    private readonly string? _display;

    public OtherWindow(string? display = null)
    {
        string title = "w" + Guid.NewGuid().ToString("N");
        _display = display;
        _process = X.Start("xmessage", $"-title {title} {title}", display);
        Id = X.Run("xdotool", $"search --sync --onlyvisible --name ^{title}$", display);
    }

    public string Id { get; }

    public nint Handle => (nint)long.Parse(Id);

    public uint? Opacity => X.Opacity(Id, _display);

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}

/// <summary>
/// The program itself, started through its entry point on a thread of its own, with its settings in a
/// fresh folder. Its hidden main form runs the message loop, so the tracker ticks as it does alone.
/// </summary>
public sealed class RunningProgram : IDisposable
{
    private static readonly string _configFolder = X.NewFolder();

    public RunningProgram()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configFolder);
        var thread = new Thread(() => typeof(TrayController).Assembly.EntryPoint!.Invoke(null, null))
        {
            IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The main form is listed once Application.Run shows it, after TrayController.Init.
        X.WaitUntil(() => Tray?.ContextMenuStrip is not null && Application.OpenForms.OfType<velbeRo.MainForm>().Any(), 10000);
        Form = Application.OpenForms.OfType<velbeRo.MainForm>().Single();
    }

    public velbeRo.MainForm Form { get; }

    public static NotifyIcon? Tray =>
        (NotifyIcon?)typeof(TrayController).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    public ContextMenuStrip Menu => Tray!.ContextMenuStrip;

    internal AppSettings Saved =>
        JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(_configFolder, "velbeRo", "config.json")))!;

    public ToolStripMenuItem Item(string text) => Menu.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text);

    private IEnumerable<ToolStripMenuItem> BlockedItems => Item("Blocked processes").DropDownItems.OfType<ToolStripMenuItem>();

    public ToolStripMenuItem Blocked(string text) => BlockedItems.Single(item => item.Text == text);

    public string[] BlockedNames() => OnUi(() => BlockedItems.Where(item => item.Tag is string).Select(item => item.Text).ToArray());

    /// <summary>
    /// Types the input into the Add dialog and presses OK.
    /// </summary>
    public void AddBlocked(string input)
    {
        ClickLater(Blocked("Add..."));
        var add = WaitForForm(form => form.Text == "Add blocked process");
        OnUi(() =>
        {
            Descendants(add).OfType<TextBox>().Single().Text = input;
            ((Button)add.AcceptButton).PerformClick();
        });
        X.WaitUntil(() => !add.Visible);
    }

    public T OnUi<T>(Func<T> function) => (T)Form.Invoke(function);

    public void OnUi(Action action) => Form.Invoke(action);

    /// <summary>
    /// Clicks on the UI thread without waiting, for items that open a modal dialog.
    /// </summary>
    public void ClickLater(ToolStripItem item) => Form.BeginInvoke(new Action(item.PerformClick));

    public static Form WaitForForm(Func<Form, bool> match)
    {
        Form? found = null;
        X.WaitUntil(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible && match(form))) is not null);
        return found!;
    }

    public static Form WaitForMessageBox() => WaitForForm(form => form.GetType().Name == "MessageBoxForm");

    /// <summary>
    /// Mono's message box keeps its text in a field of its own.
    /// </summary>
    public static string MessageText(Form box) =>
        (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);

    public static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    public void Dispose() => OnUi(Application.Exit);
}

[CollectionDefinition("program")]
public sealed class ProgramCollection : ICollectionFixture<RunningProgram>
{
}
