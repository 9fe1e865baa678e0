/*
 * Renders the login page as a hand-built render tree: a title, an optional error alert, an email
 * and password form, and links to password recovery and registration. A valid form submit runs
 * ExecuteLogin, which passes the bound _model to the authentication service. On success it
 * navigates to the URL chosen by GetLocalReturnUrl; on failure it stores an error text and sets a
 * flag. BuildRenderTree reads that flag and text on the next render and chooses between a plain
 * alert and one with a resend-confirmation link.
 */
using System.Linq.Expressions;
using Brivinix.PasswordManager.Client.Authentication;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Pages.Identity
{
    /// <summary>
    /// Reached at /login; the returnUrl query parameter chooses where a successful login goes.
    /// </summary>
    [Route("/login")]
    public class Login : IdentityPageBase
    {
        /// <summary>
        /// SVG markup passed to the submit button as its StartIcon.
        /// </summary>
        private const string LoginIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M11,7L9.6,8.4l2.6,2.6H2v2h10.2l-2.6,2.6L11,17l5-5L11,7z M20,19h-8v2h8c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2h-8v2h8V19z\"/></g>";

        /// <summary>
        /// Set by dependency injection before the lifecycle methods run; the null! initializer only
        /// silences nullability warnings.
        /// </summary>
        [Inject] private IAuthenticationService _authService { get; set; } = null!;

        /// <summary>
        /// One form model reused across attempts: the text fields write into it and ExecuteLogin
        /// sends it, so a failed attempt keeps the typed values.
        /// </summary>
        private readonly LoginInput _model = new();
        /// <summary>
        /// Set only by ExecuteLogin's catch blocks and cleared at the start of each attempt.
        /// </summary>
        private bool _showAuthenticationError;
        /// <summary>
        /// Starts empty rather than null, so the Equals call in BuildRenderTree never runs on null.
        /// </summary>
        private string _authenticationErrorText = "";
        /// <summary>
        /// Bound from the returnUrl query string and null when that key is absent, which
        /// GetLocalReturnUrl maps to "/".
        /// </summary>
        [Parameter] [SupplyParameterFromQuery(Name = "returnUrl")] public string ReturnUrl { get; set; } = null!;

        /// <summary>
        /// Sequence numbers are fixed per source position so Blazor's diff can match elements
        /// between renders. When editing, keep them literal and unique within each builder rather
        /// than computing them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SectionTitle>(0);
            builder.AddAttribute(1, "TitleAlign", Align.Center);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Login")));
            builder.CloseComponent();

            if (_showAuthenticationError)
            {
                // The text matches the literal set for EmailNotConfirmedException, so that case
                // gets the alert with a resend link. A UserErrorException whose message equals
                // this text, in any letter case, renders the same way.
                if (_authenticationErrorText.Equals("Email not confirmed", StringComparison.InvariantCultureIgnoreCase))
                {
                    builder.OpenComponent<AlertMessage>(4);
                    builder.AddAttribute(5, "IsSuccess", false);
                    builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderEmailNotConfirmed);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<AlertMessage>(7);
                    builder.AddAttribute(8, "IsSuccess", false);
                    builder.AddAttribute(9, "ChildContent", (RenderFragment)(alert => alert.AddContent(10, _authenticationErrorText)));
                    builder.CloseComponent();
                }
            }

            // With MudBlazor's 12-column grid, md 4 gives the form a third of the width on medium
            // screens and up, and xs 12 gives it the full width below that.
            builder.OpenComponent<MudGrid>(11);
            builder.AddAttribute(12, "Class", "d-flex align-center justify-center my-1");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(14);
                grid.AddAttribute(15, "xs", 12);
                grid.AddAttribute(16, "md", 4);
                grid.AddAttribute(17, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<EditForm>(18);
                    item.AddAttribute(19, "Model", _model);
                    // Fires only after the validator inside the form passes. The callback targets
                    // this component, so the page re-renders when ExecuteLogin finishes and the
                    // error flag becomes visible.
                    item.AddAttribute(20, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ExecuteLogin));
                    item.AddAttribute(21, "ChildContent", (RenderFragment<EditContext>)RenderLoginForm);
                    item.CloseComponent();
                    item.OpenComponent<MudGrid>(22);
                    item.AddAttribute(23, "Class", "mt-4");
                    item.AddAttribute(24, "ChildContent", (RenderFragment)RenderLinks);
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Alert body for an unconfirmed email, with a link to the resend-confirmation page.
        /// </summary>
        private void RenderEmailNotConfirmed(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "Email not confirmed!");
            builder.OpenComponent<MudElement>(1);
            builder.AddAttribute(2, "HtmlTag", "div");
            builder.AddAttribute(3, "Class", "mt-2 text-center");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(element =>
            {
                element.AddMarkupContent(5, "Click ");
                element.OpenComponent<MudLink>(6);
                element.AddAttribute(7, "href", "/resend-email-confirmation");
                element.AddAttribute(8, "ChildContent", (RenderFragment)(link => link.AddContent(9, "here")));
                element.CloseComponent();
                element.AddMarkupContent(10, " to resend email confirmation.");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the body that EditForm passes its edit context to; the context itself is not
        /// used. DataAnnotationsValidator comes first so each submit is checked against _model's
        /// annotations.
        /// </summary>
        private RenderFragment RenderLoginForm(EditContext context) => builder =>
        {
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();
            builder.OpenComponent<MudCard>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardContent>(3);
                card.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudTextField<string>>(5);
                    content.AddAttribute(6, "Variant", Variant.Filled);
                    content.AddAttribute(7, "Label", "Email");
                    // For ties validation messages for Email to this field.
                    content.AddAttribute(8, "For", (Expression<Func<string>>)(() => _model.Email));
                    content.AddAttribute(9, "InputType", InputType.Email);
                    content.AddAttribute(10, "autocomplete", "username");
                    content.AddAttribute(11, "Value", _model.Email);
                    // Writes straight into _model. Because the callback is created with this as
                    // receiver, the page re-renders after each change.
                    content.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _model.Email = value));
                    content.CloseComponent();

                    content.OpenComponent<MudTextField<string>>(13);
                    content.AddAttribute(14, "Variant", Variant.Filled);
                    content.AddAttribute(15, "Label", "Password");
                    content.AddAttribute(16, "For", (Expression<Func<string>>)(() => _model.Password));
                    content.AddAttribute(17, "Class", "mt-3");
                    content.AddAttribute(18, "InputType", InputType.Password);
                    content.AddAttribute(19, "autocomplete", "current-password");
                    content.AddAttribute(20, "Value", _model.Password);
                    content.AddAttribute(21, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _model.Password = value));
                    content.CloseComponent();
                }));
                card.CloseComponent();

                card.OpenComponent<MudCardActions>(22);
                card.AddAttribute(23, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<MudButton>(24);
                    actions.AddAttribute(25, "ButtonType", ButtonType.Submit);
                    actions.AddAttribute(26, "Variant", Variant.Filled);
                    actions.AddAttribute(27, "Color", Color.Primary);
                    actions.AddAttribute(28, "Size", Size.Large);
                    actions.AddAttribute(29, "StartIcon", LoginIcon);
                    actions.AddAttribute(30, "FullWidth", true);
                    actions.AddAttribute(31, "Class", "mb-4");
                    actions.AddAttribute(32, "ChildContent", (RenderFragment)(button =>
                    {
                        button.OpenComponent<ButtonContent>(33);
                        button.AddAttribute(34, "Label", "Log in");
                        button.AddAttribute(35, "Loading", _loading);
                        button.CloseComponent();
                    }));
                    actions.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// Two items of widths 7 and 5 fill one 12-column row, with the register link aligned to
        /// the end.
        /// </summary>
        private void RenderLinks(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", 7);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudLink>(3);
                item.AddAttribute(4, "href", "/forgot-password");
                item.AddAttribute(5, "ChildContent", (RenderFragment)(link => link.AddContent(6, "Forgot password?")));
                item.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(7);
            builder.AddAttribute(8, "xs", 5);
            builder.AddAttribute(9, "Class", "text-end");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudLink>(11);
                item.AddAttribute(12, "href", "/register");
                item.AddAttribute(13, "ChildContent", (RenderFragment)(link => link.AddContent(14, "Register")));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private string GetLocalReturnUrl()
        {
            if (string.IsNullOrEmpty(ReturnUrl))
            {
                return "/";
            }

            var baseUri = new Uri(_navigationManager.BaseUri);
            // ReturnUrl arrives already unescaped from the query, so it is resolved as it is
            // against the app base. A relative path like "vault/items" becomes base +
            // "vault/items", while an absolute URL to another host resolves to itself and fails
            // the prefix check below.
            if (Uri.TryCreate(baseUri, ReturnUrl, out var target)
                && target.AbsoluteUri.StartsWith(baseUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                return target.AbsoluteUri;
            }

            return "/";
        }

        private async Task ExecuteLogin()
        {
            // When LoadingStart returns true, the attempt is dropped before the error state or the
            // service is touched.
            if (LoadingStart(false, false))
            {
                return;
            }

            // Hides any earlier error before the new attempt.
            _showAuthenticationError = false;
            try
            {
                // A false result is turned into an exception so it reaches the generic catch and
                // shows the generic message.
                if (!await _authService.Login(_model))
                {
                    throw new Exception("Invalid API response");
                }

                // Client-side navigation without a forced reload; it adds a history entry.
                _navigationManager.NavigateTo(GetLocalReturnUrl(), false, false);
            }
            catch (EmailNotConfirmedException)
            {
                // BuildRenderTree matches this exact text to show the resend link.
                _authenticationErrorText = "Email not confirmed";
                _showAuthenticationError = true;
            }
            catch (UserErrorException ex)
            {
                // The service's message is shown to the user as it is.
                _authenticationErrorText = ex.Message;
                _showAuthenticationError = true;
            }
            catch (OfflineException)
            {
                _authenticationErrorText = "This operation cannot be performed while offline!";
                _showAuthenticationError = true;
            }
            catch (Exception ex)
            {
                // Unexpected errors go to the console, while the user sees only a generic message.
                Console.WriteLine(ex);
                _authenticationErrorText = "There was an error when trying to log in.";
                _showAuthenticationError = true;
            }
            finally
            {
                // Runs on every path, including after a successful navigation.
                LoadingEnd(false);
            }
        }
    }
}
