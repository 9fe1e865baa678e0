/*
 * Renders the static About page at /about by building the render tree by hand rather than from
 * markup. It shows a section title whose back link depends on sign-in state, then a MudGrid with
 * three sections: what the application is, its feature list and its security notes. Every section
 * goes through AddSection, and every heading or paragraph goes through AddText. Both helpers open
 * a render region, so the sequence numbers inside each nested fragment can restart at zero without
 * colliding with the caller's.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.JSInterop;
using MudBlazor;
using TG.Blazor.IndexedDB;
using Blazored.LocalStorage;

using Brivinix.PasswordManager.Client;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Client.Components;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Components.Items;
using Brivinix.PasswordManager.Client.Components.Layout;
using Brivinix.PasswordManager.Shared.Models;
using Brivinix.PasswordManager.Shared;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;

namespace Brivinix.PasswordManager.Client.Pages;

[Route("/about")]
public class About : ComponentBase
{
    /// <summary>
    /// SVG path markup handed as-is to each feature list item's Icon parameter, so every feature
    /// shows the same icon.
    /// </summary>
    private const string FeatureIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>";

    /// <summary>
    /// Rendered in array order as one list item per entry, so reordering or adding entries changes
    /// the page directly.
    /// </summary>
    private static readonly string[] Features =
    {
        "Support for multi-user accounts (collaborative accounts)",
        "Support for groups, each group with it's own encryption key",
        "Personal passwords/secrets (without group and accessible only by the user who created them)",
        "Offline support (uses browser storage to cache passwords and groups)",
        "Automated and manual synchronization between server and local storage",
        "Import passwords/secrets from CSV",
        "Export passwords/secrets to CSV"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The two fragments ignore the authentication state they receive and differ only in where
        // the title's back link points.
        builder.OpenComponent<AuthorizeView>(0);
        // Signed-in users go back to the home page; anonymous users go back to /login.
        builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(_ => RenderSectionTitle("/")));
        builder.AddAttribute(2, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => RenderSectionTitle("/login")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");

        builder.OpenComponent<MudGrid>(4);
        builder.AddAttribute(5, "Class", "my-2");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(grid =>
        {
            // Sequence numbers 7, 9 and 11 belong to the grid's own builder; each section's
            // content numbers itself from 0 inside its region.
            AddSection(grid, 7, section =>
            {
                AddText(section, 0, Typo.h5, Color.Secondary, "mb-2", text => text.AddContent(0, "What is it?"));
                section.AddMarkupContent(1, "\n        ");
                AddText(section, 2, Typo.body1, null, null, text => text.AddContent(0,
                    "Brivinix Password Manager is a simple and secure passwords/secrets manager. It is developed as a Progressive Web Application, so it can be used as a classic web application or installed on any device that runs a modern Web Browser."));
            });
            grid.AddMarkupContent(8, "\n    ");

            AddSection(grid, 9, section =>
            {
                AddText(section, 0, Typo.h5, Color.Secondary, "mb-1", text => text.AddContent(0, "Features"));
                section.AddMarkupContent(1, "\n        ");
                section.OpenComponent<MudList<string>>(2);
                section.AddAttribute(3, "ChildContent", (RenderFragment)(list =>
                {
                    for (var i = 0; i < Features.Length; i++)
                    {
                        // Whitespace goes only between items, so none comes before the first or
                        // after the last.
                        if (i > 0)
                        {
                            list.AddMarkupContent(0, "\n            ");
                        }

                        // The loop body copies the entry into a local, so the lambda captures that
                        // entry. The fragment runs later, when i already equals Features.Length,
                        // so capturing i would index past the end of the array.
                        var feature = Features[i];
                        // The same sequence numbers repeat on every iteration, which matches the
                        // pattern the renderer expects for loop output.
                        list.OpenComponent<MudListItem<string>>(1);
                        list.AddAttribute(2, "Icon", FeatureIcon);
                        list.AddAttribute(3, "ChildContent", (RenderFragment)(item => item.AddContent(0, feature)));
                        list.CloseComponent();
                    }
                }));
                section.CloseComponent();
            });
            grid.AddMarkupContent(10, "\n    ");

            AddSection(grid, 11, section =>
            {
                AddText(section, 0, Typo.h5, Color.Secondary, "mb-2", text => text.AddContent(0, "Security"));
                section.AddMarkupContent(1, "\n        ");
                AddText(section, 2, Typo.body1, null, null, text => text.AddContent(0,
                    "All sensitive data (passwords/secrets) are stored encrypted using AES256 algorithm. The encryption keys are never used for encrypting/decrypting sensitive data, are never sent to the server nor saved anywhere in the browser's storage systems."));
                section.AddMarkupContent(3, "\n        ");
                // AddMarkupContent inserts raw HTML, so the strong tag renders as bold text;
                // AddContent would escape it.
                AddText(section, 4, Typo.h6, Color.Error, "mt-4 mb-2", text => text.AddMarkupContent(0, "<strong>WARNING:</strong>"));
                section.AddMarkupContent(5, "\n        ");
                // Raw markup again, so the br tag becomes a line break between the two sentences.
                AddText(section, 6, Typo.body1, Color.Error, null, text => text.AddMarkupContent(0,
                    "If you forget your encryption key, all encrypted data will be forever lost!<br>Because the application doesn't retain any encryption key and all passwords are encrypted, the only way to decryption the data is using the correct encryption key."));
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the page header as a SectionTitle with the fixed text About and the given back URL.
    /// </summary>
    private static RenderFragment RenderSectionTitle(string backActionUrl) => title =>
    {
        title.OpenComponent<SectionTitle>(0);
        title.AddAttribute(1, "BackActionUrl", backActionUrl);
        title.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "About")));
        title.CloseComponent();
    };

    /// <summary>
    /// Wraps content in a MudItem with xs set to 12, so each section spans the full grid width and
    /// is followed by mb-4 spacing.
    /// </summary>
    private static void AddSection(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        // The region gives the helper its own sequence-number scope, which lets callers pass any
        // sequence and lets the body use 0 to 3.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddAttribute(1, "xs", 12);
        builder.AddAttribute(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps content in a MudText with the given Typo; a null color or cssClass leaves that
    /// attribute off, so MudText falls back to its defaults.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, Color? color, string? cssClass, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Typo", typo);
        // The AddText calls for body paragraphs pass null for both color and cssClass, so those
        // paragraphs get only Typo and content.
        if (color.HasValue)
        {
            builder.AddAttribute(2, "Color", color.Value);
        }
        if (cssClass != null)
        {
            builder.AddAttribute(3, "Class", cssClass);
        }
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
