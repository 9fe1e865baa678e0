/*
 * Form model for creating or editing a group, with a required key and a confirmation, turned into
 * an AppGroup by GetAppGroup.
 */
using Brivinix.PasswordManager.Shared.Models;
using System.ComponentModel.DataAnnotations;

namespace Brivinix.PasswordManager.Client.Models;

public class GroupInput
{
    public Guid Id { get; set; }

    public Guid AccountId { get; set; }
    
    public string? Name { get; set; }

    [Required, MaxLength(100)]
    public string EncryptionKey { get; set; } = string.Empty;

    [Required, MaxLength(100)]
    public string EncryptionKeyConfirm { get; set; } = string.Empty;

    public string? EncryptionHash { get; set; }

    public bool IsActive { get; set; } = true;

    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Only id, account, name, hash, active flag and timestamp are copied; the plain key and its
    /// confirmation never leave this model.
    /// </summary>
    public AppGroup GetAppGroup()
    {
        return new AppGroup
        {
            Id = Id,
            AccountId = AccountId,
            Name = Name!,
            EncryptionHash = EncryptionHash!,
            IsActive = IsActive,
            LastModified = LastModified,
        };
    }
}
