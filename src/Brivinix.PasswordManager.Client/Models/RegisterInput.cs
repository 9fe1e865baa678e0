using System.ComponentModel.DataAnnotations;

namespace Brivinix.PasswordManager.Client.Models;

/// <summary>
/// Form model for registration; the page itself checks the passwords and keys and that each pair
/// matches.
/// </summary>
public class RegisterInput
{
    [Required, MaxLength(100)]
    public string FirstName { get; set; } = string.Empty;

    [Required, MaxLength(100)]
    public string LastName { get; set; } = string.Empty;

    [Required, EmailAddress, MaxLength(100)]
    public string Email { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string PasswordConfirm { get; set; } = string.Empty;

    public string EncryptionKey { get; set; } = string.Empty;

    public string EncryptionKeyConfirm { get; set; } = string.Empty;
}
