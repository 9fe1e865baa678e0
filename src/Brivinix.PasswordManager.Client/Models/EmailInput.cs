/*
 * Form model that requires one well-formed e-mail address before submission.
 */
using System.ComponentModel.DataAnnotations;

namespace Brivinix.PasswordManager.Client.Models;

public class EmailInput
{
    [Required, EmailAddress]
    public string Email { get; set; } = string.Empty;
}
