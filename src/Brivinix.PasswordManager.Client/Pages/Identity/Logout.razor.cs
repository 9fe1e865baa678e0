/*
 * Logs the user out as soon as the /logout page initializes. It awaits the authentication
 * service's Logout, then navigates to the root without a forced reload; the page adds no markup of
 * its own.
 */
using Brivinix.PasswordManager.Client.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Brivinix.PasswordManager.Client.Pages.Identity
{
    [Route("/logout")]
    public class Logout : ComponentBase
    {
        [Inject] private NavigationManager _navManager { get; set; } = null!;
        [Inject] private IAuthenticationService _authService { get; set; } = null!;

        protected override async Task OnInitializedAsync()
        {
            await _authService.Logout();
            _navManager.NavigateTo("/", false, false);
        }
    }
}
