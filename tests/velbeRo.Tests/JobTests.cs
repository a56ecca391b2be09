/// <summary>
/// One test a job, through the program started as Program starts it, acting on windows of other
/// processes.
/// </summary>
[Collection("program")]
public sealed class JobTests(RunningProgram program)
{
    /// <summary>
    /// Drives each menu job and the hotkey through the shared running program, then checks the
    /// alpha that windows of another process end up with. Every test uses the one RunningProgram
    /// fixture from the program collection. So a test that changes opacity, Enabled, Foreground
    /// only or the blocked list puts it back, either in a finally block or with a second click.
    /// Menu and form calls go through program.OnUi, and effects that arrive on a later pass are
    /// polled with X.WaitUntil.
    /// </summary>
    [Fact]
    public void StartShowsTheTrayMenuAndMakesOtherWindowsTranslucentWithinASecond()
    {
        Assert.True(RunningProgram.Tray!.Visible);
        Assert.False(program.OnUi(() => program.Form.Visible));
        Assert.Equal(
            ["Enabled", "Foreground only", "Blocked processes", "Reset transparency", "Language", "About", "Exit"],
            program.OnUi(() => program.Menu.Items.OfType<ToolStripMenuItem>().Select(item => item.Text).ToArray()));

        using var window = new OtherWindow();
        // 192 is the opacity the program starts with, and a window opened after start must reach
        // it within 1500 ms.
        X.WaitUntil(() => window.Opacity == X.Alpha(192), 1500);
    }

    [Fact]
    public void OpacitySliderShowsThePercentSavesAndApplies()
    {
        using var window = new OtherWindow();
        // The slider is the only control hosted in the tray menu.
        var slider = program.OnUi(() => (OpacitySlider)program.Menu.Items.OfType<ToolStripControlHost>().Single().Control);
        try
        {
            // The message loop hands an arrow key to the focused slider only if the slider asks for it.
            var right = Message.Create(
                program.OnUi(() => slider.Handle), 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Right, IntPtr.Zero);
            Assert.Equal(PreProcessControlState.MessageNeeded, program.OnUi(() => slider.PreProcessControlMessage(ref right)));

            program.OnUi(() => RuleTests.Press(slider, Keys.Home));
            // Home drops the slider to its floor of 80, which shows as 80 / 255, about 31%.
            Assert.Equal("Opacity: 31%", program.OnUi(() => program.Menu.Items[0].Text));
            Assert.EndsWith("Opacity: 31%", RunningProgram.Tray!.Text);
            Assert.Equal(80, program.Saved.Opacity);
            X.WaitUntil(() => window.Opacity == X.Alpha(80));

            // A press at the slider's full width is past the end of the track, so the value goes
            // to the maximum of 255.
            program.OnUi(() => RuleTests.Drag(slider, slider.Width));
            Assert.EndsWith("Opacity: 100%", RunningProgram.Tray!.Text);
            X.WaitUntil(() => window.Opacity == X.Alpha(255));
        }
        finally
        {
            // Sets the starting 192 again, which saves and applies it as the Home press did, so
            // later tests can still expect 192.
            program.OnUi(() => slider.Value = 192);
        }
    }

    [Fact]
    public void EnabledOffRestoresEveryWindowAndOnAppliesAtOnce()
    {
        using var window = new OtherWindow();
        X.WaitUntil(() => window.Opacity == X.Alpha(192));
        var item = program.Item("Enabled");

        // Reading the opacity in the same UI call as the click shows that the restore happens
        // inside the click, not on a later pass.
        Assert.Equal(X.Alpha(255), program.OnUi(() => { item.PerformClick(); return window.Opacity; }));
        Assert.False(item.Checked);
        Assert.False(program.Saved.Enabled);

        Assert.Equal(X.Alpha(192), program.OnUi(() => { item.PerformClick(); return window.Opacity; }));
        Assert.True(program.Saved.Enabled);
    }

    [Fact]
    public void HotkeyTogglesEnabledAndItsCheckMark()
    {
        var item = program.Item("Enabled");

        // xdotool sends the keys through the X server, so the toggle comes from the registered
        // hotkey and not from the menu.
        X.Run("xdotool", "key ctrl+alt+t");
        X.WaitUntil(() => !TransparencyEngine.Enabled && !item.Checked);

        X.Run("xdotool", "key ctrl+alt+t");
        X.WaitUntil(() => TransparencyEngine.Enabled && item.Checked);
    }

    [Fact]
    public void HotkeyTakenShowsTheErrorCodeAndCloses()
    {
        // The running program holds Ctrl+Alt+T, so a second main form cannot have it.
        var opening = program.Form.BeginInvoke(new Func<Form>(() => new velbeRo.MainForm()));
        var box = RunningProgram.WaitForMessageBox();
        Assert.Contains("(error 1409)", RunningProgram.MessageText(box));

        program.OnUi(box.Close);
        var second = (Form)program.Form.EndInvoke(opening);
        // Once the box is closed, the second form disposes itself instead of staying open.
        X.WaitUntil(() => second.IsDisposed);
    }

    [Fact]
    public void ForegroundOnlyLeavesOnlyTheFocusedWindowTranslucent()
    {
        using var focused = new OtherWindow();
        using var other = new OtherWindow();
        X.WaitUntil(() => other.Opacity == X.Alpha(192));
        // --sync waits until focus has moved before Foreground only is turned on.
        X.Run("xdotool", $"windowfocus --sync {focused.Id}");
        var item = program.Item("Foreground only");

        program.OnUi(item.PerformClick);
        try
        {
            Assert.True(program.Saved.ForegroundOnly);
            X.WaitUntil(() => other.Opacity == X.Alpha(255) && focused.Opacity == X.Alpha(192));

            // A focused window that is left alone leaves every window restored.
            program.OnUi(() => SettingsManager.CurrentAppSettings.BlockedProcesses = [new() { Name = "xmessage" }]);
            // Both windows are xmessage, so blocking that name also brings the focused window to
            // 255.
            X.WaitUntil(() => focused.Opacity == X.Alpha(255));
        }
        finally
        {
            // The blocked list is cleared before the second click, so the default list applies
            // again when Foreground only goes back off.
            program.OnUi(() => SettingsManager.CurrentAppSettings.BlockedProcesses = null);
            program.OnUi(item.PerformClick);
        }

        X.WaitUntil(() => other.Opacity == X.Alpha(192));
    }

    [Fact]
    public void BlockedProcessesAddTickRemoveAndReset()
    {
        using var window = new OtherWindow();
        X.WaitUntil(() => window.Opacity == X.Alpha(192));

        // A quoted path gives the bare name, and the window is restored at once.
        program.AddBlocked("\"/usr/bin/xmessage\"");
        X.WaitUntil(() => program.Saved.BlockedProcesses?.Any(item => item.Name == "xmessage" && item.IsBlocked) == true);
        Assert.Equal(X.Alpha(255), window.Opacity);

        // Each click on the name flips its check. Unchecking brings the window back to 192 at
        // once, and checking it again restores 255.
        Assert.Equal(X.Alpha(192), program.OnUi(() => { program.Blocked("xmessage").PerformClick(); return window.Opacity; }));
        Assert.False(program.Saved.BlockedProcesses!.Single(item => item.Name == "xmessage").IsBlocked);
        Assert.Equal(X.Alpha(255), program.OnUi(() => { program.Blocked("xmessage").PerformClick(); return window.Opacity; }));

        program.ClickLater(program.Blocked("Remove..."));
        var remove = RunningProgram.WaitForForm(form => form.Text == "Remove blocked process");
        program.OnUi(() =>
        {
            // The dialog offers the names in a combo box, and its accept button removes the
            // selected one and saves.
            RunningProgram.Descendants(remove).OfType<ComboBox>().Single().SelectedItem = "xmessage";
            ((Button)remove.AcceptButton).PerformClick();
        });
        X.WaitUntil(() => program.Saved.BlockedProcesses!.All(item => item.Name != "xmessage"));
        Assert.DoesNotContain("xmessage", program.BlockedNames());
        X.WaitUntil(() => window.Opacity == X.Alpha(192));

        program.OnUi(program.Blocked("Reset to defaults").PerformClick);
        // Reset stores null instead of the default list, and the menu then shows the defaults
        // sorted ignoring case.
        Assert.Null(program.Saved.BlockedProcesses);
        Assert.Equal(
            Rules.DefaultBlockedProcesses.Select(item => item.Name).OrderBy(name => name, StringComparer.OrdinalIgnoreCase),
            program.BlockedNames());
    }

    [Fact]
    public void ResetTransparencyRestoresEveryWindowNow()
    {
        using var window = new OtherWindow();
        X.WaitUntil(() => window.Opacity == X.Alpha(192));

        Assert.Equal(X.Alpha(255), program.OnUi(() => { program.Item("Reset transparency").PerformClick(); return window.Opacity; }));
    }

    [Fact]
    public void AboutShowsVersionCopyrightDescriptionAndHotkey()
    {
        program.ClickLater(program.Item("About"));
        // ClickLater returns before the click runs, because About blocks in a modal box that the
        // test must find and close.
        var box = RunningProgram.WaitForMessageBox();
        string text = RunningProgram.MessageText(box);
        program.OnUi(box.Close);

        Assert.Equal("About", box.Text);
        Assert.Contains("Version 1.0.0.0", text);
        Assert.Contains("Copyright © 2026", text);
        Assert.Contains("Makes the windows of other programs translucent.", text);
        Assert.Contains("Hotkey: Ctrl+Alt+T", text);
    }
}
