/*
 * Dialog that asks for an encryption key and validates it for the item's group before returning
 * it. SubmitForm sends the key, group id and group hash to EncryptionService.CheckEncryptionKey.
 * If that fails, an error message is shown and the dialog stays open. On success, the dialog
 * closes with the key as its Ok data.
 */
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using MudBlazor;

// ReSharper disable once CheckNamespace
namespace Brivinix.PasswordManager.Client.Components.Items;

public partial class MudEncryptionKeyInputDialog : ComponentBase
{
    [CascadingParameter]
    private MudDialogInstance _mudDialog { get; set; } = null!;
    [Parameter]
    public AppItem Item { get; set; } = null!;
    [Parameter]
    public string SubmitLabel { get; set; } = "Ok";
    [Parameter]
    public string CancelLabel { get; set; } = "Cancel";
    [Inject]
    protected EncryptionService _encryptionService { get; set; } = null!;

    private string _errorMessage = string.Empty;
    private readonly EncryptionKeyInput _model = new();

    private async Task SubmitForm()
    {
        // An empty key makes submit do nothing, not even set an error message.
        if (string.IsNullOrEmpty(_model.EncryptionKey)) return;
        try
        {
            // When Item.Group is null, a null hash is passed.
            await _encryptionService.CheckEncryptionKey(_model.EncryptionKey, Item.GroupId, Item.Group?.EncryptionHash);
        }
        catch (UserErrorException e)
        {
            // A UserErrorException shows its own message, while any other exception shows the
            // generic text below.
            _errorMessage = e.Message;
            return;
        }
        catch (Exception)
        {
            _errorMessage = "Error validating encryption key!";
            return;
        }
        _mudDialog.Close(DialogResult.Ok(_model.EncryptionKey));
        // Clearing after closing keeps the entered key and any error out of the model.
        Clear();
    }

    private void Cancel()
    {
        _mudDialog.Cancel();
        Clear();
    }

    private void Clear()
    {
        _model.EncryptionKey = string.Empty;
        _errorMessage = string.Empty;
    }
}
