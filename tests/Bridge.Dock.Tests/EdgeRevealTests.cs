using Xunit;

namespace Bridge.Dock.Tests;

public sealed class EdgeRevealTests
{
    [Fact]
    public void The_edge_the_dock_and_a_full_screen_window_end_where_they_should()
    {
        // A 1920x1080 screen: the bottom two rows, and up to 64 px below them.
        Assert.True(EdgeReveal.OnBottomEdge(0, 1078, 1920, 1080));
        Assert.False(EdgeReveal.OnBottomEdge(0, 1077, 1920, 1080));
        Assert.True(EdgeReveal.OnBottomEdge(1919, 1143, 1920, 1080));
        Assert.False(EdgeReveal.OnBottomEdge(1919, 1144, 1920, 1080));
        Assert.False(EdgeReveal.OnBottomEdge(-1, 1079, 1920, 1080));
        Assert.False(EdgeReveal.OnBottomEdge(1920, 1079, 1920, 1080));

        // A dock from x 500 to 1000, its top at 900, with 12 px of slack.
        Assert.True(EdgeReveal.WithDock(488, 888, 500, 900, 1000, 12));
        Assert.False(EdgeReveal.WithDock(487, 950, 500, 900, 1000, 12));
        Assert.True(EdgeReveal.WithDock(1011, 950, 500, 900, 1000, 12));
        Assert.False(EdgeReveal.WithDock(1012, 950, 500, 900, 1000, 12));
        Assert.False(EdgeReveal.WithDock(700, 887, 500, 900, 1000, 12));

        Assert.True(EdgeReveal.Covers(0, 0, 1920, 1080, 1920, 1080, "Chrome_WidgetWin_1"));
        Assert.False(EdgeReveal.Covers(0, 0, 1920, 1079, 1920, 1080, "Chrome_WidgetWin_1"));
        Assert.False(EdgeReveal.Covers(1, 0, 1920, 1080, 1920, 1080, "Chrome_WidgetWin_1"));
        Assert.False(EdgeReveal.Covers(0, 0, 1920, 1080, 1920, 1080, "WorkerW"));
    }
}
