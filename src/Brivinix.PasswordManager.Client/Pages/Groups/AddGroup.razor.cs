/*
 * Validates the add-group form, stores a SHA-256 hash of the entered encryption key, gives the
 * group a new id and the session's current account, and inserts it through the groups endpoint,
 * returning to the group list on success. Each failure adds a message to _errors instead of
 * throwing.
 */
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace Brivinix.PasswordManager.Client.Pages.Groups;

[Route("/groups/add")]
public partial class AddGroup : PageBase
{
    private const string ParentRoute = "/groups";
    
    [Inject] private GroupsEndpoint _groupsEndpoint { get; set; } = default!;
    [Inject] private IAppSession _appSession { get; set; } = default!;
    
    private GroupInput _model { get; set; } = new();
    private readonly List<string> _errors = new();
    
    private async Task SubmitForm()
    {
        // A true result from LoadingStart ends the call before errors are cleared or anything is
        // sent.
        if(LoadingStart()) return;
        _errors.Clear();
        // All checks run, so every problem is reported at once; a null key with an empty
        // confirmation fails both the confirmation check and the match check.
        if (string.IsNullOrEmpty(_model.Name)) _errors.Add("Name not provided!");
        if (string.IsNullOrEmpty(_model.EncryptionKey)) _errors.Add("Encryption key not provided!");
        if (string.IsNullOrEmpty(_model.EncryptionKeyConfirm)) _errors.Add("Confirm encryption key not provided!");
        if (_model.EncryptionKey != _model.EncryptionKeyConfirm) _errors.Add("Encryption keys do not match!");
        if(_errors.Any())
        {
            LoadingEnd();
            return;
        }
        
        try
        {
            // A null hash becomes empty so the next check catches it.
            _model.EncryptionHash = HashProvider.ComputeSha256(_model.EncryptionKey) ?? string.Empty;
            if (string.IsNullOrEmpty(_model.EncryptionHash))
                throw new Exception("Unable to compute encryption hash!");
            // Each attempt gets a fresh Guid, so a retry after failure uses a new id.
            _model.Id = Guid.NewGuid();
            _model.AccountId = _appSession.CurrentAccountId;
            if (await _groupsEndpoint.InsertGroup(_model.GetAppGroup()))
            {
                _navigationManager.NavigateTo(ParentRoute);
                return;
            }
            _errors.Add("Unable to add group!");
            return;
        }
        catch (UserErrorException e)
        {
            _errors.Add(e.Message);
            return;
        }
        catch (OfflineException)
        {
            _errors.Add("This operation cannot be performed while offline!");
            return;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            _errors.Add("Error adding group!");
            return;
        }
        finally
        {
            // This runs on every path through the try, so the early returns need no LoadingEnd
            // call of their own.
            LoadingEnd();
        }
    }
}
