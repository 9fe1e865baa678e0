/*
 * Renders a page where the user enters an email address and asks for a password reset, then shows
 * the outcome in an alert above the form. EditForm validates the bound EmailInput and only then
 * calls SubmitForm, which asks the authentication service to send the request. SubmitForm maps
 * each outcome to a message and error flag that the next render reads: a true result or an
 * IgnoredException both show the success text, a UserErrorException shows its own message, and an
 * offline or other failure shows fixed text. LoadingStart and LoadingEnd from the base class
 * bracket each request.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brivinix.PasswordManager.Client.Authentication;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Models;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;

#nullable disable
namespace Brivinix.PasswordManager.Client.Pages.Identity;

/// <summary>
/// The page is reached at this route and links back to /login through the grid below the form.
/// </summary>
[Route("/forgot-password")]
public class ForgotPassword : IdentityPageBase
{
    /// <summary>
    /// Both a true service result and an IgnoredException lead to this text, so the user sees the
    /// same confirmation for either.
    /// </summary>
    private const string SuccessMessage = "Please check your email to reset your password.";
    /// <summary>
    /// The same instance lives as long as the page, so the form keeps the typed email after a
    /// submit.
    /// </summary>
    private readonly EmailInput _model = new EmailInput();
    /// <summary>
    /// SendForgotPasswordRequest returns a bool. False is converted into an exception in SubmitForm
    /// rather than handled on its own.
    /// </summary>
    [Inject] private IAuthenticationService _authenticationService { get; set; }
    /// <summary>
    /// Used only to log exceptions, in the IgnoredException branch and the generic branch.
    /// </summary>
    [Inject] private IAppSession _appSession { get; set; }
    
    /// <summary>
    /// _message and _hasError are read together at render time. An empty message hides the alert,
    /// and otherwise _hasError decides whether the alert shows as success or failure.
    /// </summary>
    private string _message = string.Empty;
    private bool _hasError = false;

    /// <summary>
    /// The sequence numbers passed to each builder call are fixed literals that let the renderer
    /// match frames between renders. Any edit to this layout must keep them constant and unique
    /// within the method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SectionTitle>(0);
        __builder.AddAttribute(1, "TitleAlign", Align.Center);
        __builder.AddAttribute(2, "ChildContent", (RenderFragment) (__builder2 => __builder2.AddContent(3, "Forgot your password?")));
        __builder.CloseComponent();
        // The alert is hidden while _message is empty. SubmitForm clears it at the start, so an
        // old result disappears during a new request.
        if (!string.IsNullOrEmpty(_message))
        {
            __builder.OpenComponent<AlertMessage>(4);
            __builder.AddAttribute(5, "IsSuccess", !_hasError);
            __builder.AddAttribute(6, "ChildContent", (RenderFragment) (__builder2 => __builder2.AddContent(7, _message)));
            __builder.CloseComponent();
        }

        // Inside this grid the form's item is full width on small screens (xs 12) and narrows to a
        // third of the row from medium screens up (md 4).
        __builder.OpenComponent<MudGrid>(8);
        __builder.AddAttribute(9, "Class", "d-flex align-center justify-center my-1");
        __builder.AddAttribute(10, "ChildContent", (RenderFragment) (__builder2 =>
        {
            __builder2.OpenComponent<MudItem>(11);
            __builder2.AddAttribute(12, "xs", 12);
            __builder2.AddAttribute(13, "md", 4);
            __builder2.AddAttribute(14, "ChildContent",
                (RenderFragment) (__builder3 =>
                {
                    // The EditForm builds its EditContext from _model, so validation state and the
                    // submitted values both come from that one instance.
                    __builder3.OpenComponent<EditForm>(15);
                    __builder3.AddAttribute(16, "Model", _model);
                    // OnValidSubmit only fires after DataAnnotationsValidator accepts _model, so
                    // SubmitForm never sees input that fails EmailInput's annotations.
                    __builder3.AddAttribute(17, "OnValidSubmit",
                        EventCallback.Factory.Create<EditContext>(this, SubmitForm));
                    __builder3.AddAttribute(18, "ChildContent",
                        (RenderFragment<EditContext>) (context => (RenderFragment) (__builder4 =>
                        {
                            // Without this validator, EditForm checks no annotations and every
                            // submit counts as valid.
                            __builder4.OpenComponent<DataAnnotationsValidator>(19);
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(20, "\n            ");
                            __builder4.OpenComponent<MudCard>(21);
                            __builder4.AddAttribute(22, "ChildContent",
                                (RenderFragment) (__builder5 =>
                                {
                                    __builder5.OpenComponent<MudCardContent>(23);
                                    __builder5.AddAttribute(24, "ChildContent",
                                        (RenderFragment) (__builder6 =>
                                        {
                                            __builder6.OpenComponent<MudTextField<string>>(25);
                                            __builder6.AddAttribute(26, "Variant", Variant.Outlined);
                                            __builder6.AddAttribute(27, "Label", "Email");
                                            // For ties the field to _model.Email so that
                                            // validation messages for that property appear under
                                            // this input.
                                            __builder6.AddAttribute(28, "For",
                                                (Expression<Func<string>>) (() => _model.Email));
                                            __builder6.AddAttribute(29, "InputType", InputType.Email);
                                            // "username" lets password managers and browsers fill
                                            // in the stored account email.
                                            __builder6.AddAttribute(30, "autocomplete", "username");
                                            __builder6.AddAttribute(31, "Value", _model.Email);
                                            // This two-way binding writes every edit straight into
                                            // _model.Email.
                                            __builder6.AddAttribute(32, "ValueChanged",
                                                EventCallback.Factory.Create<string>(this, __value => _model.Email = __value));
                                            __builder6.CloseComponent();
                                        }));
                                    __builder5.CloseComponent();
                                    __builder5.AddMarkupContent(33, "\n                ");
                                    __builder5.OpenComponent<MudCardActions>(34);
                                    __builder5.AddAttribute(35, "ChildContent",
                                        (RenderFragment) (__builder6 =>
                                        {
                                            __builder6.OpenComponent<MudButton>(36);
                                            __builder6.AddAttribute(37, "ButtonType",
                                                ButtonType.Submit);
                                            __builder6.AddAttribute(38, "Variant", Variant.Filled);
                                            __builder6.AddAttribute(39, "Color", Color.Primary);
                                            __builder6.AddAttribute(40, "Size", Size.Large);
                                            // The icon is given as raw SVG path markup in a
                                            // string, not as a named icon.
                                            __builder6.AddAttribute(41, "StartIcon",
                                                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M14 12c0-1.1-.9-2-2-2s-2 .9-2 2 .9 2 2 2 2-.9 2-2zm-2-9c-4.97 0-9 4.03-9 9H0l4 4 4-4H5c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.51 0-2.91-.49-4.06-1.3l-1.42 1.44C8.04 20.3 9.94 21 12 21c4.97 0 9-4.03 9-9s-4.03-9-9-9z\"/>");
                                            __builder6.AddAttribute(42, "FullWidth", true);
                                            __builder6.AddAttribute(43, "Class", "mb-4");
                                            __builder6.AddAttribute(44, "ChildContent",
                                                (RenderFragment) (__builder7 =>
                                                {
                                                    // The button's label and loading indicator are drawn
                                                    // by ButtonContent rather than by MudButton itself.
                                                    __builder7.OpenComponent<ButtonContent>(45);
                                                    __builder7.AddAttribute(46, "Label",
                                                        "Reset Password");
                                                    // _loading is read at render time, so the button
                                                    // shows its loading state only after the component
                                                    // re-renders following LoadingStart.
                                                    __builder7.AddAttribute(47, "Loading",
                                                        _loading);
                                                    __builder7.CloseComponent();
                                                }));
                                            __builder6.CloseComponent();
                                        }));
                                    __builder5.CloseComponent();
                                }));
                            __builder4.CloseComponent();
                        })));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(48, "\n        ");
                    // This second grid sits below the EditForm inside the same MudItem, so the
                    // login link follows the card's width and alignment.
                    __builder3.OpenComponent<MudGrid>(49);
                    __builder3.AddAttribute(50, "Class", "mt-4");
                    __builder3.AddAttribute(51, "ChildContent",
                        (RenderFragment) (__builder4 =>
                        {
                            __builder4.OpenComponent<MudItem>(52);
                            __builder4.AddAttribute(53, "md", 12);
                            __builder4.AddAttribute(54, "Class", "text-center");
                            __builder4.AddAttribute(55, "ChildContent",
                                (RenderFragment) (__builder5 =>
                                {
                                    __builder5.OpenComponent<MudLink>(56);
                                    __builder5.AddAttribute(57, "href", "/login");
                                    __builder5.AddAttribute(58, "ChildContent",
                                        (RenderFragment) (__builder6 =>
                                            __builder6.AddContent(59, "Go to Login")));
                                    __builder5.CloseComponent();
                                }));
                            __builder4.CloseComponent();
                        }));
                    __builder3.CloseComponent();
                }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// SubmitForm is invoked only through OnValidSubmit. It sets _message and _hasError in every
    /// branch that reaches the try, so each completed request leaves exactly one visible result.
    /// </summary>
    private async Task SubmitForm()
    {
        // A true result means a request is already running, so this submit is dropped to avoid
        // sending a second reset email.
        if (LoadingStart())
        {
            // The return comes before the try, so the finally block and LoadingEnd do not run for
            // a dropped submit. Only the call that started loading ends it.
            return;
        }
        // Both fields are reset before the await, so the render that happens during the request
        // shows no stale alert.
        _hasError = false;
        _message = string.Empty;
        try
        {
            // The email sent is whatever the ValueChanged binding last wrote into _model.Email,
            // which validation has already accepted.
            var success = await _authenticationService.SendForgotPasswordRequest(_model.Email);
            if(!success)
            {
                // A false result is treated like any unexpected failure and gets the generic error
                // text.
                throw new Exception("Invalid API response");
            }
            // _hasError is not set here because it was already reset to false before the request
            // started.
            _message = SuccessMessage;
        }
        catch (IgnoredException e)
        {
            // The exception is logged with the true flag, but the page then behaves exactly as on
            // success. The message and flag are set explicitly because an exception may have
            // interrupted the request at any point.
            _appSession.ConsoleLog(e, true);
            _message = SuccessMessage;
            _hasError = false;
        }
        catch (UserErrorException e)
        {
            // The exception's own text is shown as is, so its wording is what the user reads.
            _message = e.Message;
            _hasError = true;
        }
        catch (OfflineException)
        {
            // Offline failures are not logged. They only replace the message with a fixed offline
            // notice.
            _message = "This operation cannot be performed while offline!";
            _hasError = true;
        }
        catch (Exception e)
        {
            // This branch also receives the exception thrown above for a false result. That case
            // and any unexpected failure are logged and share one generic error text.
            _appSession.ConsoleLog(e, true);
            _message = "There was an error when trying to request password reset.";
            _hasError = true;
        }
        finally 
        { 
            // Running LoadingEnd in finally clears the loading state after success, after every
            // caught exception, and even if a catch block itself throws. Without it, the button
            // would stay in its loading state.
            LoadingEnd(); 
        }
    }
}
