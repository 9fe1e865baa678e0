/*
 * Sends account requests to the API and keeps the session in step with sign-in. Login stores the
 * token before fetching the user, because GetHttpClient reads it from the session for the Bearer
 * header. It then signals the AuthStateProvider, or clears the token again when no user comes
 * back. The e-mail calls only report success, and Post turns an unreachable server into
 * OfflineException.
 */
using System.Net.Http.Json;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Components.Authorization;
using TG.Blazor.IndexedDB;

namespace Brivinix.PasswordManager.Client.Authentication;

public class AuthenticationService : SystemEndpoint, IAuthenticationService
{
    private readonly AuthenticationStateProvider _authStateProvider;
    private readonly NavigationManager _navigationManager;

    public AuthenticationService(IAppSession appSession, AppSettings appSettings, IndexedDBManager indexedDbManager,
        IHttpClientFactory httpClientFactory, AuthenticationStateProvider authStateProvider, NavigationManager navigationManager)
        : base(appSession, appSettings, indexedDbManager, httpClientFactory)
    {
        _authStateProvider = authStateProvider;
        _navigationManager = navigationManager;
    }

    public async Task<bool> Login(LoginInput input)
    {
        // A non-success code throws before this point, so this is false only when a success
        // response carries a null or empty token.
        var token = await (await Post("Account/Login", input)).ProcessJsonResponse<string>(_appSession);
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }
        _appSession.AuthToken = token;
        _appSession.CurrentUser = await GetCurrentUser();
        if (_appSession.CurrentUser == null)
        {
            // GetCurrentUser returns null on any failure, so the token is removed rather than left
            // stored without a user.
            _appSession.AuthToken = null;
            return false;
        }
        ((AuthStateProvider)_authStateProvider).NotifyUserAuthentication();
        return true;
    }

    public async Task Logout() => await ((AuthStateProvider)_authStateProvider).NotifyUserLogout(true);

    public async Task<bool> Register(RegisterRequest request)
    {
        if (!await (await Post("Account/Register", request)).ProcessResponseCode(_appSession))
        {
            return false;
        }
        return await Login(new LoginInput { Email = request.Email, Password = request.Password });
    }

    public async Task<bool> ConfirmEmail(string userId, string code) =>
        await (await Post("Account/ConfirmEmail", new { UserId = userId, Code = code })).ProcessResponseCode(_appSession);

    /// <summary>
    /// ReturnUrl is the client's base address, which the server puts in front of the link it mails.
    /// </summary>
    public async Task<bool> SendConfirmEmailRequest(string email) =>
        await (await Post("Account/ResendEmailConfirmation", new { Email = email, ReturnUrl = _navigationManager.BaseUri }))
            .ProcessResponseCode(_appSession);

    public async Task<bool> SendForgotPasswordRequest(string email) =>
        await (await Post("Account/ForgotPassword", new { Email = email, ReturnUrl = _navigationManager.BaseUri }))
            .ProcessResponseCode(_appSession);

    /// <summary>
    /// A request that cannot reach the server becomes OfflineException, which the pages report.
    /// </summary>
    private async Task<HttpResponseMessage> Post<TPayload>(string uri, TPayload payload)
    {
        try
        {
            return await GetHttpClient().PostAsJsonAsync(uri, payload);
        }
        catch (HttpRequestException e)
        {
            _appSession.ConsoleLog(e, true);
            // ProcessResponseCode resets this flag on the next response that does not come from a
            // failing gateway.
            _appSession.IsOffline = true;
            throw new OfflineException();
        }
    }
}
