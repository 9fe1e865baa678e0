/*
 * Renders and handles an admin-only form that replaces a group's encryption key after checking the
 * current key against the group's stored hash. On initialization it fetches the group by the route
 * Id and copies the name and stored hash into a ChangeKeyInput model, returning to the group list
 * if the Id is empty or no group comes back. BuildRenderTree draws three password fields through
 * AddKeyField, and a valid submit runs SubmitForm. SubmitForm checks the inputs, hashes the
 * current key with SHA-256 to compare it to the stored hash, hashes the new key onto the model,
 * and then calls ChangeKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Pages.Groups;

/// <summary>
/// The :guid route constraint matches only GUID-shaped segments, and the Authorize attribute limits
/// the page to the Admin role.
/// </summary>
[Authorize(Roles = "Admin")]
[Route("/groups/change-key/{Id:guid}")]
public class ChangeGroupKey : PageBase
{
    private const string ParentRoute = "/groups";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While _isAuthenticated is false the page renders no output at all.
        if (!_isAuthenticated) return;

        builder.OpenComponent<SectionTitle>(0);
        builder.AddAttribute(1, "ShowConnectionStatus", true);
        builder.AddAttribute(2, "Loader", _loading);
        builder.AddAttribute(3, "BackActionUrl", ParentRoute);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(title => title.AddContent(5, "Change Group Encryption Key")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(6);
        builder.AddAttribute(7, "Class", "d-flex align-center justify-center my-1");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(9);
            grid.AddAttribute(10, "xs", 12);
            grid.AddAttribute(11, "md", 4);
            grid.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<EditForm>(13);
                item.AddAttribute(14, "Model", _model);
                // OnValidSubmit fires only after DataAnnotationsValidator accepts the model's
                // annotations, and SubmitForm then applies its own checks.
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
                            // Each AddKeyField call uses sequence numbers from its start value up
                            // to start+8, so 23 covers 23–31, 33 covers 33–41 and 43 covers 43–51,
                            // leaving ErrorsList at 53 clear; any new start values must keep these
                            // ranges from overlapping.
                            AddKeyField(content, 23, "Current encryption key", null,
                                () => _model.CurrentEncryptionKey, _model.CurrentEncryptionKey,
                                value => _model.CurrentEncryptionKey = value);
                            AddKeyField(content, 33, "New encryption key", "mt-3",
                                () => _model.NewEncryptionKey, _model.NewEncryptionKey,
                                value => _model.NewEncryptionKey = value);
                            AddKeyField(content, 43, "Confirm encryption key", "mt-3",
                                () => _model.ConfirmEncryptionKey, _model.ConfirmEncryptionKey,
                                value => _model.ConfirmEncryptionKey = value);
                            content.OpenComponent<ErrorsList>(53);
                            content.AddAttribute(54, "Errors", _errors);
                            content.CloseComponent();
                        }));
                        card.CloseComponent();
                        card.OpenComponent<MudCardActions>(55);
                        card.AddAttribute(56, "ChildContent", (RenderFragment)(actions =>
                        {
                            actions.OpenComponent<MudButton>(57);
                            actions.AddAttribute(58, "ButtonType", ButtonType.Submit);
                            actions.AddAttribute(59, "Variant", Variant.Filled);
                            actions.AddAttribute(60, "Color", Color.Primary);
                            actions.AddAttribute(61, "StartIcon", Icons.Material.Filled.Key);
                            actions.AddAttribute(62, "Class", "ms-2 mb-4");
                            actions.AddAttribute(63, "ChildContent", (RenderFragment)(button => button.AddContent(64, "Submit")));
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

    /// <summary>
    /// The field expression goes to For so validation messages can find the bound property, value
    /// is the current text read at render time, and setValue is wrapped in a ValueChanged callback
    /// on this component so each edit writes back into _model.
    /// </summary>
    private void AddKeyField(RenderTreeBuilder builder, int sequence, string label, string? cssClass,
        Expression<Func<string>> field, string value, Action<string> setValue)
    {
        builder.OpenComponent<MudTextField<string>>(sequence);
        builder.AddAttribute(sequence + 1, "Variant", Variant.Outlined);
        builder.AddAttribute(sequence + 2, "Label", label);
        builder.AddAttribute(sequence + 3, "For", field);
        // When no class is given the attribute is skipped but the later offsets stay the same, so
        // each attribute keeps a fixed sequence number as Blazor's render tree diffing expects.
        if (cssClass != null)
            builder.AddAttribute(sequence + 4, "Class", cssClass);
        builder.AddAttribute(sequence + 5, "InputType", InputType.Password);
        // The new-password hint asks browsers not to fill saved passwords into these key fields.
        builder.AddAttribute(sequence + 6, "autocomplete", "new-password");
        builder.AddAttribute(sequence + 7, "Value", value);
        builder.AddAttribute(sequence + 8, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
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

        // An empty Guid is treated like a missing group and sends the user back to the list.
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

        // Only the name and stored hash are copied, and the keys themselves are never fetched;
        // SubmitForm later checks the typed current key against this stored hash.
        _model.Id = Id;
        _model.Description = result.Name;
        _model.CurrentEncryptionHash = result.EncryptionHash;
        LoadingEnd(false);
    }

    private readonly List<string> _errors = new();

    private readonly ChangeKeyInput _model = new();

    private async Task SubmitForm()
    {
        // When LoadingStart returns true the submit stops before _errors or the model are touched.
        if (LoadingStart(false, false)) return;
        _errors.Clear();
        // All four checks run before the page returns, so several messages can build up; for
        // example, an empty new key with a filled confirm key produces both "New encryption key
        // not provided!" and "Encryption keys do not match!".
        if (string.IsNullOrEmpty(_model.CurrentEncryptionKey))
            _errors.Add("Current encryption key not provided!");
        if (string.IsNullOrEmpty(_model.NewEncryptionKey))
            _errors.Add("New encryption key not provided!");
        if (string.IsNullOrEmpty(_model.ConfirmEncryptionKey))
            _errors.Add("Confirm encryption key not provided!");
        // This is an ordinal, case-sensitive comparison, and two null values count as equal, so in
        // that case only the "not provided" messages appear.
        if (_model.NewEncryptionKey != _model.ConfirmEncryptionKey)
            _errors.Add("Encryption keys do not match!");

        if (_errors.Any())
        {
            LoadingEnd(false);
            return;
        }

        try
        {
            // The ?? operator turns a null hash into an empty string, so a single IsNullOrEmpty
            // check covers both results, and the plain Exception ends up in the logging handler
            // below.
            var hash = HashProvider.ComputeSha256(_model.CurrentEncryptionKey) ?? string.Empty;
            if (string.IsNullOrEmpty(hash)) throw new Exception("Unable to compute current encryption hash!");
            // The comparison ignores case, so hash strings that differ only in letter case still
            // match, and a mismatch throws UserErrorException so its message is shown to the user
            // as written.
            if (!hash.Equals(_model.CurrentEncryptionHash, StringComparison.InvariantCultureIgnoreCase))
                throw new UserErrorException("Invalid current encryption key!");

            // The new hash is stored on the model before ChangeKey is called, so it is sent with
            // the model while both raw keys are passed as separate arguments.
            _model.NewEncryptionHash = HashProvider.ComputeSha256(_model.NewEncryptionKey) ?? string.Empty;
            if (string.IsNullOrEmpty(_model.NewEncryptionHash)) throw new Exception("Unable to compute new encryption hash!");
            
            // On true the page navigates to the list, and the return still runs the finally block;
            // on false a generic message is added and the form stays open.
            if (await _groupsEndpoint.ChangeKey(_model, _model.CurrentEncryptionKey, _model.NewEncryptionKey))
            {
                _navigationManager.NavigateTo(ParentRoute);
                return;
            }
            _errors.Add("Unable to update group encryption key!");
        }
        catch (UserErrorException e)
        {
            // UserErrorException is caught before the general handler, so its message is shown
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
            _errors.Add("Error changing group encryption key!");
        }
        finally
        {
            // Once validation has passed, every path through the try ends the loading state here,
            // including the successful return after navigation.
            LoadingEnd(false);
        }
    }
}
