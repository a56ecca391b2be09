/*
 * Checks the smaller rules under the jobs: the opacity slider's ranges, how blocked names are
 * normalized and matched, adding a name from typed input, and text lookup with its fallbacks.
 * Slider input comes from calling the protected Control handlers through reflection, and JobTests
 * uses these same helpers. Text lookup runs in fresh application domains, and values pass in and
 * out through named data slots.
 */
using System.Globalization;
using System.Reflection;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
[Collection("program")]
public sealed class RuleTests(RunningProgram program)
{
    internal static void Press(OpacitySlider slider, Keys key) => Raise(slider, "OnKeyDown", new KeyEventArgs(key));

    internal static void Drag(OpacitySlider slider, int x) =>
        Raise(slider, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, slider.Height / 2, 0));

    /// <summary>
    /// OnKeyDown and OnMouseDown are protected on Control, so reflection calls them the way a real
    /// key or click would reach the slider.
    /// </summary>
    private static void Raise(Control control, string name, EventArgs e) =>
        typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [e]);

    [Fact]
    public void OpacitySliderKeepsKeysAndMouseWithinItsRange()
    {
        var slider = new OpacitySlider { Width = 128 };
        int changes = 0;
        slider.ValueChanged += (_, _) => changes++;

        slider.Value = 300;
        slider.Value = 999;
        // 300 is clamped to 255, and 999 clamps to the same 255, so only one change is raised.
        Assert.Equal((255, 1), (slider.Value, changes));

        Press(slider, Keys.Right);
        Assert.Equal(255, slider.Value);
        Press(slider, Keys.PageDown);
        Press(slider, Keys.Left);
        // At 255, Right cannot go higher. PageDown then lowers the value by 10 to 245, and Left
        // lowers it by 1 to 244.
        Assert.Equal(244, slider.Value);
        Press(slider, Keys.Home);
        Press(slider, Keys.PageDown);
        // Home goes to the minimum of 80, and PageDown stays clamped at 80.
        Assert.Equal(80, slider.Value);

        // The track runs from x = 8 to 120; at its middle 80 + 87.5 rounds to the even 168.
        Drag(slider, 64);
        Assert.Equal(168, slider.Value);
        Drag(slider, -40);
        Assert.Equal(80, slider.Value);

        slider.Minimum = 200;
        slider.Maximum = 150;
        // A maximum set below the minimum is raised to the minimum, and the value follows into the
        // new range.
        Assert.Equal((200, 200), (slider.Maximum, slider.Value));
    }

    [Fact]
    public void BlockedProcessesAreTrimmedMergedIgnoringCaseAndSorted()
    {
        var normalized = TrayController.NormalizeBlockedProcesses(
        [
            new() { Name = "Foo", IsBlocked = false },
            new() { Name = " foo ", IsBlocked = true },
            new() { Name = "  " },
            new() { Name = "bar", IsBlocked = false },
        ]);

        // The blank name is dropped. The two spellings of foo merge into one entry that keeps the
        // first spelling, Foo, and is blocked. The result puts bar before Foo.
        Assert.Equal([("bar", false), ("Foo", true)], normalized.Select(item => (item.Name, item.IsBlocked)));
    }

    [Fact]
    public void IgnoredAreOwnWindowsGoneOwnersAndCheckedBlockedNamesWithoutExtension()
    {
        using var window = new OtherWindow();
        var gone = new OtherWindow();
        gone.Dispose();
        var settings = SettingsManager.CurrentAppSettings;

        bool IgnoredWhenBlocked(string name, bool isBlocked) => program.OnUi(() =>
        {
            settings.BlockedProcesses = [new() { Name = name, IsBlocked = isBlocked }];
            try
            {
                return Rules.ShouldIgnore(window.Handle);
            }
            finally
            {
                settings.BlockedProcesses = null;
            }
        });

        Assert.True(program.OnUi(() => Rules.ShouldIgnore(program.Form.Handle)));
        Assert.True(program.OnUi(() => Rules.ShouldIgnore(gone.Handle)));
        Assert.False(program.OnUi(() => Rules.ShouldIgnore(window.Handle)));
        Assert.True(IgnoredWhenBlocked("XMessage", true));
        Assert.False(IgnoredWhenBlocked("xmessage", false));
        // Names match ignoring case, but an entry that has an extension does not match the bare
        // process name.
        Assert.False(IgnoredWhenBlocked("xmessage.exe", true));
    }

    [Fact]
    public void AddTakesTheBareNameAndTreatsBlankInputAsCancel()
    {
        var before = program.BlockedNames();

        string[] Add(string input)
        {
            program.AddBlocked(input);
            return program.BlockedNames();
        }

        try
        {
            Assert.Equal(before, Add("   "));
            // A quoted extension on its own leaves an empty name, which counts as cancel.
            Assert.Equal(before, Add("\".exe\""));
            Assert.Contains("tool", Add(" /opt/bin/tool.exe "));
            // The same name in another case and in quotes merges with tool instead of adding a
            // second entry.
            Assert.Single(Add("'TOOL'"), name => name.Equals("tool", StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            // Reset brings back the default list, so later tests see what they started with.
            program.OnUi(program.Blocked("Reset to defaults").PerformClick);
        }
    }

    [Fact]
    public void TextsFallBackToEnglishThenToTheKeyAndFollowTheSystemLanguage()
    {
        string file = Path.Combine(LocalizationPaths.Folder, "xx.json");
        File.WriteAllText(file, "{ \"Enabled\": \"X\" }");
        try
        {
            // Enabled comes from xx.json, Exit falls back to English, and an unknown key returns
            // itself.
            Assert.Equal(["X", "Exit", "NoSuchKey"], TextsAtStart("xx", "", "Enabled", "Exit", "NoSuchKey"));
        }
        finally
        {
            File.Delete(file);
        }

        Assert.Equal(["Aktiviert"], TextsAtStart(null, "de-DE", "Enabled"));
        // With no language set, the system culture chooses: de-DE gets its German text and fr-FR
        // gets the English one.
        Assert.Equal(["Enabled"], TextsAtStart(null, "fr-FR", "Enabled"));
    }

    /// <summary>
    /// A fresh application domain stands for a fresh start, since the texts are read once a start.
    /// </summary>
    private static string[] TextsAtStart(string? language, string culture, params string[] keys)
    {
        // The new domain copies this domain's setup, so it loads the same program and test
        // assemblies.
        var domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.SetData("language", language);
            domain.SetData("culture", culture);
            domain.SetData("keys", keys);
            // DoCallBack runs the static ReadTexts inside the new domain, and values cross only
            // through SetData and GetData.
            domain.DoCallBack(ReadTexts);
            return (string[])domain.GetData("texts");
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    private static void ReadTexts()
    {
        var domain = AppDomain.CurrentDomain;
        // An empty culture leaves the domain's UI culture as it is.
        if (domain.GetData("culture") is string { Length: > 0 } culture)
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
        }

        SettingsManager.CurrentAppSettings.Language = (string?)domain.GetData("language");
        domain.SetData("texts", ((string[])domain.GetData("keys")).Select(key => LocalizationManager.Get(key)).ToArray());
    }
}
