/*
 * Declares the user32 entry points and constants that let a window's extended style take the
 * layered flag and then receive one alpha value for the whole window.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The user32 calls behind TransparencyEngine and Rules. Under Mono on Linux, user32.dll resolves to
/// the stand-in in stubs/.
/// </summary>
internal static class Win32
{
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_LAYERED = 0x80000;
    /// <summary>
    /// LWA_ALPHA tells SetLayeredWindowAttributes to use bAlpha, where 0 is fully transparent and
    /// 255 opaque, and to ignore crKey.
    /// </summary>
    public const uint LWA_ALPHA = 0x2;

    /// <summary>
    /// Returning false from this callback stops EnumWindows early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    public static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    public static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    public static extern bool SetLayeredWindowAttributes(nint hWnd, uint crKey, byte bAlpha, uint dwFlags);
}
