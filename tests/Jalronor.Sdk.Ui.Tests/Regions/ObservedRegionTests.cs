/*
 * Checks that an observed region redraws from a shared ObservedState. A burst of Set calls reaches
 * the child fragment only once, after the interval. A Refresh callback polled on a period writes
 * its results into the state, and the markup follows.
 */
using Jalronor.Sdk.Ui.Components.Regions;

namespace Jalronor.Sdk.Ui.Tests.Regions;

public class ObservedRegionTests : KitTest
{
    [Fact]
    public void ABurstOfChangesIsDrawnOnceAfterTheInterval()
    {
        var state = new ObservedState<int>(0);
        // Records each value the child fragment is asked to draw, so the test counts draws and not
        // only the final markup.
        var drawn = new List<int>();
        var region = Render<ObservedRegion<int>>(parameters => parameters
            .Add(region => region.State, state)
            .Add(region => region.Interval, TimeSpan.FromMilliseconds(100))
            .Add(region => region.ChildContent, value => builder => { drawn.Add(value); builder.AddContent(0, value); }));

        for (var value = 1; value <= 50; value++) state.Set(value);
        Assert.Equal("0", region.Markup);
        region.WaitForAssertion(() => Assert.Equal("50", region.Markup), TimeSpan.FromSeconds(5));
        // Only the first render's 0 and the final 50 are drawn; values 1 to 49 never reach the
        // fragment.
        Assert.Equal([0, 50], drawn);
    }

    [Fact]
    public void RefreshPollsTheValueIntoTheState()
    {
        var state = new ObservedState<int>(0);
        var reads = 0;
        var region = Render<ObservedRegion<int>>(parameters => parameters
            .Add(region => region.State, state)
            .Add(region => region.Interval, TimeSpan.Zero)
            .Add(region => region.Refresh, _ => Task.FromResult(++reads))
            .Add(region => region.Every, TimeSpan.FromMilliseconds(20))
            .Add(region => region.ChildContent, value => builder => builder.AddContent(0, value)));

        region.WaitForAssertion(() => Assert.True(state.Value >= 2), TimeSpan.FromSeconds(5));
        region.WaitForAssertion(() => Assert.Equal(state.Value.ToString(), region.Markup), TimeSpan.FromSeconds(5));
    }
}
