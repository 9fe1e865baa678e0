/*
 * Holds the target group and the encryption key chosen for an import.
 */
namespace Brivinix.PasswordManager.Client.Models;

public class ImportInput
{
    public Guid GroupId { get; set; }
    public string EncryptionKey { get; set; } = string.Empty;
}
