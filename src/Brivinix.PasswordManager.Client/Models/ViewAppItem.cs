/*
 * Wraps an item for display; DisplayPassword shows a mask unless the password is shown and
 * decrypted text exists.
 */
using Brivinix.PasswordManager.Shared.Models;

namespace Brivinix.PasswordManager.Client.Models;

public class ViewAppItem
{
    public AppItem Item { get; set; } = new();
    
    public bool IsPasswordShown { get; set; }
    
    public string DecryptedPassword { get; set; } = string.Empty;

    public string DisplayPassword => !IsPasswordShown  || string.IsNullOrEmpty(DecryptedPassword)
        ? "********"
        : DecryptedPassword;
}
