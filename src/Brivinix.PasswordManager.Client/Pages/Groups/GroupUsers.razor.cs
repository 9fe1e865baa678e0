/*
 * Renders an admin-only page at the groups route plus /users/{guid}, which lists every user
 * returned by the account endpoint and lets an admin add each one to, or remove each one from, a
 * single group. OnInitializedAsync loads the group by the route Id and sends the browser back to
 * the groups list when the Id is empty or no group comes back. LoadData then fetches the users and
 * the group's current memberships. BuildRenderTree, BuildCardContent and BuildUserRow build the
 * markup by hand from those fields and the error list. AddUser and RemoveUser call the groups
 * endpoint and then update the local membership list instead of reloading, so the row's button
 * changes on the next render.
 */
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Pages.Groups;

/// <summary>
/// Only users in the Admin role pass authorization. The :guid route constraint keeps non-GUID ids
/// from reaching this page, but Guid.Empty can still arrive and is handled in OnInitializedAsync.
/// </summary>
[Authorize(Roles = "Admin")]
[Route($"{ParentRoute}/users/{{Id:guid}}")]
public class GroupUsers : PageBase
{
    /// <summary>
    /// This constant is used in four places: the route template, the title's back link and both
    /// redirects in OnInitializedAsync. Changing it changes all of them.
    /// </summary>
    private const string ParentRoute = "/groups";

    [Parameter]
    public Guid Id { get; set; }
    [Inject]
    private AccountEndpoint _accountEndpoint { get; set; } = null!;
    [Inject]
    private GroupsEndpoint _groupsEndpoint { get; set; } = null!;
    [Inject]
    private IAppSession _appSession { get; set; } = null!;
        
    /// <summary>
    /// It starts as an empty group so the title can render before the lookup finishes.
    /// OnInitializedAsync replaces it once GetById returns a record.
    /// </summary>
    private AppGroup _group { get; set; } = new();
    /// <summary>
    /// Every user offered for assignment. The list is replaced as a whole by LoadData.
    /// </summary>
    private List<AppUser> _items { get; set; } = new();
    /// <summary>
    /// The group's memberships. Each user row is matched against this list by UserId to decide
    /// which button it shows.
    /// </summary>
    private List<AppUserGroup> _assignedItems { get; set; } = new();
    /// <summary>
    /// AddUser and RemoveUser clear this list first, so only the latest action's messages are
    /// shown.
    /// </summary>
    private readonly List<string> _errors = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is rendered while _isAuthenticated is false.
        if (!_isAuthenticated)
        {
            return;
        }

        // Blazor's diff matches frames between renders by these literal sequence numbers, so they
        // must stay fixed constants and not be computed.
        builder.OpenComponent<SectionTitle>(0);
        builder.AddAttribute(1, "ShowConnectionStatus", true);
        builder.AddAttribute(2, "BackActionUrl", ParentRoute);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(title =>
        {
            title.OpenElement(4, "strong");
            title.AddContent(5, _group.Name);
            title.CloseElement();
            title.AddContent(6, " Users");
        }));
        builder.CloseComponent();

        // The alert is rendered only when there is at least one message, with a line break after
        // each one.
        if (_errors.Any())
        {
            builder.OpenComponent<AlertMessage>(7);
            builder.AddAttribute(8, "IsSuccess", false);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(alert =>
            {
                foreach (var error in _errors)
                {
                    alert.AddContent(10, (MarkupString)error);
                    alert.AddMarkupContent(11, "<br>");
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudGrid>(12);
        builder.AddAttribute(13, "Class", "d-flex align-center justify-center my-1");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(15);
            grid.AddAttribute(16, "xs", 12);
            grid.AddAttribute(17, "md", 6);
            grid.AddAttribute(18, "ChildContent", (RenderFragment)(column =>
            {
                column.OpenComponent<MudCard>(19);
                column.AddAttribute(20, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudCardContent>(21);
                    // The method group is converted to a RenderFragment, so BuildCardContent
                    // builds the card body on each render.
                    card.AddAttribute(22, "ChildContent", (RenderFragment)BuildCardContent);
                    card.CloseComponent();
                }));
                column.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder content)
    {
        // With no users, NoDataMessage is shown and given _loading, so the same spot covers both
        // the still-loading state and the empty state.
        if (!_items.Any())
        {
            content.OpenComponent<NoDataMessage>(64);
            content.AddAttribute(65, "Loading", _loading);
            content.AddAttribute(66, "OnlineRequired", true);
            content.CloseComponent();
            return;
        }

        content.OpenComponent<MudList<string>>(23);
        content.AddAttribute(24, "ChildContent", (RenderFragment)(list =>
        {
            // A divider goes before every user except the first. Three users give user, divider,
            // user, divider, user.
            bool firstItem = true;
            foreach (var item in _items)
            {
                if (firstItem)
                {
                    firstItem = false;
                }
                else
                {
                    list.OpenComponent<MudDivider>(25);
                    list.CloseComponent();
                }

                list.OpenComponent<MudListItem<string>>(26);
                list.AddAttribute(27, "Class", "my-1");
                // Each list item's content is built by BuildUserRow for that user.
                list.AddAttribute(28, "ChildContent", (RenderFragment)(listItem => BuildUserRow(listItem, item)));
                list.CloseComponent();
            }
        }));
        content.CloseComponent();
    }

    private void BuildUserRow(RenderTreeBuilder row, AppUser item)
    {
        row.OpenComponent<MudGrid>(29);
        row.AddAttribute(30, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(31);
            // The name column takes 8 of the 12 grid columns and the action column the remaining
            // 4.
            grid.AddAttribute(32, "xs", 8);
            grid.AddAttribute(33, "ChildContent", (RenderFragment)(nameColumn =>
            {
                nameColumn.OpenComponent<MudText>(34);
                nameColumn.AddAttribute(35, "Typo", Typo.subtitle1);
                nameColumn.AddAttribute(36, "Class", "");
                nameColumn.AddAttribute(37, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(38, $"{item.FirstName} {item.LastName} ({item.Email})")));
                nameColumn.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(40);
            grid.AddAttribute(41, "xs", 4);
            grid.AddAttribute(42, "Class", "text-end");
            grid.AddAttribute(43, "ChildContent", (RenderFragment)(actionColumn =>
            {
                // If any membership has this user's Id, the row shows a warning-coloured Remove
                // button. Otherwise it shows a primary Add button. With assignments for users A
                // and B, rows A and B show Remove and every other row shows Add.
                if (_assignedItems.Any(r => r.UserId == item.Id))
                {
                    actionColumn.OpenComponent<MudButton>(44);
                    actionColumn.AddAttribute(45, "Variant", Variant.Filled);
                    actionColumn.AddAttribute(46, "Color", Color.Warning);
                    actionColumn.AddAttribute(47, "Size", Size.Small);
                    actionColumn.AddAttribute(48, "Class", "i-only me-2");
                    // The callback captures this iteration's item. Since C# 5 a foreach variable
                    // is fresh on each pass, so each button acts on its own user.
                    actionColumn.AddAttribute(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveUser(item.Id)));
                    actionColumn.AddAttribute(50, "ChildContent", (RenderFragment)(button =>
                    {
                        button.OpenComponent<MudIcon>(51);
                        button.AddAttribute(52, "Icon", Icons.Material.Filled.Remove);
                        button.AddAttribute(53, "Title", "Remove");
                        button.CloseComponent();
                    }));
                    actionColumn.CloseComponent();
                }
                else
                {
                    actionColumn.OpenComponent<MudButton>(54);
                    actionColumn.AddAttribute(55, "Variant", Variant.Filled);
                    actionColumn.AddAttribute(56, "Color", Color.Primary);
                    actionColumn.AddAttribute(57, "Size", Size.Small);
                    actionColumn.AddAttribute(58, "Class", "i-only me-2");
                    actionColumn.AddAttribute(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddUser(item.Id)));
                    actionColumn.AddAttribute(60, "ChildContent", (RenderFragment)(button =>
                    {
                        button.OpenComponent<MudIcon>(61);
                        button.AddAttribute(62, "Icon", Icons.Material.Filled.Add);
                        button.AddAttribute(63, "Title", "Add");
                        button.CloseComponent();
                    }));
                    actionColumn.CloseComponent();
                }
            }));
            grid.CloseComponent();
        }));
        row.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        if (!_isAuthenticated)
        {
            return;
        }
        // An empty Id or a missing group sends the browser back to the groups list before any user
        // data is fetched.
        if (Id == Guid.Empty)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }
        // Its result is not checked here. LoadData is then called with skipLoadingValidation set
        // to true, and LoadData passes that value as the first argument of its own LoadingStart
        // call.
        LoadingStart(false, true);
        var record = await _groupsEndpoint.GetById(Id);
        if (record == null)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }
        _group = record;
        await LoadData(skipLoadingValidation: true);
    }
    
    /// <summary>
    /// When LoadingStart returns true, nothing is fetched. Otherwise the users and then the group's
    /// memberships are awaited one after the other before LoadingEnd.
    /// </summary>
    private async Task LoadData(bool skipLoadingValidation = false)
    {
        if (LoadingStart(skipLoadingValidation, false))
        {
            return;
        }

        // ToList turns each endpoint result into a list, which the render methods and the add and
        // remove handlers then read and change.
        _items = (await _accountEndpoint.GetUsers()).ToList();
        _assignedItems = (await _groupsEndpoint.GetGroupUsers(Id)).ToList();

        LoadingEnd(false);
    }

    /// <summary>
    /// LoadingStart is checked first, exactly as in LoadData, and a true result ends the call
    /// before any request. LoadingEnd runs in the finally block whether the request succeeds,
    /// reports failure or throws.
    /// </summary>
    private async Task AddUser(Guid userId)
    {
        if (LoadingStart(false, false))
        {
            return;
        }

        _errors.Clear();
        try
        {
            var record = new AppUserGroup { UserId = userId, GroupId = _group.Id };
            var result = await _groupsEndpoint.AddUserGroup(record);
            if (result)
            {
                // The record that was sent is appended locally, so the row switches to Remove
                // without a reload.
                _assignedItems.Add(record);
            }
            else
            {
                _errors.Add("Unable to assign user!");
            }
        }
        catch (UserErrorException e)
        {
            // A UserErrorException puts its own message in the alert. Any other exception is
            // logged through the session and replaced with a generic message.
            _errors.Add(e.Message);
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            _errors.Add("Error assigning user!");
        }
        finally
        {
            LoadingEnd(false);
        }
    }
    
    private async Task RemoveUser(Guid userId)
    {
        if (LoadingStart(false, false))
        {
            return;
        }

        _errors.Clear();
        try
        {
            var result = await _groupsEndpoint.RemoveUserGroup(new AppUserGroup
            {
                UserId = userId,
                GroupId = _group.Id
            });
            if (result)
            {
                // Find returns only the first membership with this UserId, so one record is
                // removed per call. If none is found, the list stays as it is.
                var record = _assignedItems.Find(r => r.UserId == userId);
                if (record != null)
                {
                    _assignedItems.Remove(record);
                }
            }
            else
            {
                _errors.Add("Unable to assign user!");
            }
        }
        catch (UserErrorException e)
        {
            // The exception handling matches AddUser: a UserErrorException shows its own message,
            // and other exceptions are logged and shown as a generic message.
            _errors.Add(e.Message);
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            _errors.Add("Error assigning user!");
        }
        finally
        {
            LoadingEnd(false);
        }
    }
}
