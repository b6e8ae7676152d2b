using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Dock.Contracts;

/// <summary>A window, by the id the window list gave it.</summary>
public sealed class WindowId
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}

/// <summary>The apps whose icons the window still lacks.</summary>
public sealed class AppsIconsAsk
{
    [JsonPropertyName("ids")] public List<string> Ids { get; set; } = new();
}

/// <summary>An app to start, as administrator when asked.</summary>
public sealed class AppsLaunch
{
    [JsonPropertyName("id")]    public string Id { get; set; } = "";
    [JsonPropertyName("admin")] public bool? Admin { get; set; }
}

/// <summary>An app to pin to the dock, or to unpin.</summary>
public sealed class DockPin
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("on")] public bool On { get; set; }
}

/// <summary>How an app call went; the error is in plain words.</summary>
public sealed class AppsResult
{
    [JsonPropertyName("ok")]    public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>How a window call went; the error is in plain words.</summary>
public sealed class WindowsResult
{
    [JsonPropertyName("ok")]    public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>How a call went; the error is in plain words.</summary>
public sealed class Result
{
    [JsonPropertyName("ok")]    public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>Wi-Fi as the dock shows it: the radio, the connected network and the others nearby.</summary>
public sealed class WifiState
{
    [JsonPropertyName("available")] public bool Available { get; set; }
    [JsonPropertyName("on")]        public bool On { get; set; }
    [JsonPropertyName("blocked")]   public bool Blocked { get; set; }
    [JsonPropertyName("scanning")]  public bool Scanning { get; set; }
    [JsonPropertyName("error")]     public string? Error { get; set; }
    [JsonPropertyName("connected")] public WifiNetwork? Connected { get; set; }
    [JsonPropertyName("networks")]  public List<WifiNetwork> Networks { get; set; } = new();
}

/// <summary>
/// A Wi-Fi action: power (with on), scan, connect (with ssid, and password for a secured
/// network), disconnect, windows or location.
/// </summary>
public sealed class WifiSet
{
    [JsonPropertyName("action")]   public string Action { get; set; } = "";
    [JsonPropertyName("on")]       public bool? On { get; set; }
    [JsonPropertyName("ssid")]     public string? Ssid { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
}

/// <summary>An app the dock can launch; packaged is true for a packaged app and left out otherwise.</summary>
public sealed class AppItem
{
    [JsonPropertyName("id")]       public string Id { get; set; } = "";
    [JsonPropertyName("name")]     public string Name { get; set; } = "";
    [JsonPropertyName("icon")]     public string? Icon { get; set; }
    [JsonPropertyName("packaged")] public bool? Packaged { get; set; }
}

/// <summary>An app's icon, as a data URI.</summary>
public sealed class AppIcon
{
    [JsonPropertyName("id")]   public string Id { get; set; } = "";
    [JsonPropertyName("icon")] public string Icon { get; set; } = "";
}

/// <summary>An open window; minimized and tray are true or left out.</summary>
public sealed class WindowItem
{
    [JsonPropertyName("id")]        public string Id { get; set; } = "";
    [JsonPropertyName("title")]     public string Title { get; set; } = "";
    [JsonPropertyName("app")]       public string App { get; set; } = "";
    [JsonPropertyName("icon")]      public string? Icon { get; set; }
    [JsonPropertyName("exe")]       public string? Exe { get; set; }
    [JsonPropertyName("minimized")] public bool? Minimized { get; set; }
    [JsonPropertyName("monitor")]   public int Monitor { get; set; }
    [JsonPropertyName("tray")]      public bool? Tray { get; set; }
}

/// <summary>An app running with no window open.</summary>
public sealed class BackgroundApp
{
    [JsonPropertyName("exe")]   public string Exe { get; set; } = "";
    [JsonPropertyName("appId")] public string AppId { get; set; } = "";
    [JsonPropertyName("name")]  public string Name { get; set; } = "";
    [JsonPropertyName("icon")]  public string? Icon { get; set; }
}

/// <summary>Where a card draws a window's live picture, and the area the picture must keep clear of.</summary>
public sealed class WindowThumb
{
    [JsonPropertyName("id")]     public string Id { get; set; } = "";
    [JsonPropertyName("x")]      public double X { get; set; }
    [JsonPropertyName("y")]      public double Y { get; set; }
    [JsonPropertyName("w")]      public double W { get; set; }
    [JsonPropertyName("h")]      public double H { get; set; }
    [JsonPropertyName("hidden")] public bool? Hidden { get; set; }
    [JsonPropertyName("avoid")]  public Area? Avoid { get; set; }
}

/// <summary>A rectangle on the dock's window.</summary>
public sealed class Area
{
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("w")] public double W { get; set; }
    [JsonPropertyName("h")] public double H { get; set; }
}
