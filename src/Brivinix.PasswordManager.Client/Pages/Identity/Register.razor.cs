/*
 * Handles the registration form: it checks that the password pair and the encryption-key pair are
 * both filled in and match, hashes the encryption key with SHA-256, and sends a RegisterRequest
 * through the injected authentication service. Each outcome is written to _registerErrorText and
 * _showRegisterError, and LoadingStart and LoadingEnd bracket the attempt.
 */
using Microsoft.AspNetCore.Components;
using Brivinix.PasswordManager.Client.Authentication;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;
using Brivinix.PasswordManager.Shared.Services;

namespace Brivinix.PasswordManager.Client.Pages.Identity;

[Route("/register")]
public partial class Register : IdentityPageBase
{
    [Inject] private IAuthenticationService _authService { get; set; } = null!;

    private RegisterInput _model = new();
    private bool _showRegisterError;
    private string _registerErrorText = "";
    /// <summary>
    /// Holds the validation messages from one attempt and is cleared at the start of each run, so
    /// messages from an earlier attempt do not carry over.
    /// </summary>
    private readonly List<string> _errors = new();

    private async Task ExecuteRegister()
    {
        // When LoadingStart returns true, the attempt stops here before any field is reset.
        if (LoadingStart())
            return;

        _showRegisterError = false;
        _registerErrorText = string.Empty;
        _errors.Clear();

        // All six checks run one after another, so several messages can appear together. For
        // example, if both passwords are empty you get two "not provided" messages but no mismatch
        // message, because the two values are equal.
        if (string.IsNullOrEmpty(_model.Password))
            _errors.Add("Password not provided!");

        if (string.IsNullOrEmpty(_model.PasswordConfirm))
            _errors.Add("Confirm password not provided!");

        if (_model.Password != _model.PasswordConfirm)
            _errors.Add("Passwords do not match!");

        if (string.IsNullOrEmpty(_model.EncryptionKey))
            _errors.Add("Encryption key not provided!");

        if (string.IsNullOrEmpty(_model.EncryptionKeyConfirm))
            _errors.Add("Confirm encryption key not provided!");

        if (_model.EncryptionKey != _model.EncryptionKeyConfirm)
            _errors.Add("Encryption keys do not match!");

        // This return comes before the try block, so its finally does not run and LoadingEnd has
        // to be called here.
        if (_errors.Any())
        {
            LoadingEnd(false);
            return;
        }

        try
        {
            // Only the SHA-256 hash of the encryption key is sent. A null or empty hash becomes a
            // generic exception, which the last catch handles.
            var encryptionHash = HashProvider.ComputeSha256(_model.EncryptionKey) ?? string.Empty;
            if (string.IsNullOrEmpty(encryptionHash))
            {
                throw new Exception("Invalid encryption key");
            }

            // ReturnUrl is the app root turned into an absolute URI by the navigation manager.
            var registerRequest = new RegisterRequest
            {
                Email = _model.Email,
                Password = _model.Password,
                FirstName = _model.FirstName,
                LastName = _model.LastName,
                EncryptionHash = encryptionHash,
                ReturnUrl = _navigationManager.ToAbsoluteUri("/").ToString(),
            };

            var isRegisterResponseValid = await _authService.Register(registerRequest);
            if (!isRegisterResponseValid)
            {
                throw new Exception("Invalid API response");
            }

            // The form is reset before navigating to the root page.
            _model = new RegisterInput();
            _navigationManager.NavigateTo("/", false);
        }
        catch (EmailNotConfirmedException)
        {
            // Here registration went through but the email still needs confirming. The form is
            // cleared and the text is set while the error flag stays false, unlike the failure
            // branches below.
            _model = new RegisterInput();
            _registerErrorText = "Please check your email to confirm your account.";
            _showRegisterError = false;
        }
        catch (UserErrorException ex)
        {
            // For a UserErrorException, its message is shown as it is.
            _registerErrorText = ex.Message;
            _showRegisterError = true;
        }
        catch (OfflineException)
        {
            _registerErrorText = "This operation cannot be performed while offline!";
            _showRegisterError = true;
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged to the console and replaced by a generic message.
            Console.WriteLine(ex);
            _registerErrorText = "There was an error when trying to register new account.";
            _showRegisterError = true;
        }
        finally
        {
            // Ends the loading state after success and after every caught failure.
            LoadingEnd(false);
        }
    }
}
