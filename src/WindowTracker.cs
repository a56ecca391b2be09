/*
 * Calls TransparencyEngine.Apply on each tick of a one-second timer, which polls rather than waits
 * for window events; repeated Start calls are ignored.
 */
using System.Windows.Forms;

internal static class WindowTracker
{
    private static readonly Timer _timer = new()
    {
        Interval = 1000
    };
    private static bool _started;
    
    public static void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
    
        _timer.Tick += (_, _) =>
        {
            TransparencyEngine.Apply();
        };
    
        _timer.Start();
    }
}
