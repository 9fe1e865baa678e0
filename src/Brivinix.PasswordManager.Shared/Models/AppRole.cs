/*
 * A named role; the server defines Admin and User this way.
 */
namespace Brivinix.PasswordManager.Shared.Models;

public class AppRole
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;
}
