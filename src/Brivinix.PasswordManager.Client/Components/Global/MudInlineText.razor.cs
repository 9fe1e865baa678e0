/*
 * Inline text wrapper whose inline style is computed: an explicit Style takes precedence,
 * otherwise LineHeight becomes a CSS rule.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

// ReSharper disable once CheckNamespace
namespace Brivinix.PasswordManager.Client.Components.Global;

public partial class MudInlineText : ComponentBase
{
    [Parameter]
    public RenderFragment ChildContent { get; set; } = null!;
    [Parameter]
    public string Class { get; set; } = string.Empty;
    [Parameter]
    public string Style { get; set; } = string.Empty;
    [Parameter]
    public string LineHeight { get; set; } = string.Empty;

    private string _cssStyle
    {
        get
        {
            // When Style is non-empty, LineHeight is ignored; with an empty Style and LineHeight
            // "1.5", the result is "line-height: 1.5;".
            if (!string.IsNullOrEmpty(Style)) return Style;
            return !string.IsNullOrEmpty(LineHeight) ? $"line-height: {LineHeight};" : string.Empty;
        }
    }
}
