using System.Security.Claims;
using Brivinix.PasswordManager.Client.Common;
using Microsoft.AspNetCore.Components.Authorization;
using TG.Blazor.IndexedDB;

namespace Brivinix.PasswordManager.Client.Authentication;

/// <summary>
/// The signed-in state comes from the session's user and token; the user's roles become role
/// claims.
/// </summary>
public class AuthStateProvider : AuthenticationStateProvider
{
    private static readonly AuthenticationState Anonymous = new(new ClaimsPrincipal(new ClaimsIdentity()));

    private readonly IAppSession _appSession;
    private readonly IndexedDBManager _indexedDbManager;

    public AuthStateProvider(IAppSession appSession, IndexedDBManager indexedDbManager)
    {
        _appSession = appSession;
        _indexedDbManager = indexedDbManager;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var user = _appSession.CurrentUser;
        if (user == null || string.IsNullOrEmpty(_appSession.AuthToken))
        {
            return Task.FromResult(Anonymous);
        }
        var claims = user.Roles.Select(role => new Claim(ClaimTypes.Role, role))
            .Append(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()))
            .Append(new Claim(ClaimTypes.Name, user.Email));
        return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer"))));
    }

    public void NotifyUserAuthentication() => NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());

    /// <summary>
    /// Drops the session. clearLocalData also empties the local stores, so the next user of this
    /// browser starts without the cached groups and items, and the next sign-in syncs them again.
    /// </summary>
    public async Task NotifyUserLogout(bool clearLocalData)
    {
        _appSession.AuthToken = null;
        _appSession.CurrentUser = null;
        _appSession.ClearEncryptionKeys(true);
        if (clearLocalData)
        {
            await _indexedDbManager.ClearStore("Groups");
            await _indexedDbManager.ClearStore("Items");
            _appSession.LastAutoSync = null;
        }
        NotifyAuthenticationStateChanged(Task.FromResult(Anonymous));
    }
}
