using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Dock.Contracts;

/// <summary>The start-menu apps the dock can launch.</summary>
public sealed class AppsList
{
    [JsonPropertyName("apps")]
    public List<AppItem> Apps { get; set; } = new();
}

/// <summary>The icons read so far for the apps that were asked about.</summary>
public sealed class AppsIcons
{
    [JsonPropertyName("icons")]
    public List<AppIcon> Icons { get; set; } = new();
}

/// <summary>The open windows, and how many monitors they are spread over.</summary>
public sealed class WindowsList
{
    [JsonPropertyName("monitors")]
    public double Monitors { get; set; }

    [JsonPropertyName("windows")]
    public List<WindowItem> Windows { get; set; } = new();
}

/// <summary>The apps left running in the background.</summary>
public sealed class BackgroundList
{
    [JsonPropertyName("apps")]
    public List<BackgroundApp> Apps { get; set; } = new();
}

/// <summary>An app, by its exe.</summary>
public sealed class AppExe
{
    [JsonPropertyName("exe")]
    public string Exe { get; set; } = "";
}

/// <summary>A window's picture, when one was taken.</summary>
public sealed class WindowSnap
{
    /// <summary>
    /// Null when no picture was taken.
    /// </summary>
    [JsonPropertyName("image")]
    public string? Image { get; set; }
}

/// <summary>An app, by its path.</summary>
public sealed class AppPath
{
    /// <summary>
    /// May be null.
    /// </summary>
    [JsonPropertyName("path")]
    public string? Path { get; set; }
}
