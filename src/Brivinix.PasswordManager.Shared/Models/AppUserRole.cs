/*
 * Links one user to one role and carries the role's name too.
 */
namespace Brivinix.PasswordManager.Shared.Models;

public class AppUserRole
{
    public Guid UserId { get; set; }

    public Guid RoleId { get; set; }

    public string RoleName { get; set; } = string.Empty;
}
