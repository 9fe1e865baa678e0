namespace Brivinix.PasswordManager.Shared.Models;

/// <summary>
/// Without an Id the signed-in user changes their own password and must give the current one; with
/// an Id an Admin sets that user's password.
/// </summary>
public class ChangePasswordRequest
{
    public Guid? Id { get; set; }

    public string? CurrentPassword { get; set; }

    public string? NewPassword { get; set; }

    public string? ConfirmPassword { get; set; }
}
