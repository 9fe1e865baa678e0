namespace Brivinix.PasswordManager.Shared.Models;

/// <summary>
/// A group shares its items, encrypted with the group's own key, between its users.
/// </summary>
public class AppGroup
{
    public Guid Id { get; set; }

    public Guid AccountId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string EncryptionHash { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public DateTime LastModified { get; set; }
}
