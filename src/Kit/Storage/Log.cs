using System.Diagnostics;
using Bridge.Kit.Packages;

namespace Bridge.Kit.Storage;

/// <summary>
/// Dated lines appended to <c>logs/&lt;process name&gt;.log</c> under Bridge's folder. A line that
/// can't be written is dropped: logging must never be the reason something fails.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();
    private static readonly string Name = Process.GetCurrentProcess().ProcessName;

    public static void Info(string line) => Write("info", line);

    public static void Warn(string line) => Write("warn", line);

    public static void Error(string line, Exception ex) => Write("error", $"{line}: {ex}");

    private static void Write(string level, string line)
    {
        try
        {
            // The folder is read at each line, so a log follows Bridge's folder wherever it is now.
            var folder = Path.Combine(PackageList.Root, "logs");
            lock (Gate)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, Name + ".log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {line}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
