/*
 * A page served at two routes confirms a user's email from the userId and code query values. Each
 * time parameters are set, OnParametersSetAsync checks them, calls the authentication service, and
 * turns the outcome into a message and an error flag. BuildRenderTree reads those two fields to
 * show a title, an alert only when a message exists, and a link to the login page. Because both
 * methods share _message and _hasError, the page shows whatever the last parameter pass left in
 * them.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brivinix.PasswordManager.Client.Authentication;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Global;
using Microsoft.AspNetCore.Components.Routing;
using MudBlazor;

#nullable disable
namespace Brivinix.PasswordManager.Client.Pages.Identity;

[Route("/confirm-email")]
[Route("/Identity/Account/ConfirmEmail")]
public class ConfirmEmail : ComponentBase
{
    /// <summary>
    /// Used both for a confirmed result and for a caught IgnoredException, so the user cannot tell
    /// the two apart.
    /// </summary>
    private const string SuccessMessage = "Thank you for confirming your email.";

    [Parameter]
    [SupplyParameterFromQuery(Name="userId")]
    public string UserId { get; set; }
    
    [Parameter]
    [SupplyParameterFromQuery(Name="code")]
    public string Code { get; set; }

    [Inject] private IAuthenticationService _authenticationService { get; set; }
    [Inject] private IAppSession _appSession { get; set; }
    
    /// <summary>
    /// Stays empty until a parameter pass sets it, and BuildRenderTree hides the alert while it is
    /// empty.
    /// </summary>
    private string _message = string.Empty;
    /// <summary>
    /// Passed negated as the alert's IsSuccess, so false renders a success alert.
    /// </summary>
    private bool _hasError = false;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SectionTitle>(0);
        __builder.AddAttribute(1, "TitleAlign", Align.Center);
        __builder.AddAttribute(2, "ChildContent", (RenderFragment) (__builder2 => __builder2.AddContent(3, "Confirm email")));
        __builder.CloseComponent();
        // Skips the alert when no message has been set yet.
        if (!string.IsNullOrEmpty(_message))
        {
            __builder.OpenComponent<AlertMessage>(4);
            __builder.AddAttribute(5, "IsSuccess", !_hasError);
            __builder.AddAttribute(6, "ChildContent", (RenderFragment) (__builder2 => __builder2.AddContent(7, _message)));
            __builder.CloseComponent();
        }

        __builder.OpenComponent<MudGrid>(8);
        __builder.AddAttribute(9, "Class", "mt-4");
        __builder.AddAttribute(10, "ChildContent", (RenderFragment) (__builder2 =>
        {
            __builder2.OpenComponent<MudItem>(11);
            __builder2.AddAttribute(12, "xs", 12);
            __builder2.AddAttribute(13, "Class", "text-center");
            __builder2.AddAttribute(14, "ChildContent",
                (RenderFragment) (__builder3 =>
                {
                    __builder3.OpenComponent<MudLink>(15);
                    __builder3.AddAttribute(16, "href", "/login");
                    __builder3.AddAttribute(17, "ChildContent",
                        (RenderFragment) (__builder4 => __builder4.AddContent(18, "Go to Login")));
                    __builder3.CloseComponent();
                }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
    
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        // If either value is missing or empty, the method returns before the service is called.
        if (string.IsNullOrEmpty(UserId) || string.IsNullOrEmpty(Code))
        {
            _hasError = true;
            _message = "Invalid parameters provided.";
            return;
        }
        try
        {
            var success = await _authenticationService.ConfirmEmail(UserId, Code);
            if (!success)
            {
                // Turns a false result into an exception so that the final catch logs it and shows
                // the generic error.
                throw new Exception("Invalid API response");
            }
            _message = SuccessMessage;
            _hasError = false;
        }
        catch (IgnoredException e)
        {
            // This exception is logged but otherwise treated exactly like a successful
            // confirmation.
            _appSession.ConsoleLog(e, true);
            _message = SuccessMessage;
            _hasError = false;
        }
        catch (UserErrorException e)
        {
            // The exception's own message is shown to the user as is.
            _message = e.Message;
            _hasError = true;
        }
        catch (OfflineException)
        {
            _message = "This operation cannot be performed while offline!";
            _hasError = true;
        }
        catch (Exception e)
        {
            // Catches everything not matched above, including the exception thrown for a false
            // service result.
            _appSession.ConsoleLog(e, true);
            _message = "There was an error when trying to confirm your email address.";
            _hasError = true;
        }
    }
}
