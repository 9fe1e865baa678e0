/*
 * Base for components that list stored items and copy an item's address, user name or password to
 * the clipboard. Passwords are decrypted on demand with the key the encryption service holds for
 * the item's group, or the personal key when the group id is null. If no key is held, a dialog
 * asks for it, and the key is stored back so later calls skip the prompt. The copy itself is done
 * by a JavaScript function.
 */
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Items;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Microsoft.JSInterop;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Components.Abstract;

public class ItemsViewComponentBase : LoaderBase
{
    [Inject]
    protected IAppSession _appSession { get; set; } = null!;

    [Inject]
    protected ItemsEndpoint _itemsEndpoint { get; set; } = null!;

    [Inject]
    protected EncryptionService _encryptionService { get; set; } = null!;

    [Inject]
    protected IJSRuntime _jsRuntime { get; set; } = null!;

    [Inject]
    protected IDialogService _dialogService { get; set; } = null!;

    /// <summary>
    /// Returns false only when the key dialog is cancelled, and otherwise fills
    /// item.DecryptedPassword and returns true. A dialog result that is not a non-empty string
    /// throws instead.
    /// </summary>
    protected async Task<bool> GetKeyAndDecryptPassword(ViewAppItem item)
    {
        var encryptionKey = _encryptionService.LoadCurrentEncryptionKey(item.Item.GroupId);
        if (string.IsNullOrEmpty(encryptionKey))
        {
            DialogParameters dialogParameters = new()
            {
                { nameof(MudEncryptionKeyInputDialog.Item), item.Item }
            };
            DialogOptions dialogOptions = new()
            {
                CloseButton = true,
            };
            // A null GroupId marks a personal item; for a group item the title falls back to
            // "Group" when the group or its name is null.
            var dialogTitle = item.Item.GroupId == null ? "Personal encryption key" : $"{item.Item.Group?.Name ?? "Group"} encryption key";
            var dialog = _dialogService.Show<MudEncryptionKeyInputDialog>(dialogTitle, dialogParameters, dialogOptions);
            var dialogResult = await dialog.Result;
            if (dialogResult.Canceled)
            {
                return false;
            }
            if (dialogResult.Data is not string { Length: > 0 } stringResult)
            {
                throw new Exception("Invalid Encryption Key data");
            }
            encryptionKey = stringResult;
            // Storing the key under the same group id lets the next item of that group decrypt
            // without a prompt.
            _encryptionService.SetCurrentEncryptionKey(encryptionKey, item.Item.GroupId);
        }

        item.DecryptedPassword = await _encryptionService.DecryptPassword(item.Item.Password, encryptionKey);
        return true;
    }

    protected async Task CopyFieldToClipboard(ViewAppItem item, CopyableFields field)
    {
        string text;
        switch (field)
        {
            case CopyableFields.Address:
                // An empty address or user name, or any unlisted field, ends the method without
                // touching the clipboard.
                if(string.IsNullOrEmpty(item.Item.Address)){
                    return;
                }
                text = item.Item.Address;
                break;
            case CopyableFields.Password:
                if (!await GetKeyAndDecryptPassword(item))
                {
                    return;
                }
                text = item.DecryptedPassword;
                break;
            case CopyableFields.UserName:
                if(string.IsNullOrEmpty(item.Item.UserName)){
                    return;
                }
                text = item.Item.UserName;
                break;
            default:
                return;
        }
        // The field name is passed as the second argument and the third is always an empty string.
        await _jsRuntime.InvokeVoidAsync("copyTextToClipboard", text, field.ToString(), string.Empty);
    }

    protected readonly string _showPasswordIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z\"/>";

    protected readonly string _hidePasswordIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z\"/>";
}
