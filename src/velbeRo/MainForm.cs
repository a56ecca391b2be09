/*
 * A hidden window that exists only to receive the global Ctrl+Alt+T hotkey, which it registers
 * with RegisterHotKey. Each WM_HOTKEY toggles transparency through TrayController.SetEnabled,
 * which also updates the tray checkbox and saved settings. If registration fails, the Win32 error
 * is shown, the form closes and WindowTracker polling never starts.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace velbeRo
{
    public partial class MainForm : Form
    {
        private const int WM_HOTKEY = 0x0312;
        private const int HOTKEY_ID = 1;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CTRL = 0x0002;
        private const uint HOTKEY_MODIFIERS = MOD_CTRL | MOD_ALT;
        private const Keys HOTKEY_VK = Keys.T;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mod, uint key);

        public MainForm()
        {
            InitializeComponent();

            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;

            Shown += (_, _) =>
            {
                Hide();
            };

            // Reading Handle creates the window, which the registration needs as the target for
            // WM_HOTKEY.
            if (!RegisterHotKey(Handle, HOTKEY_ID, HOTKEY_MODIFIERS, (uint)HOTKEY_VK))
            {
                int error = Marshal.GetLastWin32Error();
                MessageBox.Show(
                    LocalizationManager.Get("HotkeyRegistrationFailed", error),
                    "velbeRo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // Queued with BeginInvoke so Close runs from the message loop instead of inside
                // the constructor.
                BeginInvoke(new Action(Close));
                return;
            }

            WindowTracker.Start();
        }

        protected override void WndProc(ref Message m)
        {
            // Only one hotkey ID is registered, so any WM_HOTKEY is taken as this toggle.
            if (m.Msg == WM_HOTKEY)
            {
                TrayController.SetEnabled(!TransparencyEngine.Enabled);
            }

            base.WndProc(ref m);
        }
    }
}
