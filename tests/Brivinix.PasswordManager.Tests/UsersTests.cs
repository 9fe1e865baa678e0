/*
 * Browser tests of the user administration pages: listing and deleting users, adding and editing
 * them, setting their passwords, granting the Admin role and group membership, and turning away
 * non-admins. Every test first calls SignedInUser, and most then add a second user to the same
 * account with AddAccountUser. They drive the pages through Playwright locators, then log out and
 * sign in as the other user to check that the change took effect. Group setup that the pages don't
 * offer goes straight to the API through Api.
 */
using System.Net.Http.Json;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.Playwright;
using Xunit;

namespace Brivinix.PasswordManager.Tests;

public class UsersTests(AppFixture app) : BrowserTest(app)
{
    [Fact]
    public async Task ListShowsAccountUsersAndDeletesAfterConfirm()
    {
        var admin = await SignedInUser();
        var member = await AddAccountUser();
        // The expected count of two rows shows that the list holds only the signed-in user and the
        // added member, so the user made here must not be listed.
        await App.CreateUser();
        await Page.GotoAsync("/users");
        await Expect(Page.Locator("tbody tr")).ToHaveCountAsync(2);
        await Expect(Row(admin)).ToBeVisibleAsync();

        // The row's button opens a confirmation dialog, and the row is only removed after Delete
        // is pressed inside that dialog.
        await Row(member).Locator("button").ClickAsync();
        await Page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Delete" }).ClickAsync();

        // A count of zero checks that the row is gone from the page, not merely hidden.
        await Expect(Row(member)).ToHaveCountAsync(0);
        await LogOut();
        // The deleted user's credentials must now be rejected at login.
        await LogIn(member);
        await Expect(Page.GetByText("Invalid email or password!")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task AddChecksFieldsAndNewUserSignsInWithGivenKey()
    {
        await SignedInUser();
        // The "N" format gives 32 hex digits with no hyphens, so each run uses a new address and
        // earlier runs can't collide with it.
        var email = $"added{Guid.NewGuid():N}@example.com";
        await Page.GotoAsync("/users/add");
        await Field("Surname").FillAsync("Ray");
        await Field("Email").FillAsync(email);
        await Field("Password").FillAsync(Password);
        // The empty Name and the mismatched confirmation are submitted together, so both
        // validation messages must appear after one click.
        await Field("Confirm password").FillAsync("other");
        await Field("Encryption key").FillAsync("ben-key");
        await Field("Confirm encryption key").FillAsync("ben-key");
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("FirstName not provided!")).ToBeVisibleAsync();
        await Expect(Page.GetByText("Passwords do not match!")).ToBeVisibleAsync();

        await Field("Name").FillAsync("Ben");
        await Field("Confirm password").FillAsync(Password);
        await Button("Submit").ClickAsync();
        // The list shows the name and surname joined by a space, so "Ben Ray" confirms both fields
        // were saved.
        await Expect(Row(email)).ToContainTextAsync("Ben Ray");

        await LogOut();
        await SignIn(email);
        // Adding an item with the encryption key entered on the add form shows that the new user
        // really got that key.
        await AddItem("Mail", "mail-secret", "ben-key");
    }

    [Fact]
    public async Task EditSavesNamesAndEmail()
    {
        await SignedInUser();
        var member = await AddAccountUser();
        var changed = $"changed{Guid.NewGuid():N}@example.com";
        await Page.GotoAsync("/users");
        // The prefix selector finds the edit link whatever user id follows it in the href.
        await Row(member).Locator("a[href^='/users/edit/']").ClickAsync();
        await Expect(Field("Email")).ToHaveValueAsync(member);

        await Field("Name").FillAsync("Bea");
        await Field("Surname").FillAsync("Moss");
        await Field("Email").FillAsync(changed);
        await Button("Submit").ClickAsync();

        await Expect(Row(changed)).ToContainTextAsync("Bea Moss");
        // Opening the form again checks that the surname was stored and not just shown in the
        // list.
        await Row(changed).Locator("a[href^='/users/edit/']").ClickAsync();
        await Expect(Field("Surname")).ToHaveValueAsync("Moss");
    }

    [Fact]
    public async Task SetPasswordReplacesTheUsersPassword()
    {
        await SignedInUser();
        var member = await AddAccountUser();
        await Page.GotoAsync("/users");
        await Row(member).Locator("a[href^='/users/change-password/']").ClickAsync();
        // The header names the user as "Ben Ray (email)", which matches the names AddAccountUser
        // gives the member.
        await Expect(Page.GetByText($"Ben Ray ({member})")).ToBeVisibleAsync();
        await Field("New password").FillAsync("Reset789!");
        await Field("Confirm password").FillAsync("Reset789!");
        await Button("Submit").ClickAsync();
        await Expect(Page).ToHaveURLAsync(App.BaseUrl + "/users");

        await LogOut();
        // The member's original password must now fail, and only the new one works.
        await LogIn(member);
        await Expect(Page.GetByText("Invalid email or password!")).ToBeVisibleAsync();
        await LogIn(member, "Reset789!");
        await Expect(Page.GetByText("Logout")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task AdminRoleShowsUsersLinkFromNextSignIn()
    {
        var admin = await SignedInUser();
        var member = await AddAccountUser();
        await Page.GotoAsync("/users");
        await Row(member).Locator("a[href^='/users/roles/']").ClickAsync();
        // The URL is kept so the admin can come back to this user's roles after signing in again.
        var rolesPage = Page.Url;
        // The same button toggles the role, and its label shows the next action: Remove once the
        // role is held, Add once it is not.
        await RoleRow("Admin").GetByRole(AriaRole.Button).ClickAsync();
        await Expect(RoleRow("Admin").GetByRole(AriaRole.Button)).ToContainTextAsync("Remove");

        await LogOut();
        // The role takes effect at the member's next sign-in, when the Users link appears.
        await SignIn(member);
        await Expect(UsersLink).ToBeVisibleAsync();

        await LogOut();
        await SignIn(admin);
        await Page.GotoAsync(rolesPage);
        await RoleRow("Admin").GetByRole(AriaRole.Button).ClickAsync();
        await Expect(RoleRow("Admin").GetByRole(AriaRole.Button)).ToContainTextAsync("Add");
        await LogOut();
        await SignIn(member);
        await Expect(UsersLink).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task UserGroupsGiveAndTakeTheGroupItems()
    {
        var admin = await SignedInUser();
        var member = await AddAccountUser();
        // A group of the account that the Admin is not a member of.
        var me = await (await Api(HttpMethod.Get, "Account/GetCurrentUser")).Content.ReadFromJsonAsync<AppUser>();
        var ops = Guid.NewGuid();
        await Api(HttpMethod.Post, "Groups/Insert", new { Id = ops, Name = "Ops", IsActive = true });
        // The current user is taken out of the new group, which leaves Ops as a group the admin is
        // not in.
        await Api(HttpMethod.Post, "Groups/RemoveUser", new { UserId = me!.Id, GroupId = ops });
        await Page.GotoAsync("/users");
        await Row(member).Locator("a[href^='/users/groups/']").ClickAsync();
        var groupsPage = Page.Url;
        await Expect(GroupRow("Ops")).ToBeVisibleAsync();
        // The Admin's own group list leaves it out.
        await Page.Locator(".mud-drawer").GetByRole(AriaRole.Link, new() { Name = "Passwords", Exact = true }).ClickAsync();
        // Waiting for the prompt and for Loaded lets the group select fill in before it is opened.
        await Page.GetByText("Click Search to load data.").WaitForAsync();
        await Loaded();
        await Page.Locator("div.mud-select").First.ClickAsync();
        await Expect(Page.Locator(".mud-popover-open .mud-list-item").Last).ToHaveTextAsync("[Without Group]");

        await AddGroup("Team", "team-key");
        await AddItem("Wiki", "wiki-secret", "team-key", "Team");
        await Page.GotoAsync(groupsPage);
        await Expect(GroupRow("Ops")).ToBeVisibleAsync();
        // Team holds the Wiki item, so giving the member Team should let them reveal it with the
        // group key.
        await GroupRow("Team").GetByRole(AriaRole.Button).ClickAsync();
        await Expect(GroupRow("Team").GetByRole(AriaRole.Button)).ToContainTextAsync("Remove");

        await LogOut();
        await SignIn(member);
        await Search();
        await Reveal("Wiki", "team-key");
        await Expect(Card("Wiki")).ToContainTextAsync("wiki-secret");

        await LogOut();
        await SignIn(admin);
        await Page.GotoAsync(groupsPage);
        await GroupRow("Team").GetByRole(AriaRole.Button).ClickAsync();
        await Expect(GroupRow("Team").GetByRole(AriaRole.Button)).ToContainTextAsync("Add");
        await LogOut();
        await SignIn(member);
        // Once the member leaves Team, the search finds none of its items.
        await Search();
        await Expect(Page.GetByText("No data to display.")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task NonAdminIsNotShownTheUsersPage()
    {
        await SignedInUser();
        var member = await AddAccountUser();
        await LogOut();
        await SignIn(member);

        await Expect(UsersLink).ToHaveCountAsync(0);
        await Page.GotoAsync("/users");
        await Expect(Page.GetByText("You are not authorized to access this page.")).ToBeVisibleAsync();
        await Expect(Page.Locator("table")).ToHaveCountAsync(0);
        // The member's API request is refused with 403 as well, not just the page.
        Assert.Equal(403, (int)(await Api(HttpMethod.Get, "Users/Get")).StatusCode);
    }

    private ILocator UsersLink => Page.Locator(".mud-drawer").GetByRole(AriaRole.Link, new() { Name = "Users" });

    /// <summary>
    /// Filtering matches any row that contains the text, so the unique emails keep each match to a
    /// single row.
    /// </summary>
    private ILocator Row(string email) => Page.Locator("tr").Filter(new() { HasText = email });

    /// <summary>
    /// HasText is a substring match, so any list item whose text contains the role name matches.
    /// </summary>
    private ILocator RoleRow(string role) => Page.Locator(".mud-list-item").Filter(new() { HasText = role });

    private ILocator GroupRow(string name) => Page.Locator(".mud-list-item").Filter(new() { HasText = name });
}
