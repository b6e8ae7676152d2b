using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Bridge.Dock.Contracts;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Services;
using Bridge.Kit.Storage;

namespace Bridge.Desktop;

/// Open top-level windows (alt-tab style), each with its title, app and icon.
/// Stills are captured via PrintWindow; cards get live DWM thumbnails of the
/// windows they hold.
internal sealed class OpenWindows(Func<nint> host, Func<float> scale)
{
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint h, nint dc, uint flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint h);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint h, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint dc, int w, int h);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint o);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint o);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(nint dc, int mode);
    [DllImport("gdi32.dll")] private static extern bool StretchBlt(nint d, int x, int y, int w, int h, nint s, int sx, int sy, int sw, int sh, uint rop);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(nint dc, nint bmp, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bi, uint usage);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, nint l);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumProc f, nint l);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorProc f, nint l);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] private static extern long GetWindowLongPtrW(nint h, int i);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint h, uint cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern int GetWindowTextLengthW(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint h, uint flags);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint h);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);
    [DllImport("user32.dll")] private static extern bool PostMessageW(nint h, uint m, nint w, nint l);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(nint p, int flags, StringBuilder s, ref int n);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint h, int attr, out int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmRegisterThumbnail(nint dest, nint src, out nint thumb);
    [DllImport("dwmapi.dll")] private static extern int DwmUnregisterThumbnail(nint thumb);
    [DllImport("dwmapi.dll")] private static extern int DwmUpdateThumbnailProperties(nint thumb, ref DWM_THUMBNAIL_PROPERTIES p);
    [DllImport("dwmapi.dll")] private static extern int DwmQueryThumbnailSourceSize(nint thumb, out PSIZE size);

    // Our own HWND, read at call time: the window may not exist yet when this
    // object is constructed.
    private nint _host => host();
    /// Remember the window that had focus before we lit up behind the bar.
    private nint _before;
    /// <summary>
    /// The bar's own window is never recorded as the one to return to, or Back would just focus the
    /// bar again.
    /// </summary>
    public void Opening() { var h = GetForegroundWindow(); _before = HostWindow.IsBridge(h) ? 0 : h; ForceForeground(_host); }
    /// Give focus back where it was, if a real window still wants it.
    public bool Back()
    {
        // Clearing thumbnails first removes every registration before focus moves away.
        Thumbs([]);
        if (_before == 0 || !IsWindow(_before)) return false;
        // _before is cleared so that a second call does not refocus the same window.
        ForceForeground(_before); _before = 0; return true;
    }
    private readonly Dictionary<nint, nint> _thumbs = [];
    private readonly Dictionary<string, string> _icons = [];

    public async Task<WindowsList> List()
    {
        var found = new List<(nint h, string title, uint pid)>();
        EnumWindows((h, _) => { if (IsAltTab(h)) { var t = Title(h); GetWindowThreadProcessId(h, out var p); found.Add((h, t, p)); } return true; }, 0);
        var mons = Monitors();
        var ourPid = Environment.ProcessId;
        var list = new List<WindowItem>();
        foreach (var (h, title, winPid) in found)
        {
            if (winPid == ourPid) continue;
            var exe = ImagePath(winPid);
            // ApplicationFrameHost hosts other apps' windows, so its own path and name say nothing
            // about the app inside.
            var appWin = exe is not null && Path.GetFileName(exe).Equals("ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase);
            if (appWin) { var real = HostedPid(h, winPid); if (real != 0 && ImagePath(real) is { } r) exe = r; }
            // Hosted app windows are named by their title, or "App" when the title is empty.
            var app = appWin ? title.Length > 0 ? title : "App"
                      : exe is not null ? AppName(exe) : title;
            string? icon = null;
            // Icons are cached per exe path. A failed lookup is not cached, so it is tried again
            // on the next list.
            if (exe is not null && !_icons.TryGetValue(exe, out icon))
            {
                try { icon = await Icons.Png(exe, 32); } catch { icon = null; }
                if (icon is not null) _icons[exe] = icon;
            }
            // The monitor index is the position in Monitors(). A handle not found gives -1, which
            // is held to 0.
            var mon = MonitorFromWindow(h, 2);   // MONITOR_DEFAULTTONEAREST
            list.Add(new WindowItem { Id = h.ToString(), Title = title, App = app, Icon = icon,
                Exe = exe, Minimized = IsIconic(h) ? true : null, Monitor = Math.Max(0, mons.IndexOf(mon)) });
        }
        // Tray windows are hidden, so the alt-tab walk above misses them; list them
        // here as well, dropping any that have closed.
        lock (_tray) _tray.RemoveWhere(h => !IsWindow(h));
        foreach (var h in TrayNow())
        {
            // Skip tray windows that are visible, since the walk above already listed them.
            if (IsWindowVisible(h)) continue;   // already covered by the walk above
            GetWindowThreadProcessId(h, out var pid);
            var exe = ImagePath(pid);
            // As above, an icon that can't be drawn leaves the entry without one.
            string? icon = null;
            try { icon = exe is null ? null : _icons.GetValueOrDefault(exe) ?? await Icons.Png(exe, 32); } catch { }
            list.Add(new WindowItem { Id = h.ToString(), Title = Title(h), App = exe is null ? Title(h) : AppName(exe),
                Icon = icon, Exe = exe, Monitor = 0, Tray = true });
        }
        return new WindowsList { Windows = list, Monitors = mons.Count };
    }
    /// A still of one window at the size it will be drawn, as PNG.
    public async Task<string?> Snapshot(string id, double w, double h)
    {
        var hwnd = (nint)long.Parse(id);
        if (!IsWindow(hwnd) || IsIconic(hwnd) || !GetWindowRect(hwnd, out var rc)) return null;
        var sw = rc.Right - rc.Left; var sh = rc.Bottom - rc.Top;
        if (sw <= 0 || sh <= 0) return null;
        var sc = scale();
        // The still is never larger than the window itself (f capped at 1). For example, a
        // 1920x1080 window drawn in a 320x180 box at scale 1.5 gives f = min(480/1920, 270/1080) =
        // 0.25, so the still is 480x270.
        var f = Math.Min(1, Math.Min(w * sc / sw, h * sc / sh));
        // Rounding can reach 0 for a very thin window, so each side is held to at least 1 pixel.
        var dw = Math.Max(1, (int)Math.Round(sw * f)); var dh = Math.Max(1, (int)Math.Round(sh * f));
        var buf = await Task.Run(() =>
        {
            var screen = GetDC(0);
            var srcDc = CreateCompatibleDC(screen);
            var srcBmp = CreateCompatibleBitmap(screen, sw, sh);
            var srcOld = SelectObject(srcDc, srcBmp);
            var dstDc = CreateCompatibleDC(screen);
            var dstBmp = CreateCompatibleBitmap(screen, dw, dh);
            var dstOld = SelectObject(dstDc, dstBmp);
            try
            {
                if (!PrintWindow(hwnd, srcDc, 2)) return null;            // 2 = PW_RENDERFULLCONTENT
                SetStretchBltMode(dstDc, 4);                              // HALFTONE: no banding when shrinking
                StretchBlt(dstDc, 0, 0, dw, dh, srcDc, 0, 0, sw, sh, 0xCC0020); // SRCCOPY
                // The destination bitmap is deselected before GetDIBits reads it.
                SelectObject(dstDc, dstOld);
                // A negative height asks GetDIBits for rows top-down, so the buffer starts at the
                // top row. 40 is the size of this header.
                var info = new BITMAPINFOHEADER { biSize = 40, biWidth = dw, biHeight = -dh, biPlanes = 1, biBitCount = 32 };
                var bits = new byte[dw * dh * 4];
                GetDIBits(dstDc, dstBmp, 0, (uint)dh, bits, ref info, 0);
                for (var i = 3; i < bits.Length; i += 4) bits[i] = 255;    // PrintWindow leaves alpha at 0
                return bits;
            }
            finally
            {
                // Each bitmap is deselected before it is deleted. Cleanup runs on every path,
                // including the early return when PrintWindow fails, where the destination is
                // still selected.
                SelectObject(srcDc, srcOld); SelectObject(dstDc, dstOld); DeleteObject(srcBmp); DeleteObject(dstBmp);
                DeleteDC(srcDc); DeleteDC(dstDc);
                ReleaseDC(0, screen);
            }
        });
        return buf is null ? null : await Icons.Encode((buf, dw, dh));
    }

    /// The processes that have an alt-tab window open.
    public static HashSet<uint> WindowPids()
    {
        var found = new HashSet<uint>();
        EnumWindows((h, _) =>
        {
            if (IsAltTab(h)) { GetWindowThreadProcessId(h, out var p); found.Add(p); }
            return true;
        }, 0);
        return found;
    }

    /// Ask every window an app has to close, as its own title-bar close button
    /// would.
    public static void CloseAll(uint pid)
    {
        EnumWindows((h, _) => { GetWindowThreadProcessId(h, out var p); if (p == pid) PostMessageW(h, 0x0010, 0, 0); return true; }, 0);
    }

    // Windows we parked in the tray.
    private readonly HashSet<nint> _tray = [];

    private List<nint> TrayNow() { lock (_tray) return _tray.ToList(); }

    /// Put a window away in the tray or bring it back.
    public WindowsResult Tray(string id, bool on)
    {
        var h = (nint)long.Parse(id);
        if (!IsWindow(h)) return new WindowsResult { Ok = false, Error = "That window has closed." };
        if (on)
        {
            // Hidden first, then recorded, so List never reports a tray window that is still
            // visible.
            ShowWindow(h, 0);   // SW_HIDE
            lock (_tray) _tray.Add(h);
        }
        else
        {
            // Removed from the tray before showing.
            lock (_tray) _tray.Remove(h);
            ShowWindow(h, 5);   // SW_SHOW
            ForceForeground(h);
        }
        return new WindowsResult { Ok = true };
    }

    /// Start each app that lives in the tray, or gather the windows of one that is
    /// already running, and park its window(s) in the tray.
    public void StartTrayApps(IEnumerable<string> exes)
    {
        foreach (var exe in exes.Where(File.Exists))
        {
            // Already running: bring its window(s) back into the tray rather than
            // starting a second copy.
            if (Process.GetProcesses().Any(p => { using (p) { var i = ImagePath((uint)p.Id); return i is not null && i.Equals(exe, StringComparison.OrdinalIgnoreCase); } }))
            {
                // Take every window the process has that should live in the tray:
                // its hidden main window AND anything it has up right now.
                var back = new List<nint>();      // main windows already set aside
                var shown = new List<nint>();     // windows that are up right now
                EnumWindows((h, _) =>
                {
                    // A hidden main window and an alt-tab window exclude each other, because
                    // HiddenMain requires the window to be invisible.
                    var mainWait = HiddenMain(h);         // already hidden
                    var shownUp = !mainWait && IsAltTab(h);   // was already up
                    if (mainWait || shownUp)
                    {
                        GetWindowThreadProcessId(h, out var pid);
                        var path = ImagePath(pid);
                        if (path is not null && path.Equals(exe, StringComparison.OrdinalIgnoreCase))
                            (mainWait ? back : shown).Add(h);
                    }
                    return true;
                }, 0);
                // Hide what is already up, so all of them end up in the tray.
                foreach (var h in shown) ShowWindow(h, 0);
                // All matching windows, whether already hidden or just hidden here, end up in the
                // tray.
                back.AddRange(shown);
                lock (_tray) foreach (var h in back) _tray.Add(h);
                // The log line is written only when at least one window was found.
                if (back.Count > 0) Log.Info($"tray: {Path.GetFileName(exe)} back in the tray ({back.Count} window{(back.Count == 1 ? "" : "s")})");
                continue;
            }
            // Launch it ourselves and park its window(s) the moment they appear.
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Minimized,
                     WorkingDirectory = Path.GetDirectoryName(exe) ?? "" }); }
            catch (Exception x) { Log.Warn("tray: starting " + exe + ": " + x.Message); continue; }
            _ = Task.Run(async () =>
            {
                // A start-minimised app often comes up with no window and makes one
                // later, so watch for a while and park its windows as they appear.
                for (int t = 0; t < 40; t++)
                {
                    await Task.Delay(500);
                    var mine = new List<nint>();
                    EnumWindows((h, _) =>
                    {
                        if (IsAltTab(h))
                        {
                            GetWindowThreadProcessId(h, out var pid);
                            var path = ImagePath(pid);
                            if (path is not null && path.Equals(exe, StringComparison.OrdinalIgnoreCase)) mine.Add(h);
                        }
                        return true;
                    }, 0);
                    if (mine.Count == 0) continue;
                    foreach (var h in mine)
                    {
                        ShowWindow(h, 0);                       // SW_HIDE
                        lock (_tray) _tray.Add(h);
                    }
                    Log.Info("tray: " + Path.GetFileName(exe) + " started, kept in the tray");
                    return;
                }
            });
        }
    }

    public WindowsResult Activate(string id)
    {
        Thumbs([]);   // do not leave the DWM border on a window we are focusing
        var h = (nint)long.Parse(id);
        if (!IsWindow(h)) return new WindowsResult { Ok = false, Error = "That window has closed." };
        // Restore a minimised window first; otherwise bringing it forward leaves it minimised.
        if (IsIconic(h)) ShowWindow(h, 9);   // SW_RESTORE
        bool inTray;
        lock (_tray) inTray = _tray.Contains(h);
        // A tray window may be hidden, so it is shown here. It stays in _tray, so List still knows
        // it.
        if (inTray && !IsWindowVisible(h)) ShowWindow(h, 5);   // SW_SHOW
        ForceForeground(h);
        // Clearing _before stops a later Back from pulling focus away from the window just
        // activated.
        _before = 0;   // the bar is brought to front now; do not also fling focus back over it
        return new WindowsResult { Ok = true };
    }

    /// Ask one window to close, as its title-bar close button would.
    public WindowsResult Close(string id)
    {
        // The message is posted without checking the handle, and Ok is always returned. WM_CLOSE
        // lets the window decide whether it closes.
        PostMessageW((nint)long.Parse(id), 0x0010, 0, 0);   // WM_CLOSE
        return new WindowsResult { Ok = true };
    }

    /// Give a card a live window into the window it holds. One thumbnail per
    /// source, retargeted as cards come and go.
    public void Thumbs(List<WindowThumb> want)
    {
        var s = scale();
        var keep = new HashSet<nint>();
        foreach (var w in want)
        {
            var src = (nint)long.Parse(w.Id);
            if (!IsWindow(src)) continue;
            keep.Add(src);
            if (!_thumbs.TryGetValue(src, out var th))
            {
                // If registration fails, the window gets no thumbnail and is left out of the
                // tracked set, so a later call tries again.
                if (DwmRegisterThumbnail(host(), src, out th) != 0) continue;
                _thumbs[src] = th;
            }
            // Fit the window inside the card, letterboxed and centred. DWM stretches
            // to whatever rectangle it is given, so without this a wide window is
            // crushed flat.
            DwmQueryThumbnailSourceSize(th, out var srcSize);
            var avW = w.W * s; var avH = w.H * s;
            // A source size of 0 would divide by zero, so both sides are held to at least 1.
            var sw = Math.Max(1, srcSize.cx); var sh = Math.Max(1, srcSize.cy);
            // The smaller of the two ratios fits the whole window inside the card. For example, a
            // 1600x900 source in a 400x400 card gives f = 0.25, drawn at 400x225 and offset 87.5
            // down to centre it.
            var f = Math.Min(avW / sw, avH / sh);
            var fitW = sw * f; var fitH = sh * f;
            var x = (int)Math.Round(w.X * s + (avW - fitW) / 2); var y = (int)Math.Round(w.Y * s + (avH - fitH) / 2);
            var dest = new RECT { Left = x, Top = y, Right = x + (int)Math.Round(fitW), Bottom = y + (int)Math.Round(fitH) };
            var crop = new RECT { Left = 0, Top = 0, Right = sw, Bottom = sh };
            var visible = !(w.Hidden ?? false);
            // Where the area to avoid overlaps the card, show only the largest piece
            // of the window clear of it, cropping the source to match. If too little
            // is left, hide the thumbnail.
            if (visible && w.Avoid is { } av)
            {
                // Card and avoided area arrive in unscaled units; they are multiplied by the scale
                // here to match the physical pixels DWM expects.
                var ax = av.X * s; var ay = av.Y * s; var ar = (av.X + av.W) * s; var ab = (av.Y + av.H) * s;
                if (ax < dest.Right && ar > dest.Left && ay < dest.Bottom && ab > dest.Top)
                {
                    // Four candidate strips around the avoided area: left of it, right of it,
                    // above it and below it. Each keeps a 4-pixel gap from that area. A strip can
                    // come out inverted when the area reaches past the card's edge; the clamp and
                    // filter below drop those.
                    var strips = new RECT[]
                    {
                        new() { Left = dest.Left,                        Top = dest.Top,                       Right = (int)Math.Floor(ax) - 4, Bottom = dest.Bottom },
                        new() { Left = (int)Math.Ceiling(ar) + 4,        Top = dest.Top,                       Right = dest.Right,               Bottom = dest.Bottom },
                        new() { Left = dest.Left,                        Top = dest.Top,                       Right = dest.Right,               Bottom = (int)Math.Floor(ay) - 4 },
                        new() { Left = dest.Left,                        Top = (int)Math.Ceiling(ab) + 4,      Right = dest.Right,               Bottom = dest.Bottom },
                    };
                    var keptList = strips.Select(r => new RECT { Left = Math.Max(r.Left, dest.Left), Top = Math.Max(r.Top, dest.Top),
                                                                 Right = Math.Min(r.Right, dest.Right), Bottom = Math.Min(r.Bottom, dest.Bottom) })
                        .Where(r => r.Right > r.Left && r.Bottom > r.Top)
                        .OrderByDescending(r => (long)(r.Right - r.Left) * (r.Bottom - r.Top)).ToList();
                    // Keep the largest strip only if it covers at least a tenth of the card. For
                    // example, with a 200x100 card (area 20000), a strip of 30x60 (1800) is under
                    // 2000, so the thumbnail is hidden rather than shown as a sliver.
                    if (keptList.Count == 0 ||
                        (long)(keptList[0].Right - keptList[0].Left) * (keptList[0].Bottom - keptList[0].Top) < (long)(dest.Right - dest.Left) * (dest.Bottom - dest.Top) / 10)
                    {
                        visible = false;
                    }
                    else
                    {
                        var kept = keptList[0];
                        // Source pixels per destination pixel, so the kept strip maps back onto
                        // the same part of the window. For example, a 1000-wide source shown 250
                        // wide gives sx = 4, and a strip starting 50 pixels into the card starts
                        // at source x 200.
                        var sx = sw / (double)Math.Max(1, dest.Right - dest.Left);
                        var sy = sh / (double)Math.Max(1, dest.Bottom - dest.Top);
                        crop = new RECT { Left = (int)Math.Round((kept.Left - dest.Left) * sx), Top = (int)Math.Round((kept.Top - dest.Top) * sy),
                                          Right = (int)Math.Round((kept.Right - dest.Left) * sx), Bottom = (int)Math.Round((kept.Bottom - dest.Top) * sy) };
                        // The destination shrinks to the kept strip and the source is cropped to
                        // match, so the visible part is not stretched.
                        dest = kept;
                    }
                }
            }
            var props = new DWM_THUMBNAIL_PROPERTIES
            {
                dwFlags = 0x1F,   // RECTDESTINATION | RECTSOURCE | OPACITY | VISIBLE | SOURCECLIENTAREAONLY
                rcDestination = dest,
                rcSource = crop,
                opacity = 255,
                fVisible = visible,
                fSourceClientAreaOnly = false,
            };
            DwmUpdateThumbnailProperties(th, ref props);
        }
        // Thumbnails for windows no longer wanted, or closed, are unregistered. ToList copies the
        // pairs first so the dictionary can be changed during the loop.
        foreach (var (src, th) in _thumbs.Where(t => !keep.Contains(t.Key)).ToList())
        { DwmUnregisterThumbnail(th); _thumbs.Remove(src); }
    }

    /// A hidden, unowned top-level window with a title, a caption and a real size:
    /// the main window of an app that lives in the tray.
    private static bool HiddenMain(nint h)
    {
        // GetWindow with 4 returns the owner. An owned window is never taken as a main window.
        if (IsWindowVisible(h) || GetWindowTextLengthW(h) == 0 || GetWindow(h, 4) != 0) return false;
        var style = GetWindowLongPtrW(h, -16);
        var ex = GetWindowLongPtrW(h, -20);
        // 0x00C00000 is WS_CAPTION, which has two bits; both must be set.
        if ((style & 0x00C00000) != 0x00C00000) return false;            // needs a title bar
        if ((ex & 0x80) != 0 && (ex & 0x40000) == 0) return false;        // tool window, no APPWINDOW
        var sb = new StringBuilder(64); GetClassNameW(h, sb, 64);
        if (sb.ToString() is "IME" or "MSCTFIME UI" or "tooltips_class32" or "GDI+ Hook Window Class") return false;
        // Windows smaller than 200x120 are treated as helper windows, not main windows.
        return GetWindowRect(h, out var rc) && rc.Right - rc.Left >= 200 && rc.Bottom - rc.Top >= 120;
    }

    private static bool IsAltTab(nint h)
    {
        if (!IsWindowVisible(h)) return false;
        var ex = GetWindowLongPtrW(h, -20);
        if ((ex & 0x80) != 0 && (ex & 0x40000) == 0) return false;      // tool window, no APPWINDOW
        if ((ex & 0x20) != 0 && (ex & 0x08000000) != 0) return false;   // transparent + no-activate
        if (GetWindow(h, 4) != 0 && (ex & 0x40000) == 0) return false;  // owned, not its own app window
        // Attribute 14 is DWMWA_CLOAKED. Cloaked windows exist but are not shown, so they are left
        // out.
        if (DwmGetWindowAttribute(h, 14, out var cloaked, 4) == 0 && cloaked != 0) return false;
        if (GetWindowTextLengthW(h) == 0) return false;
        var sb = new StringBuilder(64); GetClassNameW(h, sb, 64);
        // Desktop and taskbar shell windows are visible and titled, so they are excluded by class
        // name.
        if (sb.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;
        return true;
    }

    private static string Title(nint h)
    {
        // One more than the text length leaves room for the terminating null.
        var sb = new StringBuilder(GetWindowTextLengthW(h) + 1);
        GetWindowTextW(h, sb, sb.Capacity);
        return sb.ToString();
    }

    /// Monitor handles, in the order EnumDisplayMonitors gives them.
    private static List<nint> Monitors()
    {
        var list = new List<nint>();
        EnumDisplayMonitors(0, 0, (m, _, _, _) => { list.Add(m); return true; }, 0);
        return list;
    }

    /// Bring a window to the foreground.
    public static void ForceForeground(nint h) => Foreground.Bring(h);

    public static string? ImagePath(uint pid)
    {
        // Limited query access is enough to read the image path. Returns null when the process
        // cannot be opened or the query fails.
        var p = OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION
        if (p == 0) return null;
        try { var sb = new StringBuilder(1024); var n = sb.Capacity; return QueryFullProcessImageNameW(p, 0, sb, ref n) ? sb.ToString() : null; }
        finally { CloseHandle(p); }
    }

    // Description from the .exe's own version info, so titles say what the app
    // is instead of its file name.
    internal static string AppName(string exe)
    {
        // Falls back to the file name when the version info is missing, blank or unreadable.
        try { var d = FileVersionInfo.GetVersionInfo(exe).FileDescription; if (!string.IsNullOrWhiteSpace(d)) return d.Trim(); }
        catch { }
        return Path.GetFileNameWithoutExtension(exe);
    }

    private static uint HostedPid(nint frame, uint host)
    {
        uint found = 0;
        // Returns the first child window owned by a process other than the frame's, which is taken
        // as the hosted app. Returns 0 when every child belongs to the frame.
        EnumChildWindows(frame, (c, _) => { GetWindowThreadProcessId(c, out var p); if (p != host) { found = p; return false; } return true; }, 0);
        return found;
    }

    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    private struct PSIZE { public int cx, cy; }

    private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct DWM_THUMBNAIL_PROPERTIES
    {
        public uint dwFlags;
        public RECT rcDestination;
        public RECT rcSource;
        public byte opacity;
        [MarshalAs(UnmanagedType.Bool)] public bool fVisible;
        [MarshalAs(UnmanagedType.Bool)] public bool fSourceClientAreaOnly;
    }

    private delegate bool EnumProc(nint h, nint l);
    private delegate bool MonitorProc(nint m, nint dc, nint rect, nint l);
}
