/*
 * Makes top-level windows translucent by adding the layered extended style and an alpha value, and
 * restores them from saved original styles. Apply is the entry point and can be called repeatedly.
 * In foreground-only mode it styles just the foreground window and restores every other recorded
 * window. Otherwise it walks all visible top-level windows. _originalStyles records each window's
 * extended style the first time it is touched and is the only record used for restoring. When
 * Enabled is false, Apply does nothing, so returning windows to opaque is left to ResetAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class TransparencyEngine
{
    public static byte Opacity { get; set; } = 192;
    public static bool Enabled { get; set; } = true;
    public static bool ForegroundOnly { get; set; } = false;

    /// <summary>
    /// Maps window handle to its extended style as it was before the first change.
    /// </summary>
    private static readonly Dictionary<nint, int> _originalStyles = [];

    public static void Apply()
    {
        if (!Enabled) 
            return;

        nint hForeground = Win32.GetForegroundWindow();

        if (ForegroundOnly)
        {
            // With no visible foreground window, nothing should stay translucent, so every
            // recorded window is restored.
            if (hForeground == IntPtr.Zero || !Win32.IsWindowVisible(hForeground))
            {
                ResetAll();
                return;
            }

            if (Rules.ShouldIgnore(hForeground))
            {
                ResetAll();
                return;
            }

            ApplyToWindow(hForeground);
            // Styling the new foreground window before restoring the rest means switching windows
            // moves the effect from the old foreground window to the new one.
            ResetAllExcept(hForeground);
            return;
        }

        // The callback returns true in every branch so enumeration continues across all top-level
        // windows.
        Win32.EnumWindows((hWnd, _) =>
        {
            if (!Win32.IsWindowVisible(hWnd))
                return true;

            if (Rules.ShouldIgnore(hWnd))
            {
                // A window that was styled earlier and has since become ignored, for example after
                // a block-list change, is restored here.
                ResetWindow(hWnd);
                return true;
            }

            ApplyToWindow(hWnd);

            return true;
        },
        IntPtr.Zero);
    }

    private static void ApplyToWindow(nint hWnd)
    {
        int style = Win32.GetWindowLong(
            hWnd,
            Win32.GWL_EXSTYLE);

        // Only the first style is kept. Later calls see WS_EX_LAYERED already set, and saving that
        // would lose the true original.
        if (!_originalStyles.ContainsKey(hWnd))
        {
            _originalStyles[hWnd] = style;
        }

        if ((style & Win32.WS_EX_LAYERED) == 0)
        {
            Win32.SetWindowLong(
                hWnd,
                Win32.GWL_EXSTYLE,
                style | Win32.WS_EX_LAYERED);
        }

        // With LWA_ALPHA only the alpha argument is used, so the color key of 0 has no effect.
        Win32.SetLayeredWindowAttributes(
            hWnd,
            0,
            Opacity,
            Win32.LWA_ALPHA);
    }

    public static void ResetAll()
    {
        // The keys are copied before the loop runs.
        var keys = _originalStyles.Keys.ToArray();

        for (int i = 0; i < keys.Length; i++)
        {
            nint hWnd = keys[i];
            int original = _originalStyles[hWnd];
            // Alpha 255 returns the window to fully opaque before its original extended style is
            // written back.
            Win32.SetLayeredWindowAttributes(
                hWnd,
                0,
                255,
                Win32.LWA_ALPHA);

            Win32.SetWindowLong(
                hWnd,
                Win32.GWL_EXSTYLE,
                original);
        }

        _originalStyles.Clear();
    }

    private static void ResetAllExcept(nint hWnd)
    {
        // The copy is required here because entries are removed inside the loop.
        var keys = _originalStyles.Keys.ToArray();

        for (int i = 0; i < keys.Length; i++)
        {
            nint key = keys[i];

            if (key == hWnd)
            {
                continue;
            }

            int original = _originalStyles[key];

            Win32.SetLayeredWindowAttributes(
                key,
                0,
                255,
                Win32.LWA_ALPHA);

            Win32.SetWindowLong(
                key,
                Win32.GWL_EXSTYLE,
                original);

            _originalStyles.Remove(key);
        }
    }

    private static void ResetWindow(nint hWnd)
    {
        // Windows never styled by ApplyToWindow have no entry and are left alone.
        if (!_originalStyles.TryGetValue(hWnd, out int original))
        {
            return;
        }

        Win32.SetLayeredWindowAttributes(
            hWnd,
            0,
            255,
            Win32.LWA_ALPHA);

        Win32.SetWindowLong(
            hWnd,
            Win32.GWL_EXSTYLE,
            original);

        _originalStyles.Remove(hWnd);
    }
}
