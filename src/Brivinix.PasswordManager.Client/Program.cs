/*
 * Starts the WebAssembly client: it reads AppSettings, makes the API address absolute and
 * registers the services. The session, auth provider, encryption service and endpoints are scoped,
 * so in the browser each is one instance shared for the app's lifetime.
 */
using Blazored.LocalStorage;
using Brivinix.PasswordManager.Client;
using Brivinix.PasswordManager.Client.Authentication;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Endpoints;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using MudBlazor.Services;
using TG.Blazor.IndexedDB;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

var appSettings = builder.Configuration.Get<AppSettings>() ?? new AppSettings();
// A relative API address is resolved against the address the client was loaded from.
appSettings.ApiUrl = new Uri(new Uri(builder.HostEnvironment.BaseAddress), appSettings.ApiUrl).ToString();
builder.Services.AddSingleton(appSettings);
builder.Services.AddHttpClient();
builder.Services.AddBlazoredLocalStorage();
builder.Services.AddMudServices();
// These store names must match the strings AuthStateProvider passes to ClearStore on logout.
builder.Services.AddIndexedDB("Brivinix.PasswordManager", "Groups", "Items");
builder.Services.AddAuthorizationCore();
builder.Services.AddScoped<AuthenticationStateProvider, AuthStateProvider>();
builder.Services.AddScoped<IAppSession, AppSession>();
builder.Services.AddScoped<IAuthenticationService, AuthenticationService>();
builder.Services.AddScoped<EncryptionService>();
builder.Services.AddScoped<AccountEndpoint>();
builder.Services.AddScoped<GroupsEndpoint>();
builder.Services.AddScoped<ItemsEndpoint>();

await builder.Build().RunAsync();
