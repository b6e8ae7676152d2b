namespace Bridge.Kit.Packages;

/// <summary>
/// An installed package: its folder under <c>packages/</c>, whose name is its id, and its manifest.
/// </summary>
internal sealed class Package(string id, string folder, Manifest manifest, bool usable)
{
    public string Id { get; } = id;

    public string Folder { get; } = folder;

    /// <summary>Empty when the manifest is missing or can't be read.</summary>
    public Manifest Manifest { get; } = manifest;

    /// <summary>Whether the manifest was read.</summary>
    public bool Usable { get; } = usable;

    /// <summary>The manifest's name, or the id when it has none.</summary>
    public string Name => string.IsNullOrWhiteSpace(Manifest.Name) ? Id : Manifest.Name;
}
