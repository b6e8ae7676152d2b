using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Kit.Services;

namespace Bridge.Kit.Ipc;

/// <summary>
/// The messages between a page and its back end: a call <c>{"id", "method", "params"}</c> is
/// answered with <c>{"id", "result"}</c> or <c>{"id", "error"}</c>, and an event goes out as
/// <c>{"event", "data"}</c>.
/// </summary>
internal static class Rpc
{
    /// <summary>
    /// Web defaults, with null members left out, so an unset optional flag is simply absent.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The answer to one page message.</summary>
    public static async Task<string> Answer(IBackEnd backEnd, string message)
    {
        JsonElement? id = null;
        var method = "";
        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            if (root.TryGetProperty("id", out var i)) id = i.Clone();
            method = root.GetProperty("method").GetString() ?? "";
            JsonElement? param = root.TryGetProperty("params", out var p) ? p.Clone() : null;
            // Typed as object, so the result is written by its runtime type, not as an empty object.
            object? result = await backEnd.Call(method, param);
            return JsonSerializer.Serialize(new { id, result }, Json);
        }
        catch (Plain ex)
        {
            return JsonSerializer.Serialize(new { id, error = ex.Message }, Json);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { id, error = Errors.Plain(ex, $"rpc: {method}") }, Json);
        }
    }

    /// <summary>An event for the page.</summary>
    public static string Event(string name, object? data) =>
        JsonSerializer.Serialize(new { @event = name, data }, Json);
}
