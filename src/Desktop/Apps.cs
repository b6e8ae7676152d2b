using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Bridge.Dock.Contracts;
using Bridge.Kit.Services;
using Bridge.Kit.Storage;
using KitIcons = Bridge.Kit.Services.Icons;

namespace Bridge.Desktop;
/// <summary>
/// What's installed, and what's running. Assembled from Start-menu
/// shortcuts, packaged apps and Start's own list, because no one source
/// has them all.
///
/// Closing asks every window of the app first and ends its processes
/// after a grace period.
/// </summary>
internal sealed class Apps
{
    /// <summary>
    /// Apps installed outside Start, by display name and exe.
    /// </summary>
    public Func<IEnumerable<(string Name, string Exe)>>? Own { get; set; }
    // Scan results. The source for an Entry is remembered here so Icons()
    // can look one up by id.
    private List<Entry> _apps = [];
    private DateTime _scanned;
    // Running apps: shortcut target -> Entry, built once, and the
    // full-colour art per Entry.Id, filled as Icons() asks.
    private Dictionary<string, Entry>? _targets;
    private readonly ConcurrentDictionary<string, string> _icons = new();
    private readonly SemaphoreSlim _scan = new(1, 1);
    /// <summary>
    /// Forget the last scan, so the next request builds the list again.
    /// </summary>
    public void Invalidate()
    {
        // Clearing the time makes the next Scan() run. Clearing _targets makes Background()
        // rebuild the target map from the new list.
        _scanned = default;
        _targets = null;
    }
    /// <summary>
    /// Start's own list of apps (shell:AppsFolder), as name and AUMID pairs.
    /// </summary>
    private static List<(string Name, string Aumid)> StartList()
    {
        var list = new List<(string Name, string Aumid)>();
        try
        {
            var type = Type.GetTypeFromProgID("Shell.Application");
            // Without the Shell.Application ProgID, or without the folder, an empty list comes
            // back. Scan() then keeps every entry it found on its own.
            if (type == null) return list;
            dynamic shell = Activator.CreateInstance(type)!;
            var folder = shell.NameSpace("shell:AppsFolder");
            if (folder == null) return list;
            foreach (var item in folder.Items())
            {
                string name = item.Name;
                string path = item.Path;
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(path))
                    list.Add((name, path));
            }
        }
        catch (Exception ex) { Log.Warn("apps: Start's list: " + ex.Message); }
        return list;
    }
    /// <summary>
    /// The app list underneath every other card. No window needed — this is
    /// index data, not capture. Entry.Id rides along as the icon key.
    /// </summary>
    public async Task<AppsList> List()
    {
        await Scan();
        return new AppsList
        {
            Apps = _apps.Select(a =>
                new AppItem { Id = a.Id, Name = a.Name, Icon = _icons.TryGetValue(a.Id, out var i) ? i : null,
                              Packaged = a.Aumid == null ? null : true }
            ).ToList(),
        };
    }
    /// <summary>
    /// Art per app, one handler behind many requests; at most 400 ids a call.
    /// </summary>
    public async Task<AppsIcons> Icons(AppsIconsAsk a)
    {
        await Scan();
        var result = new AppsIcons { Icons = [] };
        // Ids past the first 400 are ignored. Unknown ids are skipped without an entry in the
        // result.
        foreach (var id in a.Ids.Take(400))
        {
            // Cached art is returned without calling Icon() again. A failure or null is not
            // cached, so that app is retried on the next request.
            if (!_icons.TryGetValue(id, out var icon))
            {
                var app = _apps.FirstOrDefault(x => x.Id == id);
                if (app == null) continue;
                try { icon = await Icon(app); }
                catch (Exception ex) { Log.Warn($"apps: icon {app.Name}: {ex.Message}"); icon = null; }
                if (icon == null) continue;
                _icons[id] = icon;
            }
            result.Icons.Add(new AppIcon { Id = id, Icon = icon });
        }
        return result;
    }
    /// <summary>
    /// An app's logo as a png data url. A Start-menu link is drawn by the
    /// shell; a packaged app is drawn by the shell from its AUMID, or else
    /// from the logo its package declares.
    /// </summary>
    private static async Task<string?> Icon(Entry app)
    {
        // A Start-menu link — the shell already draws those, in colour.
        if (app.Link != null)
            return await KitIcons.Png(app.Link, 128);
        if (app.Aumid == null) return null;
        // The shell draws packaged apps too, from the aumid it already has
        // (shell:AppsFolder\{PFN}!App, the same target launch uses).
        {
            var ico = await KitIcons.Png("shell:AppsFolder\\" + app.Aumid, 128);
            if (ico != null) return ico;
        }
        // ...and when it doesn't, the package's own logo, which is what the
        // Start menu shows. An AUMID's first half is the package family name.
        var pfn = app.Aumid.Split('!')[0];
        var package = new Windows.Management.Deployment.PackageManager().FindPackagesForUser("", pfn).FirstOrDefault();
        // AppListEntry resolves this: application id -> entry, whose logo
        // is the package's own.
        var entry = package == null ? null
                  : (await package.GetAppListEntriesAsync()).FirstOrDefault(e => e.AppUserModelId == app.Aumid);
        if (entry is null) return null;
        // The logo is decoded and then re-encoded as PNG, whatever format the package ships it in.
        using var stream = await entry.DisplayInfo.GetLogo(new(128, 128)).OpenReadAsync();
        using var bitmap = await (await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream))
            .GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        using var png = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, png);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
        var bytes = new byte[png.Size];
        // The stream's position is at its end after encoding, so it is rewound before reading.
        png.Seek(0);
        using var reader = new Windows.Storage.Streams.DataReader(png);
        await reader.LoadAsync((uint)png.Size);
        reader.ReadBytes(bytes);
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }
    public async Task<BackgroundList> Background(HashSet<uint> withWindows)
    {
        await Scan();

        // Which installed app is each shortcut target — one pass over the
        // Start menu. Targets are resolved on an STA worker: IShellLink is
        // the shell's own in-process COM server.
        if (_targets == null)
        {
            // Only .lnk files are mapped. Own installs link straight to an exe and have no
            // shortcut to resolve.
            var links = _apps.Where(x => x.Link is { } l && l.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)).ToList();
            _targets = await KitIcons.Sta(() =>
            {
                var map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in links)
                {
                    var target = KitIcons.LinkTarget(e.Link!);
                    if (target is { } exe && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        && !exe.Contains("\\Windows\\", StringComparison.OrdinalIgnoreCase))
                        map.TryAdd(exe, e);
                }
                return map;
            });
        }

        // Only our own session — a user account can run dozens of system
        // processes with the same images, and those are no one's apps.
        // Console programs are left out.
        var mine = Process.GetCurrentProcess().SessionId;
        var by = new Dictionary<string, (Entry App, List<uint> Pids)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            using (p)
                if (p.SessionId == mine && p.Id != Environment.ProcessId
                    && OpenWindows.ImagePath((uint)p.Id) is { } exe && _targets.TryGetValue(exe, out var app) && !IsConsole(exe))
                {
                    // Processes are grouped by image path, so every process of one exe adds to the
                    // same slot.
                    if (!by.TryGetValue(exe, out var slot)) by[exe] = slot = (app, []);
                    slot.Pids.Add((uint)p.Id);
                }
        }

        var list = new List<BackgroundApp>();
        foreach (var (exe, (app, pids)) in by)
        {
            // An app may have several processes (chrome.exe — renderer, gpu,
            // utility); one of them owns or has owned a window. Treating each
            // process as its own app showed a single Chrome several times.
            if (pids.Any(withWindows.Contains)) continue;
            // As in Icons(), an icon that can't be drawn leaves the app without one.
            string? icon = null;
            try { icon = _icons.TryGetValue(app.Id, out var cached) ? cached : await KitIcons.Png(app.Link, 32); }
            catch (Exception ex) { Log.Warn($"apps: icon {app.Name}: {ex.Message}"); }
            list.Add(new BackgroundApp { Exe = exe, AppId = app.Id, Name = app.Name, Icon = icon });
        }
        return new BackgroundList { Apps = list.OrderBy(x => x.Name).ToList() };
    }
    /// <summary>
    /// Is this exe a console program? Windows stamps an exe with its
    /// subsystem, and ssh/adb/python ship as console programs. Unreadable
    /// files count as not.
    /// </summary>
    private static bool IsConsole(string exe)
    {
        try
        {
            using var fs = File.OpenRead(exe);
            var head = new byte[512];
            // A file shorter than 0x40 bytes has no room for that offset, so it counts as not a
            // console program, the same as an unreadable file.
            if (fs.Read(head, 0, head.Length) < 0x40) return false;
            // The DOS header keeps the offset of the PE header at 0x3C. The optional header's
            // Subsystem field sits 0x5C past that offset, and a value of 3 means a console
            // program. For example, with e = 0x80 the field is read from bytes 0xDC and 0xDD.
            var e = BitConverter.ToInt32(head, 0x3C);
            // The field is two bytes, so it fits in the buffer only when e + 0x5E is 512 or less.
            // A header further into the file is read directly from the stream instead.
            if (e <= 0 || e + 0x5E > head.Length)
            {   // Subsystem sits past the header we read — seek and retry.
                fs.Seek(e + 0x5C, SeekOrigin.Begin);
                var os = new byte[2];
                fs.Read(os, 0, 2);
                return BitConverter.ToUInt16(os, 0) == 3;
            }
            return BitConverter.ToUInt16(head, e + 0x5C) == 3;
        }
        catch { return false; }
    }
    /// <summary>
    /// Close an app by image path. Not by window — killing one process of an
    /// app (chrome's renderer) leaves the parent running, and anyone clicking
    /// Close wants the thing gone.
    /// </summary>
    public AppsResult Quit(string exe)
    {
        // The match is on the full image path, ignoring case, across all sessions. Each id keeps
        // the time from just before its image was read: a program that takes the id over once
        // this process has exited starts later than that.
        var pids = Process.GetProcesses()
            .Select(p => { using (p) return (Id: p.Id, Seen: DateTime.Now, Exe: OpenWindows.ImagePath((uint)p.Id)); })
            .Where(x => x.Exe?.Equals(exe, StringComparison.OrdinalIgnoreCase) ?? false)
            .Select(x => (x.Id, x.Seen)).ToList();
        // Every matching process is asked to close its windows before anything is killed.
        foreach (var (pid, _) in pids) OpenWindows.CloseAll((uint)pid);   // gently first
        // ...and hard if it didn't listen.
        _ = Task.Run(async () =>
        {
            // The grace period is 6 seconds. After it, Kill(true) also ends the process's
            // children. Processes that have already exited, whose ids are gone, or whose ids now
            // belong to a program started since, are skipped quietly.
            await Task.Delay(6000);
            foreach (var (pid, seen) in pids) try { using var p = Process.GetProcessById(pid); if (!p.HasExited && p.StartTime < seen) p.Kill(true); } catch { }
        });
        // Ok only says that some process ran this image. The result comes back before the
        // processes are known to have ended.
        return new() { Ok = pids.Count > 0 };
    }
    public AppsResult Launch(AppsLaunch a)
    {
        var app = _apps.FirstOrDefault(x => x.Id == a.Id);
        // The list isn't rescanned here, so an id from an older list may no longer be found.
        if (app == null) return new() { Ok = false, Error = "That app isn't installed any more." };
        try
        {
            // Packaged apps are started through Explorer by AUMID. Admin is not applied to them.
            if (app.Aumid != null)
                Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + app.Aumid) { UseShellExecute = true });
            else
                // Verb "" is the ordinary open; "runas" is the one UAC knows.
                Process.Start(new ProcessStartInfo(app.Link!)
                {
                    UseShellExecute = true,
                    Verb = a.Admin == true ? "runas" : "",
                });
            Log.Info($"apps: open {app.Name}{(a.Admin == true ? " as administrator" : "")}");
            return new() { Ok = true };
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {   // 1223 = ERROR_CANCELLED: they said no at the UAC prompt.
            return new() { Ok = false };
        }
        catch (Exception ex)
        {
            return new() { Ok = false, Error = $"{app.Name} couldn't start. {Errors.Plain(ex, "apps: open")}" };
        }
    }
    /// <summary>
    /// Where an app's shortcut points — the target, not the .lnk. Packaged
    /// apps have no file to aim at.
    /// </summary>
    public async Task<AppPath> Target(string id)
    {
        await Scan();
        var link = _apps.FirstOrDefault(x => x.Id == id)?.Link;
        // A null path means an unknown id or a packaged app. Resolving the target takes COM, so it
        // runs on the STA worker.
        return new AppPath { Path = link == null ? null : await KitIcons.Sta(() => KitIcons.LinkTarget(link)) };
    }
    /// <summary>
    /// The shortcut's *own* file — where it lives, which for an unpinned
    /// Start-menu app is exactly what people mean by "open its Properties".
    /// </summary>
    public string? Location(string id)
        => _apps.FirstOrDefault(x => x.Id == id)?.Link;
    /// <summary>
    /// Builds the app list, at most every two minutes and one scan at a time.
    /// </summary>
    private async Task Scan()
    {
        // Checked once without the lock, so the common case of a fresh list costs nothing. An
        // empty list always rescans, so an empty result is never cached for two minutes.
        if (DateTime.UtcNow - _scanned < TimeSpan.FromMinutes(2) && _apps.Count > 0) return;
        await _scan.WaitAsync();
        try
        {
        // Checked again after taking the lock. Callers that queued behind a running scan find its
        // result fresh and return, instead of scanning again one after another.
        if (DateTime.UtcNow - _scanned < TimeSpan.FromMinutes(2) && _apps.Count > 0) return;
        var found = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // Classic apps — the whole Start Menu keeps them, but only Programs
        // subfolders count as "installed". Common first: one name wins.
        await Task.Run(() => { foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
        })
        {
            var programs = Path.Combine(root, "Programs");
            if (!Directory.Exists(programs)) continue;
            foreach (var lnk in Directory.EnumerateFiles(programs, "*.lnk", SearchOption.AllDirectories))
            {
                if (NotApps.Any(f => lnk.Contains(f, StringComparison.OrdinalIgnoreCase))) continue;
                var name = Path.GetFileNameWithoutExtension(lnk);
                if (Junk.Any(j => name.Contains(j, StringComparison.OrdinalIgnoreCase))) continue;
                // TryAdd keeps the first entry for a name. The common Start Menu is enumerated
                // first, so its copy beats a per-user shortcut with the same name.
                found.TryAdd(name, new Entry("lnk:" + lnk, name, lnk, null, null));
            }
        }});
        // Packaged apps, each entry under its AUMID.
        try
        {
            foreach (var package in new Windows.Management.Deployment.PackageManager().FindPackagesForUser(""))
            {
                if (package.IsFramework || package.IsResourcePackage) continue;
                IReadOnlyList<Windows.ApplicationModel.Core.AppListEntry> entries;
                try { entries = await package.GetAppListEntriesAsync(); } catch { continue; }
                foreach (var entry in entries)
                {
                    var name = entry.DisplayInfo.DisplayName;
                    // A name still in ms-resource: form was never resolved to readable text, so it
                    // is left out rather than shown raw.
                    if (string.IsNullOrWhiteSpace(name) || name.StartsWith("ms-resource:", StringComparison.Ordinal))
                        continue;
                    // Packages go in after links, so a Start-menu shortcut with the same display
                    // name wins over the packaged entry.
                    found.TryAdd(name, new Entry("app:" + entry.AppUserModelId, name, null, entry.AppUserModelId, null));
                }
            }
        }
        catch (Exception ex) { Log.Warn($"apps: packages: {ex.Message}"); }
        // Start's own list. When there is one, what Start doesn't show is
        // dropped, and what only Start shows is added — except ids no
        // package answers for ("Microsoft.AutoGenerated…").
        var start = await KitIcons.Sta(StartList);
        if (start.Count > 0)
        {
            var names = start.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Once Start answers, Start decides what counts. A link or package entry whose name
            // Start doesn't show is dropped.
            foreach (var k in found.Keys.ToList()) if (!names.Contains(k)) found.Remove(k);
            foreach (var (name, aumid) in start)
            {
                if (found.ContainsKey(name)) continue;
                // An id without '!' is not of the package-family!app form, so it can't be launched
                // through shell:AppsFolder the way Launch does.
                if (!aumid.Contains('!') || aumid.StartsWith("Microsoft.AutoGenerated", StringComparison.OrdinalIgnoreCase)
                    || Junk.Any(j => name.Contains(j, StringComparison.OrdinalIgnoreCase))) continue;
                found[name] = new Entry("app:" + aumid, name, null, aumid, null);
            }
        }

        // Links that point at a website or a document aren't apps.
        // Classifying a target takes COM, so it runs on the STA worker.
        var links = found.Values.Where(e => e.Link != null).ToList();
        var docs = await KitIcons.Sta(() => links.Where(e =>
                KitIcons.LinkTarget(e.Link!) is { } t && !t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && (t.Contains("://") || DocTypes.Contains(Path.GetExtension(t).ToLowerInvariant())))
            .Select(e => e.Name).ToList());
        foreach (var name in docs) found.Remove(name);
        // Own installs, past Start: under the app's display name, linked
        // straight to the exe.
        if (Own != null)
            foreach (var (name, exe) in Own())
                if (File.Exists(exe)) found[name] = new Entry("own:" + exe, name, exe, null, null);
        // The list is swapped in whole, never changed in place. Readers that enumerate _apps while
        // a scan runs see either the old list or the new one.
        _apps = [.. found.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)];
        // The time is stamped only after the list is in place. If a scan throws, _scanned keeps
        // its old value and the next call tries again.
        _scanned = DateTime.UtcNow;
        Log.Info($"apps: {_apps.Count} found");
        }
        finally { _scan.Release(); }
    }
    private static readonly string[] NotApps = ["\\Startup\\", "\\Administrative Tools\\", "\\Windows Tools\\"];

    // What a shortcut's target is, by extension — a website, a help file,
    // a document.
    private static readonly HashSet<string> DocTypes = [".html", ".htm", ".url", ".chm", ".pdf", ".txt", ".md",
                                                        ".rtf", ".doc", ".docx", ".xml", ".ini", ".log", ".website"];
    // Names that mark documentation rather than an app: an uninstaller, a
    // readme, a licence, a website link.
    private static readonly string[] Junk = ["uninstall", "readme", "read me", "help", "documentation",
                                             "website", "release notes", "license", "manual", "faq", "support"];
    /// <summary>
    /// Target is never set by Scan(). Every Entry is built with null there.
    /// </summary>
    private sealed record Entry(string Id, string Name, string? Link, string? Aumid, string? Target);
}
