/*
 * Edits one stored password item. After the base page reports an authenticated user, the stored
 * item is fetched by route Id and copied into the form model `_item`, while `_currentItem` keeps
 * the stored copy. On submit, the encryption hash is recomputed from the form's key and group. If
 * the hash changed and no new password was typed, the stored password is decrypted with the old
 * key, possibly after prompting for it, so it can be re-encrypted. The update is then sent and the
 * page navigates back to `_parentRoute`.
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

/// <summary>
/// The second route adds a ReturnPath segment, which OnParametersSet turns into the back and exit
/// target.
/// </summary>
[Route("/edit/{Id:guid}")]
[Route("/edit/{Id:guid}/{ReturnPath}")]
public class EditItem
    : PageBase
{
    [Parameter]
    public Guid Id { get; set; }
    
    [Parameter]
    public string ReturnPath { get; set; }

    [Inject]
    protected IAppSession _appSession { get; set; }

    [Inject]
    protected ItemsEndpoint _itemsEndpoint { get; set; }

    [Inject]
    protected EncryptionService _encryptionService { get; set; }

    [Inject]
    protected IDialogService _dialogService { get; set; }
    
    /// <summary>
    /// This is the target for the back button and for every navigation away from the page. It stays
    /// "/true" unless a non-empty ReturnPath overrides it.
    /// </summary>
    private string _parentRoute = "/true";
    /// <summary>
    /// This holds the item as loaded from the endpoint, unchanged by form edits. Submit reads its
    /// EncryptionHash and decrypts its stored password, so it must not be overwritten with form
    /// values.
    /// </summary>
    private AppItem _currentItem = new();
    
    /// <summary>
    /// This is the form model bound to ItemForm. Submit fills its hash, password fields and UserId
    /// before converting it with GetAppItem.
    /// </summary>
    private readonly ItemInput _item = new();
    
    /// <summary>
    /// The same list instance is handed to ItemForm. Submit clears and appends to it rather than
    /// replacing it, so the form keeps the reference it was given.
    /// </summary>
    private readonly List<string> _errors = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing at all is rendered until the base page marks the user authenticated.
        if (!_isAuthenticated)
        {
            return;
        }

        builder.OpenComponent<SectionTitle>(0);
        builder.AddAttribute(1, "ShowConnectionStatus", true);
        builder.AddAttribute(2, "Loader", _loading);
        builder.AddAttribute(3, "BackActionUrl", _parentRoute);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(5, "Edit Password")));
        builder.CloseComponent();

        if (!_currentItem.IsSynchronized)
        {
            builder.OpenComponent<MudAlert>(6);
            builder.AddAttribute(7, "Severity", Severity.Warning);
            builder.AddAttribute(8, "ContentAlignment", HorizontalAlignment.Center);
            builder.AddAttribute(9, "Class", "my-1");
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(alertBuilder => alertBuilder.AddContent(11, "Item out of sync!")));
            builder.CloseComponent();
        }

        builder.OpenComponent<ItemForm>(12);
        builder.AddAttribute(13, "Model", _item);
        builder.AddAttribute(14, "SubmitEventCallback", EventCallback.Factory.Create(this, OnFormSubmit));
        builder.AddAttribute(15, "Errors", _errors);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        if (string.IsNullOrEmpty(ReturnPath))
        {
            return;
        }
        // For example, ReturnPath "details" with Id 1b2c… gives "/details/1b2c…". An empty
        // ReturnPath leaves the previous value in place.
        _parentRoute = $"/{ReturnPath}/{Id}";
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        if (!_isAuthenticated)
        {
            return;
        }

        // A route with an empty Guid has nothing to load, so the page leaves at once.
        if (Id == Guid.Empty)
        {
            _navigationManager.NavigateTo(_parentRoute);
            return;
        }

        LoadingStart(false, true);

        var item = await _itemsEndpoint.GetById(Id);
        if (item == null)
        {
            _navigationManager.NavigateTo(_parentRoute);
            return;
        }

        // The form gets its own copy of the loaded data. The original object stays in
        // `_currentItem` for the comparison and decryption done on submit.
        _item.Copy(item);
        _currentItem = item;

        LoadingEnd();
    }

    private async Task OnFormSubmit()
    {
        // When LoadingStart returns true, the submit is dropped without clearing errors or doing
        // any work.
        if (this.LoadingStart())
        {
            return;
        }

        _errors.Clear();
        // A form Id that is still empty means no item was loaded, so the page leaves instead of
        // sending an update.
        if (_item.Id == Guid.Empty)
        {
            this.LoadingEnd();
            _navigationManager.NavigateTo(_parentRoute);
            return;
        }
        
        try
        {
            // The stored item's hash is taken, not the form's, which an earlier failed submit may
            // have recomputed already, so a change of key or group is detected below.
            var initialEncryptionHash = _currentItem.EncryptionHash;
            _item.EncryptionHash = await _encryptionService.CheckEncryptionKey(_item.EncryptionKey, _item.NullableGroupId);
            if (string.IsNullOrEmpty(_item.EncryptionHash))
            {
                throw new Exception("Unable to compute encryption hash!");
            }
            
            // The password has to be re-encrypted only when the field is blank and the key or
            // group now yields a different hash, compared case-insensitively. Example: a user
            // moves the item to another group without typing a password. The stored password is
            // decrypted with the old key here, then encrypted again below with the new key.
            if (string.IsNullOrEmpty(_item.Password) && !_item.EncryptionHash.Equals(initialEncryptionHash, StringComparison.InvariantCultureIgnoreCase))
            {
                _item.Password = await GetDecryptedPassword(_currentItem);
                if (string.IsNullOrEmpty(_item.Password))
                {
                    throw new Exception("Unable to decrypt password!");
                }
            }

            // A blank password with an unchanged hash skips this step, so EncryptedPassword keeps
            // whatever the form already held.
            if (!string.IsNullOrEmpty(_item.Password))
            {
                _item.EncryptedPassword = await _encryptionService.EncryptPassword(_item.Password, _item.EncryptionKey);
                if (string.IsNullOrEmpty(_item.EncryptedPassword))
                {
                    throw new Exception("Unable to encrypt data!");
                }
            }

            _item.UserId = _appSession.CurrentUserId;
            if (await _itemsEndpoint.UpdateItem(_item.GetAppItem()))
            {
                _navigationManager.NavigateTo(_parentRoute); 
            }
            else
            {
                _errors.Add("Unable to update item!");
            }
        }
        catch (UserErrorException ex)
        {
            _errors.Add(ex.Message);
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
            _errors.Add("Error updating item!");
        }
        finally
        {
            // Loading ends on every path, including after a successful navigation and after a
            // failure.
            this.LoadingEnd();
        }
    }
    
    private async Task<string> GetDecryptedPassword(AppItem item)
    {
        // A key already held for the item's group, or for the personal key when GroupId is null,
        // is used directly. Only when none is found is the user asked for one.
        var currentEncryptionKey = _encryptionService.LoadCurrentEncryptionKey(item.GroupId);
        if (string.IsNullOrEmpty(currentEncryptionKey))
        {
            var parameters = new DialogParameters
            {
                { "Item", item},
            };
            var options = new DialogOptions
            {
                CloseButton = true,
            };
            var title = item.GroupId == null ? "Personal encryption key" : $"{item.Group?.Name ?? "Group"} encryption key";
            var dialogResult = await _dialogService.Show<MudEncryptionKeyInputDialog>(title, parameters, options).Result;
            // Cancelling returns an empty string, which the caller turns into the "Unable to
            // decrypt password!" error.
            if (dialogResult.Canceled)
            {
                return string.Empty;
            }

            // A dialog that closes without a non-empty string throws here. The general catch in
            // OnFormSubmit then logs it and shows the generic error.
            if (dialogResult.Data is not string encryptionKey || string.IsNullOrEmpty(encryptionKey))
            {
                throw new Exception("Invalid Encryption Key data");
            }
            currentEncryptionKey = encryptionKey;
        }

        return await _encryptionService.DecryptPassword(item.Password, currentEncryptionKey);
    }
}
