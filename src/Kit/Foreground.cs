using System.Runtime.InteropServices;

namespace Bridge.Kit;

/// <summary>
/// Brings a window to the front even when this process doesn't own the foreground, which Windows
/// otherwise refuses and only flashes the window's button.
/// </summary>
internal static class Foreground
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    public static void Bring(nint h)
    {
        if (IsIconic(h)) ShowWindow(h, 9);   // SW_RESTORE
        // Sharing the foreground thread's input state lets this thread set the foreground.
        var mine = GetCurrentThreadId();
        var front = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var attached = front != 0 && front != mine && AttachThreadInput(mine, front, true);
        // A tap of Alt counts as the user's last input, which Windows requires of whoever sets the
        // foreground.
        keybd_event(0x12, 0, 0, 0);          // VK_MENU down
        keybd_event(0x12, 0, 0x2, 0);        // KEYEVENTF_KEYUP
        SetForegroundWindow(h);
        BringWindowToTop(h);
        if (attached) AttachThreadInput(mine, front, false);
    }
}
