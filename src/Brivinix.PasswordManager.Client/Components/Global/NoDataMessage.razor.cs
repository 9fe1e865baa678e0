/*
 * Picks the alert severity for a no-data message from three state flags.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

// ReSharper disable once CheckNamespace
namespace Brivinix.PasswordManager.Client.Components.Global;

public partial class NoDataMessage : ComponentBase
{
    [Parameter]
    public bool Loading { get; set; }
    [Parameter]
    public bool OnlineRequired { get; set; }
    [Parameter]
    public bool NotInitialized { get; set; }

    /// <summary>
    /// If Loading, OnlineRequired or NotInitialized is true, the result is Warning; only when all
    /// three are false is it Info.
    /// </summary>
    private Severity _severity => Loading || OnlineRequired || NotInitialized ? Severity.Warning : Severity.Info;
}
