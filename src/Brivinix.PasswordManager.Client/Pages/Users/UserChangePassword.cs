/*
 * Lets an administrator set a new password for the user whose id is in the route. On
 * initialization the page loads that user through the account endpoint, keeps a display label, and
 * seeds the request model with the loaded user's id; an empty id or a missing user sends the
 * browser back to the user list. The render tree builds a form bound to that model, and a valid
 * submit runs SubmitForm. SubmitForm checks the two password fields locally, sends the request,
 * and collects failure messages in a list shown under the fields. Success returns to the user
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Shared.Models;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brivinix.PasswordManager.Client.Components.Global;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System;

namespace Brivinix.PasswordManager.Client.Pages.Users;

/// <summary>
/// The guid constraint means only URLs whose last segment parses as a Guid reach this page.
/// </summary>
[Route("/users/change-password/{Id:guid}")]
[Authorize(Roles = "Admin")]
public class UserChangePassword : PageBase
{
    /// <summary>
    /// Every navigation away from this page and the title's back action use this route.
    /// </summary>
    private const string ParentRoute = "/users";

    [Parameter]
    public Guid Id { get; set; }

    [Inject]
    private AccountEndpoint _accountEndpoint { get; set; } = null!;

    [Inject]
    private IAppSession _appSession { get; set; } = null!;

    /// <summary>
    /// Shared by the form bindings and sent unchanged to ChangeUserPassword, so whatever the fields
    /// hold at submit time is what the server receives.
    /// </summary>
    private ChangePasswordRequest _model = new();
    /// <summary>
    /// Shown in the card header in the form "First Last (email)" once the user has loaded.
    /// </summary>
    private string _user = string.Empty;

    /// <summary>
    /// Readonly so the instance handed to ErrorsList never changes; each submission clears and
    /// refills it instead of replacing it.
    /// </summary>
    private readonly List<string> _errors = new();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // Unauthenticated visitors get neither a lookup nor any rendered content.
        if (!_isAuthenticated)
        {
            return;
        }

        // An all-zero Guid still satisfies the route constraint, so it is rejected here.
        if (Id == Guid.Empty)
        {
            // NavigateTo(uri, forceLoad: false, replace: false) navigates client-side and adds a
            // history entry.
            _navigationManager.NavigateTo(ParentRoute, false, false);
            return;
        }
        LoadingStart(false, true);

        // A null result is treated as "no such user".
        var user = await _accountEndpoint.GetUserById(Id);

        if (user == null)
        {
            _navigationManager.NavigateTo(ParentRoute, false, false);
            return;
        }

        _user = $"{user.FirstName} {user.LastName} ({user.Email})";

        // A fresh model also discards any password text typed before loading finished.
        _model = new ChangePasswordRequest { Id = user.Id };

        LoadingEnd(false);
    }

    private async Task SubmitForm()
    {
        // When LoadingStart returns true nothing else runs, not even LoadingEnd, so the current
        // errors and loading state are left as they are.
        if (LoadingStart(false, false))
        {
            return;
        }

        _errors.Clear();

        // An empty Id means initialization never stored a loaded user, so there is nothing to
        // submit.
        if (_model.Id == Guid.Empty)
        {
            LoadingEnd(false);
            _navigationManager.NavigateTo(ParentRoute, false, false);
            return;
        }
        // All three checks run, so messages accumulate. For example, "abc" and "abd" add only the
        // mismatch message. Two empty strings add two messages but no mismatch, because they
        // compare equal.
        if (string.IsNullOrEmpty(_model.NewPassword))
        {
            _errors.Add("Password not provided!");
        }
        if (string.IsNullOrEmpty(_model.ConfirmPassword))
        {
            _errors.Add("Password confirm not provided!");
        }
        if (_model.NewPassword != _model.ConfirmPassword)
        {
            _errors.Add("Passwords do not match!");
        }

        // Local errors end loading and keep the page open without calling the endpoint.
        if (_errors.Any())
        {
            LoadingEnd(false);
            return;
        }

        // The finally block calls LoadingEnd on every path through the try, including the return
        // after a successful navigation.
        try
        {
            var response = await _accountEndpoint.ChangeUserPassword(_model);
            // A false response falls through to a generic failure message.
            if (response)
            {
                _navigationManager.NavigateTo(ParentRoute, false, false);
                return;
            }

            _errors.Add("Unable to update user password!");
        }
        catch (UserErrorException uEx)
        {
            // Messages from this exception type are shown to the user verbatim.
            _errors.Add(uEx.Message);
        }
        catch (OfflineException)
        {
            _errors.Add("This operation cannot be performed while offline!");
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged through the session and hidden behind a generic
            // message.
            _appSession.ConsoleLog(ex, true);
            _errors.Add("Error updating user password!");
        }
        finally
        {
            LoadingEnd(false);
        }
    }

    /// <summary>
    /// Builds the UI by hand. The sequence numbers are fixed constants that let the renderer match
    /// frames between renders, so they must stay unique and stable when the tree is edited.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_isAuthenticated)
        {
            __builder.OpenComponent<SectionTitle>(0);
            __builder.AddAttribute(1, "ShowConnectionStatus", true);
            // Passing the base class's loading flag lets the title reflect LoadingStart and
            // LoadingEnd.
            __builder.AddAttribute(2, "Loader", _loading);
            __builder.AddAttribute(3, "BackActionUrl", ParentRoute);
            __builder.AddAttribute(4, "ChildContent", (RenderFragment)(__builder4 =>
            {
                __builder4.AddContent(5, "Change User Password");
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\n    ");
            __builder.OpenComponent<MudGrid>(7);
            __builder.AddAttribute(8, "Class", "d-flex align-center justify-center my-1");
            __builder.AddAttribute(9, "ChildContent", (RenderFragment)(__builder4 =>
            {
                __builder4.OpenComponent<MudItem>(10);
                __builder4.AddAttribute(11, "xs", 12);
                __builder4.AddAttribute(12, "md", 4);
                __builder4.AddAttribute(13, "ChildContent", (RenderFragment)(__builder6 =>
                {
                    __builder6.OpenComponent<EditForm>(14);
                    __builder6.AddAttribute(15, "Model", _model);
                    // SubmitForm is called only after the EditForm's validation passes, so its own
                    // checks are a second layer over DataAnnotationsValidator.
                    __builder6.AddAttribute(16, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SubmitForm));
                    __builder6.AddAttribute(17, "autocomplete", "off");
                    __builder6.AddAttribute(18, "ChildContent", (RenderFragment<EditContext>)(context =>
                    {
                        return (RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<DataAnnotationsValidator>(19);
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(20, "\n                ");
                            __builder6.OpenComponent<MudCard>(21);
                            __builder6.AddAttribute(22, "ChildContent", (RenderFragment)(__builder8 =>
                            {
                                __builder8.OpenComponent<MudCardHeader>(23);
                                __builder8.AddAttribute(24, "ChildContent", (RenderFragment)(__builder10 =>
                                {
                                    __builder10.AddContent(25, _user);
                                }));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(26, "\n                    ");
                                __builder8.OpenComponent<MudCardContent>(27);
                                __builder8.AddAttribute(28, "ChildContent", (RenderFragment)(__builder10 =>
                                {
                                    __builder10.OpenComponent<MudTextField<string>>(29);
                                    __builder10.AddAttribute(30, "Variant", Variant.Outlined);
                                    __builder10.AddAttribute(31, "Label", "New password");
                                    // The For expression links the field to the model property so
                                    // validation messages for that property appear on it.
                                    __builder10.AddAttribute(32, "For", (Expression<Func<string>>)(() => _model.NewPassword));
                                    __builder10.AddAttribute(33, "Class", "mt-3");
                                    __builder10.AddAttribute(34, "InputType", InputType.Password);
                                    __builder10.AddAttribute(35, "autocomplete", "new-password");
                                    __builder10.AddAttribute(36, "Value", _model.NewPassword);
                                    // Writes each change back into the model; because the callback
                                    // receiver is this component, it re-renders after every
                                    // change.
                                    __builder10.AddAttribute(37, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _model.NewPassword = __value));
                                    __builder10.CloseComponent();
                                    __builder10.AddMarkupContent(38, "\n                        ");
                                    __builder10.OpenComponent<MudTextField<string>>(39);
                                    __builder10.AddAttribute(40, "Variant", Variant.Outlined);
                                    __builder10.AddAttribute(41, "Label", "Confirm password");
                                    // Same binding pattern as the first field, targeting
                                    // ConfirmPassword.
                                    __builder10.AddAttribute(42, "For", (Expression<Func<string>>)(() => _model.ConfirmPassword));
                                    __builder10.AddAttribute(43, "Class", "mt-3");
                                    __builder10.AddAttribute(44, "InputType", InputType.Password);
                                    __builder10.AddAttribute(45, "autocomplete", "new-password");
                                    __builder10.AddAttribute(46, "Value", _model.ConfirmPassword);
                                    __builder10.AddAttribute(47, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _model.ConfirmPassword = __value));
                                    __builder10.CloseComponent();
                                    __builder10.AddMarkupContent(48, "\n                        ");
                                    __builder10.OpenComponent<ErrorsList>(49);
                                    // The list reference is passed, so messages added by
                                    // SubmitForm appear on the next render.
                                    __builder10.AddAttribute(50, "Errors", _errors);
                                    __builder10.CloseComponent();
                                }));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(51, "\n                    ");
                                __builder8.OpenComponent<MudCardActions>(52);
                                __builder8.AddAttribute(53, "ChildContent", (RenderFragment)(__builder10 =>
                                {
                                    __builder10.OpenComponent<MudButton>(54);
                                    // A submit-type button triggers the EditForm's validation and
                                    // OnValidSubmit rather than a click handler.
                                    __builder10.AddAttribute(55, "ButtonType", ButtonType.Submit);
                                    __builder10.AddAttribute(56, "Variant", Variant.Filled);
                                    __builder10.AddAttribute(57, "Color", Color.Primary);
                                    __builder10.AddAttribute(58, "StartIcon", "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M2,17h20v2H2V17z M3.15,12.95L4,11.47l0.85,1.48l1.3-0.75L5.3,10.72H7v-1.5H5.3l0.85-1.47L4.85,7L4,8.47L3.15,7l-1.3,0.75 L2.7,9.22H1v1.5h1.7L1.85,12.2L3.15,12.95z M9.85,12.2l1.3,0.75L12,11.47l0.85,1.48l1.3-0.75l-0.85-1.48H15v-1.5h-1.7l0.85-1.47 L12.85,7L12,8.47L11.15,7l-1.3,0.75l0.85,1.47H9v1.5h1.7L9.85,12.2z M23,9.22h-1.7l0.85-1.47L20.85,7L20,8.47L19.15,7l-1.3,0.75 l0.85,1.47H17v1.5h1.7l-0.85,1.48l1.3,0.75L20,11.47l0.85,1.48l1.3-0.75l-0.85-1.48H23V9.22z\"/></g></g>");
                                    __builder10.AddAttribute(59, "Class", "ms-2 mb-4");
                                    __builder10.AddAttribute(60, "ChildContent", (RenderFragment)(__builder12 =>
                                    {
                                        __builder12.AddContent(61, "Submit");
                                    }));
                                    __builder10.CloseComponent();
                                }));
                                __builder8.CloseComponent();
                            }));
                            __builder6.CloseComponent();
                        });
                    }));
                    __builder6.CloseComponent();
                }));
                __builder4.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
