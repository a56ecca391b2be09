/*
 * Turns on visual styles and GDI text rendering for WinForms; must run before any window exists.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
