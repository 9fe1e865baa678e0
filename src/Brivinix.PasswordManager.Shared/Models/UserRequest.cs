namespace Brivinix.PasswordManager.Shared.Models;

/// <summary>
/// A user as sent to be added or updated; Password is only read when adding.
/// </summary>
public class UserRequest : AppUser
{
    public string Password { get; set; } = string.Empty;
}
