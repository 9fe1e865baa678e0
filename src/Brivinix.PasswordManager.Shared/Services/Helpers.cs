namespace Brivinix.PasswordManager.Shared.Services;

public static class Helpers
{
    /// <summary>
    /// Only absolute http and https addresses count, so they can be rendered as links.
    /// </summary>
    public static bool IsStringValidUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
