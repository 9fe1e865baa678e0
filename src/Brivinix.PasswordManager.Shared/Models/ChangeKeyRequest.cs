namespace Brivinix.PasswordManager.Shared.Models;

/// <summary>
/// Id names the user or the group whose key changes; Items carries the re-encrypted items back.
/// </summary>
public class ChangeKeyRequest
{
    public Guid Id { get; set; }

    public string CurrentEncryptionHash { get; set; } = string.Empty;

    public string NewEncryptionHash { get; set; } = string.Empty;

    public List<AppItem> Items { get; set; } = new();
}
