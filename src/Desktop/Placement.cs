using System.Diagnostics;
using System.Runtime.InteropServices;
using Bridge.Kit;
using Bridge.Kit.Storage;

namespace Bridge.Desktop;

/// <summary>
/// Where a new app's window is put. The panel watches for the window to come to the foreground: if it
/// belongs to a process that has just been started and the display under it is not the requested one,
/// the window is moved there. A maximised window stays maximised — the move is done with it restored.
/// The watch gives up after the given time.
/// </summary>
internal static class Placement
{
    public struct Win32Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]   static extern nint SetWinEventHook(uint min, uint max, nint mod, WinEventProc proc, uint pid, uint tid, uint flags);
    [DllImport("user32.dll")]   static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")]   static extern long GetWindowLongW(nint h, int i);
    [DllImport("user32.dll")]   static extern nint GetWindow(nint h, uint cmd);
    [DllImport("user32.dll")]   static extern bool GetWindowRect(nint h, out Win32Rect r);
    [DllImport("user32.dll")]   static extern nint MonitorFromWindow(nint h, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetMonitorInfoW(nint m, ref MONITORINFO mi);
    [DllImport("user32.dll")]   static extern bool IsZoomed(nint h);
    [DllImport("user32.dll")]   static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")]   static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int ht, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public Win32Rect rcMonitor, rcWork; public uint dwFlags; }

    private static WinEventProc? _proc;
    private static nint _hook;
    /// <summary>
    /// Only one expectation is held; a later call replaces an earlier one that has not yet been
    /// met.
    /// </summary>
    private static (Win32Rect bounds, Win32Rect work, DateTime after, long until)? _expect;

    /// <summary>The next time a newly started app's window comes to the foreground within <paramref name="within"/>, put it on the given display.</summary>
    public static void Expect(Win32Rect bounds, Win32Rect work, TimeSpan within)
    {
        // Processes started up to one second before this call still count as new, so an app
        // started just ahead of the call is not missed.
        _expect = (bounds, work, DateTime.Now.AddSeconds(-1), Environment.TickCount64 + (long)within.TotalMilliseconds);
        // The hook is installed once and stays for the life of the process; later calls only reset
        // the expectation.
        if (_hook != 0) return;
        // Kept in a static field so the delegate handed to native code is not collected while the
        // hook lives.
        _proc = OnForeground;
        _hook = SetWinEventHook(3, 3, 0, _proc, 0, 0, 0);   // EVENT_SYSTEM_FOREGROUND, out of context, every process
    }

    private static void OnForeground(nint hook, uint evt, nint h, int obj, int child, uint thread, uint time)
    {
        if (_expect is not (var bounds, var work, var after, var until) || h == 0 || obj != 0) return;
        // The expectation is dropped lazily, on the first foreground event after the deadline.
        if (Environment.TickCount64 > until) { _expect = null; return; }
        if (HostWindow.IsBridge(h)) return;                         // one of the panel's own windows

        GetWindowThreadProcessId(h, out var pid);
        if (pid == (uint)Environment.ProcessId) return;             // the panel's own windows
        // A process that has exited or cannot be queried is skipped.
        try { using var p = Process.GetProcessById((int)pid); if (p.StartTime < after) return; }   // an app that was already running
        catch { return; }
        if ((GetWindowLongW(h, -16) & 0x40000000) != 0              // WS_CHILD — a child window
            || GetWindow(h, 4) != 0)                                // GW_OWNER — a dialog over another window
            return;
        // Cleared before the move, so only the first matching window is placed.
        _expect = null;
        // The delay gives the app time to finish its own initial positioning before it is moved.
        Task.Delay(200).ContinueWith(_ => { try { Move(h, bounds, work); } catch (Exception ex) { Log.Warn($"placement: {ex.Message}"); } });
    }

    internal static void Move(nint h, Win32Rect to, Win32Rect work)
    {
        GetWindowRect(h, out var r);
        var m = MonitorFromWindow(h, 2);               // MONITOR_DEFAULTTONEAREST
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfoW(m, ref mi);
        // Only the top-left corner is compared, which is enough to tell displays apart.
        if (mi.rcMonitor.Left == to.Left && mi.rcMonitor.Top == to.Top) return;   // already there

        var zoomed = IsZoomed(h);
        // A window that fills its display is made to fill the target display; any other window keeps its
        // size, limited to the target's work area, and is centred on that work area.
        var fillsIt = !zoomed && r.Left <= mi.rcMonitor.Left && r.Top <= mi.rcMonitor.Top
                      && r.Right >= mi.rcMonitor.Right && r.Bottom >= mi.rcMonitor.Bottom;
        // A maximised window is restored first so that it can be moved, then maximised again on
        // the target.
        if (zoomed) ShowWindow(h, 9);                  // SW_RESTORE
        if (fillsIt)
            SetWindowPos(h, 0, to.Left, to.Top, to.Right - to.Left, to.Bottom - to.Top, 0x14);   // NOZORDER | FRAMECHANGED
        else
        {
            // The restored size can differ from the maximised one, so the rectangle is read again.
            GetWindowRect(h, out r);                   // after the restore
            // A window larger than the target's work area is shrunk to it; e.g. 1200 wide on a
            // work area 1000 wide becomes 1000 at the work area's left edge.
            var w = Math.Min(r.Right - r.Left, work.Right - work.Left);
            var ht = Math.Min(r.Bottom - r.Top, work.Bottom - work.Top);
            SetWindowPos(h, 0, work.Left + (work.Right - work.Left - w) / 2,
                               work.Top + (work.Bottom - work.Top - ht) / 2, w, ht, 0x14);
        }
        if (zoomed) ShowWindow(h, 3);                  // SW_MAXIMIZE, on the display it is on now
        Log.Info($"placement: a new app's window moved to the display it was opened from ({(zoomed ? "maximised" : fillsIt ? "full display" : "centred")})");
    }

    private delegate void WinEventProc(nint hook, uint evt, nint h, int obj, int child, uint thread, uint time);
}
