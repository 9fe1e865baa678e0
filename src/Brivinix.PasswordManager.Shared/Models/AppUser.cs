namespace Brivinix.PasswordManager.Shared.Models;

public class AppUser
{
    public Guid Id { get; set; }

    public Guid AccountId { get; set; }

    public string Email { get; set; } = string.Empty;

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    /// <summary>
    /// Hash of the personal encryption key.
    /// </summary>
    public string EncryptionHash { get; set; } = string.Empty;

    public string? CultureInfo { get; set; }

    public int State { get; set; }

    /// <summary>
    /// Turns on the client's informational console output.
    /// </summary>
    public bool DebugMode { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime LastModified { get; set; }

    public DateTime? LastSync { get; set; }

    /// <summary>
    /// Role names, which the client turns into role claims.
    /// </summary>
    public List<string> Roles { get; set; } = new();
}
