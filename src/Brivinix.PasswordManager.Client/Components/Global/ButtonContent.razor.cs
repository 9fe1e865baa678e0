/*
 * Component parameters for a button's content: a Loading flag that defaults to false and a Label
 * that defaults to empty.
 */
using Microsoft.AspNetCore.Components;

// ReSharper disable once CheckNamespace
namespace Brivinix.PasswordManager.Client.Components.Global;

public partial class ButtonContent : ComponentBase
{
    [Parameter]
    public bool Loading { get; set; }
    [Parameter]
    public string Label { get; set; } = string.Empty;
}
