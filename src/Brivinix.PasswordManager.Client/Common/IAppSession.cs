using Brivinix.PasswordManager.Shared.Models;

namespace Brivinix.PasswordManager.Client.Common;

/// <summary>
/// State of the running client: the signed-in user, the connection state, the encryption keys
/// entered in this session and the values pages keep between visits.
/// </summary>
public interface IAppSession
{
    AppUser? CurrentUser { get; set; }

    /// <summary>
    /// Bearer token of the signed-in user; null when signed out.
    /// </summary>
    string? AuthToken { get; set; }

    Guid CurrentAccountId { get; }

    Guid CurrentUserId { get; }

    string? CurrentUserEncryptionHash { get; }

    bool IsOffline { get; set; }

    /// <summary>
    /// Seconds between automatic syncs; zero or less turns them off.
    /// </summary>
    int AutoSyncInterval { get; }

    DateTime? LastAutoSync { get; set; }

    DateTime NextSyncDateTime { get; }

    /// <summary>
    /// Keys typed in this session, by group id, with Guid.Empty for the personal key. They live in
    /// memory only.
    /// </summary>
    Dictionary<Guid, string> EncryptionKeys { get; }

    string Version { get; }

    /// <summary>
    /// With all set every key is dropped; otherwise only the key of groupId, or the personal key
    /// when groupId is null.
    /// </summary>
    void ClearEncryptionKeys(bool all, Guid? groupId = null);

    T GetValue<T>(string key, T defaultValue);

    void SetValue<T>(string key, T value);

    /// <summary>
    /// Errors are always written; other messages only for a user in debug mode.
    /// </summary>
    void ConsoleLog(object? data, bool isError = false);
}
