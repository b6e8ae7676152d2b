using System.Text.Json;
using Bridge.Kit.Ipc;
using Xunit;

namespace Bridge.Dock.Tests;

public sealed class BackEndTests
{
    [Fact]
    public async Task A_new_dock_is_on_with_no_pins_and_leaves_Windows_taskbar_alone()
    {
        using var dock = new Dock();
        var state = await dock.Result("dock.state");
        Assert.True(state.GetProperty("on").GetBoolean());
        Assert.Empty(state.GetProperty("pins").EnumerateArray());
        Assert.False(state.GetProperty("hidesWindows").GetBoolean());
    }

    [Fact]
    public async Task Pin_adds_an_app_once_and_removes_it()
    {
        using var dock = new Dock();
        await dock.Result("dock.pin", new { id = "own:/apps/notes", on = true });
        var again = await dock.Result("dock.pin", new { id = "own:/apps/notes", on = true });
        Assert.Equal(["own:/apps/notes"], Pins(again));
        var removed = await dock.Result("dock.pin", new { id = "own:/apps/notes", on = false });
        Assert.Empty(Pins(removed));
    }

    [Fact]
    public async Task Pins_keep_the_first_40_and_never_an_empty_id()
    {
        using var dock = new Dock();
        for (var i = 0; i < 45; i++) await dock.Result("dock.pin", new { id = $"app:{i}", on = true });
        var state = await dock.Result("dock.pin", new { id = "", on = true });
        Assert.Equal(Enumerable.Range(0, 40).Select(i => $"app:{i}"), Pins(state));
    }

    [Fact]
    public async Task Turning_the_dock_off_saves_JSON_false_and_on_again()
    {
        using var dock = new Dock();
        Assert.False((await dock.Result("dock.turn", new { on = false })).GetProperty("on").GetBoolean());
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(dock.Root, "data", "bridge-dock", "settings.json")));
        Assert.Equal(JsonValueKind.False, saved.RootElement.GetProperty("on").ValueKind);
        Assert.True((await dock.Result("dock.turn", new { on = true })).GetProperty("on").GetBoolean());
        Assert.True((await dock.Result("dock.state")).GetProperty("on").GetBoolean());
    }

    [Fact]
    public async Task Settings_written_by_another_program_reach_the_page_as_dock_changed()
    {
        using var dock = new Dock();
        var told = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        dock.BackEnd.Notify += (name, data) => told.TrySetResult(JsonDocument.Parse(Rpc.Event(name, data)).RootElement);
        File.WriteAllText(Path.Combine(dock.Root, "data", "bridge-dock", "settings.json"), """{"on": false}""");
        var sent = await told.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("dock.changed", sent.GetProperty("event").GetString());
        Assert.False(sent.GetProperty("data").GetProperty("on").GetBoolean());
    }

    [Fact]
    public async Task Bridge_opens_when_installed_and_the_dock_gets_out_of_the_way()
    {
        using var dock = new Dock();
        var window = new Window();
        dock.BackEnd.Window(window);
        var missing = await dock.Result("dock.bridge");
        Assert.Equal("Bridge isn't installed on this PC.", missing.GetProperty("error").GetString());
        Assert.True(window.Visible);

        var marker = Path.Combine(dock.Root, "bridge.ran");
        dock.Install("bridge", "Bridge", "bridge", marker);
        Assert.True((await dock.Result("dock.bridge")).GetProperty("ok").GetBoolean());
        Assert.True(await Dock.Appears(marker));
        Assert.False(window.Visible);
    }

    [Fact]
    public async Task Apps_lists_installed_apps_but_not_the_dock_and_launches_them()
    {
        using var dock = new Dock();
        // Installed after the back end starts: an installed dock would hide Windows' taskbar.
        var notes = dock.Install("notes", "Notes", "app");
        dock.Install("bridge-dock", "The dock", "app");
        dock.Install("dark", "Dark theme", "theme");
        var names = (await dock.Result("dock.apps")).GetProperty("apps").EnumerateArray()
            .Select(a => a.GetProperty("name").GetString()).ToList();
        Assert.Equal(["Notes"], names);

        Assert.True((await dock.Result("dock.launch", new { id = "own:" + notes })).GetProperty("ok").GetBoolean());
        Assert.True(await Dock.Appears(Path.Combine(dock.Root, "notes.ran")));
        var gone = await dock.Result("dock.launch", new { id = "own:/apps/gone" });
        Assert.Equal("That app isn't installed any more.", gone.GetProperty("error").GetString());
    }

    [Fact]
    public async Task An_unknown_Wifi_action_is_refused()
    {
        using var dock = new Dock();
        var answer = await dock.Result("dock.wifiSet", new { action = "fly" });
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("Unknown Wi-Fi action", answer.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Calls_the_dock_cant_take_are_answered_in_plain_words()
    {
        using var dock = new Dock();
        Assert.Equal("That isn't something the dock does.", (await dock.Call("dock.fly")).GetProperty("error").GetString());
        var answer = await dock.Call("dock.pin");
        Assert.Equal(7, answer.GetProperty("id").GetInt32());
        Assert.Equal("That couldn't be read. Try again.", answer.GetProperty("error").GetString());
    }

    private static List<string?> Pins(JsonElement state) =>
        [.. state.GetProperty("pins").EnumerateArray().Select(p => p.GetString())];
}
