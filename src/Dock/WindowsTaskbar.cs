using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Dock;

/// <summary>
/// Windows' own taskbar, hidden while the dock stands in for it.
///
/// <para>
/// The auto-hide mode the bar had is remembered in the dock's state when it is hidden and
/// given back when it is restored.
/// </para>
///
/// <para>
/// <c>SetAutoHide</c> before <c>SW_HIDE</c>, because without it Explorer brings a visible
/// bar back again.
/// </para>
/// </summary>
internal static class WindowsTaskbar
{
    private const string Remembered = "windowsTaskbar";

    /// <summary>
    /// Hides any bar that shows up again, every 2 s, for as long as the dock stands in.
    /// </summary>
    private static Timer? _watch;

    private const uint ABM_GETSTATE = 4;
    private const uint ABM_SETSTATE = 10;
    private const int ABS_AUTOHIDE = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct APPBARDATA
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public int l, t, r, b;
        public IntPtr lParam;
    }

    [DllImport("shell32.dll")]
    private static extern IntPtr SHAppBarMessage(uint msg, ref APPBARDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowW(string cls, string? title);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowExW(IntPtr parent, IntPtr after, string cls,
        string? title);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr h, int cmd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr h);

    /// <summary>
    /// Only when the dock is installed as a package.
    /// </summary>
    public static bool Allowed => Updater.Installed("bridge-dock") is not null;

    /// <summary>Every bar on the screen — each monitor has its own.</summary>
    public static void Hide(PackageStore store)
    {
        if (!Allowed) return;
        // Only the first hide records the mode. A repeat hide would otherwise record the dock's
        // own auto-hide as the user's.
        if (store.State(Remembered) is not { ValueKind: JsonValueKind.Object })
            store.SetState(Remembered, JsonSerializer.SerializeToElement(new { autoHide = AutoHide() }));
        SetAutoHide(true);
        Each(h => ShowWindow(h, 0)); // SW_HIDE
        // ??= keeps one timer however often Hide runs.
        _watch ??= new Timer(_ =>
        {
            try { Each(h => { if (IsWindowVisible(h)) ShowWindow(h, 0); }); }
            catch (Exception ex) { Log.Warn($"windows taskbar: {ex.Message}"); }
        }, null, 2000, 2000);
        Log.Info("windows taskbar: hidden");
    }

    /// <summary>
    /// Put back, and what was remembered is forgotten so a later start does not assume this
    /// one's mode is to be given back.
    /// </summary>
    public static void Restore(PackageStore store)
    {
        // The timer is stopped first, so it can't hide the bar that is about to be shown.
        _watch?.Dispose();
        _watch = null;
        // With nothing remembered, the bar is left as it is.
        if (store.State(Remembered) is not { ValueKind: JsonValueKind.Object } was) return;
        // A missing autoHide, or anything but true, restores it off.
        SetAutoHide(was.TryGetProperty("autoHide", out var a) && a.ValueKind is JsonValueKind.True);
        // SW_SHOWNA shows the bar without activating it.
        Each(h => ShowWindow(h, 8)); // SW_SHOWNA
        store.SetState(Remembered, null);
        Log.Info("windows taskbar: put back");
    }

    private static void Each(Action<IntPtr> f)
    {
        // The primary bar comes first. Passing the last found handle makes FindWindowExW continue
        // after it, until it returns zero.
        var primary = FindWindowW("Shell_TrayWnd", null);
        if (primary != IntPtr.Zero) f(primary);
        IntPtr h = IntPtr.Zero;
        while ((h = FindWindowExW(IntPtr.Zero, h, "Shell_SecondaryTrayWnd", null)) != IntPtr.Zero)
            f(h);
    }

    private static bool AutoHide()
    {
        var d = new APPBARDATA { cbSize = (uint)Marshal.SizeOf<APPBARDATA>() };
        // Only the ABS_AUTOHIDE bit of the returned state is read.
        return ((int)SHAppBarMessage(ABM_GETSTATE, ref d) & ABS_AUTOHIDE) != 0;
    }

    private static void SetAutoHide(bool on)
    {
        var d = new APPBARDATA
        {
            cbSize = (uint)Marshal.SizeOf<APPBARDATA>(),
            hWnd = FindWindowW("Shell_TrayWnd", null),
            lParam = on ? ABS_AUTOHIDE : 0,
        };
        // With no primary bar found, nothing is set.
        if (d.hWnd != IntPtr.Zero) SHAppBarMessage(ABM_SETSTATE, ref d);
    }
}
