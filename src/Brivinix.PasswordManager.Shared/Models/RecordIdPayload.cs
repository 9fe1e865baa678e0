/*
 * Request body that carries only the id of one record.
 */
namespace Brivinix.PasswordManager.Shared.Models;

public class RecordIdPayload
{
    public Guid Id { get; set; }
}
