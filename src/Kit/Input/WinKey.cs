using System.Runtime.InteropServices;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Input;

/// <summary>
/// The Windows key, watched through a low-level keyboard hook on a thread of its own. A tap with
/// no other key between its down and up calls <c>alone</c>; when that takes the tap, Start is
/// kept from opening. Another key going down while it is held calls <c>withOther</c>. While
/// <c>leave</c> says so, the Windows keys pass untouched.
/// </summary>
internal sealed class WinKey : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const uint WM_QUIT = 0x0012;
    private const uint VK_LWIN = 0x5B;
    private const uint VK_RWIN = 0x5C;
    private const uint LLKHF_INJECTED = 0x10;
    private const uint KEYEVENTF_KEYUP = 0x2;

    /// <summary>An unassigned key: pressing it does nothing anywhere.</summary>
    private const byte Harmless = 0xE8;

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint extra; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    private delegate nint HookProc(int code, nint w, nint l);

    [DllImport("user32.dll")] private static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint w, nint l);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG m, nint h, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint thread, uint msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);

    private readonly Func<bool> _alone;
    private readonly Action _withOther;
    private readonly Func<bool> _leave;
    // Kept in a field: native code holds only a pointer, so the delegate must live as long as the hook.
    private readonly HookProc _proc;
    // The hook thread's id, once its hook is in place; 0 when there is no loop to end.
    private volatile uint _thread;
    // Read and written on the hook thread only.
    private bool _held;

    private bool _other;

    public WinKey(Func<bool> alone, Action withOther, Func<bool> leave)
    {
        _alone = alone;
        _withOther = withOther;
        _leave = leave;
        _proc = Hook;
        new Thread(Run) { IsBackground = true, Name = "win key" }.Start();
    }

    private void Run()
    {
        nint hook;
        // Where there is no user32, as on Linux, there is no hook either.
        try { hook = SetWindowsHookExW(WH_KEYBOARD_LL, _proc, GetModuleHandleW(null), 0); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { hook = 0; }
        if (hook == 0)
        {
            Log.Warn("win key: the keyboard hook couldn't be set");
            return;
        }
        _thread = GetCurrentThreadId();
        // A low-level hook is called through this thread's message loop; it needs no window.
        while (GetMessageW(out _, 0, 0, 0) > 0) { }
        UnhookWindowsHookEx(hook);
    }

    private nint Hook(int code, nint w, nint l)
    {
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(l);
            var down = (int)w is WM_KEYDOWN or WM_SYSKEYDOWN;
            if (k.vkCode is VK_LWIN or VK_RWIN)
            {
                if (_leave()) _held = false;
                // A held key repeats its down; only the first one starts a tap.
                else if (down) { if (!_held) { _held = true; _other = false; } }
                else if (_held)
                {
                    _held = false;
                    // Sent before the key-up passes, so Windows sees the key used with another one
                    // instead of a lone tap, and Start stays closed.
                    if (!_other && _alone())
                    {
                        keybd_event(Harmless, 0, 0, 0);
                        keybd_event(Harmless, 0, KEYEVENTF_KEYUP, 0);
                    }
                }
            }
            // Keys injected by anyone, this hook included, are not the user's.
            else if (down && _held && (k.flags & LLKHF_INJECTED) == 0)
            {
                _other = true;
                _withOther();
            }
        }
        return CallNextHookEx(0, code, w, l);
    }

    /// <summary>Ends the hook thread's loop, which unhooks on its way out.</summary>
    public void Dispose()
    {
        if (_thread != 0) PostThreadMessageW(_thread, WM_QUIT, 0, 0);
    }
}
