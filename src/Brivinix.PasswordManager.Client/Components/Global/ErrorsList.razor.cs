/*
 * Takes a list of error strings that is empty, not null, by default.
 */
using Microsoft.AspNetCore.Components;

namespace Brivinix.PasswordManager.Client.Components.Global;

public partial class ErrorsList : ComponentBase
{
    [Parameter]
    public List<string> Errors { get; set; } = new();
}
