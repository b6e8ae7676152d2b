using System.Text.Json;

namespace Bridge.Kit.Ipc;

/// <summary>
/// What a window's page talks to: it answers the page's calls and sends it events.
/// </summary>
internal interface IBackEnd
{
    /// <summary>An event for the page, by name, with its data.</summary>
    event Action<string, object?>? Notify;

    /// <summary>Answers one call; a <see cref="Plain"/> thrown here reaches the page as it is.</summary>
    Task<object?> Call(string method, JsonElement? param);
}
