/*
 * Base for pages that need a signed-in user: on initialization it checks the authentication state,
 * then either continues with the inherited loading or sends the browser to the login page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brivinix.PasswordManager.Client.Components.Abstract;

public class PageBase : LoaderBase
{
    [Inject] protected AuthenticationStateProvider _authStateProvider { get; set; } = null!;
    [Inject] protected NavigationManager _navigationManager { get; set; } = null!;
    
    protected bool _isAuthenticated;
    
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
    }

    /// <summary>
    /// A missing identity counts as signed out, so the method navigates to /login with client-side
    /// routing and no history replacement.
    /// </summary>
    private async Task<bool> CheckLogin()
    {
        var authState = await _authStateProvider.GetAuthenticationStateAsync();
        if (authState.User.Identity?.IsAuthenticated ?? false)
        {
            return true;
        }
        _navigationManager.NavigateTo("/login", false, false);
        return false;
    }

    protected override async Task OnInitializedAsync()
    {
        _isAuthenticated = await CheckLogin();
        // The inherited initialization runs only after a successful check, so unauthenticated
        // visits skip it.
        if (_isAuthenticated)
        {
            await base.OnInitializedAsync();
        }
    }
}
