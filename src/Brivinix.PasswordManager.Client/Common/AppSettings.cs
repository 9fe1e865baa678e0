namespace Brivinix.PasswordManager.Client.Common;

/// <summary>
/// Read from wwwroot/appsettings.json.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Address of the API; a relative one is taken from the address the client was loaded from.
    /// </summary>
    public string ApiUrl { get; set; } = "api/";

    /// <summary>
    /// Seconds between automatic syncs; zero or less turns them off.
    /// </summary>
    public int AutoSyncInterval { get; set; }
}
