namespace Bridge.Kit.Packages;

/// <summary>
/// A back end that works with its window: it is handed the window once the window exists.
/// </summary>
internal interface IWindowAware
{
    void Window(IAppWindow window);
}
