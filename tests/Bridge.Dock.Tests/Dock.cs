using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Xunit;

// The data folder is the process's XDG_DATA_HOME, so one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Dock.Tests;

/// <summary>
/// A real back end over a data folder of its own, called as the page calls it: through Rpc.
/// </summary>
internal sealed class Dock : IDisposable
{
    public readonly string Root;
    public readonly BackEnd BackEnd;

    public Dock()
    {
        var home = Directory.CreateTempSubdirectory("dock-").FullName;
        // What .NET reads for the local app data on Linux.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Root = Path.Combine(home, "Bridge");
        BackEnd = new BackEnd();
    }

    /// <summary>The whole answer to a page message; params left out when null.</summary>
    public async Task<JsonElement> Call(string method, object? param = null)
    {
        var message = JsonSerializer.Serialize(new { id = 7, method, @params = param }, Rpc.Json);
        return JsonDocument.Parse(await Rpc.Answer(BackEnd, message)).RootElement;
    }

    public async Task<JsonElement> Result(string method, object? param = null) =>
        (await Call(method, param)).GetProperty("result");

    /// <summary>
    /// Installs a package; with a marker, its exe is a script that writes that file when it runs.
    /// </summary>
    public string Install(string id, string name, string kind, string? marker = null)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, "packages", id)).FullName;
        File.WriteAllText(Path.Combine(folder, "manifest.json"),
            JsonSerializer.Serialize(new { name, kind, exe = "run.sh", version = "1.0" }));
        var exe = Path.Combine(folder, "run.sh");
        File.WriteAllText(exe, $"#!/bin/sh\necho ran > '{marker ?? Path.Combine(Root, id + ".ran")}'\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return exe;
    }

    public static async Task<bool> Appears(string file)
    {
        for (var i = 0; i < 100 && !File.Exists(file); i++) await Task.Delay(100);
        return File.Exists(file);
    }

    public void Dispose() => BackEnd.Dispose();
}

/// <summary>The test's own stand-in for the host window.</summary>
internal sealed class Window : IAppWindow
{
    public nint Handle => 0;

    public bool Visible { get; private set; } = true;

    public event Action? Shown;

    public event Action? Hidden;

    public void Show(bool activate) { Visible = true; Shown?.Invoke(); }

    public void Hide() { Visible = false; Hidden?.Invoke(); }
}
