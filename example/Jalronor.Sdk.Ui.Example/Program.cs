/*
 * Boots the example app in the browser, rendering App into the #app element with the UI kit and
 * its notifications registered.
 */
using Jalronor.Sdk.Ui.DependencyInjection;
using Jalronor.Sdk.Ui.Example;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.Services.AddUi().AddNotifications();
await builder.Build().RunAsync();
