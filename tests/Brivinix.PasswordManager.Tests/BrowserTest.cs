using Microsoft.Playwright;
using Xunit;

namespace Brivinix.PasswordManager.Tests;

/// <summary>
/// Each test gets its own browser context, so local storage and IndexedDB start empty.
/// </summary>
[Collection(AppCollection.Name)]
public abstract class BrowserTest(AppFixture app) : IAsyncLifetime
{
    protected const string Password = "Secret123!";

    protected AppFixture App { get; } = app;

    protected IBrowserContext Context { get; private set; } = null!;

    protected IPage Page { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Context = await App.Browser.NewContextAsync(new BrowserNewContextOptions
        {
            BaseURL = App.BaseUrl, AcceptDownloads = true, Permissions = ["clipboard-read", "clipboard-write"]
        });
        Context.SetDefaultTimeout(15000);
        Page = await Context.NewPageAsync();
    }

    public async Task DisposeAsync() => await Context.CloseAsync();

    protected async Task LogIn(string email, string password = Password)
    {
        await Page.GotoAsync("/login");
        await Page.GetByLabel("Email").FillAsync(email);
        await Page.GetByLabel("Password").FillAsync(password);
        await Page.GetByRole(AriaRole.Button, new() { Name = "Log in" }).ClickAsync();
    }

    protected async Task LogOut()
    {
        await Page.GetByText("Logout").ClickAsync();
        await Expect(Page.GetByRole(AriaRole.Link, new() { Name = "Login" })).ToBeVisibleAsync();
    }

    protected async Task<string> SignedInUser(string key = "personal-key")
    {
        var email = await App.CreateUser(key);
        await SignIn(email);
        return email;
    }

    protected async Task SignIn(string email)
    {
        await LogIn(email);
        await Expect(Page.GetByText("Logout")).ToBeVisibleAsync();
    }

    /// <summary>
    /// Picks an option of the MudSelect whose label is given.
    /// </summary>
    protected async Task Choose(string label, string option)
    {
        await Page.Locator("div.mud-select").Filter(new() { Has = Page.Locator("label", new() { HasText = label }) }).First.ClickAsync();
        await Page.Locator(".mud-popover-open .mud-list-item", new() { HasText = option }).First.ClickAsync();
    }

    protected async Task AddGroup(string name, string key)
    {
        await Page.GotoAsync("/groups/add");
        await Field("Name").FillAsync(name);
        await Field("Encryption key").FillAsync(key);
        await Field("Confirm encryption key").FillAsync(key);
        await Button("Submit").ClickAsync();
        await Expect(Page).ToHaveURLAsync(App.BaseUrl + "/groups");
    }

    protected async Task AddItem(string label, string password, string key, string? group = null)
    {
        await Page.GotoAsync("/add");
        if (group != null)
        {
            await Choose("Group", group);
        }
        await Field("Encryption key").FillAsync(key);
        await Field("UserName").FillAsync(label.ToLowerInvariant());
        await Field("Password").FillAsync(password);
        await Field("Label").FillAsync(label);
        await Button("Submit").ClickAsync();
        await Expect(Page).ToHaveURLAsync(App.BaseUrl + "/");
    }

    /// <summary>
    /// The list's card of the item with the label.
    /// </summary>
    protected ILocator Card(string label) => Page.Locator(".mud-card").Filter(new() { HasText = label });

    /// <summary>
    /// Shows an item's password on the list, typing the key when the dialog asks for it.
    /// </summary>
    protected async Task Reveal(string label, string? key)
    {
        await Card(label).Locator("button").Nth(1).ClickAsync();
        if (key != null)
        {
            await EnterKey(key);
        }
    }

    /// <summary>
    /// Answers the key dialog.
    /// </summary>
    protected async Task EnterKey(string key)
    {
        await Page.Locator(".mud-dialog").GetByLabel("Encryption key").FillAsync(key);
        await Page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Ok" }).ClickAsync();
    }

    /// <summary>
    /// Opens the list and searches once the page has loaded its groups; a click before that is
    /// ignored by the page.
    /// </summary>
    protected async Task Search(string text = "")
    {
        await Page.GotoAsync("/");
        await Page.GetByText("Click Search to load data.").WaitForAsync();
        await Field("Search text").FillAsync(text);
        await Button("Search").ClickAsync();
    }

    /// <summary>
    /// Calls the API with the signed-in user's token, to set up data or to look at the server's.
    /// </summary>
    protected async Task<HttpResponseMessage> Api(HttpMethod method, string uri, object? payload = null)
    {
        var request = new HttpRequestMessage(method, uri)
        {
            Content = payload == null ? null : System.Net.Http.Json.JsonContent.Create(payload)
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
            await Page.EvaluateAsync<string>("localStorage.getItem('authToken')"));
        return await App.Api.SendAsync(request);
    }

    /// <summary>
    /// Adds a user to the signed-in Admin's account through the API; returns the e-mail.
    /// </summary>
    protected async Task<string> AddAccountUser(string key = "user-key")
    {
        var email = $"member{Guid.NewGuid():N}@example.com";
        (await Api(HttpMethod.Post, "Users/Insert", new
        {
            Id = Guid.NewGuid(), Email = email, Password, FirstName = "Ben", LastName = "Ray",
            EncryptionHash = Shared.Services.HashProvider.ComputeSha256(key)
        })).EnsureSuccessStatusCode();
        return email;
    }

    /// <summary>
    /// Opens a page and waits until it has loaded its data; until then the page ignores clicks.
    /// </summary>
    protected async Task Open(string path)
    {
        await Page.GotoAsync(path);
        await Loaded();
    }

    /// <summary>
    /// The connection chip takes the place of the loader once the page's work is done.
    /// </summary>
    protected async Task Loaded() => await Expect(Page.GetByText("Online", new() { Exact = true })).ToBeVisibleAsync();

    protected async Task ExpectClipboard(string text) =>
        await Page.WaitForFunctionAsync("text => navigator.clipboard.readText().then(value => value === text)", text);

    protected ILocator Field(string label) => Page.GetByLabel(label, new() { Exact = true });

    protected ILocator Button(string name) => Page.GetByRole(AriaRole.Button, new() { Name = name });

    protected static ILocatorAssertions Expect(ILocator locator) => Assertions.Expect(locator);

    protected static IPageAssertions Expect(IPage page) => Assertions.Expect(page);
}
