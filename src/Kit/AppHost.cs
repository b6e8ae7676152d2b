using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Kit;

/// <summary>
/// Starts an app: its back end, and the window showing its page, joined by <see cref="Rpc"/>.
/// </summary>
internal static class AppHost
{
    /// <summary>
    /// <c>--install</c> and <c>--uninstall</c> run that action and return without a back end: that
    /// is how Bridge's updater lets a package set itself up or put things back. Otherwise the app
    /// runs until its window is closed, and its back end is disposed on the way out.
    /// </summary>
    public static int Run(string[] args, Func<IBackEnd> backEnd, Action? install, Action? uninstall)
    {
        AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
            Log.Error("host: unhandled", e.ExceptionObject as Exception ?? new Exception($"{e.ExceptionObject}"));
        if (args.Contains("--install")) { install?.Invoke(); return 0; }
        if (args.Contains("--uninstall")) { uninstall?.Invoke(); return 0; }

        var back = backEnd();
        // Once, whether the window closed or Windows is ending the session.
        var ended = 0;
        void End() { if (Interlocked.Exchange(ref ended, 1) == 0) (back as IDisposable)?.Dispose(); }
        try
        {
            using var window = new HostWindow(Path.Combine(AppContext.BaseDirectory, "ui"));
            window.Ending += End;
            (back as IWindowAware)?.Window(window);
            back.Notify += (name, data) => window.Send(Rpc.Event(name, data));
            // The call runs off the window's thread; the await brings the answer back onto it.
            window.Message += async message => window.Send(await Task.Run(() => Rpc.Answer(back, message)));
            return window.Run();
        }
        finally { End(); }
    }
}
