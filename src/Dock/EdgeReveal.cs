using System;
using System.Runtime.InteropServices;
using System.Threading;
using Bridge.Kit.Packages;

namespace Bridge.Dock;

/// <summary>
/// Shows the dock when the cursor rests on the bottom edge of the screen, and hides it
/// again once the cursor has stayed away from it, unless the user has given it focus.
/// Nothing shows while a full-screen window is in front.
/// </summary>
internal sealed class EdgeReveal : IDisposable
{
    // Milliseconds on the edge before the dock shows, and away from it before it hides.
    internal const int ComeAfter = 200;
    /// <summary>
    /// Both times are counted in 60 ms ticks. Resting on the edge shows the dock on the fourth tick
    /// after the first one there, at about 240 ms.
    /// </summary>
    internal const int GoAfter = 450;

    private readonly Func<IAppWindow?> _window;
    private readonly Func<bool> _on;
    private readonly CancellationTokenSource _stop = new();
    private volatile bool _revealed;

    public EdgeReveal(Func<IAppWindow?> window, Func<bool> on)
    {
        _window = window;
        _on = on;
        new Thread(Watch) { IsBackground = true, Name = "dock edge" }.Start();
    }

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int x, y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(IntPtr h, char[] name, int max);

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int left, top, right, bottom; }

    /// <summary>On the bottom two pixels of the screen, or up to 64 px past it.</summary>
    internal static bool OnBottomEdge(int x, int y, int width, int height) =>
        y >= height - 2 && y < height + 64 && x >= 0 && x < width;

    /// <summary>Over the dock, slack above it so crossing it doesn't hide it on the way up.</summary>
    internal static bool WithDock(int x, int y, int left, int top, int right, int slack) =>
        x >= left - slack && x < right + slack && y >= top - slack;

    /// <summary>Covers the whole screen and is neither the desktop nor the taskbar.</summary>
    internal static bool Covers(int left, int top, int right, int bottom, int width, int height,
        string cls) =>
        cls is not ("Progman" or "WorkerW" or "Shell_TrayWnd")
        && left <= 0 && top <= 0 && right >= width && bottom >= height;

    private void Watch()
    {
        long onEdge = 0;
        long away = 0;
        while (!_stop.IsCancellationRequested)
        {
            Thread.Sleep(60);
            try
            {
                if (!_on()) continue;
                var w = _window();
                if (w is null || !GetCursorPos(out var c)) continue;
                int width = GetSystemMetrics(0), height = GetSystemMetrics(1);
                long now = Environment.TickCount64;
                if (!w.Visible)
                {
                    // Whatever hid the window, the edge forgets it showed it and only hides what
                    // it showed itself.
                    _revealed = false;
                    if (!OnBottomEdge(c.x, c.y, width, height)) { onEdge = 0; continue; }
                    if (onEdge == 0) onEdge = now;
                    if (now - onEdge < ComeAfter) continue;
                    // Reset first, so a reveal blocked by a full-screen window waits the whole
                    // delay again.
                    onEdge = 0;
                    if (FullScreenInFront(width, height)) continue;
                    _revealed = true;
                    away = 0;
                    // Not activated, so focus stays with the app the user was in.
                    w.Show(activate: false);
                }
                else if (_revealed)
                {
                    // Given focus by the user: no longer ours to put away.
                    if (GetForegroundWindow() == w.Handle) { _revealed = false; continue; }
                    if (!GetWindowRect(w.Handle, out var r)) continue;
                    if (WithDock(c.x, c.y, r.left, r.top, r.right, 12)) { away = 0; continue; }
                    if (away == 0) away = now;
                    if (now - away >= GoAfter) { _revealed = false; w.Hide(); }
                }
            }
            catch (Exception ex)
            {
                // An error must not become permission to hide: only on purpose.
                Bridge.Kit.Storage.Log.Warn($"dock edge: {ex.Message}");
            }
        }
    }

    /// <summary>A full-screen window in front keeps the dock from showing.</summary>
    private static bool FullScreenInFront(int width, int height)
    {
        var h = GetForegroundWindow();
        // No foreground window or no rect counts as not full screen.
        if (h == IntPtr.Zero || !GetWindowRect(h, out var r)) return false;
        // Long enough to match the three names in Covers. A failed read gives an empty name.
        var name = new char[64];
        int n = GetClassNameW(h, name, name.Length);
        return Covers(r.left, r.top, r.right, r.bottom, width, height,
            new string(name, 0, Math.Max(0, n)));
    }

    /// <summary>
    /// Only cancels; the thread ends after its current 60 ms sleep.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}
