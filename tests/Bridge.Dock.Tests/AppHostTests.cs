using Xunit;

namespace Bridge.Dock.Tests;

public sealed class AppHostTests
{
    [Fact]
    public void The_page_is_where_the_start_shows_it_from()
    {
        // AppHost.Run shows ui/ beside the exe; the dock's copy items reach this output too.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "ui", "index.html")));
    }
}
