internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        SettingsManager.Load();

        // The engine is the only place these are read from, so the saved values are handed on here.
        TransparencyEngine.Opacity = SettingsManager.CurrentAppSettings.Opacity;
        TransparencyEngine.Enabled = SettingsManager.CurrentAppSettings.Enabled;
        TransparencyEngine.ForegroundOnly = SettingsManager.CurrentAppSettings.ForegroundOnly;

        // The form registers the hotkey and starts WindowTracker.
        var form = new velbeRo.MainForm();
        TrayController.Init();
        Application.Run(form);
    }
}
