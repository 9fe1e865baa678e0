/*
 * Declares two component parameters: the child content to render and an IsSuccess flag that
 * defaults to false.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

// ReSharper disable once CheckNamespace
namespace Brivinix.PasswordManager.Client.Components.Global;

public partial class AlertMessage : ComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; } = null!;
    [Parameter]
    public bool IsSuccess { get; set; }
}
