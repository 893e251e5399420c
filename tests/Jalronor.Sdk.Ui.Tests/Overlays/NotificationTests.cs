/*
 * Tests three parts. NotificationCentre keys, replaces and times out items against a TimeProvider.
 * NotificationArea draws the host's items ahead of the centre's and routes each close to the side
 * that owns it. NotificationStack draws items and calls NotificationStack.js to measure, restore
 * focus and watch. Centre tests build their own centre on a HandClock, so expiry moves only when
 * the clock is passed; area tests use the centre from KitTest's services.
 */
using System.Text.Json;
using Jalronor.Sdk.Ui.Components.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Ui.Tests.Overlays;

public class NotificationTests : KitTest
{
    private const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Feedback/NotificationStack.js";

    /// <summary>
    /// Title defaults to the key, so Titles reads back keys unless a title is given.
    /// </summary>
    private static NotificationItem Item(string key, NotificationKind kind = NotificationKind.Info, string? title = null) =>
        new() { Key = key, Kind = kind, Title = title ?? key };

    private static string[] Titles<T>(IRenderedComponent<T> shown) where T : IComponent =>
        [.. shown.FindAll(".notification-title").Select(title => title.TextContent)];

    [Fact]
    public void TheCentreKeysAnItemAndReplacesARepeatedKeyInPlace()
    {
        // A blank key gets a generated key of 32 lowercase hex digits, and a repeated key replaces
        // the item at its old place. Each Show raises Changed, while closing an unknown key does
        // not: four shows give four events.
        using var centre = new NotificationCentre(new HandClock());
        var told = 0;
        centre.Changed += () => told++;

        var made = centre.Show(Item(" "));
        centre.Show(Item("b", title: "first"));
        centre.Show(Item("c"));
        centre.Show(Item("b", title: "second"));
        centre.Close("nothing");

        Assert.Matches("^[0-9a-f]{32}$", made);
        Assert.Equal([made, "b", "c"], centre.Items.Select(item => item.Key));
        Assert.Equal("second", centre.Items[1].Title);
        Assert.Equal(4, told);
        centre.Close("b");
        Assert.Equal([made, "c"], centre.Items.Select(item => item.Key));
    }

    [Fact]
    public void ASuccessGoesAfterFiveSecondsUnlessExpanded()
    {
        var clock = new HandClock();
        using var centre = new NotificationCentre(clock);
        centre.Show(Item("done", NotificationKind.Success));
        centre.Show(Item("kept", NotificationKind.Success));
        centre.Show(Item("error", NotificationKind.Error));
        centre.Expand("kept", true);

        // A success leaves five seconds after it is shown. At 4.9 s all three items remain; at 5 s
        // done is gone, while the error and the expanded success stay.
        clock.Pass(TimeSpan.FromSeconds(4.9));
        Assert.Equal(3, centre.Items.Count);
        clock.Pass(TimeSpan.FromSeconds(0.1));
        Assert.Equal(["kept", "error"], centre.Items.Select(item => item.Key));

        clock.Pass(TimeSpan.FromMinutes(1));
        Assert.True(centre.Items[0].Expanded);

        // Collapsed again, it has its whole five seconds once more.
        centre.Expand("kept", false);
        clock.Pass(TimeSpan.FromSeconds(4.9));
        Assert.Equal(2, centre.Items.Count);
        clock.Pass(TimeSpan.FromSeconds(0.1));
        Assert.Equal(["error"], centre.Items.Select(item => item.Key));
    }

    [Fact]
    public void TheAreaShowsTheCentresItemsWithTheHostsAndSendsEachCloseToItsOwner()
    {
        // The centre is the one the area reads, so an item shown before rendering already appears
        // after the host's Before items.
        var centre = Services.GetRequiredService<NotificationCentre>();
        centre.Show(Item("early"));
        var closedOther = new List<string>();

        var area = Render<NotificationArea>(parameters => parameters
            .Add(area => area.Before, [Item("host")])
            .Add(area => area.FocusFallback, "fallback")
            .Add(area => area.OnCloseOther, key => closedOther.Add(key)));

        Assert.Equal(["host", "early"], Titles(area));
        Assert.Equal("fallback", area.FindComponent<NotificationStack>().Instance.FocusFallback);

        centre.Show(Item("late"));
        // A later Show redraws the area without a new render call, so the test waits for it.
        area.WaitForAssertion(() => Assert.Equal(["host", "early", "late"], Titles(area)));

        // Closing the host's item calls OnCloseOther with its key. Closing the centre's item
        // removes it from the centre and calls no host callback.
        area.Find("[data-notification=host] [data-close]").Click();
        area.Find("[data-notification=early] [data-close]").Click();
        Assert.Equal(["host"], closedOther);
        Assert.Equal(["late"], centre.Items.Select(item => item.Key));
    }

    [Fact]
    public void AKeyHeldByTheHostAndByTheCentreIsDrawnOnceAsTheHosts()
    {
        var centre = Services.GetRequiredService<NotificationCentre>();
        centre.Show(Item("shared", title: "centre"));

        // With the same key on both sides, only the host's item is drawn, and the centre keeps its
        // own item.
        var area = Render<NotificationArea>(parameters => parameters.Add(area => area.Before, [Item("shared", title: "host")]));

        Assert.Equal(["host"], Titles(area));
        Assert.Single(centre.Items);
    }

    [Fact]
    public void TheStackDrawsTheThreeNewestAndABandForTheRest()
    {
        // Items are listed oldest first. The last three are drawn, and a band counts the rest,
        // singular for one.
        var stack = Render<NotificationStack>(parameters => parameters
            .Add(stack => stack.Items, [Item("a"), Item("b"), Item("c"), Item("d"), Item("e")]));

        Assert.Equal(["c", "d", "e"], Titles(stack));
        Assert.Equal("2 more notifications", stack.Find(".notification-stack-band").TextContent);
        Assert.Equal("Notifications", stack.Find("section").GetAttribute("aria-label"));

        stack.Render(parameters => parameters.Add(stack => stack.Items, [Item("a"), Item("b"), Item("c"), Item("d")]));
        Assert.Equal("1 more notification", stack.Find(".notification-stack-band").TextContent);
    }

    [Fact]
    public void AMeasuredNotificationGetsItsExpanderAndMovesTheLinksThatDoNotFitIntoAMenu()
    {
        var module = JSInterop.SetupModule(TheModule);
        // measure answers that one link fits and the text overflows. Only one link stays inline,
        // the rest go to a menu whose id ends in -more, and an expander appears once the answer
        // arrives after rendering.
        module.Setup<JsonElement?>("measure", _ => true)
            .SetResult(JsonDocument.Parse("""{"fit":1,"overflows":true}""").RootElement);
        var chosen = new List<string>();
        var expansions = new List<NotificationExpansion>();
        var item = Item("e", NotificationKind.Error) with
        {
            Error = "A long error",
            Action = new NotificationAction { Label = "Retry", OnClick = EventCallback.Factory.Create(this, () => chosen.Add("retry")) },
            Links = [.. new[] { "one", "two", "three" }.Select(label =>
                new NotificationLink { Label = label, OnClick = EventCallback.Factory.Create(this, () => chosen.Add(label)) })],
        };

        var stack = Render<NotificationStack>(parameters => parameters
            .Add(stack => stack.Items, [item])
            .Add(stack => stack.ExpandedChanged, expansion => expansions.Add(expansion)));

        stack.WaitForAssertion(() => Assert.Single(stack.FindAll(".notification-expand")));
        var expand = stack.Find(".notification-expand");
        // An Error item is an alert, and its expander names the error.
        Assert.Equal("Show the whole error", expand.GetAttribute("aria-label"));
        Assert.Equal("alert", stack.Find(".notification").GetAttribute("role"));
        Assert.Equal(["one"], stack.FindAll(".notification-links > *").Select(link => link.TextContent.Trim()));
        Assert.NotNull(stack.Find("[id$='-more']"));

        // The expander reports the wish through ExpandedChanged with the item's key, and the
        // action and the inline link each call their own OnClick.
        expand.Click();
        stack.Find("[data-notification-action]").Click();
        stack.Find(".notification-links > *").Click();
        Assert.Equal([new NotificationExpansion { Key = "e", Expanded = true }], expansions);
        Assert.Equal(["retry", "one"], chosen);
    }

    [Fact]
    public void WhenANotificationGoesTheScriptIsToldWhichTakesItsPlace()
    {
        var module = JSInterop.SetupModule(TheModule);
        var stack = Render<NotificationStack>(parameters => parameters
            .Add(stack => stack.Items, [Item("a"), Item("b"), Item("c")])
            .Add(stack => stack.FocusFallback, "elsewhere"));

        // Dropping a and c sends restore a map from each removed key to the next remaining item,
        // or null when none follows, along with the FocusFallback.
        stack.Render(parameters => parameters.Add(stack => stack.Items, [Item("b")]));

        var restore = Assert.Single(module.Invocations, invocation => invocation.Identifier == "restore");
        var successors = Assert.IsType<Dictionary<string, string?>>(restore.Arguments[1]);
        Assert.Equal("b", successors["a"]);
        Assert.Null(successors["c"]);
        Assert.Equal("elsewhere", restore.Arguments[2]);
    }

    [Fact]
    public async Task AStackDisposedWhileItsWatchIsAskedAsksTheScriptNothingMore()
    {
        var module = JSInterop.SetupModule(TheModule);
        // watch is left unanswered, so the stack can be disposed while the call is still pending.
        var watched = module.SetupVoid("watch", _ => true);
        var stack = Render<NotificationStack>(parameters => parameters.Add(stack => stack.Items, [Item("a")]));

        await stack.Instance.DisposeAsync();
        // After disposal, completing watch raises no renderer exception and leads to no measure
        // call; the empty InvokeAsync gives queued work a turn first.
        watched.SetVoidResult();
        await stack.InvokeAsync(() => { });

        Assert.False(Renderer.UnhandledException.IsCompleted);
        Assert.DoesNotContain(module.Invocations, invocation => invocation.Identifier == "measure");
    }
}
