/*
 * Decides which windows the transparency engine must leave untouched, judged by the name of the
 * process that owns the window. A window is skipped if it belongs to this application, or if its
 * process name matches an enabled entry in the saved block list. When no list is saved, the
 * built-in defaults are used instead.
 */
using System;
using System.Diagnostics;
using System.Linq;

internal static class Rules
{
    /// <summary>
    /// Every default entry is blocked, because BlockedProcessItem.IsBlocked defaults to true.
    /// </summary>
    public static readonly BlockedProcessItem[] DefaultBlockedProcesses =
    [
        new() { Name = "explorer" },
        new() { Name = "taskmgr" },
        new() { Name = "ApplicationFrameHost" },
        new() { Name = "ShellExperienceHost" },
        new() { Name = "StartMenuExperienceHost" },
        new() { Name = "SearchHost" },
        new() { Name = "TextInputHost" },
        new() { Name = "Widgets" },
        new() { Name = "ShellHost" },
    ];

    public static bool ShouldIgnore(IntPtr hWnd)
    {
        string thisProcess = Process.GetCurrentProcess().ProcessName;

        // The owning process id is looked up from the window handle.
        Win32.GetWindowThreadProcessId(hWnd, out uint pid);

        try
        {
            // This throws if the process has already exited or cannot be read. The catch below
            // then treats the window as ignored rather than changing it.
            var process = Process.GetProcessById((int)pid);
            string name = process.ProcessName;

            if (name.Equals(thisProcess, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // ProcessName has no file extension, so list entries match by bare name and ignore
            // case. Unticked entries and blank names are dropped.
            var blockedNames = (SettingsManager.CurrentAppSettings.BlockedProcesses
                ?? [.. DefaultBlockedProcesses])
                .Where(item => item.IsBlocked && !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => item.Name);

            foreach (var blockedName in blockedNames)
            {
                if (name.Equals(blockedName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            return true;
        }

        return false;
    }
}
