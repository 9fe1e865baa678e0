/*
 * Unit tests check client and shared rules that the browser tests depend on, without a browser.
 * They cover ItemInput's password masking and its mapping to AppItem, group-filter parsing in
 * ItemsSearch, SHA-256 hashing, URL checks, AppItem's hash and timestamp rules, and the mapping of
 * HTTP status codes to exceptions. IAppSession comes from NSubstitute, whose recorded properties
 * let the tests set and read IsOffline around each call.
 */
using System.Net;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;
using Brivinix.PasswordManager.Shared.Services;
using NSubstitute;
using Xunit;

namespace Brivinix.PasswordManager.Tests;

/// <summary>
/// The rules the jobs rest on that need no browser.
/// </summary>
public class RulesTests
{
    [Fact]
    public void EditedItemKeepsItsPasswordUntilANewOneIsTyped()
    {
        var stored = new AppItem { Id = Guid.NewGuid(), GroupId = null, Password = "cipher", UserName = "bob" };

        // These asserts depend on their order: the copy shows a mask of asterisks, IsPasswordEmpty
        // treats the mask as empty and turns it into an empty string, and GetAppItem still carries
        // the stored cipher.
        var untouched = new ItemInput().Copy(stored);
        Assert.Equal("****************", untouched.Password);
        Assert.True(untouched.IsPasswordEmpty());
        Assert.Equal(string.Empty, untouched.Password);
        Assert.Equal("cipher", untouched.GetAppItem().Password);

        var changed = new ItemInput().Copy(stored);
        changed.Password = "new secret";
        Assert.False(changed.IsPasswordEmpty());
    }

    [Fact]
    public void ItemFromFormMapsNoGroupToNullAndIsHashed()
    {
        // Guid.Empty in the form means no group and maps to null, and the item takes
        // EncryptedPassword rather than Password.
        var input = new ItemInput { GroupId = Guid.Empty, EncryptedPassword = "cipher", Label = "Mail" };

        var item = input.GetAppItem();

        Assert.Null(item.GroupId);
        Assert.Null(input.NullableGroupId);
        Assert.Equal("cipher", item.Password);
        // 64 characters is the length of a 32-byte SHA-256 hash written as hex.
        Assert.Equal(64, item.Hash.Length);
    }

    [Theory]
    [InlineData("*", null)]
    [InlineData("not a guid", null)]
    [InlineData("00000000-0000-0000-0000-000000000000", "00000000-0000-0000-0000-000000000000")]
    public void SearchGroupFilter(string value, string? expected)
    {
        // Only text that parses as a GUID becomes a filter: "*" and other text give null, while
        // the all-zero GUID is kept as it is.
        Assert.Equal(expected == null ? null : Guid.Parse(expected), new ItemsSearch { StringGroupId = value }.GroupId);
    }

    [Fact]
    public void KeyHashIsLowerCaseHexSha256()
    {
        // A 32-byte digest written as lowercase hex is 64 characters, and this pins the exact
        // output for "abc".
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", HashProvider.ComputeSha256("abc"));
    }

    [Theory]
    [InlineData("https://example.com/login", true)]
    [InlineData("ftp://example.com", false)]
    [InlineData("example.com", false)]
    public void OnlyWebAddressesAreLinks(string? value, bool expected)
    {
        // An https address counts as a link, while ftp and a bare host with no scheme do not.
        Assert.Equal(expected, Helpers.IsStringValidUrl(value));
    }

    [Fact]
    public void ItemHashFollowsContentAndUnmodifiedItemReportsCreationTime()
    {
        var item = new AppItem { Id = Guid.NewGuid(), Password = "a", CreatedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
        var first = item.UpdateHash().Hash;

        // Changing IsSynchronized leaves the hash unchanged, while changing Password changes it.
        item.IsSynchronized = true;
        Assert.Equal(first, item.UpdateHash().Hash);
        item.Password = "b";
        Assert.NotEqual(first, item.UpdateHash().Hash);

        // LastModified falls back to CreatedAt both when it was never set and when it is set to
        // null.
        Assert.Equal(item.CreatedAt, item.LastModified);
        item.LastModified = null;
        Assert.Equal(item.CreatedAt, item.LastModified);
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest, typeof(UserErrorException))]
    [InlineData(HttpStatusCode.Unauthorized, typeof(UnauthorizedException))]
    [InlineData(HttpStatusCode.Conflict, typeof(IgnoredException))]
    [InlineData(HttpStatusCode.PreconditionFailed, typeof(EmailNotConfirmedException))]
    [InlineData(HttpStatusCode.ServiceUnavailable, typeof(OfflineException))]
    public async Task StatusCodesBecomeTheExceptionsThePagesHandle(HttpStatusCode code, Type expected)
    {
        var session = Substitute.For<IAppSession>();
        var response = new HttpResponseMessage(code) { Content = new StringContent("Invalid email or password!") };

        // Each status throws its own exception type, only 503 sets IsOffline, and for 400 the body
        // text becomes the message.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => response.ProcessResponseCode(session));

        Assert.IsType(expected, error);
        Assert.Equal(code == HttpStatusCode.ServiceUnavailable, session.IsOffline);
        if (error is UserErrorException)
        {
            Assert.Equal("Invalid email or password!", error.Message);
        }
    }

    [Fact]
    public async Task OtherFailuresAreFalseOrNoJson()
    {
        var session = Substitute.For<IAppSession>();
        // IsOffline starts out true so the test can see the 500 response clear it.
        session.IsOffline = true;

        // A 500 returns false instead of throwing and resets IsOffline, a 404 makes
        // ProcessJsonResponse throw HttpRequestException, and a 200 body is read as JSON.
        Assert.False(await new HttpResponseMessage(HttpStatusCode.InternalServerError).ProcessResponseCode(session));
        Assert.False(session.IsOffline);
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            new HttpResponseMessage(HttpStatusCode.NotFound).ProcessJsonResponse<AppUser>(session));
        Assert.Equal("token", await new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("\"token\"") }
            .ProcessJsonResponse<string>(session));
    }
}
