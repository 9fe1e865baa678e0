/*
 * Renders and submits a form that edits an existing group's name and active flag. On
 * initialization it loads the group for the route Id and uses the returned AppGroup object as the
 * form model, or goes back to the group list when the Id is empty or no group is found.
 * BuildRenderTree binds a text field and a switch straight to that model, so edits change the
 * loaded object in place. A valid submit runs SubmitForm, which requires a non-empty Name, sends
 * the model to UpdateGroup, and either returns to the list or shows messages in the ErrorsList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Pages.Groups;

[Route("/groups/edit/{Id:guid}")]
public class EditGroup : PageBase
{
    private const string ParentRoute = "/groups";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While _isAuthenticated is false the page renders no output.
        if (!_isAuthenticated) return;

        builder.OpenComponent<SectionTitle>(0);
        builder.AddAttribute(1, "ShowConnectionStatus", true);
        builder.AddAttribute(2, "Loader", _loading);
        builder.AddAttribute(3, "BackActionUrl", ParentRoute);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(title => title.AddContent(5, "Edit Group")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(6);
        builder.AddAttribute(7, "Class", "d-flex align-center justify-center my-1");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(9);
            grid.AddAttribute(10, "xs", 12);
            grid.AddAttribute(11, "md", 6);
            grid.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<EditForm>(13);
                item.AddAttribute(14, "Model", _model);
                item.AddAttribute(15, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SubmitForm));
                item.AddAttribute(16, "autocomplete", "off");
                item.AddAttribute(17, "ChildContent", (RenderFragment<EditContext>)(_ => form =>
                {
                    form.OpenComponent<DataAnnotationsValidator>(18);
                    form.CloseComponent();
                    form.OpenComponent<MudCard>(19);
                    form.AddAttribute(20, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<MudCardContent>(21);
                        card.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
                        {
                            content.OpenComponent<MudTextField<string>>(23);
                            content.AddAttribute(24, "Variant", Variant.Outlined);
                            content.AddAttribute(25, "Label", "Name");
                            // The For expression links validation messages to _model.Name, so
                            // annotation errors on Name show under this field.
                            content.AddAttribute(26, "For", (System.Linq.Expressions.Expression<Func<string>>)(() => _model.Name));
                            content.AddAttribute(27, "autocomplete", "false");
                            content.AddAttribute(28, "Value", _model.Name);
                            content.AddAttribute(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Name = value));
                            content.CloseComponent();

                            // The switch writes IsActive directly into the loaded model, the same
                            // object that SubmitForm sends to UpdateGroup.
                            content.OpenComponent<MudSwitch<bool>>(30);
                            content.AddAttribute(31, "Color", Color.Success);
                            content.AddAttribute(32, "Label", "Is Active");
                            content.AddAttribute(33, "Class", "mt-3 ms-2");
                            content.AddAttribute(34, "Value", _model.IsActive);
                            content.AddAttribute(35, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _model.IsActive = value));
                            content.CloseComponent();

                            content.OpenComponent<ErrorsList>(36);
                            content.AddAttribute(37, "Errors", _errors);
                            content.CloseComponent();
                        }));
                        card.CloseComponent();
                        card.OpenComponent<MudCardActions>(38);
                        card.AddAttribute(39, "ChildContent", (RenderFragment)(actions =>
                        {
                            actions.OpenComponent<MudButton>(40);
                            actions.AddAttribute(41, "ButtonType", ButtonType.Submit);
                            actions.AddAttribute(42, "Variant", Variant.Filled);
                            actions.AddAttribute(43, "Color", Color.Primary);
                            actions.AddAttribute(44, "StartIcon", Icons.Material.Filled.Edit);
                            actions.AddAttribute(45, "Class", "ms-2 mb-4");
                            actions.AddAttribute(46, "ChildContent", (RenderFragment)(button => button.AddContent(47, "Submit")));
                            actions.CloseComponent();
                        }));
                        card.CloseComponent();
                    }));
                    form.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }
    
    [Parameter]
    public Guid Id { get; set; }

    [Inject]
    private GroupsEndpoint _groupsEndpoint { get; set; } = null!;

    [Inject]
    private IAppSession _appSession { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        if (!_isAuthenticated) return;

        // An empty Guid is treated like a missing group and sends the user back to the list before
        // any request is made.
        if (Id == Guid.Empty)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }

        LoadingStart(false, true);
        var result = await _groupsEndpoint.GetById(Id);
        if (result == null)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }
        // The returned AppGroup itself becomes the form model without being copied here, so each
        // edit changes this object and UpdateGroup receives it as it is.
        _model = result;
        LoadingEnd(false);
    }

    private readonly List<string> _errors = new();
    
    /// <summary>
    /// This is a settable property rather than a readonly field because OnInitializedAsync replaces
    /// it, and the EditForm's Model attribute picks up the new instance on the next render.
    /// </summary>
    private AppGroup _model { get; set; } = new ();

    private async Task SubmitForm()
    {
        if (LoadingStart(false, false)) return;
        // An empty Id leaves nothing to update, so the loading state is ended and the user is sent
        // back to the list without a request.
        if (_model.Id == Guid.Empty)
        {
            LoadingEnd(false);
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }
        // _errors is cleared only after the Id check, so leaving through that check does not
        // change any messages already shown.
        _errors.Clear();

        // Name is the only field checked here, and because IsNullOrEmpty is used, a name made only
        // of spaces still passes.
        if (string.IsNullOrEmpty(_model.Name))
            _errors.Add("Name not provided!");

        if (_errors.Any())
        {
            LoadingEnd(false);
            return;
        }

        try
        {
            // On true the page navigates to the list, and the return still runs the finally block;
            // on false a generic message stays on the form.
            if (await _groupsEndpoint.UpdateGroup(_model))
            {
                _navigationManager.NavigateTo(ParentRoute);
                return;
            }

            _errors.Add("Unable to update group!");
        }
        catch (UserErrorException e)
        {
            // UserErrorException is caught before the general handler, so its own message is shown
            // instead of the generic text.
            _errors.Add(e.Message);
        }
        catch (OfflineException)
        {
            _errors.Add("This operation cannot be performed while offline!");
        }
        catch (Exception e)
        {
            // Only unexpected exceptions are logged through the app session, and the user sees a
            // fixed message.
            _appSession.ConsoleLog(e, true);
            _errors.Add("Error updating group!");
        }
        finally
        {
            // After validation passes, every path through the try ends the loading state here.
            LoadingEnd(false);
        }
    }
}
