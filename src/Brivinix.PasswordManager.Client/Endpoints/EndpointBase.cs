/*
 * Wraps the shared HTTP client from SystemEndpoint so that API calls turn transport, authorization
 * and connectivity failures into session state and a fallback result. ApiGet and SafeApiPost
 * absorb every failure and return default. The two ApiPost overloads let UserErrorException,
 * IgnoredException and OfflineException reach the caller, and they convert timeouts and failed
 * browser fetches into OfflineException. SafeApiPost calls the result-returning ApiPost and
 * absorbs whatever it rethrows. An unauthorized response in any of them logs the user out through
 * the injected provider, which must be an AuthStateProvider for the cast to succeed.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components.Authorization;
using Brivinix.PasswordManager.Client.Authentication;
using Brivinix.PasswordManager.Client.Common;
using Blazored.LocalStorage;
using Microsoft.JSInterop;
using TG.Blazor.IndexedDB;

namespace Brivinix.PasswordManager.Client.Endpoints;

public class EndpointBase : SystemEndpoint
{
    /// <summary>
    /// Used only to force a logout when a call comes back unauthorized, and cast to
    /// AuthStateProvider at each use.
    /// </summary>
    protected readonly AuthenticationStateProvider _authStateProvider;

    protected EndpointBase(IAppSession appSession, AppSettings appSettings, IndexedDBManager indexedDbManager,
        IHttpClientFactory httpClientFactory, AuthenticationStateProvider authStateProvider)
        : base(appSession, appSettings, indexedDbManager, httpClientFactory)
    {
        _authStateProvider = authStateProvider;
    }

    protected async Task<TResult?> ApiGet<TResult>(string uri)
    {
        // A null or empty uri returns default without making any request.
        if (string.IsNullOrEmpty(uri)) return default;
        try
        {
            // The first await completes the request and the second awaits ProcessJsonResponse, so
            // exceptions from either step land in the handlers below.
            return await (await GetHttpClient().GetAsync(uri)).ProcessJsonResponse<TResult>(_appSession);
        }
        catch (UnauthorizedException ue)
        {
            _appSession.ConsoleLog(ue, true);
            // After logging, the signed-in state is cleared through the provider, and the call
            // still returns default, so the caller sees no data.
            await ((AuthStateProvider)_authStateProvider).NotifyUserLogout(false);
            return default;
        }
        catch (OfflineException op)
        {
            _appSession.ConsoleLog(op, true);
            // The offline state is only recorded here and the error is not rethrown, unlike in the
            // ApiPost overloads.
            _appSession.IsOffline = true;
            return default;
        }
        catch (TaskCanceledException tce)
        {
            // Only a cancellation caused by a TimeoutException counts as going offline, and any
            // other cancellation is just logged.
            if (tce.InnerException?.GetType() == typeof(TimeoutException))
            {
                _appSession.IsOffline = true;
            }
            _appSession.ConsoleLog(tce, true);
            return default;
        }
        catch (HttpRequestException hre)
        {
            // The offline flag is set only when the message contains the browser's failed-fetch
            // text, matched case-insensitively, and other request errors are only logged.
            if (hre.Message.Contains("TypeError: Failed to fetch", StringComparison.InvariantCultureIgnoreCase))
            {
                _appSession.IsOffline = true;
            }
            _appSession.ConsoleLog(hre, true);
            return default;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            return default;
        }
    }

    /// <summary>
    /// Sends the payload as JSON and reports through ProcessResponseCode whether the server
    /// accepted it, without reading a response body.
    /// </summary>
    protected async Task<bool> ApiPost<TPayload>(string uri, TPayload payload)
    {
        if (string.IsNullOrEmpty(uri)) return false;
        try
        {
            var res = await (await GetHttpClient().PostAsJsonAsync(uri, payload)).ProcessResponseCode(_appSession);
            if (!res)
            {
                // This exception is caught by the general handler at the end of this method,
                // logged and turned into false, so a rejected response and a swallowed error look
                // the same to the caller.
                throw new Exception("Unable to execute operation");
            }
            return true;
        }
        catch (UnauthorizedException ue)
        {
            _appSession.ConsoleLog(ue, true);
            await ((AuthStateProvider)_authStateProvider).NotifyUserLogout(false);
            return false;
        }
        catch (UserErrorException)
        {
            // These rethrow clauses come before the general handler so that these three exception
            // types reach the caller instead of becoming false, and the bare throw keeps the
            // original stack.
            throw;
        }
        catch (IgnoredException)
        {
            throw;
        }
        catch (OfflineException)
        {
            throw;
        }
        catch (TaskCanceledException tce)
        {
            if (tce.InnerException?.GetType() == typeof(TimeoutException))
            {
                _appSession.IsOffline = true;
                // Unlike in ApiGet, a timeout here sets the flag and is then raised as
                // OfflineException, so callers can fall back to local work.
                throw new OfflineException();
            }
            _appSession.ConsoleLog(tce, true);
            return false;
        }
        catch (HttpRequestException hre)
        {
            if (hre.Message.Contains("TypeError: Failed to fetch", StringComparison.InvariantCultureIgnoreCase))
            {
                _appSession.IsOffline = true;
                // The new OfflineException is thrown from inside a catch block, so it leaves the
                // method rather than reaching the handlers below.
                throw new OfflineException();
            }
            _appSession.ConsoleLog(hre, true);
            return false;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            return false;
        }
    }
    
    /// <summary>
    /// Follows the same handling as the boolean ApiPost, except that the body is read as TResult
    /// and default stands for failure.
    /// </summary>
    protected async Task<TResult?> ApiPost<TResult, TPayload>(string uri, TPayload payload)
    {
        if (string.IsNullOrEmpty(uri)) return default;
        try
        {
            return await (await GetHttpClient().PostAsJsonAsync(uri, payload)).ProcessJsonResponse<TResult>(_appSession);
        }
        catch (UnauthorizedException ue)
        {
            _appSession.ConsoleLog(ue, true);
            await ((AuthStateProvider)_authStateProvider).NotifyUserLogout(false);
            return default;
        }
        catch (UserErrorException)
        {
            throw;
        }
        catch (IgnoredException)
        {
            throw;
        }
        catch (OfflineException)
        {
            throw;
        }
        catch (TaskCanceledException tce)
        {
            if (tce.InnerException?.GetType() == typeof(TimeoutException))
            {
                _appSession.IsOffline = true;
                throw new OfflineException();
            }
            _appSession.ConsoleLog(tce, true);
            return default;
        }
        catch (HttpRequestException hre)
        {
            if (hre.Message.Contains("TypeError: Failed to fetch", StringComparison.InvariantCultureIgnoreCase))
            {
                _appSession.IsOffline = true;
                throw new OfflineException();
            }
            _appSession.ConsoleLog(hre, true);
            return default;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            return default;
        }
    }

    /// <summary>
    /// For callers that must not see exceptions: an OfflineException, user error or ignored error
    /// rethrown by ApiPost ends in the handlers below and yields default.
    /// </summary>
    protected async Task<TResult?> SafeApiPost<TResult, TPayload>(string uri, TPayload payload)
    {
        if (string.IsNullOrEmpty(uri))
        {
            return default;
        }
        try
        {
            return await ApiPost<TResult, TPayload>(uri, payload);
        }
        catch (UnauthorizedException ue)
        {
            _appSession.ConsoleLog(ue, true);
            await ((AuthStateProvider)_authStateProvider).NotifyUserLogout(false);
            return default;
        }
        catch (OfflineException op)
        {
            _appSession.ConsoleLog(op, true);
            // ApiPost rethrows an OfflineException it did not create without setting the flag, so
            // the flag is set here.
            _appSession.IsOffline = true;
            return default;
        }
        catch (TaskCanceledException tce)
        {
            if (tce.InnerException?.GetType() == typeof(TimeoutException))
            {
                _appSession.IsOffline = true;
            }
            _appSession.ConsoleLog(tce, true);
            return default;
        }
        catch (HttpRequestException hre)
        {
            if (hre.Message.Contains("TypeError: Failed to fetch", StringComparison.InvariantCultureIgnoreCase))
            {
                _appSession.IsOffline = true;
            }
            _appSession.ConsoleLog(hre, true);
            return default;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            return default;
        }
    }
}
