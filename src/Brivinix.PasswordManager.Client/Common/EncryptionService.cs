using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Shared.Services;
using Microsoft.JSInterop;

namespace Brivinix.PasswordManager.Client.Common;

/// <summary>
/// Encrypts and decrypts passwords with AES-256 in the browser (wwwroot/js/app.js) and checks keys
/// against the stored hashes. Keys stay in the session's memory only.
/// </summary>
public class EncryptionService
{
    private readonly IJSRuntime _jsRuntime;
    private readonly IAppSession _appSession;
    private readonly GroupsEndpoint _groupsEndpoint;

    public EncryptionService(IJSRuntime jsRuntime, IAppSession appSession, GroupsEndpoint groupsEndpoint)
    {
        _jsRuntime = jsRuntime;
        _appSession = appSession;
        _groupsEndpoint = groupsEndpoint;
    }

    /// <summary>
    /// A null group id stands for the personal key.
    /// </summary>
    public string? LoadCurrentEncryptionKey(Guid? groupId) => _appSession.EncryptionKeys.GetValueOrDefault(groupId ?? Guid.Empty);

    public void SetCurrentEncryptionKey(string encryptionKey, Guid? groupId) => _appSession.EncryptionKeys[groupId ?? Guid.Empty] = encryptionKey;

    public async Task<string> EncryptPassword(string password, string encryptionKey) =>
        await _jsRuntime.InvokeAsync<string?>("cryptoAesEncrypt", password, encryptionKey) ?? string.Empty;

    /// <summary>
    /// A wrong key gives an empty string.
    /// </summary>
    public async Task<string> DecryptPassword(string password, string encryptionKey) =>
        await _jsRuntime.InvokeAsync<string?>("cryptoAesDecrypt", password, encryptionKey) ?? string.Empty;

    /// <summary>
    /// Returns the key's hash when it matches the personal key (no group) or the group's key. The
    /// group's hash is loaded when the caller does not pass it.
    /// </summary>
    public async Task<string> CheckEncryptionKey(string encryptionKey, Guid? groupId = null, string? groupHash = null)
    {
        var expectedHash = groupId == null
            ? _appSession.CurrentUserEncryptionHash
            : groupHash ?? (await _groupsEndpoint.GetById(groupId.Value))?.EncryptionHash;
        var hash = HashProvider.ComputeSha256(encryptionKey);
        if (!hash.Equals(expectedHash, StringComparison.InvariantCultureIgnoreCase))
        {
            throw new UserErrorException("Invalid encryption key!");
        }
        return hash;
    }
}
