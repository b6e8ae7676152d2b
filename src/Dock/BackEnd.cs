using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bridge.Desktop;
using Bridge.Kit.Input;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Services;
using Bridge.Kit.Storage;
using D = Bridge.Dock.Contracts;

namespace Bridge.Dock;

/// <summary>
/// The dock's back end: the key trigger, the bottom-edge reveal, Windows' own taskbar and
/// the calls the dock's window makes.
/// </summary>
internal sealed class BackEnd : IBackEnd, IWindowAware, IDisposable
{
    public event Action<string, object?>? Notify;

    private const string Id = "bridge-dock";

    private readonly PackageStore _store = PackageStore.For(Id);
    private readonly OpenWindows _windows;
    private readonly Apps _apps = new();
    private readonly CancellationTokenSource _stop = new();

    private EventWaitHandle? _show;
    private WinKey? _key;
    private EdgeReveal? _edge;
    private IAppWindow? _window;

    public BackEnd()
    {
        // The handle is read at each call, so anything listed before a window is attached gets 0.
        _windows = new(() => _window?.Handle ?? 0, () => 1.0f);

        // The other installed apps with an exe, by name and path; the dock itself is left out.
        _apps.Own = static () => PackageList.All()
            .Where(p => p.Usable && p.Id != Id && p.Manifest.Exe is not null
                && p.Manifest.Kind is "app" or "bridge")
            .Select(p => (p.Name, Path.Combine(p.Folder, p.Manifest.Exe!)));

        // Started before Apply has taken the key signal, so the loop first finds none and sleeps
        // in 500 ms steps until it exists.
        new Thread(FromSearch) { IsBackground = true, Name = "dock show" }.Start();

        _key = new WinKey(ByDock, () => { }, () => !On || WinKeySignals.BridgeHasKey());
        _edge = new EdgeReveal(() => _window, () => On);

        // A file whose icon can't be read gets none.
        Audio.IconFor = static path =>
        {
            try { return Icons.Png(path, 32).GetAwaiter().GetResult(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or System.Runtime.InteropServices.COMException) { return null; }
        };

        // The saved switch is applied once at start; later changes arrive through Setting.
        Apply();
        _store.SettingChanged += Setting;
    }

    private bool On
    {
        get
        {
            var v = _store.Setting("on");
            // A missing setting, or any value other than JSON false, counts as on, so only an
            // explicit false turns the dock off.
            return v is not { ValueKind: JsonValueKind.False };
        }
    }

    private bool HidesWindows => WindowsTaskbar.Allowed && On;

    /// <summary>
    /// Takes or lets go of the dock's key signal as the on switch says, and hides Windows'
    /// taskbar or puts it back.
    /// </summary>
    private void Apply()
    {
        // ??= keeps a single signal across repeated Apply calls. When turning off, the field is
        // cleared before the handle is disposed, so FromSearch finds null instead of a disposed
        // handle.
        if (On) _show ??= WinKeySignals.Dock();
        else { var x = _show; _show = null; x?.Dispose(); }
        // Restore with nothing remembered only stops the watch timer, so calling it while already
        // restored is harmless.
        if (HidesWindows) WindowsTaskbar.Hide(_store);
        else WindowsTaskbar.Restore(_store);
    }

    /// <summary>The on switch changed elsewhere: apply it and tell the window.</summary>
    private void Setting(string key)
    {
        if (key == "on")
        {
            Apply();
            Changed();
        }
    }

    public void Window(IAppWindow window)
    {
        _window = window;
        // Both Shown and Hidden send dock.changed, so the Shown flag in the state stays current.
        window.Shown += Changed;
        window.Hidden += Changed;
    }

    /// <summary>
    /// Brings the window to the front when it is hidden and puts it away when it is not.
    /// </summary>
    private void Toggle()
    {
        var w = _window;
        if (w is null) return;
        if (w.Visible) { w.Hide(); return; }
        w.Show(true);
        // Shown from a key press, the window isn't given focus on its own, so it is forced.
        OpenWindows.ForceForeground(w.Handle);
    }

    /// <summary>
    /// The pinned app ids, in order: at most 40, each 1 to 400 characters, no repeats.
    /// </summary>
    private List<string> Pins
    {
        get
        {
            // A missing value, or one that is not an array, gives no pins.
            if (_store.State("pins") is not { ValueKind: JsonValueKind.Array } a) return [];
            // Non-strings and empty or over-400-character ids are dropped, repeats keep their
            // first place, and then the first 40 remain. For example, 45 distinct valid ids read
            // back as the first 40.
            return [.. a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!)
                        .Where(x => x.Length is > 0 and <= 400)
                        .Distinct()
                        .Take(40)];
        }
    }

    private D.DockState State() => new()
    {
        Pins = Pins,
        HidesWindows = HidesWindows,
        Shown = _window?.Visible ?? false,
        On = On,
        Bridge = WinKeySignals.BridgeHasKey(),
    };

    private void Changed() => Notify?.Invoke(Methods.DockChanged, State());

    /// <summary>A param that isn't there and one that doesn't parse are the same mistake.</summary>
    private static T Read<T>(JsonElement? param) where T : class
    {
        // A missing param and a non-object param both end in the same plain message.
        var o = param is { ValueKind: JsonValueKind.Object }
            ? JsonSerializer.Deserialize<T>(param!.Value, Rpc.Json)
            : null;
        return o ?? throw new Plain("That couldn't be read. Try again.");
    }

    /// <summary>
    /// A call that reads a param throws before doing anything when the param can't be read. An
    /// unknown method also throws.
    /// </summary>
    public async Task<object?> Call(string method, JsonElement? param) => method switch
    {
        Methods.DockState => State(),
        Methods.DockWindows => await _windows.List(),
        Methods.DockActivate => Switched(_windows.Activate(Read<D.WindowId>(param).Id)),
        Methods.DockClose => _windows.Close(Read<D.WindowId>(param).Id),
        Methods.DockApps => await _apps.List(),
        Methods.DockIcons => await _apps.Icons(Read<D.AppsIconsAsk>(param)),
        Methods.DockLaunch => OpenIt(_apps.Launch(Read<D.AppsLaunch>(param))),
        Methods.DockWifi => await Wifi.Get(),
        Methods.DockWifiSet => await Wifi.Set(Read<D.WifiSet>(param)),
        Methods.DockSound => await Audio.GetAsync(),
        Methods.DockSoundSet => await Heard(Read<D.SoundSet>(param)),
        Methods.DockBackground => await _apps.Background(OpenWindows.WindowPids()),
        Methods.DockQuit => _apps.Quit(Read<D.AppExe>(param).Exe),
        Methods.DockTurn => Turned(Read<D.DockOn>(param)),
        Methods.DockBridge => OpenIt(OpenBridge()),
        Methods.DockPin => Pinned(Read<D.DockPin>(param)),
        _ => throw new Plain("That isn't something the dock does."),
    };

    /// <summary>Applies a sound change; the answer is ok once it has been applied.</summary>
    private static async Task<D.AppsResult> Heard(D.SoundSet s)
    {
        await Audio.SetAsync(s);
        return new D.AppsResult { Ok = true };
    }

    /// <summary>
    /// Starts Bridge from where it is installed. When it isn't there, the answer says so in words.
    /// </summary>
    private static D.AppsResult OpenBridge()
    {
        var b = PackageList.Find("bridge");
        // A missing package, a manifest without an exe, or an exe file that is gone all give the
        // not-installed answer without trying to start anything.
        if (b?.Manifest is not { Exe: string exe }
            || !File.Exists(Path.Combine(b.Folder, exe)))
            return new D.AppsResult { Ok = false, Error = "Bridge isn't installed on this PC." };
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Path.Combine(b.Folder, exe)) { UseShellExecute = false, WorkingDirectory = b.Folder })?.Dispose();
            return new D.AppsResult { Ok = true };
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Warn($"bridge didn't open: {ex.Message}");
            return new D.AppsResult { Ok = false, Error = "Bridge didn't open. Try again." };
        }
    }

    /// <summary>
    /// Adds or removes a pin, saves the whole list and tells the window.
    /// </summary>
    private object Pinned(D.DockPin p)
    {
        var list = Pins;
        // Adding an id that is already pinned or has a bad length leaves the list unchanged, but
        // it is still saved and the window is still told.
        if (p.On) { if (!list.Contains(p.Id) && p.Id.Length is > 0 and <= 400) list.Add(p.Id); }
        else list.Remove(p.Id);
        _store.SetState("pins", JsonSerializer.SerializeToElement(list));
        Changed();
        return State();
    }

    /// <summary>
    /// The on switch: off, and Windows' taskbar comes back. The answer is the new state.
    /// </summary>
    private object Turned(D.DockOn v)
    {
        _store.SetSetting("on", v.On ? "true" : "false");
        // Applied before the state is built, so the answer already reflects the new switch and
        // taskbar.
        Apply();
        Changed();
        return State();
    }

    /// <summary>
    /// Switches to a window that is already open and lets this app get out of the way.
    /// </summary>
    private D.WindowsResult Switched(D.WindowsResult w)
    {
        if (w.Ok) _window?.Hide();
        return w;
    }

    /// <summary>
    /// Opens and lets this app get out of the way. An app that did not open keeps the
    /// window, so the user sees what happened instead of a dock that did nothing.
    /// </summary>
    private D.AppsResult OpenIt(D.AppsResult r)
    {
        if (r.Ok) _window?.Hide();
        return r;
    }

    /// <summary>
    /// Puts Windows' taskbar back from what this app's state remembered, without an
    /// instance of the dock.
    /// </summary>
    public static void PutWindowsBack() => WindowsTaskbar.Restore(PackageStore.For(Id));

    /// <summary>
    /// Stops the watchers and puts Windows' taskbar back on the way out.
    /// </summary>
    public void Dispose()
    {
        // Cancel comes first so both loops stop. A key signal disposed while FromSearch waits on
        // it is caught there.
        _stop.Cancel();
        _key?.Dispose();
        _edge?.Dispose();
        _show?.Dispose();
        // Runs even when the dock was off. With nothing remembered, it only stops the timer.
        WindowsTaskbar.Restore(_store);
    }

    /// <summary>
    /// Waits on the dock's key signal on a thread of its own and toggles the window when it
    /// fires. A signal disposed during the wait is skipped.
    /// </summary>
    private void FromSearch()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // The field is copied once, so Apply clearing it between the check and the wait
                // can't leave a null here. The 500 ms wait bounds how long a Cancel goes
                // unnoticed.
                var sig = _show;
                if (sig is null) { Thread.Sleep(500); continue; }
                if (sig.WaitOne(500)) Toggle();
            }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// The key press: toggles the window and takes the key.
    /// </summary>
    private bool ByDock()
    {
        Toggle();
        return true;
    }

}
