/*
 * Lets a signed-in user replace their encryption key. Initialisation copies the current user's id,
 * email and stored key hash from the app session into a ChangeKeyInput model. The submit handler
 * validates the form and checks the entered current key against that hash. It then sends the
 * model, with the new key's hash, plus both plain keys to the account endpoint. Errors and the
 * success message are kept in page fields that each submit resets, and the work sits between
 * LoadingStart and LoadingEnd.
 */
using System.ComponentModel.DataAnnotations;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Brivinix.PasswordManager.Client.Pages.Identity;

[Route("/change-key")]
public partial class ChangeEncryptionKey : PageBase
{
    private const string SubmitIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";

    [Inject] private AccountEndpoint _accountEndpoint { get; set; }
    
    [Inject] private IAppSession _appSession { get; set; }
    
    private string _successMessage = string.Empty;
    private readonly List<string> _errors = new ();
    /// <summary>
    /// Created once and reused; after a successful change it keeps Id and Description and takes the
    /// new hash as its current one.
    /// </summary>
    private readonly ChangeKeyInput _model = new ();
    
    protected override async Task OnInitializedAsync()
    {
        // Base initialisation runs before the checks below, which read _isAuthenticated.
        await base.OnInitializedAsync();
        if (!_isAuthenticated)
        {
            return;
        }
        // An authenticated visit with no current user in the session is sent to the root, and the
        // model stays unfilled.
        if (_appSession.CurrentUser == null)
        {
            _navigationManager.NavigateTo("/", false, false);
            return;
        }
        _model.Id = _appSession.CurrentUser.Id;
        _model.Description = _appSession.CurrentUser.Email;
        // This stored hash is the reference SubmitForm checks the entered current key against; if
        // initialisation returned early it keeps the model's default.
        _model.CurrentEncryptionHash = _appSession.CurrentUser.EncryptionHash;
    }

     private async Task SubmitForm()
    {
        // When LoadingStart returns true the submit ends at once, without clearing messages or
        // calling LoadingEnd.
        if (LoadingStart(false, false))
        {
            return;
        }
        _errors.Clear();
        _successMessage = string.Empty;
        // Every check runs so all problems are reported together; for example, empty new and
        // confirm strings give two "not provided" errors but no mismatch, since two empty strings
        // are equal.
        if (string.IsNullOrEmpty(_model.CurrentEncryptionKey))
        {
            _errors.Add("Current encryption key not provided!");
        }
        if (string.IsNullOrEmpty(_model.NewEncryptionKey))
        {
            _errors.Add("New encryption key not provided!");
        }
        if (string.IsNullOrEmpty(_model.ConfirmEncryptionKey))
        {
            _errors.Add("Confirm encryption key not provided!");
        }

        if (_model.NewEncryptionKey != _model.ConfirmEncryptionKey)
        {
            _errors.Add("Encryption keys do not match!");
        }
        if (_errors.Any())
        {
            // This return is outside the try, so LoadingEnd must be called here; the finally below
            // does not cover it.
            LoadingEnd(false);
            return;
        }
        
        try
        {
            // A null hash becomes empty and is then thrown as a generic Exception, which the last
            // catch logs and reports as a generic error.
            var currentHash = HashProvider.ComputeSha256(_model.CurrentEncryptionKey) ?? string.Empty;
            if (string.IsNullOrEmpty(currentHash))
            {
                throw new Exception("Unable to compute current encryption hash!");
            }
            // Case-insensitive comparison lets hashes that differ only in letter case still match.
            if (!currentHash.Equals(_model.CurrentEncryptionHash, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new UserErrorException("Invalid current encryption key!");
            }
            _model.NewEncryptionHash = HashProvider.ComputeSha256(_model.NewEncryptionKey) ?? string.Empty;
            if (string.IsNullOrEmpty(_model.NewEncryptionHash))
            {
                throw new Exception("Unable to compute new encryption hash!");
            }
            // The endpoint receives the model carrying the new hash, plus both plain keys.
            if (await _accountEndpoint.ChangeKey(_model, _model.CurrentEncryptionKey, _model.NewEncryptionKey))
            {
                _model.CurrentEncryptionKey = string.Empty;
                _model.NewEncryptionKey = string.Empty;
                // Promoting the new hash means a further submit on this page must supply the new
                // key as the current one.
                _model.CurrentEncryptionHash = _model.NewEncryptionHash;
                _model.NewEncryptionHash = string.Empty;
                _model.ConfirmEncryptionKey = string.Empty;
                _successMessage = "Encryption key changed successfully!";
            }
            else
            {
                _errors.Add("Unable to update user encryption key!");
            }
        }
        catch (UserErrorException e)
        {
            // Returns in these catch blocks still pass through finally, so LoadingEnd runs on
            // every outcome of the try.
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
            _errors.Add("Error changing user encryption key!");
            return;
        }
        finally
        {
            LoadingEnd(false);
        }
    }
}
