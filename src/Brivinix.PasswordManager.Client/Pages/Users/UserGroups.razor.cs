/*
 * Renders an admin page that lists every group from the groups endpoint and lets an admin assign
 * or unassign one user, identified by the route Id, to each group. Initialization checks the Id
 * and fetches the user, and sends the browser back to the users list when either check fails.
 * LoadData then fills the group list and the user's current assignments. The render tree reads
 * those two lists to choose an Add or Remove button per group. Each button handler calls the
 * endpoint, records any error and reloads both lists, and returns without acting when the base
 * page's LoadingStart reports true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Pages.Users;

/// <summary>
///     Users Groups.
/// </summary>
[Authorize(Roles = "Admin")]
[Route("/users/groups/{Id:guid}")]
public class UserGroups : Components.Abstract.PageBase
{
    private const string ParentRoute = "/users";

    /// <summary>
    /// SVG path markup passed as MudIcon's Icon value for the unassign button; AddIcon plays the
    /// same role for the assign button.
    /// </summary>
    private const string RemoveIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13H5v-2h14v2z\"/>";

    private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";

    /// <summary>
    ///     Gets or sets the group id.
    /// </summary>
    [Parameter]
    public Guid Id { get; set; }

    [Inject] private AccountEndpoint _accountEndpoint { get; set; } = default!;
    [Inject] private GroupsEndpoint _groupsEndpoint { get; set; } = default!;
    [Inject] private Common.IAppSession _appSession { get; set; } = default!;

    /// <summary>
    /// Starts as an empty user so the title can render before the fetch finishes;
    /// OnInitializedAsync replaces it once the user is found.
    /// </summary>
    private AppUser _user { get; set; } = new();
    /// <summary>
    /// Every group offered for assignment, in endpoint order; each becomes one list row.
    /// </summary>
    private List<AppGroup> _items { get; set; } = new();
    /// <summary>
    /// The user's memberships, matched to rows by GroupId to decide which button a row shows.
    /// </summary>
    private List<AppUserGroup> _assignedItems { get; set; } = new();
    /// <summary>
    /// Cleared at the start of AddGroup and RemoveGroup but not by LoadData, so messages survive
    /// the reload that follows a failure.
    /// </summary>
    private readonly List<string> _errors = new();

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is rendered for an unauthenticated visitor, matching the early return in
        // OnInitializedAsync.
        if (!_isAuthenticated)
        {
            return;
        }

        builder.OpenComponent<Components.Global.SectionTitle>(0);
        builder.AddAttribute(1, "ShowConnectionStatus", true);
        builder.AddAttribute(2, "BackActionUrl", ParentRoute);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.OpenElement(4, "strong");
            titleBuilder.AddContent(5, _user.FirstName);
            titleBuilder.AddContent(6, " ");
            titleBuilder.AddContent(7, _user.LastName);
            titleBuilder.CloseElement();
            titleBuilder.AddContent(8, " Groups");
        }));
        builder.CloseComponent();

        builder.OpenComponent<Components.Global.TopActions>(10);
        // The sync action in the top bar runs SyncData, which refreshes through the endpoint and
        // then reloads the lists.
        builder.AddAttribute(11, "SyncDataEventCallback", EventCallback.Factory.Create(this, SyncData));
        builder.CloseComponent();

        if (_errors.Any())
        {
            builder.OpenComponent<Components.Global.AlertMessage>(12);
            builder.AddAttribute(13, "IsSuccess", false);
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(alertBuilder =>
            {
                foreach (var error in _errors)
                {
                    // Each message is added as a MarkupString, so any HTML in it is rendered
                    // rather than escaped, with a line break after every entry.
                    alertBuilder.AddContent(15, (MarkupString)error);
                    alertBuilder.AddMarkupContent(16, "<br>");
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudGrid>(17);
        builder.AddAttribute(18, "Class", "d-flex align-center justify-center my-1");
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(gridBuilder =>
        {
            gridBuilder.OpenComponent<MudItem>(20);
            gridBuilder.AddAttribute(21, "xs", 12);
            gridBuilder.AddAttribute(22, "md", 6);
            gridBuilder.AddAttribute(23, "ChildContent", (RenderFragment)(itemBuilder =>
            {
                itemBuilder.OpenComponent<MudCard>(24);
                itemBuilder.AddAttribute(25, "ChildContent", (RenderFragment)(cardBuilder =>
                {
                    cardBuilder.OpenComponent<MudCardContent>(26);
                    // The card body is delegated to BuildCardContent through a method-group cast,
                    // keeping the list logic out of the nested layout lambdas.
                    cardBuilder.AddAttribute(27, "ChildContent", (RenderFragment)BuildCardContent);
                    cardBuilder.CloseComponent();
                }));
                itemBuilder.CloseComponent();
            }));
            gridBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder builder)
    {
        // An empty list covers both the time before loading finishes and an endpoint that returns
        // no groups; passing _loading lets NoDataMessage tell these apart.
        if (!_items.Any())
        {
            builder.OpenComponent<Components.Global.NoDataMessage>(69);
            builder.AddAttribute(70, "Loading", _loading);
            builder.AddAttribute(71, "OnlineRequired", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudList<string>>(28);
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(listBuilder =>
        {
            var firstItem = true;
            foreach (var item in _items)
            {
                // Dividers go only between rows, so three groups produce three items and two
                // dividers.
                if (firstItem)
                {
                    firstItem = false;
                }
                else
                {
                    listBuilder.OpenComponent<MudDivider>(30);
                    listBuilder.CloseComponent();
                }

                // The same sequence numbers repeat on every loop pass; with no keys, Blazor
                // matches rows to the previous render by their position.
                listBuilder.OpenComponent<MudListItem<string>>(31);
                listBuilder.AddAttribute(32, "Class", "my-1");
                listBuilder.AddAttribute(33, "ChildContent", (RenderFragment)(itemBuilder => BuildListItem(itemBuilder, item)));
                listBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void BuildListItem(RenderTreeBuilder builder, AppGroup item)
    {
        builder.OpenComponent<MudGrid>(34);
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(gridBuilder =>
        {
            gridBuilder.OpenComponent<MudItem>(36);
            gridBuilder.AddAttribute(37, "xs", 8);
            gridBuilder.AddAttribute(38, "ChildContent", (RenderFragment)(nameBuilder =>
            {
                nameBuilder.OpenComponent<MudText>(39);
                nameBuilder.AddAttribute(40, "Typo", Typo.subtitle1);
                nameBuilder.AddAttribute(41, "Class", "");
                nameBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(textBuilder =>
                {
                    textBuilder.AddContent(43, item.Name);
                }));
                nameBuilder.CloseComponent();
            }));
            gridBuilder.CloseComponent();

            gridBuilder.OpenComponent<MudItem>(45);
            gridBuilder.AddAttribute(46, "xs", 4);
            gridBuilder.AddAttribute(47, "Class", "text-end");
            gridBuilder.AddAttribute(48, "ChildContent", (RenderFragment)(actionBuilder =>
            {
                // A row counts as assigned when any membership has its GroupId; that case renders
                // Remove and returns early, so each row shows exactly one button.
                if (_assignedItems.Any(r => r.GroupId == item.Id))
                {
                    actionBuilder.OpenComponent<MudButton>(49);
                    actionBuilder.AddAttribute(50, "Variant", Variant.Filled);
                    actionBuilder.AddAttribute(51, "Color", Color.Warning);
                    actionBuilder.AddAttribute(52, "Size", Size.Small);
                    actionBuilder.AddAttribute(53, "Class", "i-only me-2");
                    // The lambda captures this row's item, so each button acts on its own group
                    // id.
                    actionBuilder.AddAttribute(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveGroup(item.Id)));
                    actionBuilder.AddAttribute(55, "ChildContent", (RenderFragment)(iconBuilder =>
                    {
                        iconBuilder.OpenComponent<MudIcon>(56);
                        iconBuilder.AddAttribute(57, "Icon", RemoveIcon);
                        iconBuilder.AddAttribute(58, "Title", "Remove");
                        iconBuilder.CloseComponent();
                    }));
                    actionBuilder.CloseComponent();
                    return;
                }

                actionBuilder.OpenComponent<MudButton>(59);
                actionBuilder.AddAttribute(60, "Variant", Variant.Filled);
                actionBuilder.AddAttribute(61, "Color", Color.Primary);
                actionBuilder.AddAttribute(62, "Size", Size.Small);
                actionBuilder.AddAttribute(63, "Class", "i-only me-2");
                actionBuilder.AddAttribute(64, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddGroup(item.Id)));
                actionBuilder.AddAttribute(65, "ChildContent", (RenderFragment)(iconBuilder =>
                {
                    iconBuilder.OpenComponent<MudIcon>(66);
                    iconBuilder.AddAttribute(67, "Icon", AddIcon);
                    iconBuilder.AddAttribute(68, "Title", "Add");
                    iconBuilder.CloseComponent();
                }));
                actionBuilder.CloseComponent();
            }));
            gridBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        if (!_isAuthenticated)
        {
            return;
        }

        // A Guid.Empty route value cannot name a user, so the page returns to the users list
        // without calling the endpoint.
        if (Id == default)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }

        // Loading is started here, and LoadData is later called with true because that call is
        // already covered.
        LoadingStart(false, true);
        var user = await _accountEndpoint.GetUserById(Id);
        // An unknown user id also sends the browser back instead of showing an empty page.
        if (user == null)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }

        _user = user;
        await LoadData(true);
    }

    private async Task LoadData(bool skipLoadingValidation = false)
    {
        if (LoadingStart(skipLoadingValidation))
        {
            return;
        }

        // Groups are fetched first, then this user's memberships; LoadingEnd is reached only after
        // both calls return without throwing.
        _items = (await _groupsEndpoint.Get(true)).ToList();
        _assignedItems = (await _groupsEndpoint.GetUserGroups(Id)).ToList();
        LoadingEnd(false);
    }

    private async Task AddGroup(Guid groupId)
    {
        // Returns without acting when LoadingStart reports true, so a click is ignored in that
        // state.
        if (LoadingStart())
        {
            return;
        }

        _errors.Clear();
        try
        {
            var newRecord = new AppUserGroup()
            {
                UserId = _user.Id,
                GroupId = groupId,
            };
            if (await _groupsEndpoint.AddUserGroup(newRecord))
            {
                // This local addition flips the button right away, but the reload in finally then
                // replaces the whole list with server data.
                _assignedItems.Add(newRecord);
            }
            else
            {
                _errors.Add("Unable to assign group!");
            }
        }
        catch (Common.UserErrorException ex)
        {
            _errors.Add(ex.Message);
        }
        catch (Exception e)
        {
            // Any other failure is logged through the app session and replaced by a generic
            // message.
            _appSession.ConsoleLog(e, true);
            _errors.Add("Error assigning group!");
        }
        finally
        {
            // Runs on success and on failure, so the lists always reflect the server afterwards;
            // it passes true because this handler has already called LoadingStart.
            await LoadData(true);
        }
    }

    private async Task RemoveGroup(Guid groupId)
    {
        if (LoadingStart())
        {
            return;
        }

        _errors.Clear();
        try
        {
            var deleteRequestModel = new AppUserGroup()
            {
                UserId = _user.Id,
                GroupId = groupId,
            };
            if (await _groupsEndpoint.RemoveUserGroup(deleteRequestModel))
            {
                // Only the first membership with this GroupId is removed locally, and the reload
                // below then reconciles the list.
                var record = _assignedItems.Find(r => r.GroupId == groupId);
                if (record != null)
                {
                    _assignedItems.Remove(record);
                }
            }
            else
            {
                _errors.Add("Unable to assign group!");
            }
        }
        catch (Common.UserErrorException ex)
        {
            _errors.Add(ex.Message);
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            _errors.Add("Error assigning group!");
        }
        finally
        {
            await LoadData(true);
        }
    }

    private async Task SyncData()
    {
        if (LoadingStart())
        {
            return;
        }

        // The endpoint sync runs before the reload, so the lists shown afterwards reflect the
        // synced data.
        await _groupsEndpoint.SyncData();
        await LoadData(true);
    }
}
