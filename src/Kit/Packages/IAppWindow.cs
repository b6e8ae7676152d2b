namespace Bridge.Kit.Packages;

/// <summary>
/// The window an app's page shows in. Show and Hide may be called from any thread.
/// </summary>
internal interface IAppWindow
{
    nint Handle { get; }

    bool Visible { get; }

    /// <summary>Shows the window; with activate false, focus stays where it is.</summary>
    void Show(bool activate);

    void Hide();

    event Action? Shown;

    event Action? Hidden;
}
