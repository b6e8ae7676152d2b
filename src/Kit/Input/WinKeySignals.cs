namespace Bridge.Kit.Input;

/// <summary>
/// The named signals Bridge and the dock share about the Windows key.
/// </summary>
internal static class WinKeySignals
{
    /// <summary>Set by Bridge's search to toggle the dock.</summary>
    private const string DockShow = @"Local\Bridge.Dock.Show";

    /// <summary>Held by Bridge for as long as it has the Windows key.</summary>
    private const string BridgeKey = @"Local\Bridge.Key";

    /// <summary>
    /// A new auto-reset handle on the dock's signal. Where the system has no named events, as on
    /// Linux, it is unnamed: no other program can signal it there.
    /// </summary>
    public static EventWaitHandle Dock()
    {
        try { return new EventWaitHandle(false, EventResetMode.AutoReset, DockShow); }
        catch (PlatformNotSupportedException) { return new EventWaitHandle(false, EventResetMode.AutoReset); }
    }

    /// <summary>Whether Bridge has the Windows key now; the opened handle is closed at once.</summary>
    public static bool BridgeHasKey()
    {
        if (!Mutex.TryOpenExisting(BridgeKey, out var held)) return false;
        held.Dispose();
        return true;
    }
}
