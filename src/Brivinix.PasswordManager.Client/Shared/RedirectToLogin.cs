/*
 * On first initialization, sends the browser to the login page with the current absolute address,
 * escaped, as its returnUrl query value.
 */
using System;
using Microsoft.AspNetCore.Components;

namespace Brivinix.PasswordManager.Client.Shared;

public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager _navigationManager { get; set; } = default!;

    protected override void OnInitialized()
    {
        _navigationManager.NavigateTo("/login?returnUrl=" + Uri.EscapeDataString(_navigationManager.Uri));
    }
}
