using System.Net;
using System.Net.Http.Json;

namespace Brivinix.PasswordManager.Client.Common;

public static class HttpResponseMessageExtensions
{
    /// <summary>
    /// True for a success code. The codes the server uses for known outcomes become the exceptions
    /// the pages handle; any other failure gives false.
    /// </summary>
    public static async Task<bool> ProcessResponseCode(this HttpResponseMessage response, IAppSession appSession)
    {
        // A gateway that cannot reach the server answers for it, so these codes still mean offline.
        appSession.IsOffline = response.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;
        if (appSession.IsOffline)
        {
            throw new OfflineException();
        }
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        var message = await response.Content.ReadAsStringAsync();
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                throw new UnauthorizedException();
            case HttpStatusCode.BadRequest:
                throw new UserErrorException(message);
            case HttpStatusCode.Conflict:
                throw new IgnoredException(message);
            case HttpStatusCode.PreconditionFailed:
                throw new EmailNotConfirmedException();
        }
        appSession.ConsoleLog($"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {message}", true);
        return false;
    }

    public static async Task<T?> ProcessJsonResponse<T>(this HttpResponseMessage response, IAppSession appSession)
    {
        if (!await response.ProcessResponseCode(appSession))
        {
            throw new HttpRequestException($"Request failed with status code {(int)response.StatusCode}", null, response.StatusCode);
        }
        return await response.Content.ReadFromJsonAsync<T>();
    }
}
