using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Microsoft.Web.WebView2.Core;

namespace Bridge.Kit;

/// <summary>
/// The window an app's page is shown in: a topmost tool window, so alt-tab and window lists leave
/// it out, at the bottom centre of the primary screen's work area, with WebView2 filling it. It
/// starts hidden. Made on the app's STA thread, which then runs its message loop.
/// </summary>
internal sealed class HostWindow : IAppWindow, IDisposable
{
    private const string Class = "Bridge.HostWindow";
    /// <summary>The page's own address: the ui folder is mapped to this host.</summary>
    private const string Site = "bridge-dock.local";
    // Room for the dock's bar and one open panel above it.
    private const int Width = 760;
    private const int Height = 560;

    private const uint WM_DESTROY = 0x0002;
    private const uint WM_SHOWWINDOW = 0x0018;
    private const uint WM_ENDSESSION = 0x0016;
    private const uint WM_RUN = 0x8000;   // WM_APP: run what was posted to this thread
    private const uint WS_POPUP = 0x80000000;
    private const uint WS_EX_TOPMOST = 0x8;
    private const uint WS_EX_TOOLWINDOW = 0x80;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEXW
    {
        public uint cbSize, style;
        public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }

    private delegate nint WndProc(nint h, uint msg, nint w, nint l);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WNDCLASSEXW c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint ex, string cls, string title, uint style, int x, int y, int w, int h,
        nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint h, uint msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern bool PostMessageW(nint h, uint msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG m, nint h, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] private static extern nint DispatchMessageW(ref MSG m);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll")] private static extern bool SystemParametersInfoW(uint action, uint param, out RECT r, uint ini);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint h, StringBuilder s, int n);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);

    // Kept in a field: the window class holds only a pointer to it.
    private readonly WndProc _proc;
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private readonly ConcurrentQueue<Action> _posted = new();
    private readonly Context _context;
    private CoreWebView2Controller? _web;

    public nint Handle { get; }

    public bool Visible => IsWindowVisible(Handle);

    public event Action? Shown;

    public event Action? Hidden;

    /// <summary>A message from the page, as JSON text, on the window's thread.</summary>
    public event Action<string>? Message;

    /// <summary>Windows is ending the session: what must be put back is put back now.</summary>
    public event Action? Ending;

    /// <summary>Makes the window on this thread and starts loading the page in the ui folder.</summary>
    public HostWindow(string ui)
    {
        _proc = Proc;
        var module = GetModuleHandleW(null);
        var cls = new WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(), lpfnWndProc = _proc, hInstance = module, lpszClassName = Class,
        };
        RegisterClassExW(ref cls);
        SystemParametersInfoW(0x0030, 0, out var work, 0);   // SPI_GETWORKAREA
        Handle = CreateWindowExW(WS_EX_TOPMOST | WS_EX_TOOLWINDOW, Class, "Dock", WS_POPUP,
            work.left + (work.right - work.left - Width) / 2, work.bottom - Height, Width, Height, 0, 0, module, 0);
        // Awaits on this thread resume on it, which WebView2 requires.
        _context = new Context(this);
        SynchronizationContext.SetSynchronizationContext(_context);
        _ = Load(ui);
    }

    /// <summary>Whether the window is one of these, by its class.</summary>
    public static bool IsBridge(nint h)
    {
        var name = new StringBuilder(64);
        return GetClassNameW(h, name, name.Capacity) > 0 && name.ToString() == Class;
    }

    private async Task Load(string ui)
    {
        try
        {
            // The browser's own data goes under the dock's data folder.
            var env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(PackageList.Root, "data", "bridge-dock", "WebView2"));
            _web = await env.CreateCoreWebView2ControllerAsync(Handle);
            GetClientRect(Handle, out var r);
            _web.Bounds = new System.Drawing.Rectangle(0, 0, r.right, r.bottom);
            var page = _web.CoreWebView2;
            page.SetVirtualHostNameToFolderMapping(Site, ui, CoreWebView2HostResourceAccessKind.Deny);
            page.WebMessageReceived += (_, e) => Message?.Invoke(e.WebMessageAsJson);
            page.Navigate($"https://{Site}/index.html");
        }
        catch (Exception ex) { Log.Error("host: the page couldn't be loaded", ex); }
    }

    public void Show(bool activate) => ShowWindow(Handle, activate ? 5 : 4);   // SW_SHOW, SW_SHOWNOACTIVATE

    public void Hide() => ShowWindow(Handle, 0);   // SW_HIDE

    /// <summary>Sends JSON to the page, from any thread; dropped until the page has loaded.</summary>
    public void Send(string json)
    {
        if (Environment.CurrentManagedThreadId != _thread) { _context.Post(_ => Send(json), null); return; }
        _web?.CoreWebView2.PostWebMessageAsJson(json);
    }

    /// <summary>Runs the message loop until the window is closed; the exit code is the loop's.</summary>
    public int Run()
    {
        MSG m;
        while (GetMessageW(out m, 0, 0, 0) > 0)
        {
            TranslateMessage(ref m);
            DispatchMessageW(ref m);
        }
        return (int)m.wParam;
    }

    private nint Proc(nint h, uint msg, nint w, nint l)
    {
        switch (msg)
        {
            case WM_RUN:
                while (_posted.TryDequeue(out var job))
                {
                    // An exception must not cross the native frames below, which would end the app.
                    try { job(); }
                    catch (Exception ex) { Log.Error("host: posted work", ex); }
                }
                return 0;
            case WM_SHOWWINDOW:
                // Told once the change is done, so Visible already says what happened.
                var shown = w != 0;
                _context.Post(_ => (shown ? Shown : Hidden)?.Invoke(), null);
                break;
            case WM_ENDSESSION:
                if (w != 0) Ending?.Invoke();
                return 0;
            case WM_DESTROY:
                PostQuitMessage(0);
                return 0;
        }
        return DefWindowProcW(h, msg, w, l);
    }

    public void Dispose()
    {
        _web?.Close();
        DestroyWindow(Handle);
    }

    /// <summary>Posts work to the window's thread, where its message loop runs it.</summary>
    private sealed class Context(HostWindow window) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            window._posted.Enqueue(() => d(state));
            PostMessageW(window.Handle, WM_RUN, 0, 0);
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}
