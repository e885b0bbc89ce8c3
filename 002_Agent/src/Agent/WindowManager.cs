using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// Finds the game's top-level windows through user32 and raises one of them. Created per use, so
/// it holds no state beyond its logger.
/// </summary>
public sealed class WindowManager
{
    private const int SW_RESTORE = 9;

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    private readonly ILogger<WindowManager> _logger;

    public WindowManager(ILogger<WindowManager> logger) => _logger = logger;

    /// <summary>
    /// The first visible window of each running process named <paramref name="exeName"/>, in
    /// window order; a process still starting up has no window yet and is left out.
    /// </summary>
    public List<WindowInfo> GetAllInstances(string exeName, string exePath)
    {
        var pids = Process.GetProcessesByName(exeName).Select(p => p.Id).ToHashSet();
        var instances = new List<WindowInfo>();
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pids.Contains((int)pid) && IsWindowVisible(hwnd))
            {
                pids.Remove((int)pid);
                var title = new StringBuilder(256);
                GetWindowTextW(hwnd, title, title.Capacity);
                instances.Add(new WindowInfo(hwnd, (int)pid, title.ToString()));
            }
            return true;
        }, IntPtr.Zero);
        _logger.LogDebug("{Count} window(s) of {Path}", instances.Count, exePath);
        return instances;
    }

    public WindowInfo? GetWindowInfo(string exeName) => GetAllInstances(exeName, exeName).FirstOrDefault();

    public void BringToForeground(IntPtr hwnd)
    {
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        var raised = SetForegroundWindow(hwnd);
        _logger.LogInformation("Game window {Hwnd} brought to foreground: {Raised}", hwnd, raised);
    }
}
