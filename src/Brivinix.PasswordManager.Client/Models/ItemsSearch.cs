/*
 * Search filter: "*", an empty string or an unparsable StringGroupId gives a null GroupId, and a
 * valid Guid string gives that Guid.
 */
namespace Brivinix.PasswordManager.Client.Models;

public class ItemsSearch
{
    public string Text { get; set; } = string.Empty;
    
    public string StringGroupId { get; set; } = "*";
    
    public Guid? GroupId => (string.IsNullOrEmpty(StringGroupId) || StringGroupId == "*")
        ? null
        : Guid.TryParse(StringGroupId, out var result)
            ? result
            : null;
    
    public bool IsOutOfSync { get; set; }
}
