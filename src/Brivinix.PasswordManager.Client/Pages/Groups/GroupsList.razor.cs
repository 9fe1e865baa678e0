 /*
  * Renders the /groups page for an authenticated user: a title bar, an add/sync action bar and a
  * MudTable of groups, where each row links to the users, edit and key-change pages and has a
  * delete button. BuildRenderTree builds all markup by hand from the _items list.
  * OnInitializedAsync fills that list through LoadData once the base page reports authentication.
  * DeleteRecord and SyncData each call LoadingStart, call GroupsEndpoint, then reload through
  * LoadData with skipLoadingValidation set, because they have already called LoadingStart
  * themselves.
  */
 using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Shared.Models;

namespace Brivinix.PasswordManager.Client.Pages.Groups;

[Route("/groups")]
public class GroupsList : PageBase
{
    /// <summary>
    /// These are raw SVG element strings passed as MudIconButton Icon values in every table row,
    /// since MudBlazor takes icon content as SVG markup.
    /// </summary>
    private const string UsersIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M12,12.75c1.63,0,3.07,0.39,4.24,0.9c1.08,0.48,1.76,1.56,1.76,2.73L18,18H6l0-1.61c0-1.18,0.68-2.26,1.76-2.73 C8.93,13.14,10.37,12.75,12,12.75z M4,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C2,12.1,2.9,13,4,13z M5.13,14.1 C4.76,14.04,4.39,14,4,14c-0.99,0-1.930.21-2.78,0.58C0.48,14.9,0,15.62,0,16.43V18l4.5,0v-1.61C4.5,15.56,4.73,14.78,5.13,14.1z M20,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C18,12.1,18.9,13,20,13z M24,16.43c0-0.81-0.48-1.53-1.22-1.85 C21.93,14.21,20.99,14,20,14c-0.39,0-0.76,0.04-1.13,0.1c0.4,0.68,0.63,1.46,0.63,2.29V18l4.5,0V16.43z M12,6c1.66,0,3,1.34,3,3 c0,1.66-1.34,3-3,3s-3-1.34-3-3C9,7.34,10.34,6,12,6z\"/></g>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string KeyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

    /// <summary>
    /// The framework assigns these services by injection before initialization, so null! only
    /// silences the nullable warning.
    /// </summary>
    [Inject] private IAppSession _appSession { get; set; } = null!;
    [Inject] private GroupsEndpoint _groupsEndpoint { get; set; } = null!;
    [Inject] private IDialogService _dialogService { get; set; } = null!;

    /// <summary>
    /// This is the table's data source; it starts empty so the first render shows an empty table.
    /// LoadData replaces the reference instead of mutating the list.
    /// </summary>
    private List<AppGroup> _items = new();

    /// <summary>
    /// The sequence numbers are fixed literals, one per call site, so the renderer's diff can match
    /// frames between renders; they must not be computed or reused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing at all is rendered until the base page reports authentication.
        if (!_isAuthenticated) return;

        builder.OpenComponent<SectionTitle>(0);
        builder.AddAttribute(1, "ShowConnectionStatus", true);
        builder.AddAttribute(2, "Loader", _loading);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(title => title.AddContent(4, "Groups")));
        builder.CloseComponent();

        builder.OpenComponent<TopActions>(5);
        builder.AddAttribute(6, "Label", "Group");
        builder.AddAttribute(7, "Uri", "/groups/add");
        // TopActions' sync action invokes SyncData; creating the EventCallback with this as
        // receiver re-renders the page after the handler completes.
        builder.AddAttribute(8, "SyncDataEventCallback", EventCallback.Factory.Create(this, SyncData));
        builder.CloseComponent();

        builder.OpenComponent<MudTable<AppGroup>>(9);
        // Each render binds the current _items reference, so a reassignment in LoadData followed
        // by a render shows the new rows.
        builder.AddAttribute(10, "Items", _items);
        builder.AddAttribute(11, "Dense", false);
        builder.AddAttribute(12, "Hover", true);
        builder.AddAttribute(13, "Bordered", false);
        builder.AddAttribute(14, "Striped", true);
        builder.AddAttribute(15, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(16);
            header.AddAttribute(17, "ChildContent", (RenderFragment)(cell => cell.AddContent(18, "Name")));
            header.CloseComponent();
            // The empty header cell sits above the column of action buttons.
            header.OpenComponent<MudTh>(19);
            header.CloseComponent();
        }));
        // The template receives one AppGroup per row, and the inner closures capture that group,
        // so links and delete use that row's Id.
        builder.AddAttribute(20, "RowTemplate", (RenderFragment<AppGroup>)(group => row =>
        {
            row.OpenComponent<MudTd>(21);
            row.AddAttribute(22, "DataLabel", "Name");
            row.AddAttribute(23, "ChildContent", (RenderFragment)(cell => cell.AddContent(24, group.Name)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(25);
            row.AddAttribute(26, "Class", "text-end");
            row.AddAttribute(27, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudIconButton>(28);
                cell.AddAttribute(29, "Icon", UsersIcon);
                cell.AddAttribute(30, "Color", Color.Info);
                cell.AddAttribute(31, "Variant", Variant.Filled);
                cell.AddAttribute(32, "Size", Size.Medium);
                cell.AddAttribute(33, "Class", "me-2");
                // The user, edit and key-change buttons navigate by Href, putting the group Id as
                // the last path segment.
                cell.AddAttribute(34, "Href", "/groups/users/" + group.Id);
                cell.CloseComponent();

                cell.OpenComponent<MudIconButton>(35);
                cell.AddAttribute(36, "Icon", EditIcon);
                cell.AddAttribute(37, "Color", Color.Primary);
                cell.AddAttribute(38, "Variant", Variant.Filled);
                cell.AddAttribute(39, "Size", Size.Medium);
                cell.AddAttribute(40, "Class", "me-2");
                cell.AddAttribute(41, "Href", "/groups/edit/" + group.Id);
                cell.CloseComponent();

                cell.OpenComponent<MudIconButton>(42);
                cell.AddAttribute(43, "Icon", KeyIcon);
                cell.AddAttribute(44, "Color", Color.Warning);
                cell.AddAttribute(45, "Variant", Variant.Filled);
                cell.AddAttribute(46, "Size", Size.Medium);
                cell.AddAttribute(47, "Class", "me-2");
                cell.AddAttribute(48, "Href", "/groups/change-key/" + group.Id);
                cell.CloseComponent();

                cell.OpenComponent<MudIconButton>(49);
                cell.AddAttribute(50, "Icon", DeleteIcon);
                cell.AddAttribute(51, "Color", Color.Error);
                cell.AddAttribute(52, "Variant", Variant.Filled);
                cell.AddAttribute(53, "Size", Size.Medium);
                // The mouse arguments are discarded and the captured group.Id is passed to
                // DeleteRecord.
                cell.AddAttribute(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => DeleteRecord(group.Id)));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // _isAuthenticated is checked only after the base initialization has completed.
        await base.OnInitializedAsync();
        if (!_isAuthenticated) return;
        await LoadData(onInit: true);
    }

    private async Task LoadData(bool skipLoadingValidation = false, bool onInit = false)
    {
        // When LoadingStart returns true, _items and the loading state are left untouched.
        if (LoadingStart(skipLoadingValidation, onInit)) return;
        // The endpoint result is copied into a new List, which then replaces _items.
        _items = (await _groupsEndpoint.Get(true)).ToList();
        LoadingEnd();
    }

    private async Task DeleteRecord(Guid groupId)
    {
        // This early return sits outside the try, so a refused start skips the reload in finally.
        if (LoadingStart()) return;
        try
        {
            // Returns inside the try still run the finally block, so an empty Id, a cancelled
            // dialog or a missing group still reloads the list.
            if (groupId == Guid.Empty) return;
            var dialogParameters = new DialogParameters
            {
                { "Message", "Are you sure you want to delete selected group?" },
                { "ConfirmLabel", "Delete" },
                { "Color", Color.Error }
            };
            // Execution waits until the user closes the confirmation dialog, and only a
            // non-cancelled result continues to the delete.
            var dialogResult = await _dialogService
                .Show<MudConfirmActionDialog>("Confirm group delete", dialogParameters).Result;
            if (dialogResult.Canceled) return;
            // The group is looked up first; a null result ends without deleting anything.
            if (await _groupsEndpoint.GetById(groupId) == null) return;
            await _groupsEndpoint.DeleteGroup(groupId);
        }
        catch (Exception e)
        {
            // Errors from the dialog or the endpoint are logged through the session, not rethrown.
            _appSession.ConsoleLog(e, true);
        }
        finally
        {
            // skipLoadingValidation is set because LoadingStart was already called at the top of
            // this method.
            await LoadData(skipLoadingValidation: true);
        }
    }
    
    /// <summary>
    /// The server sync runs before the reload, so the table shows the data after the sync.
    /// </summary>
    private async Task SyncData()
    {
        if (LoadingStart()) return;
        await _groupsEndpoint.SyncData();
        await LoadData(skipLoadingValidation: true);
    }
}
