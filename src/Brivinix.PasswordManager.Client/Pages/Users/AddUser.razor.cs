/*
 * Validates a new-user form, hashes the entered encryption key and submits the user through
 * AccountEndpoint.InsertUser, then goes back to /users on success. SubmitForm wraps its work in
 * LoadingStart and LoadingEnd. It puts every problem into _errors instead of letting exceptions
 * escape.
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
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Services;

namespace Brivinix.PasswordManager.Client.Pages.Users;

[Authorize(Roles = "Admin")]
[Route("/users/add")]
public partial class AddUser : PageBase
{
    private const string ParentRoute = "/users";

    [Inject] private AccountEndpoint _accountEndpoint { get; set; } = null!;
    [Inject] private IAppSession _appSession { get; set; } = null!;

    /// <summary>
    /// The page fills this model, and it is sent to InsertUser after SubmitForm sets Id, AccountId
    /// and EncryptionHash on it.
    /// </summary>
    private readonly UserInput _model = new();

    private readonly List<string> _errors = new();

    private async Task SubmitForm()
    {
        // A true result from LoadingStart ends the submit before any validation or endpoint call.
        if (LoadingStart(false, false))
        {
            return;
        }

        // The checks run without an early exit, so every problem is reported at once. For example,
        // Password "" with ConfirmPassword null yields both not-provided messages plus the
        // mismatch message, since "" != null.
        _errors.Clear();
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

        if (string.IsNullOrEmpty(_model.Password))
        {
            _errors.Add("Password not provided!");
        }

        if (string.IsNullOrEmpty(_model.ConfirmPassword))
        {
            _errors.Add("Password confirm not provided!");
        }

        if (_model.Password != _model.ConfirmPassword)
        {
            _errors.Add("Passwords do not match!");
        }

        if (string.IsNullOrEmpty(_model.EncryptionKey))
        {
            _errors.Add("Encryption key not provided!");
        }

        if (string.IsNullOrEmpty(_model.EncryptionKeyConfirm))
        {
            _errors.Add("Confirm encryption key not provided!");
        }

        if (_model.EncryptionKey != _model.EncryptionKeyConfirm)
        {
            _errors.Add("Encryption keys do not match!");
        }

        // This exit comes before the try/finally, so LoadingEnd has to be called here explicitly.
        if (_errors.Any())
        {
            LoadingEnd();
            return;
        }

        try
        {
            // A null hash becomes an empty string and then throws. The general catch below logs it
            // and shows "Error adding user!".
            _model.EncryptionHash = HashProvider.ComputeSha256(_model.EncryptionKey) ?? string.Empty;
            if (string.IsNullOrEmpty(_model.EncryptionHash))
            {
                throw new Exception("Unable to compute encryption hash!");
            }

            // The Id is generated on the client, and the account comes from the current session.
            _model.Id = Guid.NewGuid();
            _model.AccountId = _appSession.CurrentAccountId;
            if (await _accountEndpoint.InsertUser(_model))
            {
                _navigationManager.NavigateTo(ParentRoute);
                return;
            }

            _errors.Add("Unable to add user!");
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
            // Only unexpected exceptions are logged; user and offline errors are just added to
            // _errors.
            _appSession.ConsoleLog(e, true);
            _errors.Add("Error adding user!");
        }
        finally
        {
            LoadingEnd();
        }
    }
}
