using Brivinix.PasswordManager.Shared.Services;

namespace Brivinix.PasswordManager.Shared.Models;

/// <summary>
/// A stored password/secret. Password holds the cipher text, never the plain value.
/// </summary>
public class AppItem
{
    private DateTime? _lastModified;

    public Guid Id { get; set; }

    public Guid AccountId { get; set; }

    public Guid UserId { get; set; }

    public Guid? GroupId { get; set; }

    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public bool IsLongPassword { get; set; }

    public string? Address { get; set; }

    public string Label { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string EncryptionHash { get; set; } = string.Empty;

    public bool Deleted { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// An item that was never modified reports its creation time, so the sync always compares two
    /// timestamps and a newer server copy can win over it.
    /// </summary>
    public DateTime? LastModified
    {
        get => _lastModified ?? CreatedAt;
        set => _lastModified = value;
    }

    public AppGroup? Group { get; set; }

    /// <summary>
    /// Hash of the content fields; the sync compares it to find copies that differ.
    /// </summary>
    public string Hash { get; set; } = string.Empty;

    /// <summary>
    /// False while a local change has not reached the server.
    /// </summary>
    public bool IsSynchronized { get; set; }

    public AppItem UpdateHash()
    {
        Hash = HashProvider.ComputeSha256(string.Join('\n', Id, AccountId, UserId, GroupId, UserName, Password,
            IsLongPassword, Address, Label, Description, EncryptionHash, Deleted));
        return this;
    }
}
