/*
 * Lets only signed-in users load an item-view page: anonymous users are sent to /login and the
 * inherited initialization is skipped.
 */
using Microsoft.AspNetCore.Components.Authorization;

namespace Brivinix.PasswordManager.Client.Components.Abstract;

public class ItemsViewPageBase : ItemsViewComponentBase
{
    [Inject]
    private AuthenticationStateProvider _authStateProvider { get; set; } = null!;

    [Inject]
    protected NavigationManager _navigationManager { get; set; } = null!;

    /// <summary>
    /// Stays false until the check runs and for anonymous users, so derived pages can tell whether
    /// initialization went ahead.
    /// </summary>
    protected bool _isAuthenticated = false;

    private async Task<bool> CheckLogin()
    {
        var authState = await _authStateProvider.GetAuthenticationStateAsync();
        if (authState.User.Identity?.IsAuthenticated == true)
        {
            return true;
        }

        _navigationManager.NavigateTo("/login", false, false);
        return false;
    }

    protected override async Task OnInitializedAsync()
    {
        _isAuthenticated = await CheckLogin();
        if (_isAuthenticated)
        {
            await base.OnInitializedAsync();
        }
    }
}
