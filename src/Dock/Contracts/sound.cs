using System.Text.Json.Serialization;

namespace Bridge.Dock.Contracts;

/// <summary>An active sound output; default is the one Windows plays through.</summary>
public sealed class SoundOutput
{
    [JsonPropertyName("id")]      public string Id { get; set; } = "";
    [JsonPropertyName("name")]    public string Name { get; set; } = "";
    [JsonPropertyName("default")] public bool Default { get; set; }
}

/// <summary>An app playing sound, by its process id.</summary>
public sealed class SoundApp
{
    [JsonPropertyName("id")]     public string Id { get; set; } = "";
    [JsonPropertyName("name")]   public string Name { get; set; } = "";
    [JsonPropertyName("volume")] public double Volume { get; set; }
    [JsonPropertyName("muted")]  public bool Muted { get; set; }
    [JsonPropertyName("icon")]   public string? Icon { get; set; }
}

/// <summary>
/// A sound change: volume and muted apply to app when it is given, else to the default output;
/// output makes that device the default.
/// </summary>
public sealed class SoundSet
{
    [JsonPropertyName("volume")] public double? Volume { get; set; }
    [JsonPropertyName("muted")]  public bool? Muted { get; set; }
    [JsonPropertyName("output")] public string? Output { get; set; }
    [JsonPropertyName("app")]    public string? App { get; set; }
}
