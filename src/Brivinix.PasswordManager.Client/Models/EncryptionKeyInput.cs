/*
 * Form model for one encryption key, required and at most 500 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Brivinix.PasswordManager.Client.Models;

public class EncryptionKeyInput
{
    [Required, MaxLength(500)]
    public string EncryptionKey { get; set; } = string.Empty;
}
