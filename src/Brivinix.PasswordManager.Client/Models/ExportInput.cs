/*
 * Form model for an export, requiring a group id and an encryption key of at most 100 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Brivinix.PasswordManager.Client.Models;

public class ExportInput
{
    [Required]
    public Guid GroupId { get; set; }
    
    [Required, MaxLength(100)]
    public string EncryptionKey { get; set; } = string.Empty;
}
