/*
 * Builds the side navigation menu directly in C# render-tree code. BuildRenderTree wraps BuildMenu
 * in a MudNavMenu, and BuildMenu lays out the link groups in order. Most groups sit inside an
 * AuthorizeView, so which links appear depends on whether the user is signed in and whether they
 * hold the Admin role. Every menu link is made by the NavLink factory from an href, a match mode,
 * icon markup and a label. The injected session feeds the email header and the version footer.
 * Dividers come from one shared static fragment.
 */
using Brivinix.PasswordManager.Client.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Shared;

public class NavMenu : ComponentBase
{
    /// <summary>
    /// Each icon constant holds inner SVG elements with no outer svg element, passed unchanged as a
    /// nav link's Icon. Each constant is used by exactly one link.
    /// </summary>
    private const string HomeIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 5.69l5 4.5V18h-2v-6H9v6H7v-7.81l5-4.5M12 3L2 12h3v8h6v-6h2v6h6v-8h3L12 3z\"/>";
    private const string GroupsIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M4,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C2,12.1,2.9,13,4,13z M5.13,14.1C4.76,14.04,4.39,14,4,14 c-0.99,0-1.93,0.21-2.78,0.58C0.48,14.9,0,15.62,0,16.43V18l4.5,0v-1.61C4.5,15.56,4.73,14.78,5.13,14.1z M20,13c1.1,0,2-0.9,2-2 c0-1.1-0.9-2-2-2s-2,0.9-2,2C18,12.1,18.9,13,20,13z M24,16.43c0-0.81-0.48-1.53-1.22-1.85C21.93,14.21,20.99,14,20,14 c-0.39,0-0.76,0.04-1.13,0.1c0.4,0.68,0.63,1.46,0.63,2.29V18l4.5,0V16.43z M16.24,13.65c-1.17-0.52-2.61-0.9-4.24-0.9 c-1.63,0-3.07,0.39-4.24,0.9C6.68,14.13,6,15.21,6,16.39V18h12v-1.61C18,15.21,17.32,14.13,16.24,13.65z M8.07,16 c0.09-0.23,0.13-0.39,0.91-0.69c0.97-0.38,1.99-0.56,3.02-0.56s2.05,0.18,3.02,0.56c0.77,0.3,0.81,0.46,0.91,0.69H8.07z M12,8 c0.55,0,1,0.45,1,1s-0.45,1-1,1s-1-0.45-1-1S11.45,8,12,8 M12,6c-1.66,0-3,1.34-3,3c0,1.66,1.34,3,3,3s3-1.34,3-3 C15,7.34,13.66,6,12,6L12,6z\"/></g>";
    private const string ImportIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M18,15v3H6v-3H4v3c0,1.1,0.9,2,2,2h12c1.1,0,2-0.9,2-2v-3H18z M7,9l1.41,1.41L11,7.83V16h2V7.83l2.59,2.58L17,9l-5-5L7,9z\"/></g>";
    private const string ExportIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M18,15v3H6v-3H4v3c0,1.1,0.9,2,2,2h12c1.1,0,2-0.9,2-2v-3H18z M17,11l-1.41-1.41L13,12.17V4h-2v8.17L8.41,9.59L7,11l5,5 L17,11z\"/></g>";
    private const string UsersIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 13.75c-2.34 0-7 1.17-7 3.5V19h14v-1.75c0-2.33-4.66-3.5-7-3.5zM4.34 17c.84-.58 2.87-1.25 4.66-1.25s3.82.67 4.66 1.25H4.34zM9 12c1.93 0 3.5-1.57 3.5-3.5S10.93 5 9 5 5.5 6.57 5.5 8.5 7.07 12 9 12zm0-5c.83 0 1.5.67 1.5 1.5S9.83 10 9 10s-1.5-.67-1.5-1.5S8.17 7 9 7zm7.04 6.81c1.16.84 1.96 1.96 1.96 3.44V19h4v-1.75c0-2.02-3.5-3.17-5.96-3.44zM15 12c1.93 0 3.5-1.57 3.5-3.5S16.93 5 15 5c-.54 0-1.04.13-1.5.35.63.89 1 1.98 1 3.15s-.37 2.26-1 3.15c.46.22.96.35 1.5.35z\"/>";
    private const string KeyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";
    private const string PasswordIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M2,17h20v2H2V17z M3.15,12.95L4,11.47l0.85,1.48l1.3-0.75L5.3,10.72H7v-1.5H5.3l0.85-1.47L4.85,7L4,8.47L3.15,7l-1.3,0.75 L2.7,9.22H1v1.5h1.7L1.85,12.2L3.15,12.95z M9.85,12.2l1.3,0.75L12,11.47l0.85,1.48l1.3-0.75l-0.85-1.48H15v-1.5h-1.7l0.85-1.47 L12.85,7L12,8.47L11.15,7l-1.3,0.75l0.85,1.47H9v1.5h1.7L9.85,12.2z M23,9.22h-1.7l0.85-1.47L20.85,7L20,8.47L19.15,7l-1.3,0.75 l0.85,1.47H17v1.5h1.7l-0.85,1.48l1.3,0.75L20,11.47l0.85,1.48l1.3-0.75l-0.85-1.48H23V9.22z\"/></g></g>";
    private const string LogoutIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><path d=\"M17,8l-1.41,1.41L17.17,11H9v2h8.17l-1.58,1.58L17,16l4-4L17,8z M5,5h7V3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h7v-2H5V5z\"/></g>";
    private const string LoginIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M11,7L9.6,8.4l2.6,2.6H2v2h10.2l-2.6,2.6L11,17l5-5L11,7z M20,19h-8v2h8c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2h-8v2h8V19z\"/></g>";
    private const string RegisterIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><polygon points=\"22,9 22,7 20,7 20,9 18,9 18,11 20,11 20,13 22,13 22,11 24,11 24,9\"/><path d=\"M8,12c2.21,0,4-1.79,4-4s-1.79-4-4-4S4,5.79,4,8S5.79,12,8,12z M8,6c1.1,0,2,0.9,2,2s-0.9,2-2,2S6,9.1,6,8S6.9,6,8,6z\"/><path d=\"M8,13c-2.67,0-8,1.34-8,4v3h16v-3C16,14.34,10.67,13,8,13z M14,18H2v-0.99C2.2,16.29,5.3,15,8,15s5.8,1.29,6,2V18z\"/><path d=\"M12.51,4.05C13.43,5.110,14,6.49,14,8s-0.57,2.89-1.49,3.95C14.47,11.7,16,10.04,16,8S14.47,4.3,12.51,4.05z\"/><path d=\"M16.53,13.83C17.42,14.66,18,15.7,18,17v3h2v-3C20,15.55,18.41,14.49,16.53,13.83z\"/></g></g>";
    private const string AboutIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";

    /// <summary>
    /// The fragment captures nothing, so one static delegate can be added at several places. Each
    /// use sits under the caller's own sequence number, and the 0 to 1 numbers inside it are local
    /// to this fragment.
    /// </summary>
    private static readonly RenderFragment Divider = builder =>
    {
        builder.OpenComponent<MudDivider>(0);
        builder.AddAttribute(1, "Class", "my-2");
        builder.CloseComponent();
    };

    /// <summary>
    /// Supplies CurrentUser to the header and Version to the footer. Dependency injection fills it
    /// before rendering, and default! only quiets nullable warnings.
    /// </summary>
    [Inject] private IAppSession _appSession { get; set; } = default!;

    /// <summary>
    /// Sequence numbers in every builder method here are fixed literals tied to source position.
    /// The diffing algorithm uses them to match frames between renders, so they must stay constant
    /// rather than be computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudNavMenu>(0);
        // The cast gives the method group the RenderFragment delegate type that ChildContent
        // expects. Without it, AddAttribute's object overload has no delegate type to convert to.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)BuildMenu);
        builder.CloseComponent();
    }

    private void BuildMenu(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        // The AuthenticationState argument is ignored, and the lambda returns BuildUserHeader as
        // the fragment. No NotAuthorized fragment is set, so signed-out users get no header and no
        // divider under it.
        builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(_ => BuildUserHeader));
        builder.CloseComponent();

        // An empty href with NavLinkMatch.All highlights this link only at the app's base address.
        // With Prefix it would match every page, since every path starts with the base.
        builder.AddContent(2, NavLink("", NavLinkMatch.All, HomeIcon, "Passwords"));

        builder.OpenComponent<AuthorizeView>(3);
        builder.AddAttribute(4, "Authorized", (RenderFragment<AuthenticationState>)(_ => BuildPasswordLinks));
        builder.CloseComponent();

        builder.OpenComponent<AuthorizeView>(5);
        // Roles limits this block to users in the Admin role. Other signed-in users and guests
        // render nothing here, because no NotAuthorized fragment is given.
        builder.AddAttribute(6, "Roles", "Admin");
        builder.AddAttribute(7, "Authorized", (RenderFragment<AuthenticationState>)(_ =>
            NavLink("/users", NavLinkMatch.Prefix, UsersIcon, "Users")));
        builder.CloseComponent();

        builder.OpenComponent<AuthorizeView>(8);
        builder.AddAttribute(9, "Authorized", (RenderFragment<AuthenticationState>)(_ => BuildAccountLinks));
        // One AuthorizeView chooses between the two fragments, so exactly one of the account group
        // and the guest group renders at a time.
        builder.AddAttribute(10, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => BuildGuestLinks));
        builder.CloseComponent();

        // The About link, its dividers and the footer sit outside any AuthorizeView, so every
        // visitor sees them.
        builder.AddContent(11, Divider);
        builder.AddContent(12, NavLink("/about", NavLinkMatch.Prefix, AboutIcon, "About"));
        builder.AddContent(13, Divider);

        builder.OpenComponent<MudText>(14);
        builder.AddAttribute(15, "Typo", Typo.body2);
        builder.AddAttribute(16, "Color", Color.Secondary);
        builder.AddAttribute(17, "Style", "font-style: italic;");
        builder.AddAttribute(18, "Align", Align.Center);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildUserHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Typo", Typo.body1);
        builder.AddAttribute(2, "Align", Align.Center);
        builder.AddAttribute(3, "Color", Color.Secondary);
        builder.AddAttribute(4, "Class", "mt-2");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            content.AddContent(6, _appSession.CurrentUser?.Email)));
        builder.CloseComponent();
        // This divider lives inside the header fragment, so it appears only together with the
        // email.
        builder.AddContent(7, Divider);
    }

    /// <summary>
    /// The method is static because it reads only constants and static members. Its leading divider
    /// separates this group from the Passwords link above it.
    /// </summary>
    private static void BuildPasswordLinks(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Divider);
        builder.AddContent(1, NavLink("/groups", NavLinkMatch.Prefix, GroupsIcon, "Groups"));
        builder.AddContent(2, NavLink("/import", NavLinkMatch.Prefix, ImportIcon, "Import Passwords"));
        builder.AddContent(3, NavLink("/export", NavLinkMatch.Prefix, ExportIcon, "Export Passwords"));
    }

    /// <summary>
    /// Rendered only for signed-in users. The leading divider sets this group apart from the groups
    /// and Users links before it.
    /// </summary>
    private static void BuildAccountLinks(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Divider);
        builder.AddContent(1, NavLink("/change-key", NavLinkMatch.Prefix, KeyIcon, "Change Encryption Key"));
        builder.AddContent(2, NavLink("/change-password", NavLinkMatch.Prefix, PasswordIcon, "Change Password"));
        builder.AddContent(3, NavLink("/logout", NavLinkMatch.Prefix, LogoutIcon, "Logout"));
    }

    /// <summary>
    /// Rendered in place of the account links for users who are not signed in.
    /// </summary>
    private static void BuildGuestLinks(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Divider);
        builder.AddContent(1, NavLink("/login", NavLinkMatch.Prefix, LoginIcon, "Login"));
        builder.AddContent(2, NavLink("/register", NavLinkMatch.Prefix, RegisterIcon, "Register"));
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        // String concatenation with a null Version still yields "v", so the prefix always renders.
        builder.AddContent(0, "v" + _appSession.Version);
        // Added as markup rather than text, so the &nbsp; entities become non-breaking spaces
        // instead of showing literally.
        builder.AddMarkupContent(1, "\n        &nbsp;&nbsp;&nbsp;-&nbsp;&nbsp;&nbsp;\n        ");
        builder.OpenComponent<MudLink>(2);
        builder.AddAttribute(3, "Href", "https://vendor-site.example");
        builder.AddAttribute(4, "Target", "blank");
        builder.AddAttribute(5, "Typo", Typo.body2);
        builder.AddAttribute(6, "Color", Color.Secondary);
        builder.AddAttribute(7, "Style", "font-style: italic;");
        // The nested lambda writes to its own builder, so sequence 9 is numbered independently of
        // the outer sequence 0 to 8.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, "© BriviNix")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a closure over its four arguments, so nothing renders until the returned fragment is
    /// added to a builder. Callers pass Prefix so a link stays active on sub-paths; for example,
    /// "/groups" also matches "/groups/5".
    /// </summary>
    private static RenderFragment NavLink(string href, NavLinkMatch match, string icon, string text) => builder =>
    {
        builder.OpenComponent<MudNavLink>(0);
        builder.AddAttribute(1, "Href", href);
        builder.AddAttribute(2, "Match", match);
        builder.AddAttribute(3, "Icon", icon);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(5, text)));
        builder.CloseComponent();
    };
}
