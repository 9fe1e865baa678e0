/*
 * Browser tests cover the account pages: registration, email confirmation, resending confirmation,
 * login with a return URL, forgotten and changed passwords, logout, the navigation menu and the
 * About page. Users are made with App.CreateUser, whose confirm flag decides whether the address
 * starts out confirmed. Mails are read back through App.LastLink and App.MailCount instead of an
 * inbox. Registration builds its address from a new GUID, so each run uses an address that no
 * existing account has.
 */
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using Xunit;

namespace Brivinix.PasswordManager.Tests;

public class IdentityTests(AppFixture app) : BrowserTest(app)
{
    [Fact]
    public async Task RegisterSendsConfirmationAndRefusesMismatchedKeys()
    {
        // The N format writes the GUID as 32 hex digits without dashes, which keeps it a plain
        // part of the address.
        var email = $"new{Guid.NewGuid():N}@example.com";
        await Page.GotoAsync("/register");
        await Field("First name").FillAsync("Ann");
        await Field("Last name").FillAsync("Lee");
        await Field("Email").FillAsync(email);
        await Field("Password").FillAsync(Password);
        await Field("Confirm password").FillAsync(Password);
        await Field("Encryption key").FillAsync("key-1");
        await Field("Confirm encryption key").FillAsync("key-2");
        // The first submit uses different keys, so the form stops at the key check and no account
        // is created yet.
        await Button("Register").ClickAsync();
        await Expect(Page.GetByText("Encryption keys do not match!")).ToBeVisibleAsync();

        await Field("Confirm encryption key").FillAsync("key-1");
        await Button("Register").ClickAsync();

        await Expect(Page.GetByText("Please check your email to confirm your account.")).ToBeVisibleAsync();
        // The mailed link points at the confirm-email route and carries the user id in its query.
        Assert.Contains("/confirm-email?userId=", App.LastLink(email));
    }

    [Fact]
    public async Task MailedLinkConfirmsOnBothRoutes()
    {
        var email = await App.CreateUser(confirm: false);
        var link = App.LastLink(email);

        // Cutting the link at &code drops the confirmation code, and the page reports invalid
        // parameters.
        await Page.GotoAsync(link.Split("&code")[0]);
        await Expect(Page.GetByText("Invalid parameters provided.")).ToBeVisibleAsync();
        // The same link rewritten to the Identity ConfirmEmail path must confirm the address too,
        // so both routes accept it.
        await Page.GotoAsync(link.Replace("/confirm-email", "/Identity/Account/ConfirmEmail"));
        await Expect(Page.GetByText("Thank you for confirming your email.")).ToBeVisibleAsync();
        // The second visit finds the address confirmed already, which is still a success.
        await Page.GotoAsync(link);
        await Expect(Page.GetByText("Thank you for confirming your email.")).ToBeVisibleAsync();

        // Signing in at the end shows that the confirmation took effect.
        await SignIn(email);
    }

    [Fact]
    public async Task ResendConfirmationWritesAnotherMail()
    {
        var email = await App.CreateUser(confirm: false);
        await Page.GotoAsync("/resend-email-confirmation");
        await Field("Email").FillAsync(email);
        await Button("Resend email confirmation").ClickAsync();

        await Expect(Page.GetByText("Please check your email to confirm your account.")).ToBeVisibleAsync();
        // There are two mails: the one sent when CreateUser made the unconfirmed account, and the
        // one sent again here.
        Assert.Equal(2, App.MailCount(email));
    }

    [Fact]
    public async Task LogInHonoursReturnUrlAndRefusesWrongOrUnconfirmed()
    {
        var unconfirmed = await App.CreateUser(confirm: false);
        await LogIn(unconfirmed);
        await Expect(Page.GetByText("Email not confirmed!")).ToBeVisibleAsync();
        // The "here" link in the unconfirmed-email message leads to the resend page.
        await Page.GetByRole(AriaRole.Link, new() { Name = "here" }).ClickAsync();
        await Expect(Page).ToHaveURLAsync(new Regex("/resend-email-confirmation$"));

        var email = await App.CreateUser();
        await LogIn(email, "wrong password");
        await Expect(Page.GetByText("Invalid email or password!")).ToBeVisibleAsync();

        // While signed out, a protected page redirects to login with a returnUrl, and logging in
        // from there returns to /users.
        await Page.GotoAsync("/users");
        await Expect(Page).ToHaveURLAsync(new Regex("/login\\?returnUrl="));
        await Page.GetByLabel("Email").FillAsync(email);
        await Page.GetByLabel("Password").FillAsync(Password);
        await Button("Log in").ClickAsync();
        await Expect(Page).ToHaveURLAsync(new Regex("/users$"));
    }

    [Fact]
    public async Task ForgotPasswordWritesResetMail()
    {
        var email = await App.CreateUser();
        await Page.GotoAsync("/forgot-password");
        await Field("Email").FillAsync(email);
        await Button("Reset Password").ClickAsync();

        await Expect(Page.GetByText("Please check your email to reset your password.")).ToBeVisibleAsync();
        // The reset mail links to the Identity ResetPassword page with the user id.
        Assert.Contains("ResetPassword?userId=", App.LastLink(email));
    }

    [Fact]
    public async Task LogOutEndsTheSession()
    {
        await SignedInUser();
        await LogOut();

        // Once logged out, the home page redirects to login.
        await Page.GotoAsync("/");
        await Expect(Page).ToHaveURLAsync(new Regex("/login"));
    }

    [Fact]
    public async Task ChangedPasswordReplacesTheOldOne()
    {
        var email = await SignedInUser();
        await Page.GotoAsync("/change-password");
        await Field("Current password").FillAsync("not it");
        await Field("New password").FillAsync("Changed456!");
        await Field("Confirm password").FillAsync("Changed456!");
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("Invalid current password!")).ToBeVisibleAsync();

        await Field("Current password").FillAsync(Password);
        await Button("Submit").ClickAsync();
        await Expect(Page.GetByText("Password changed successfully!")).ToBeVisibleAsync();

        await LogOut();
        // The old password is refused and the new one signs in, seen by the Logout text.
        await LogIn(email);
        await Expect(Page.GetByText("Invalid email or password!")).ToBeVisibleAsync();
        await LogIn(email, "Changed456!");
        await Expect(Page.GetByText("Logout")).ToBeVisibleAsync();
    }

    [Fact]
    public async Task NavMenuFollowsSignInAndAdminRole()
    {
        // Signed out, the drawer shows Register and the version text but no Groups entry.
        await Page.GotoAsync("/about");
        var menu = Page.Locator(".mud-drawer");
        await Expect(menu.GetByRole(AriaRole.Link, new() { Name = "Register" })).ToBeVisibleAsync();
        await Expect(menu.GetByText("v1.0.0")).ToBeVisibleAsync();
        await Expect(menu.GetByText("Groups")).ToHaveCountAsync(0);

        // The user from SignedInUser sees their email and every link in the list, Users among
        // them, and no longer sees a Login link.
        var email = await SignedInUser();
        await Expect(menu.GetByText(email)).ToBeVisibleAsync();
        foreach (var link in new[] { "Groups", "Import Passwords", "Export Passwords", "Users", "Change Encryption Key", "Change Password" })
        {
            await Expect(menu.GetByRole(AriaRole.Link, new() { Name = link })).ToBeVisibleAsync();
        }
        await Expect(menu.GetByRole(AriaRole.Link, new() { Name = "Login" })).ToHaveCountAsync(0);
    }

    [Fact]
    public async Task AboutDescribesTheProgram()
    {
        // The About page is reachable without signing in and lists the features and the warning
        // about a forgotten encryption key.
        await Page.GotoAsync("/about");

        await Expect(Page.GetByText("Features")).ToBeVisibleAsync();
        await Expect(Page.GetByText("Import passwords/secrets from CSV")).ToBeVisibleAsync();
        await Expect(Page.GetByText("If you forget your encryption key")).ToBeVisibleAsync();
    }
}
