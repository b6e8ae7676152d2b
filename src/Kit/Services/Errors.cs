using System.ComponentModel;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Services;

/// <summary>
/// Turns a failure into a short sentence for the user; the details go to the log.
/// </summary>
internal static class Errors
{
    /// <summary>Logs "where: message" and says in plain words what went wrong.</summary>
    public static string Plain(Exception ex, string where)
    {
        Log.Warn($"{where}: {ex.Message}");
        return ex switch
        {
            // 2 and 3 are ERROR_FILE_NOT_FOUND and ERROR_PATH_NOT_FOUND, 5 is ERROR_ACCESS_DENIED.
            FileNotFoundException or DirectoryNotFoundException or Win32Exception { NativeErrorCode: 2 or 3 }
                => "That file isn't there any more.",
            UnauthorizedAccessException or Win32Exception { NativeErrorCode: 5 }
                => "Windows didn't allow that.",
            _ => "Try again.",
        };
    }
}
