/*
 * Loads an existing user by the route Id into an editable UserRequest, then validates it and sends
 * it through AccountEndpoint.UpdateUser. OnInitializedAsync has to fill _model first. A missing Id
 * or an unknown user sends the page back to /users. SubmitForm follows the same pattern as
 * AddUser: LoadingStart, validation, then a try/finally ending in LoadingEnd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Shared.Models;

namespace Brivinix.PasswordManager.Client.Pages.Users;

[Authorize(Roles = "Admin")]
[Route("/users/edit/{Id:guid}")]
public partial class EditUser : PageBase
{
    private const string ParentRoute = "/users";

    [Parameter] public Guid Id { get; set; }

    [Inject] private AccountEndpoint _accountEndpoint { get; set; } = null!;
    [Inject] private IAppSession _appSession { get; set; } = null!;

    /// <summary>
    /// This field is not readonly because OnInitializedAsync replaces it with the loaded copy;
    /// until then its Id is Guid.Empty.
    /// </summary>
    private UserRequest _model = new();

    private readonly List<string> _errors = new();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // Unauthenticated visitors get no load, which leaves _model at its defaults.
        if (!_isAuthenticated)
        {
            return;
        }

        if (Id == Guid.Empty)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }

        // The returned flag is ignored here, unlike in SubmitForm.
        LoadingStart(false, true);
        var user = await _accountEndpoint.GetUserById(Id);
        if (user is null)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }

        // Every listed field is copied from the fetched record, so the request SubmitForm sends
        // starts from the stored Id, AccountId, EncryptionHash and timestamps.
        _model = new UserRequest()
        {
            Id = user.Id,
            AccountId = user.AccountId,
            Email = user.Email,
            FirstName = user.FirstName,
            LastName = user.LastName,
            EncryptionHash = user.EncryptionHash,
            CultureInfo = user.CultureInfo,
            State = user.State,
            DebugMode = user.DebugMode,
            CreatedAt = user.CreatedAt,
            LastModified = user.LastModified,
            LastSync = user.LastSync
        };
        LoadingEnd();
    }

    private async Task SubmitForm()
    {
        if (LoadingStart(false, false))
        {
            return;
        }

        _errors.Clear();
        // An empty Id means loading never filled _model, so the page leaves instead of updating.
        // LoadingEnd runs first because the try/finally has not been entered yet.
        if (_model.Id == Guid.Empty)
        {
            LoadingEnd();
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }

        // Only the email and names are required on edit; unlike AddUser, no password or encryption
        // key is checked.
        if (string.IsNullOrEmpty(_model.Email))
        {
            _errors.Add("Email not provided!");
        }

        if (string.IsNullOrEmpty(_model.FirstName))
        {
            _errors.Add("FirstName not provided!");
        }

        if (string.IsNullOrEmpty(_model.LastName))
        {
            _errors.Add("LastName not provided!");
        }

        if (_errors.Any())
        {
            LoadingEnd();
            return;
        }

        try
        {
            if (await _accountEndpoint.UpdateUser(_model))
            {
                _navigationManager.NavigateTo(ParentRoute);
                return;
            }

            _errors.Add("Unable to update user!");
        }
        catch (UserErrorException e)
        {
            _errors.Add(e.Message);
        }
        catch (OfflineException)
        {
            _errors.Add("This operation cannot be performed while offline!");
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            _errors.Add("Error updating user!");
        }
        finally
        {
            LoadingEnd();
        }
    }
}
