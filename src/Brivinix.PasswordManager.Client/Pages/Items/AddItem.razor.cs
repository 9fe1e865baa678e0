/*
 * Renders an "Add Password" page for authenticated users and saves a new password item. The page
 * shows a section title whose back link is the root route, and an ItemForm bound to one ItemInput
 * and one error list. Submitting the form runs OnFormSubmit, which checks the key to get a hash,
 * encrypts the password, stamps the session's account and user ids, and sends the item to the
 * items endpoint. Success navigates back to the root, and any failure adds a message to the list
 * the form displays.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Components.Items;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;

namespace Brivinix.PasswordManager.Client.Pages.Items;

[Route("/add")]
public class AddItem
    : PageBase
{
    private const string ParentRoute = "/";
    /// <summary>
    /// The form and OnFormSubmit share this one instance, so the hash, ciphertext and ids set on
    /// submit go into the item that is sent.
    /// </summary>
    private readonly ItemInput _item = new();
    /// <summary>
    /// The form receives this same list, so entries added or cleared during submit appear on the
    /// next render.
    /// </summary>
    private readonly List<string> _errors = new();

    [Inject]
    protected IAppSession _appSession { get; set; }

    [Inject]
    protected ItemsEndpoint _itemsEndpoint { get; set; }

    [Inject]
    protected EncryptionService _encryptionService { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An unauthenticated session renders an empty page.
        if (!_isAuthenticated)
        {
            return;
        }

        builder.OpenComponent<SectionTitle>(0);
        builder.AddAttribute(1, "ShowConnectionStatus", true);
        builder.AddAttribute(2, "Loader", _loading);
        builder.AddAttribute(3, "BackActionUrl", ParentRoute);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(5, "Add Password")));
        builder.CloseComponent();

        builder.OpenComponent<ItemForm>(6);
        builder.AddAttribute(7, "Model", _item);
        builder.AddAttribute(8, "SubmitEventCallback", EventCallback.Factory.Create(this, OnFormSubmit));
        builder.AddAttribute(9, "Errors", _errors);
        builder.CloseComponent();
    }

    /// <summary>
    /// The loading state blocks double submission. The finally block always releases it, even when
    /// the insert fails.
    /// </summary>
    private async Task OnFormSubmit()
    {
        // A true result means a submit is already running, so this one is dropped without clearing
        // errors.
        if (this.LoadingStart())
        {
            return;
        }

        // Clearing first leaves only the messages from this attempt.
        _errors.Clear();
        try
        {
            // The hash is checked against the chosen key and group before anything is encrypted.
            // An empty result means the key could not be verified, so the item is not saved.
            _item.EncryptionHash = await _encryptionService.CheckEncryptionKey(_item.EncryptionKey, _item.NullableGroupId);
            if (string.IsNullOrEmpty(_item.EncryptionHash))
            {
                throw new Exception("Unable to compute encryption hash!");
            }

            _item.EncryptedPassword = await _encryptionService.EncryptPassword(_item.Password, _item.EncryptionKey);
            if (string.IsNullOrEmpty(_item.EncryptedPassword))
            {
                throw new Exception("Unable to encrypt data!");
            }

            // Account and user are stamped from the session on submit, so values coming from the
            // form are overwritten.
            _item.AccountId = _appSession.CurrentAccountId;
            _item.UserId = _appSession.CurrentUserId;
            // A false result is reported as a plain failure, with no logging, unlike a thrown
            // exception.
            if (await _itemsEndpoint.InsertItem(_item.GetAppItem()))
            {
                _navigationManager.NavigateTo(ParentRoute);
            }
            else
            {
                _errors.Add("Unable to add item!");
            }
        }
        catch (UserErrorException ex)
        {
            // UserErrorException messages are shown as they are, while other exceptions are logged
            // and replaced by a generic message.
            _errors.Add(ex.Message);
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
            _errors.Add("Error adding item!");
        }
        finally
        {
            this.LoadingEnd();
        }
    }
}
