namespace Brivinix.PasswordManager.Shared.Models;

/// <summary>
/// ReturnUrl is the client's base address, which the confirmation e-mail links back to.
/// </summary>
public class RegisterRequest
{
    public string Email { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    public string EncryptionHash { get; set; } = string.Empty;

    public string ReturnUrl { get; set; } = string.Empty;
}
