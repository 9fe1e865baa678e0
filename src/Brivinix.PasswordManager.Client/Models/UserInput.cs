/*
 * Extends UserRequest with a password confirmation, an encryption key and a key confirmation, each
 * required and at most 100 characters.
 */
using Brivinix.PasswordManager.Shared.Models;
using System.ComponentModel.DataAnnotations;

namespace Brivinix.PasswordManager.Client.Models;

public class UserInput : UserRequest
{
    [Required, MaxLength(100)]
    public string ConfirmPassword { get; set; } = null!;

    [Required, MaxLength(100)]
    public string EncryptionKey { get; set; } = string.Empty;

    [Required, MaxLength(100)]
    public string EncryptionKeyConfirm { get; set; } = string.Empty;
}
