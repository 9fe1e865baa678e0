/*
 * Exposes two boolean component parameters, Offline and Loader, which stay false unless the parent
 * sets them.
 */
using Microsoft.AspNetCore.Components;

// ReSharper disable once CheckNamespace
namespace Brivinix.PasswordManager.Client.Components.Global;

public partial class ConnectionStatus : ComponentBase
{
    [Parameter]
    public bool Offline { get; set; }
    [Parameter]
    public bool Loader { get; set; }
}
