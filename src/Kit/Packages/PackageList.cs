using System.Text.Json;
using Bridge.Kit.Ipc;

namespace Bridge.Kit.Packages;

/// <summary>
/// The packages installed under Bridge's folder, one folder each in <c>packages/</c>.
/// </summary>
internal static class PackageList
{
    /// <summary>
    /// Bridge's folder in the user's local app data: packages, data and logs live under it. Read
    /// at each use and not checked, since what goes under it creates its own folders.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Bridge");

    public static List<Package> All()
    {
        var folder = Path.Combine(Root, "packages");
        return Directory.Exists(folder) ? [.. Directory.EnumerateDirectories(folder).Select(Read)] : [];
    }

    /// <summary>The package of that id, or null when it has no folder.</summary>
    public static Package? Find(string id)
    {
        var folder = Path.Combine(Root, "packages", id);
        return Directory.Exists(folder) ? Read(folder) : null;
    }

    private static Package Read(string folder)
    {
        Manifest? manifest = null;
        try
        {
            manifest = JsonSerializer.Deserialize<Manifest>(
                File.ReadAllText(Path.Combine(folder, "manifest.json")), Rpc.Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new Package(Path.GetFileName(folder), folder, manifest ?? new(), manifest is not null);
    }
}
