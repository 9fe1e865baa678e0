namespace Brivinix.PasswordManager.Client.Models;

/// <summary>
/// One CSV row; the properties, in this order, are the file's columns for import and export.
/// </summary>
public class ImportItem
{
    public string? Id { get; set; }

    public string? Address { get; set; }

    public string? UserName { get; set; }

    public string Password { get; set; } = string.Empty;

    public string? Label { get; set; }

    public string? Description { get; set; }

    public DateTime? CreatedAt { get; set; }

    public DateTime? LastModified { get; set; }
}
