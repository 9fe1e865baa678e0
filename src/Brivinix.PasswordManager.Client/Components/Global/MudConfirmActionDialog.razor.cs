/*
 * Dialog body that gets its MudBlazor dialog instance by cascade and either confirms or cancels
 * it, with the message, labels and colour set by the parent.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

// ReSharper disable once CheckNamespace
namespace Brivinix.PasswordManager.Client.Components.Global;

public partial class MudConfirmActionDialog : ComponentBase
{
    [CascadingParameter]
    private MudDialogInstance _mudDialog { get; set; } = null!;
    [Parameter]
    public string Message { get; set; } = string.Empty;
    [Parameter]
    public string ConfirmLabel { get; set; } = "Ok";
    [Parameter]
    public string CancelLabel { get; set; } = "Cancel";
    [Parameter]
    public Color Color { get; set; }

    /// <summary>
    /// A caller awaiting the dialog's result sees it not cancelled, with Data set to true.
    /// </summary>
    private void Submit() => _mudDialog.Close(DialogResult.Ok(true));
    private void Cancel() => _mudDialog.Cancel();
}
