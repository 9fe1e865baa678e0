/*
 * Asks the injected authentication service to resend the account confirmation email for the
 * entered address, and writes the result to _message and _hasError. A successful call and an
 * IgnoredException both produce the same success text, so the user sees no difference between
 * them.
 */
using Microsoft.AspNetCore.Components;
using Brivinix.PasswordManager.Client.Authentication;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Models;

namespace Brivinix.PasswordManager.Client.Pages.Identity;

[Route("/resend-email-confirmation")]
public partial class ResendEmailConfirmation : IdentityPageBase
{
    private const string SuccessMessage = "Please check your email to confirm your account.";

    [Inject] private IAuthenticationService _authenticationService { get; set; } = null!;
    [Inject] private IAppSession _appSession { get; set; } = null!;

    private string _message = string.Empty;
    private bool _hasError = false;
    private readonly EmailInput _model = new();

    private async Task SubmitForm()
    {
        // When LoadingStart returns true, the request is skipped and the previous message and
        // error state stay as they were.
        if (LoadingStart())
            return;

        _hasError = false;
        _message = string.Empty;

        try
        {
            // A false result is turned into an exception, so it falls through to the generic catch
            // and its message.
            var isSuccessful = await _authenticationService.SendConfirmEmailRequest(_model.Email);
            if (!isSuccessful)
            {
                throw new Exception("Invalid API response");
            }

            _message = SuccessMessage;
        }
        catch (IgnoredException ex)
        {
            // An IgnoredException is logged but reported to the user as success.
            _appSession.ConsoleLog(ex, true);
            _message = SuccessMessage;
            _hasError = false;
        }
        catch (UserErrorException ex)
        {
            _message = ex.Message;
            _hasError = true;
        }
        catch (OfflineException)
        {
            _message = "This operation cannot be performed while offline!";
            _hasError = true;
        }
        catch (Exception ex)
        {
            // Other failures are logged and replaced by a generic message. The entered email stays
            // in the form, since _model is never replaced.
            _appSession.ConsoleLog(ex, true);
            _message = "There was an error when trying to resend email confirmation.";
            _hasError = true;
        }
        finally
        {
            // Ends the loading state after every outcome.
            LoadingEnd(false);
        }
    }
}
