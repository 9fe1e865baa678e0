/*
 * Form model for creating or editing a stored item that tracks whether the password was actually
 * typed. Copy loads an existing AppItem, keeps its encrypted password aside and shows a mask.
 * IsPasswordEmpty then tells an unchanged password from a newly entered one, and GetAppItem builds
 * the AppItem to save.
 */
using Brivinix.PasswordManager.Shared.Models;
using System.ComponentModel.DataAnnotations;

namespace Brivinix.PasswordManager.Client.Models;

public class ItemInput
{
    public bool IsEdit { get; set; }

    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid AccountId { get; set; }

    public Guid UserId { get; set; }

    [Required]
    public Guid GroupId { get; set; }

    /// <summary>
    /// An empty GroupId maps to null, the same mapping GetAppItem uses.
    /// </summary>
    public Guid? NullableGroupId => GroupId == Guid.Empty ?  null : GroupId;
    
    public string UserName { get; set; } = string.Empty;

    private string _password = string.Empty;
    [Required, MaxLength(500)]
    public string Password
    {
        get => _password;
        // Every assignment marks the password as changed; the field initializer bypasses the
        // setter, so a new instance starts as unchanged.
        set
        {
            _password = value;
            if (!_isPasswordChanged)
            {
                _isPasswordChanged = true;
            }
        }
    }

    public bool IsLongPassword { get; set; }

    public string? EncryptedPassword { get; set; }

    [MaxLength(100)]
    public string? Address { get; set; }

    [MaxLength(100)]
    public string Label { get; set; } = string.Empty;

    [Required, MaxLength(100)]
    public string EncryptionKey { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string? EncryptionHash { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? LastModified { get; set; }

    public AppGroup? Group { get; set; }

    private bool _isPasswordChanged;

    /// <summary>
    /// An unchanged password counts as empty and the buffer is cleared, so the mask from Copy never
    /// looks like real input; after the user types "abc" this returns false.
    /// </summary>
    public bool IsPasswordEmpty()
    {
        if (_isPasswordChanged)
        {
            return string.IsNullOrEmpty(_password);
        }

        _password = string.Empty;
        return true;
    }
    
    public ItemInput Copy(AppItem record)
    {
        IsEdit = true;
        Id = record.Id;
        AccountId = record.AccountId;
        UserId = record.UserId;
        GroupId = record.GroupId ?? Guid.Empty;
        UserName = record.UserName;
        IsLongPassword = record.IsLongPassword;
        EncryptedPassword = record.Password;
        // The mask goes through the setter, so the flag is reset right after to mark the password
        // as untouched.
        Password = "****************";
        _isPasswordChanged = false;
        Address = record.Address;
        Label = record.Label;
        Description = record.Description;
        EncryptionHash = record.EncryptionHash;
        CreatedAt = record.CreatedAt;
        LastModified = record.LastModified;
        Group = record.Group;
        return this;
    }
    
    /// <summary>
    /// The plain Password is never copied: the stored password comes from EncryptedPassword, or
    /// empty if unset, and UpdateHash runs on the built item before it is returned.
    /// </summary>
    public AppItem GetAppItem()
    {
        return new AppItem
        {
            Id = Id,
            AccountId = AccountId,
            UserId = UserId,
            GroupId = GroupId == Guid.Empty ? null : GroupId,
            UserName = UserName,
            Password = EncryptedPassword ?? string.Empty,
            IsLongPassword = IsLongPassword,
            Address = Address,
            Label = Label,
            Description = Description,
            EncryptionHash = EncryptionHash ?? string.Empty,
            Deleted = false,
            CreatedAt = CreatedAt,
            LastModified = LastModified,
            Group = Group
        }.UpdateHash();
    }
}
