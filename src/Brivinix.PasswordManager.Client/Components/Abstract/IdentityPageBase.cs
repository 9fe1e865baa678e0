/*
 * Runs the page's base initialization only for anonymous users and sends signed-in users to the
 * root path, skipping that initialization.
 */
using Microsoft.AspNetCore.Components.Authorization;

namespace Brivinix.PasswordManager.Client.Components.Abstract;

public class IdentityPageBase : LoaderBase
{
    [Inject]
    protected AuthenticationStateProvider _authStateProvider { get; set; } = null!;

    [Inject]
    protected NavigationManager _navigationManager { get; set; } = null!;

    private async Task<bool> CheckLogin()
    {
        var authState = await _authStateProvider.GetAuthenticationStateAsync();
        // A null Identity counts as not signed in, so the page goes ahead and loads.
        if (authState.User.Identity?.IsAuthenticated != true)
        {
            return true;
        }

        _navigationManager.NavigateTo("/", false, false);
        return false;
    }

    protected override async Task OnInitializedAsync()
    {
        if (await CheckLogin())
        {
            await base.OnInitializedAsync();
        }
    }
}
