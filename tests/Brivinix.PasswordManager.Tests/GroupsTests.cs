/*
 * Browser tests drive the group pages through Playwright. Each test signs in a fresh user with the
 * shared BrowserTest helpers and creates groups with AddGroup. It then works the list, add, edit,
 * change-key and membership pages, and checks the result on screen and again after a reload or
 * after signing in as another account. Rows are found by their visible text through Row and
 * MemberRow. Tests that reveal items rely on group keys typed into the add forms earlier in the
 * same test.
 */
using Microsoft.Playwright;
using Xunit;

namespace Brivinix.PasswordManager.Tests;

public class GroupsTests(AppFixture app) : BrowserTest(app)
{
    [Fact]
    public async Task ListSynchronizesAndDeletesAfterConfirm()
    {
        await SignedInUser();
        await AddGroup("Team", "team-key");
        await AddGroup("Old", "old-key");
        await Expect(Row("Old")).ToBeVisibleAsync();

        // The list is synchronized and left to finish loading before the button in the Old row is
        // clicked; only the Delete button inside the confirmation dialog removes the group.
        await Button("Synchronize").ClickAsync();
        await Loaded();
        await Row("Old").Locator("button").ClickAsync();
        await Page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Delete" }).ClickAsync();

        await Expect(Row("Old")).ToHaveCountAsync(0);
        await Expect(Row("Team")).ToBeVisibleAsync();
        // The reload checks that the deletion and the remaining group come back after the page
        // reloads, not only from the in-page state.
        await Page.ReloadAsync();
        await Expect(Row("Team")).ToBeVisibleAsync();
        await Expect(Row("Old")).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task AddChecksNameAndKeys()
    {
        await SignedInUser();
        // Submitting with no name and mismatched keys shows both validation messages at once.
        await Page.GotoAsync("/groups/add");
        await Field("Encryption key").FillAsync("one");
        await Field("Confirm encryption key").FillAsync("two");
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("Name not provided!")).ToBeVisibleAsync();
        await Expect(Page.GetByText("Encryption keys do not match!")).ToBeVisibleAsync();

        await AddGroup("Team", "team-key");
        await Expect(Row("Team")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task EditRenamesAndSwitchesActive()
    {
        await SignedInUser();
        await AddGroup("Team", "team-key");
        await Row("Team").Locator("a[href^='/groups/edit/']").ClickAsync();
        await Expect(Field("Name")).ToHaveValueAsync("Team");

        await Field("Name").FillAsync("Crew");
        // Clicking the label toggles the Is Active checkbox once, and the page must show it
        // unchecked after the reload, so a new group starts out active.
        await Page.GetByText("Is Active").ClickAsync();
        await Button("Submit").ClickAsync();

        await Expect(Row("Crew")).ToBeVisibleAsync();
        await Page.ReloadAsync();
        await Row("Crew").Locator("a[href^='/groups/edit/']").ClickAsync();
        await Expect(Field("Name")).ToHaveValueAsync("Crew");
        await Expect(Page.GetByRole(AriaRole.Checkbox, new() { Name = "Is Active" })).Not.ToBeCheckedAsync();
    }

    [Fact]
    public async Task ChangeKeyReEncryptsTheGroupItems()
    {
        await SignedInUser();
        await AddGroup("Team", "team-key");
        await AddItem("Wiki", "wiki-secret", "team-key", "Team");
        await Page.GotoAsync("/groups");
        await Row("Team").Locator("a[href^='/groups/change-key/']").ClickAsync();
        await Loaded();
        // A wrong current key is refused with a message; the new and confirm fields keep their
        // values, so only the current key is typed again below.
        await Field("Current encryption key").FillAsync("wrong");
        await Field("New encryption key").FillAsync("new-team-key");
        await Field("Confirm encryption key").FillAsync("new-team-key");
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("Invalid current encryption key!")).ToBeVisibleAsync();

        await Field("Current encryption key").FillAsync("team-key");
        await Button("Submit").ClickAsync();
        await Expect(Page).ToHaveURLAsync(App.BaseUrl + "/groups");

        // The old group key now fails in the reveal dialog and the new key decrypts the item,
        // which shows the group's items were re-encrypted.
        await Search();
        await Reveal("Wiki", "team-key");
        await Expect(Page.Locator(".mud-dialog").GetByText("Invalid encryption key!")).ToBeVisibleAsync();
        await EnterKey("new-team-key");
        await Expect(Card("Wiki")).ToContainTextAsync("wiki-secret");
    }

    [Fact]
    public async Task MembersSeeTheGroupItemsUntilRemoved()
    {
        var admin = await SignedInUser();
        var member = await AddAccountUser();
        await AddGroup("Team", "team-key");
        await AddItem("Wiki", "wiki-secret", "team-key", "Team");
        await Page.GotoAsync("/groups");
        await Row("Team").Locator("a[href^='/groups/users/']").ClickAsync();
        // The membership page URL is kept so the admin can go straight back to it after switching
        // accounts.
        var usersPage = Page.Url;
        // The button in the member's row toggles membership, and its label turning to Remove
        // confirms the member was added.
        await MemberRow(member).GetByRole(AriaRole.Button).ClickAsync();
        await Expect(MemberRow(member).GetByRole(AriaRole.Button)).ToContainTextAsync("Remove");

        await LogOut();
        await SignIn(member);
        await Search();
        await Expect(Card("Wiki")).ToBeVisibleAsync();

        await LogOut();
        await SignIn(admin);
        await Page.GotoAsync(usersPage);
        await MemberRow(member).GetByRole(AriaRole.Button).ClickAsync();
        await Expect(MemberRow(member).GetByRole(AriaRole.Button)).ToContainTextAsync("Add");
        await LogOut();
        await SignIn(member);
        await Search();
        // After removal the member's search finds nothing, so the group item is no longer visible
        // to that account.
        await Expect(Page.GetByText("No data to display.")).ToBeVisibleAsync();
    }

    /// <summary>
    /// Filter with HasText matches any part of the row text, so Row picks every table row that
    /// contains the name.
    /// </summary>
    private ILocator Row(string name) => Page.Locator("tr").Filter(new() { HasText = name });

    private ILocator MemberRow(string email) => Page.Locator(".mud-list-item").Filter(new() { HasText = email });
}
