/*
 * Lets a user set a new account password. The submit handler checks that the new password and its
 * confirmation are present and equal, then sends the whole ChangePasswordRequest to the account
 * endpoint. Validation errors, endpoint failures and exceptions are collected into the error list.
 * A successful change replaces the model with a fresh one and sets a success message.
 */
using System.ComponentModel.DataAnnotations;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Brivinix.PasswordManager.Client.Pages.Identity;

[Route("/change-password")]
public partial class ChangePassword : PageBase
{
    private const string SubmitIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M2,17h20v2H2V17z M3.15,12.95L4,11.47l0.85,1.48l1.3-0.75L5.3,10.72H7v-1.5H5.3l0.85-1.47L4.85,7L4,8.47L3.15,7l-1.3,0.75 L2.7,9.22H1v1.5h1.7L1.85,12.2L3.15,12.95z M9.85,12.2l1.3,0.75L12,11.47l0.85,1.48l1.3-0.75l-0.85-1.48H15v-1.5h-1.7l0.85-1.47 L12.85,7L12,8.47L11.15,7l-1.3,0.75l0.85,1.47H9v1.5h1.7L9.85,12.2z M23,9.22h-1.7l0.85-1.47L20.85,7L20,8.47L19.15,7l-1.3,0.75 l0.85,1.47H17v1.5h1.7l-0.85,1.48l1.3,0.75L20,11.47l0.85,1.48l1.3-0.75l-0.85-1.48H23V9.22z\"/></g></g>";

    [Inject] private AccountEndpoint _accountEndpoint { get; set; }
    
    [Inject] private IAppSession _appSession { get; set; }
    
    private string _successMessage = string.Empty;
    private readonly List<string> _errors = new ();
    /// <summary>
    /// Not readonly because a successful change swaps in a new request, which empties every bound
    /// field at once.
    /// </summary>
    private ChangePasswordRequest _model = new ();
    
    private async Task SubmitForm()
    {
        // A true result from LoadingStart ends the submit before any message is cleared.
        if (LoadingStart(false, false))
        {
            return;
        }
        _errors.Clear();
        _successMessage = string.Empty;
        if (string.IsNullOrEmpty(_model.NewPassword))
        {
            _errors.Add("Password not provided!");
        }
        if (string.IsNullOrEmpty(_model.ConfirmPassword))
        {
            _errors.Add("Password confirm not provided!");
        }
        // Runs even when a field is empty, so one empty field and one filled one give both a "not
        // provided" and a mismatch error.
        if (_model.NewPassword != _model.ConfirmPassword)
        {
            _errors.Add("Passwords do not match!");
        }
        if (_errors.Any())
        {
            // LoadingEnd is called here because this return comes before the try whose finally
            // would otherwise call it.
            LoadingEnd(false);
            return;
        }
        
        try
        {
            if (await _accountEndpoint.ChangeUserPassword(_model))
            {
                _model = new();
                _successMessage = "Password changed successfully!";
            }
            else
            {
                _errors.Add("Unable to update user password!");
            }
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
            // Only unexpected exceptions are logged; user errors and offline failures are shown
            // directly.
            _appSession.ConsoleLog(e, true);
            _errors.Add("Error updating user password!");
            return;
        }
        finally
        {
            LoadingEnd(false);
        }
    }
}
