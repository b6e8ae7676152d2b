namespace Bridge.Kit.Packages;

/// <summary>
/// A package's <c>manifest.json</c>: its name, its kind ("app", "bridge", ...), its exe relative to
/// the package's folder, and its version. Each may be missing.
/// </summary>
internal sealed class Manifest
{
    public string? Name { get; set; }

    public string? Kind { get; set; }

    public string? Exe { get; set; }

    public string? Version { get; set; }
}
