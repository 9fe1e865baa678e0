using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;

namespace Brivinix.PasswordManager.Client.Authentication;

/// <summary>
/// Account calls that work without a session: sign in and out, registration and the e-mails.
/// </summary>
public interface IAuthenticationService
{
    Task<bool> Login(LoginInput input);

    Task Logout();

    /// <summary>
    /// Registers and then signs in, so an unconfirmed e-mail ends in EmailNotConfirmedException.
    /// </summary>
    Task<bool> Register(RegisterRequest request);

    Task<bool> ConfirmEmail(string userId, string code);

    Task<bool> SendConfirmEmailRequest(string email);

    Task<bool> SendForgotPasswordRequest(string email);
}
