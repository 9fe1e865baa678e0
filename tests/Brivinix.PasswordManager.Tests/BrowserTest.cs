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
        await LogIn(email);
        await Expect(Page.GetByText("Logout")).ToBeVisibleAsync();
        return email;
    }

    protected ILocator Field(string label) => Page.GetByLabel(label, new() { Exact = true });

    protected ILocator Button(string name) => Page.GetByRole(AriaRole.Button, new() { Name = name });

    protected static ILocatorAssertions Expect(ILocator locator) => Assertions.Expect(locator);

    protected static IPageAssertions Expect(IPage page) => Assertions.Expect(page);
}
