/*
 * Keeps the client's session state. The user and bearer token persist in browser local storage,
 * while the offline flag, sync time, encryption keys and page values live in memory only.
 * CurrentUser caches the stored user in a field after its first read, but AuthToken reads local
 * storage on every access. Setting either one to null removes the stored entry, and so does an
 * empty token.
 */
using Blazored.LocalStorage;
using Brivinix.PasswordManager.Shared.Models;

namespace Brivinix.PasswordManager.Client.Common;

public class AppSession : IAppSession
{
    private const string CurrentUserKey = "currentUser";
    private const string AuthTokenKey = "authToken";

    private readonly ISyncLocalStorageService _localStorage;
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Page values by key; GetValue returns the default when the key is missing or holds another
    /// type, e.g. an int read as a string.
    /// </summary>
    private readonly Dictionary<string, object?> _values = new();
    private AppUser? _currentUser;

    public AppSession(ISyncLocalStorageService localStorage, AppSettings appSettings)
    {
        _localStorage = localStorage;
        _appSettings = appSettings;
    }

    /// <summary>
    /// The user and the token are kept in local storage, so a reload stays signed in, offline too.
    /// </summary>
    public AppUser? CurrentUser
    {
        // Because of ??=, a missing stored user is looked up again on each read until one is
        // found.
        get => _currentUser ??= _localStorage.GetItem<AppUser>(CurrentUserKey);
        set
        {
            _currentUser = value;
            if (value == null)
            {
                _localStorage.RemoveItem(CurrentUserKey);
                return;
            }
            _localStorage.SetItem(CurrentUserKey, value);
        }
    }

    public string? AuthToken
    {
        get => _localStorage.GetItemAsString(AuthTokenKey);
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                _localStorage.RemoveItem(AuthTokenKey);
                return;
            }
            _localStorage.SetItemAsString(AuthTokenKey, value);
        }
    }

    public Guid CurrentAccountId => CurrentUser?.AccountId ?? Guid.Empty;

    public Guid CurrentUserId => CurrentUser?.Id ?? Guid.Empty;

    public string? CurrentUserEncryptionHash => CurrentUser?.EncryptionHash;

    public bool IsOffline { get; set; }

    public int AutoSyncInterval => _appSettings.AutoSyncInterval;

    public DateTime? LastAutoSync { get; set; }

    /// <summary>
    /// With no sync yet it is DateTime.MinValue plus the interval, which any current time has
    /// already passed.
    /// </summary>
    public DateTime NextSyncDateTime => (LastAutoSync ?? DateTime.MinValue).AddSeconds(AutoSyncInterval);

    public Dictionary<Guid, string> EncryptionKeys { get; } = new();

    /// <summary>
    /// ToString(3) keeps major.minor.build, e.g. 1.2.3 for assembly version 1.2.3.4.
    /// </summary>
    public string Version => GetType().Assembly.GetName().Version?.ToString(3) ?? string.Empty;

    public void ClearEncryptionKeys(bool all, Guid? groupId = null)
    {
        if (all)
        {
            EncryptionKeys.Clear();
            return;
        }
        EncryptionKeys.Remove(groupId ?? Guid.Empty);
    }

    public T GetValue<T>(string key, T defaultValue) =>
        _values.TryGetValue(key, out var value) && value is T typedValue ? typedValue : defaultValue;

    public void SetValue<T>(string key, T value) => _values[key] = value;

    public void ConsoleLog(object? data, bool isError = false)
    {
        if (isError)
        {
            Console.Error.WriteLine(data);
        }
        else if (CurrentUser?.DebugMode == true)
        {
            Console.WriteLine(data);
        }
    }
}
