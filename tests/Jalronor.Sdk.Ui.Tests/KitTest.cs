using Jalronor.Sdk.Ui.DependencyInjection;

namespace Jalronor.Sdk.Ui.Tests;

/// <summary>A bUnit context with the kit's services, as a host registers them, and the scripts answered loosely.</summary>
public abstract class KitTest : BunitContext, IAsyncLifetime
{
    // A loaded machine can take longer than bUnit's one second to reach what a test waits for.
    static KitTest() => DefaultWaitTimeout = TimeSpan.FromSeconds(10);

    protected KitTest()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddUi().AddNotifications();
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    // Some of the kit's services are only asynchronously disposable.
    async Task IAsyncLifetime.DisposeAsync() => await DisposeAsync();
}
