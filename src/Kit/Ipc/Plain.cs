namespace Bridge.Kit.Ipc;

/// <summary>
/// A failure whose message is already in plain words, so the page shows it as it is.
/// </summary>
internal sealed class Plain(string message) : Exception(message);
