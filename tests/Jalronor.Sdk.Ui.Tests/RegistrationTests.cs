/*
 * Checks the kit's service registration and a component that depends on it. Every service type
 * that AddUi and AddNotifications add to a fresh container must resolve. A kit component must also
 * render with its services in place. Comparing service types before and after registration
 * isolates the ones the kit adds.
 */
using Jalronor.Sdk.Ui.Components.Editor.Assists;
using Jalronor.Sdk.Ui.Components.Feedback;
using Jalronor.Sdk.Ui.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Tests;

public class RegistrationTests : KitTest
{
    [Fact]
    public async Task EveryServiceAddUiAndAddNotificationsRegisterResolves()
    {
        await using var context = new BunitContext();
        // The snapshot comes first, so types the context already registers are left out of the
        // check.
        var before = context.Services.Select(service => service.ServiceType).ToHashSet();
        context.Services.AddUi().AddNotifications();
        // Distinct, since one type may be registered more than once.
        var added = context.Services.Select(service => service.ServiceType).Where(type => !before.Contains(type)).Distinct().ToList();

        Assert.Contains(typeof(NotificationCentre), added);
        foreach (var type in added)
        {
            // An open generic is resolved through a type of the kit that reads it.
            var asked = type.IsGenericTypeDefinition ? type.MakeGenericType(typeof(JsonInspections)) : type;
            // GetRequiredService throws when a type cannot be built, so a broken registration
            // fails here.
            Assert.NotNull(context.Services.GetRequiredService(asked));
        }
        Assert.IsAssignableFrom<IStringLocalizer<ValueHints>>(context.Services.GetRequiredService<IStringLocalizer<ValueHints>>());
    }

    [Fact]
    public void AComponentOfTheKitGetsItsServices()
    {
        var banner = Render<Banner>(parameters => parameters
            .Add(banner => banner.Kind, BannerKind.Info)
            .Add(banner => banner.Text, "Saved")
            .Add(banner => banner.OnClose, () => { }));

        Assert.Equal("Saved", banner.Find(".banner-text").TextContent);
        Assert.NotNull(banner.Find(".banner-close button"));
    }
}
