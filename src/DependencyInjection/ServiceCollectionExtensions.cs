using System;
using System.Linq;
using System.Reflection;
using Jalronor.Sdk.Composition.Time;
using Jalronor.Sdk.Ui.Components.Editor.Assists;
using Jalronor.Sdk.Ui.Components.Feedback;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Components.Tables;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.DependencyInjection;

public static class ServiceCollectionExtensions
{
	/// <summary>Registers the services of the components which the kit ships.</summary>
	/// <remarks>
	/// Everything is registered with the <c>TryAdd</c> methods, so registrations which <em>precede</em> this call keep what they said,
	/// the kit only takes the places that are <em>vacant</em>.
	/// </remarks>
	/// <seealso cref="UiBuilder"/>
	/// <seealso cref="AddNotifications"/>
	public static IServiceCollection AddUi(this IServiceCollection services, Action<UiBuilder>? configure = null)
	{
		// Throws before any registration, so a null collection leaves nothing half registered.
		ArgumentNullException.ThrowIfNull(services);

		// The kit's own icons are added before configure runs, so they are always present and an
		// application's icons come after them.
		UiBuilder.Add(services, EmbeddedIcons.OfTheKit);
		configure?.Invoke(new UiBuilder(services));

		// The components and the assists read their words through IStringLocalizer<T>; AddLocalization
		// registers with TryAdd too, so an application's own localization stays.
		services.AddLocalization();
		// Registered after configure, so anything the callback registered through the builder's
		// collection takes precedence.
		services.TryAddSingleton<IIconSet, IconSet>();
		services.TryAddSingleton<TimeProvider>(StorableTimeProvider.System);

		services.TryAddSingleton<IDialogSizes, InMemoryDialogSizes>();
		services.TryAddSingleton(Keyboard.OfThisMachine());
		// Resolves Keyboard from the provider, so a Keyboard an application registered earlier is
		// what tables get.
		services.TryAddSingleton(provider => new TableKeyboard(provider.GetRequiredService<Keyboard>()));

		// Scoped because IJSRuntime belongs to a circuit.
		services.TryAddScoped(provider => new Clipboard(provider.GetRequiredService<IJSRuntime>()));

		services.TryAddSingleton(provider => new JsonInspections(provider.GetRequiredService<IStringLocalizer<JsonInspections>>()));
		// Shares whatever TimeProvider ended up registered, the application's or the kit's
		// storable system one.
		services.TryAddSingleton(provider => new ValueHints(provider.GetRequiredService<IStringLocalizer<ValueHints>>(), provider.GetRequiredService<TimeProvider>()));

		services.TryAddSingleton(ThreadPoolWork.Shared);
		return services;
	}

	/// <summary>Registers the <see cref="NotificationCentre">center</see> of the notifications of the kit.</summary>
	/// <remarks>
	/// The center is a scoped service of its own, and is not registered by <see cref="AddUi"/>.
	/// It is registered with <c>TryAddScoped</c>, so that an application which registered its own before this call keeps it.
	/// </remarks>
	/// <seealso cref="AddUi" />
	public static IServiceCollection AddNotifications(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);
		// Both dependencies are optional here: without a registered TimeProvider the system clock
		// is used, and the logger may be null.
		services.TryAddScoped(provider => new NotificationCentre(provider.GetService<TimeProvider>() ?? TimeProvider.System, provider.GetService<ILogger<NotificationCentre>>()));
		return services;
	}
}

/// <summary>Configures what <see cref="ServiceCollectionExtensions.AddUi"/> registers.</summary>
/// <seealso cref="ServiceCollectionExtensions.AddUi"/>
public sealed class UiBuilder
{
	private readonly IServiceCollection _services;

	/// <summary>Constructs a kit builder on a collection of services.</summary>
	internal UiBuilder(IServiceCollection services) => _services = services;

	/// <summary>Registers the icons embedded as manifest resources in an <paramref name="assembly"/>.</summary>
	/// <param name="prefix">What the manifest resources of the icons start with, ending in a slash.</param>
	public UiBuilder AddIcons(Assembly assembly, string prefix)
	{
		ArgumentNullException.ThrowIfNull(assembly);
		ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
		// The prefix is joined to icon names directly, so a missing slash would run the two
		// together.
		if (!prefix.EndsWith('/'))
			throw new ArgumentException($"The prefix '{prefix}' of the icons needs to end in '/'.", nameof(prefix));
		Add(_services, new EmbeddedIcons { Assembly = assembly, Prefix = prefix });
		return this;
	}

	/// <summary>Registers <paramref name="icons"/> once, and has the icon set read them ahead.</summary>
	internal static void Add(IServiceCollection services, EmbeddedIcons icons)
	{
		// Equality of the instances decides duplicates, so calling AddUi twice, or adding the same
		// icons again, registers them once.
		if (!services.Any(service => service.ServiceType == typeof(EmbeddedIcons) && Equals(service.ImplementationInstance, icons)))
			services.AddSingleton(icons);
		// Runs even for icons that were already registered.
		IconSet.ReadAhead(icons);
	}
}
