namespace Bridge.Dock;

/// <summary>
/// The method names the dock's window calls, and the event it is sent.
/// </summary>
public sealed class Methods : Bridge.Kit.Ipc.Methods
{
    public const string DockState = "dock.state";
    /// <summary>
    /// This is sent, not called.
    /// </summary>
    public const string DockChanged = "dock.changed";
    public const string DockWindows = "dock.windows";
    public const string DockActivate = "dock.activate";
    public const string DockClose = "dock.close";
    public const string DockApps = "dock.apps";
    public const string DockIcons = "dock.icons";
    public const string DockLaunch = "dock.launch";
    public const string DockPin = "dock.pin";
    public const string DockBridge = "dock.bridge";
    public const string DockWifi = "dock.wifi";
    public const string DockWifiSet = "dock.wifiSet";
    public const string DockSound = "dock.sound";
    public const string DockSoundSet = "dock.soundSet";
    public const string DockBackground = "dock.background";
    public const string DockQuit = "dock.quit";
    public const string DockTurn = "dock.turn";

    /// <summary>
    /// Holds only constants; no instance is ever made.
    /// </summary>
    private Methods()
    {
    }
}
