/*
 * Plain data classes that System.Text.Json reads and writes, each property bound to a fixed JSON
 * key by its JsonPropertyName attribute, so renaming a C# property keeps the wire format while
 * editing a key string changes it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Dock.Contracts;

public sealed class DockState
{
    [JsonPropertyName("hidesWindows")] public bool HidesWindows { get; set; }
    [JsonPropertyName("shown")]        public bool Shown { get; set; }
    [JsonPropertyName("on")]           public bool On { get; set; }
    [JsonPropertyName("bridge")]       public bool Bridge { get; set; }
    /// <summary>
    /// Starts as an empty list so a newly built instance serializes pins as an empty array instead
    /// of null.
    /// </summary>
    [JsonPropertyName("pins")]         public List<string> Pins { get; set; } = new();
}

public sealed class WifiNetwork
{
    [JsonPropertyName("ssid")]    public string Ssid { get; set; } = "";
    [JsonPropertyName("bars")]    public int Bars { get; set; }
    [JsonPropertyName("secured")] public bool Secured { get; set; }
}

public sealed class SoundState
{
    [JsonPropertyName("volume")]  public double Volume { get; set; }
    [JsonPropertyName("muted")]   public bool Muted { get; set; }
    [JsonPropertyName("outputs")] public List<SoundOutput> Outputs { get; set; } = new();
    [JsonPropertyName("apps")]    public List<SoundApp> Apps { get; set; } = new();
}

public sealed class DockOn
{
    [JsonPropertyName("on")] public bool On { get; set; }
}
