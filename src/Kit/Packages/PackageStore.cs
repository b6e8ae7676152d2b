using System.Collections.Concurrent;
using System.Text.Json;

namespace Bridge.Kit.Packages;

/// <summary>
/// A package's settings and state, kept in <c>data/&lt;id&gt;/settings.json</c> and
/// <c>state.json</c>, one JSON object each. Settings are the user's choices and may be changed by
/// another program, such as Bridge's settings page; state is the package's own memory.
/// </summary>
internal sealed class PackageStore
{
    private const string Settings = "settings.json";
    private const string States = "state.json";

    private static readonly ConcurrentDictionary<string, PackageStore> Stores = new();

    private readonly object _gate = new();
    private readonly string _folder;
    private readonly Dictionary<string, JsonElement> _settings;
    private readonly Dictionary<string, JsonElement> _state;
    private readonly FileSystemWatcher _watch;

    /// <summary>
    /// A setting that another program changed, by key, once for each key whose value differs from
    /// what this store held. The store's own writes raise nothing.
    /// </summary>
    public event Action<string>? SettingChanged;

    private PackageStore(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        _settings = Read(Settings) ?? [];
        _state = Read(States) ?? [];
        _watch = new FileSystemWatcher(folder, Settings) { EnableRaisingEvents = true };
        _watch.Changed += Reread;
        _watch.Created += Reread;
        _watch.Renamed += Reread;
    }

    /// <summary>
    /// One store for each package's data folder, so every part of the app sees the same values.
    /// </summary>
    public static PackageStore For(string id) =>
        Stores.GetOrAdd(Path.Combine(PackageList.Root, "data", id), static folder => new PackageStore(folder));

    /// <summary>A setting, or null when it isn't there.</summary>
    public JsonElement? Setting(string key)
    {
        lock (_gate) return _settings.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>A piece of state, or null when it isn't there.</summary>
    public JsonElement? State(string key)
    {
        lock (_gate) return _state.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>
    /// Saves a setting given as JSON text, so "false" is stored as JSON false, not as a string.
    /// </summary>
    public void SetSetting(string key, string json)
    {
        var value = JsonElement.Parse(json);
        lock (_gate)
        {
            _settings[key] = value;
            Write(Settings, _settings);
        }
    }

    /// <summary>Saves a piece of state; null removes it.</summary>
    public void SetState(string key, JsonElement? value)
    {
        lock (_gate)
        {
            if (value is { } v) _state[key] = v.Clone();
            else _state.Remove(key);
            Write(States, _state);
        }
    }

    /// <summary>
    /// The file as one object, or null when it is missing, can't be read or is not an object yet,
    /// as while another program is still writing it.
    /// </summary>
    private Dictionary<string, JsonElement>? Read(string name)
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                File.ReadAllText(Path.Combine(_folder, name)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Replaces the file whole. Called under the lock, so a reread never sees half of it.</summary>
    private void Write(string name, Dictionary<string, JsonElement> values) =>
        File.WriteAllText(Path.Combine(_folder, name), JsonSerializer.Serialize(values));

    /// <summary>
    /// settings.json changed on disk: what differs from the values held is taken in and told.
    /// After the store's own write nothing differs, so nothing is told.
    /// </summary>
    private void Reread(object sender, FileSystemEventArgs e)
    {
        List<string> changed;
        lock (_gate)
        {
            if (Read(Settings) is not { } now) return;
            changed = [.. _settings.Keys.Union(now.Keys).Where(k =>
                !(_settings.TryGetValue(k, out var was) && now.TryGetValue(k, out var value)
                  && JsonElement.DeepEquals(was, value)))];
            _settings.Clear();
            foreach (var (k, v) in now) _settings[k] = v;
        }
        foreach (var key in changed) SettingChanged?.Invoke(key);
    }
}
