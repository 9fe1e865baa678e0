namespace Brivinix.PasswordManager.Client.Models;

/// <summary>
/// The item fields that can be copied to the clipboard.
/// </summary>
public enum CopyableFields
{
    Address,
    UserName,
    Password
}
