using System.Net.Http.Headers;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Shared.Models;
using TG.Blazor.IndexedDB;

namespace Brivinix.PasswordManager.Client.Endpoints;

/// <summary>
/// Holds what every endpoint needs and builds the HTTP client for the API.
/// </summary>
public class SystemEndpoint
{
    protected readonly IAppSession _appSession;
    protected readonly AppSettings _appSettings;
    protected readonly IndexedDBManager _indexedDbManager;
    protected readonly IHttpClientFactory _httpClientFactory;

    public SystemEndpoint(IAppSession appSession, AppSettings appSettings, IndexedDBManager indexedDbManager,
        IHttpClientFactory httpClientFactory)
    {
        _appSession = appSession;
        _appSettings = appSettings;
        _indexedDbManager = indexedDbManager;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// A client for the API address that carries the session's token, when there is one.
    /// </summary>
    protected HttpClient GetHttpClient()
    {
        var client = _httpClientFactory.CreateClient();
        client.BaseAddress = new Uri(_appSettings.ApiUrl);
        var token = _appSession.AuthToken;
        if (!string.IsNullOrEmpty(token))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return client;
    }

    /// <summary>
    /// The signed-in user as the server has it now; null when it cannot be had.
    /// </summary>
    protected async Task<AppUser?> GetCurrentUser()
    {
        try
        {
            return await (await GetHttpClient().GetAsync("Account/GetCurrentUser")).ProcessJsonResponse<AppUser>(_appSession);
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            return null;
        }
    }
}
