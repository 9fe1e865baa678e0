namespace Brivinix.PasswordManager.Client.Models;

/// <summary>
/// Form model for changing a user's or a group's key. Id and Description name the owner; only the
/// hashes of the keys are sent to the server.
/// </summary>
public class ChangeKeyInput
{
    public Guid Id { get; set; }

    public string Description { get; set; } = string.Empty;

    public string CurrentEncryptionHash { get; set; } = string.Empty;

    public string NewEncryptionHash { get; set; } = string.Empty;

    public string CurrentEncryptionKey { get; set; } = string.Empty;

    public string NewEncryptionKey { get; set; } = string.Empty;

    public string ConfirmEncryptionKey { get; set; } = string.Empty;
}
