/*
 * Browser tests cover password items: adding, searching, revealing, editing, deleting, offline
 * work, automatic sync and key changes. Each test signs in with the personal key, adds items
 * through AddItem, loads them with Search and checks the cards. ServerItems reads the server's
 * stored copy through the Api helper, which tells local changes apart from what reached the
 * server. Once a key has been accepted for a scope, the list page uses it for later reveals in
 * that scope. Offline tests take the whole browser context off the network until it is switched
 * back.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.Playwright;
using Xunit;

namespace Brivinix.PasswordManager.Tests;

public class ItemsTests(AppFixture app) : BrowserTest(app)
{
    private const string Key = "personal-key";

    [Fact]
    public async Task AddChecksKeyAndPasswordThenSavesPersonalAndGroupItems()
    {
        await SignedInUser(Key);
        await AddGroup("Team", "team-key");
        await Page.GotoAsync("/add");
        // First the key is wrong while a password is given, then the key is right while the
        // password is empty, so each message is checked on its own.
        await Field("Encryption key").FillAsync("wrong key");
        await Field("Password").FillAsync("secret");
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("Invalid encryption key!")).ToBeVisibleAsync();
        await Field("Encryption key").FillAsync(Key);
        await Field("Password").FillAsync("");
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("The Password field is required.")).ToBeVisibleAsync();

        await AddItem("Mail", "mail-secret", Key);
        await AddItem("Wiki", "wiki-secret", "team-key", "Team");

        await Search();
        // Items without a group carry the [Without Group] label on their card.
        await Expect(Card("Mail")).ToContainTextAsync("[Without Group]");
        await Expect(Card("Wiki")).ToContainTextAsync("Team");
        await Reveal("Wiki", "team-key");
        await Expect(Card("Wiki")).ToContainTextAsync("wiki-secret");
    }

    [Fact]
    public async Task ListFiltersByTextGroupAndSyncStateAndKeepsThem()
    {
        await SignedInUser(Key);
        await AddGroup("Team", "team-key");
        await AddItem("Mail", "a", Key);
        await AddItem("Bank", "b", Key);
        await AddItem("Wiki", "c", "team-key", "Team");

        await Search();
        await Expect(Page.GetByText("3 \u00a0Items")).ToBeVisibleAsync();
        await Search("bank");
        // The count text uses a non-breaking space and the singular Item for one match; Exact
        // keeps this from matching a longer text such as "1 Items".
        await Expect(Page.GetByText("1 \u00a0Item", new() { Exact = true })).ToBeVisibleAsync();
        await Expect(Card("Bank")).ToBeVisibleAsync();

        await Field("Search text").FillAsync("");
        // With the text cleared, the group filter alone picks the two personal items, and then the
        // single Team item.
        await Choose("Group", "[Without Group]");
        await Button("Search").ClickAsync();
        await Expect(Page.GetByText("2 \u00a0Items")).ToBeVisibleAsync();
        await Choose("Group", "Team");
        await Button("Search").ClickAsync();
        await Expect(Page.GetByText("1 \u00a0Item", new() { Exact = true })).ToBeVisibleAsync();
        await Expect(Card("Wiki")).ToBeVisibleAsync();

        // Clicking the checkbox label refreshes the list at once, and none of the items added
        // online is out of sync.
        await Page.GetByText("Out of sync only").ClickAsync();
        await Expect(Page.GetByText("0 \u00a0Items")).ToBeVisibleAsync();

        // Leaving for About and coming back through the menu must keep the Team filter chosen
        // above.
        await Page.Locator(".mud-drawer").GetByText("About").ClickAsync();
        await Page.Locator(".mud-drawer").GetByRole(AriaRole.Link, new() { Name = "Passwords", Exact = true }).ClickAsync();
        await Expect(Page.Locator("div.mud-select").First).ToContainTextAsync("Team");
    }

    [Fact]
    public async Task RevealAsksKeyOncePerGroupAndCopiesFields()
    {
        await SignedInUser(Key);
        await AddItem("Mail", "mail-secret", Key);
        await AddItem("Bank", "bank-secret", Key);
        await Search();

        // A wrong key leaves the dialog open with an error, and EnterKey then retries in that same
        // dialog.
        await Reveal("Bank", "not the key");
        await Expect(Page.Locator(".mud-dialog").GetByText("Invalid encryption key!")).ToBeVisibleAsync();
        await EnterKey(Key);
        await Expect(Card("Bank")).ToContainTextAsync("bank-secret");

        // Mail opens without a key because the personal key was already accepted for Bank.
        await Reveal("Mail", null);
        await Expect(Card("Mail")).ToContainTextAsync("mail-secret");
        // The card buttons are in a fixed order: 0 copies the user name, 1 hides the password
        // again and 2 copies the password.
        await Card("Mail").Locator("button").Nth(1).ClickAsync();
        await Expect(Card("Mail")).Not.ToContainTextAsync("mail-secret");

        await Card("Mail").Locator("button").Nth(2).ClickAsync();
        await ExpectClipboard("mail-secret");
        await Card("Mail").Locator("button").Nth(0).ClickAsync();
        await ExpectClipboard("mail");
    }

    [Fact]
    public async Task EditChangesFieldsAndReEncryptsForNewGroup()
    {
        await SignedInUser(Key);
        await AddGroup("Team", "team-key");
        await AddItem("Mail", "mail-secret", Key);
        await Search();
        await Card("Mail").Locator("a[href^='/edit/']").ClickAsync();
        await Expect(Field("Label")).ToHaveValueAsync("Mail");

        // The item moves to Team with the team key, and no new password is typed.
        await Choose("Group", "Team");
        await Field("Encryption key").FillAsync("team-key");
        await Field("Label").FillAsync("Team mail");
        await Button("Submit").ClickAsync();
        // Without a typed password the stored one is decrypted with the old key first.
        await EnterKey(Key);
        // Saving lands on the /true route, where the list already shows the edited item without a
        // new search.
        await Expect(Page).ToHaveURLAsync(App.BaseUrl + "/true");
        await Expect(Page.GetByText("1 \u00a0Item", new() { Exact = true })).ToBeVisibleAsync();

        await Expect(Card("Team mail")).ToContainTextAsync("Team");
        // Only the team key now decrypts the item, so its password was re-encrypted for the new
        // group.
        await Reveal("Team mail", "team-key");
        await Expect(Card("Team mail")).ToContainTextAsync("mail-secret");
    }

    [Fact]
    public async Task DetailsShowAllFieldsAndLeadToEditAndDelete()
    {
        await SignedInUser(Key);
        await Page.GotoAsync("/add");
        await Field("Encryption key").FillAsync(Key);
        await Field("URL/Address").FillAsync("https://mail.example.com");
        await Field("UserName").FillAsync("ann");
        await Field("Password").FillAsync("mail-secret");
        await Field("Label").FillAsync("Mail");
        await Field("Description").FillAsync("Work inbox");
        await Button("Submit").ClickAsync();
        await Expect(Page).ToHaveURLAsync(App.BaseUrl + "/");
        await Search();
        await Card("Mail").Locator("a[href^='/details/']").ClickAsync();

        await Expect(Page.GetByText("Password Details")).ToBeVisibleAsync();
        await Expect(Page.GetByRole(AriaRole.Link, new() { Name = "https://mail.example.com" })).ToBeVisibleAsync();
        await Expect(Page.GetByText("Work inbox")).ToBeVisibleAsync();
        // The first button in the Password field asks for the key before it shows the password.
        await Page.Locator(".mud-field").Filter(new() { HasText = "Password" }).Locator("button").First.ClickAsync();
        await EnterKey(Key);
        await Expect(Page.GetByText("mail-secret")).ToBeVisibleAsync();
        await Page.Locator(".mud-field").Filter(new() { HasText = "UserName" }).Locator("button").ClickAsync();
        await ExpectClipboard("ann");

        await Page.GetByRole(AriaRole.Link, new() { Name = "Edit" }).ClickAsync();
        // An edit opened from the details page ends its URL with /details, and Back returns to the
        // details page.
        await Expect(Page).ToHaveURLAsync(new Regex("/edit/.+/details$"));
        await Page.GetByRole(AriaRole.Link, new() { Name = "Back" }).ClickAsync();
        await Expect(Page).ToHaveURLAsync(new Regex("/details/"));

        await Button("Delete").ClickAsync();
        await Page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Delete" }).ClickAsync();
        await Expect(Page).ToHaveURLAsync(App.BaseUrl + "/");
        await Search();
        await Expect(Page.GetByText("No data to display.")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task DeleteFromListAsksAndRemovesOnServer()
    {
        await SignedInUser(Key);
        await AddItem("Mail", "a", Key);
        await AddItem("Bank", "b", Key);
        await Search();

        // The last card button opens the delete confirmation, and Cancel leaves both items in
        // place.
        await Card("Bank").Locator("button").Last.ClickAsync();
        await Page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Cancel" }).ClickAsync();
        await Expect(Page.GetByText("2 \u00a0Items")).ToBeVisibleAsync();
        await Card("Bank").Locator("button").Last.ClickAsync();
        await Page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Delete" }).ClickAsync();
        await Expect(Page.GetByText("1 \u00a0Item", new() { Exact = true })).ToBeVisibleAsync();

        await Page.ReloadAsync();
        await Search();
        await Expect(Card("Bank")).ToHaveCountAsync(0);
        // The server still lists Bank, with Deleted set.
        Assert.True((await ServerItems()).Single(i => i.Label == "Bank").Deleted);
    }

    [Fact]
    public async Task OfflineChangesStayLocalUntilSynchronized()
    {
        await SignedInUser(Key);
        await AddItem("Mail", "a", Key);
        await Search();
        await Expect(Card("Mail")).ToBeVisibleAsync();
        // From here every request from this browser context fails.
        await Context.SetOfflineAsync(true);

        await Button("Synchronize").ClickAsync();
        // Synchronize while offline shows the Offline marker and keeps the cached cards.
        await Expect(Page.GetByText("Offline", new() { Exact = true })).ToBeVisibleAsync();
        await Expect(Card("Mail")).ToBeVisibleAsync();
        await Page.GetByRole(AriaRole.Link, new() { Name = "Password", Exact = true }).ClickAsync();
        await Field("Encryption key").FillAsync(Key);
        await Field("Password").FillAsync("offline-secret");
        await Field("Label").FillAsync("Offline");
        await Button("Submit").ClickAsync();
        await Page.GetByText("Click Search to load data.").WaitForAsync();
        await Button("Search").ClickAsync();
        // An item added offline is saved locally and marked out of sync.
        await Expect(Card("Offline")).ToContainTextAsync("Item out of sync!");
        await Card("Mail").Locator("a[href^='/edit/']").ClickAsync();
        await Field("Encryption key").FillAsync(Key);
        await Field("Label").FillAsync("Mail edited");
        await Button("Submit").ClickAsync();
        // An existing item edited offline is marked out of sync as well.
        await Expect(Card("Mail edited")).ToContainTextAsync("Item out of sync!");

        await Context.SetOfflineAsync(false);
        // Back online, a single sync sends both changes: no card stays out of sync and the server
        // holds both labels.
        await Button("Synchronize").ClickAsync();
        await Loaded();
        await Button("Search").ClickAsync();
        await Expect(Card("Mail edited")).ToBeVisibleAsync();
        await Expect(Page.GetByText("Item out of sync!")).ToHaveCountAsync(0);
        var labels = (await ServerItems()).Select(i => i.Label).ToList();
        Assert.Contains("Offline", labels);
        Assert.Contains("Mail edited", labels);
    }

    [Fact]
    public async Task AutomaticSyncFollowsInterval()
    {
        // One second between automatic syncs instead of the shipped five minutes.
        await Context.RouteAsync("**/appsettings.json", route => route.FulfillAsync(new() { Body = "{\"AutoSyncInterval\": 1}" }));
        // The route is registered before SignedInUser opens the app, so the app's first load
        // already reads the one-second interval.
        var email = await SignedInUser(Key);
        await AddItem("Mail", "a", Key);
        await Search();
        await Expect(Card("Mail")).ToBeVisibleAsync();
        // The server's copy of Mail loses its hash; the sync still takes the item added after it.
        var mail = (await ServerItems()).Single();
        mail.Hash = null!;
        // Items/Update writes the altered copy straight to the server, outside the page.
        await Api(HttpMethod.Post, "Items/Update", mail);

        // A second browser context has its own cookies and storage; it signs in as the same user
        // and adds an item the first page has not loaded.
        var other = await App.Browser.NewContextAsync(new() { BaseURL = App.BaseUrl });
        var page = await other.NewPageAsync();
        await page.GotoAsync("/login");
        await page.GetByLabel("Email").FillAsync(email);
        await page.GetByLabel("Password").FillAsync(Password);
        await page.GetByRole(AriaRole.Button, new() { Name = "Log in" }).ClickAsync();
        await page.GetByText("Logout").WaitForAsync();
        await page.GotoAsync("/add");
        await page.GetByLabel("Encryption key", new() { Exact = true }).FillAsync(Key);
        await page.GetByLabel("Password", new() { Exact = true }).FillAsync("elsewhere");
        await page.GetByLabel("Label", new() { Exact = true }).FillAsync("Elsewhere");
        await page.GetByRole(AriaRole.Button, new() { Name = "Submit" }).ClickAsync();
        await Assertions.Expect(page).ToHaveURLAsync(App.BaseUrl + "/");
        await other.CloseAsync();

        // Waiting just over the interval lets an automatic sync run, so Search shows Elsewhere
        // without a manual Synchronize.
        await Task.Delay(1100);
        await Button("Search").ClickAsync();
        await Expect(Card("Elsewhere")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task ChangeKeyReEncryptsPersonalItems()
    {
        await SignedInUser(Key);
        await AddItem("Mail", "mail-secret", Key);
        await Page.GotoAsync("/change-key");
        await Field("Current encryption key").FillAsync("not it");
        await Field("New encryption key").FillAsync("new-key");
        await Field("Confirm encryption key").FillAsync("new-key");
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("Invalid current encryption key!")).ToBeVisibleAsync();

        await Field("Current encryption key").FillAsync(Key);
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("Encryption key changed successfully!")).ToBeVisibleAsync();
        // A second change on the same visit starts from the key just set.
        await Field("Current encryption key").FillAsync("new-key");
        await Field("New encryption key").FillAsync("newer-key");
        await Field("Confirm encryption key").FillAsync("newer-key");
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("Encryption key changed successfully!")).ToBeVisibleAsync();

        await Search();
        // The original key now fails and only the latest key decrypts, so both changes were
        // applied in turn.
        await Reveal("Mail", Key);
        await Expect(Page.Locator(".mud-dialog").GetByText("Invalid encryption key!")).ToBeVisibleAsync();
        await EnterKey("newer-key");
        await Expect(Card("Mail")).ToContainTextAsync("mail-secret");
    }

    [Fact]
    public async Task SignInAgainWithoutReloadLoadsItemsFromServer()
    {
        var email = await SignedInUser(Key);
        await AddItem("Mail", "a", Key);
        await Search();
        await Expect(Card("Mail")).ToBeVisibleAsync();

        // Logout empties the local stores; the next sign-in in the same page syncs them again.
        await LogOut();
        await Page.GetByLabel("Email").FillAsync(email);
        await Page.GetByLabel("Password").FillAsync(Password);
        await Button("Log in").ClickAsync();
        // The list waits for a search, and the item then comes from the server sync run after
        // signing in.
        await Page.GetByText("Click Search to load data.").WaitForAsync();
        await Button("Search").ClickAsync();
        await Expect(Card("Mail")).ToBeVisibleAsync();
    }

    /// <summary>
    /// Sends a GET to Items/Get through Api and reads the JSON body as a list of AppItem; the !
    /// assumes the body is not null.
    /// </summary>
    private async Task<List<AppItem>> ServerItems() =>
        (await (await Api(HttpMethod.Get, "Items/Get")).Content.ReadFromJsonAsync<List<AppItem>>())!;
}
