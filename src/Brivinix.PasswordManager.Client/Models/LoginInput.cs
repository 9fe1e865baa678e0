/*
 * Sign-in form model; AuthenticationService.Login posts it as the body of Account/Login.
 */
using System.ComponentModel.DataAnnotations;

namespace Brivinix.PasswordManager.Client.Models;

public class LoginInput
{
    [Required, EmailAddress]
    public string Email { get; set; } = string.Empty;

    [Required]
    public string Password { get; set; } = string.Empty;
}
