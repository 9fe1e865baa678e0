namespace Brivinix.PasswordManager.Shared.Models;

/// <summary>
/// Membership of one user in one group.
/// </summary>
public class AppUserGroup
{
    public Guid UserId { get; set; }

    public Guid GroupId { get; set; }
}
