namespace Bridge.Kit.Packages;

/// <summary>
/// What Bridge's updater has installed.
/// </summary>
internal static class Updater
{
    /// <summary>The installed package of that id, when its manifest can be read; else null.</summary>
    public static Package? Installed(string id) => PackageList.Find(id) is { Usable: true } p ? p : null;
}
