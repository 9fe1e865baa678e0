/*
 * Lists all users for Admin-role members in a MudTable, with the render tree built by hand. Each
 * row has link buttons to the roles, groups, edit and change-password pages, plus a delete button.
 * After the base page confirms authentication, OnInitializedAsync loads the list through LoadData.
 * DeleteRecord asks for confirmation, checks that the user still exists, and deletes it. It then
 * always reloads the list in its finally block, and that reload also ends the loading state
 * DeleteRecord started.
 */
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;

namespace Brivinix.PasswordManager.Client.Pages.Users;

/// <summary>
/// Only users in the "Admin" role are authorized for this route.
/// </summary>
[Authorize(Roles = "Admin")]
[Route("/users")]
public class UsersList
    : PageBase
{
    /// <summary>
    /// These constants are raw SVG markup strings, passed unchanged as the Icon of the
    /// MudIconButtons in each row.
    /// </summary>
    private const string RolesIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.63 5.84C17.27 5.33 16.67 5 16 5L5 5.01C3.9 5.01 3 5.9 3 7v10c0 1.1.9 1.99 2 1.99L16 19c.67 0 1.27-.33 1.63-.84L22 12l-4.37-6.16z\"/>";
    private const string GroupsIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M12,12.75c1.63,0,3.07,0.39,4.24,0.9c1.08,0.48,1.76,1.56,1.76,2.73L18,18H6l0-1.61c0-1.18,0.68-2.26,1.76-2.73 C8.93,13.14,10.37,12.75,12,12.75z M4,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C2,12.1,2.9,13,4,13z M5.13,14.1 C4.76,14.04,4.39,14,4,14c-0.99,0-1.93,0.21-2.78,0.58C0.48,14.9,0,15.62,0,16.43V18l4.5,0v-1.61C4.5,15.56,4.73,14.78,5.13,14.1z M20,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C18,12.1,18.9,13,20,13z M24,16.43c0-0.81-0.48-1.53-1.22-1.85 C21.93,14.21,20.99,14,20,14c-0.39,0-0.76,0.04-1.13,0.1c0.4,0.68,0.63,1.46,0.63,2.29V18l4.5,0V16.43z M12,6c1.66,0,3,1.34,3,3 c0,1.66-1.34,3-3,3s-3-1.34-3-3C9,7.34,10.34,6,12,6z\"/></g>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string PasswordIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M2,17h20v2H2V17z M3.15,12.95L4,11.47l0.85,1.48l1.3-0.75L5.3,10.72H7v-1.5H5.3l0.85-1.47L4.85,7L4,8.47L3.15,7l-1.3,0.75 L2.7,9.22H1v1.5h1.7L1.85,12.2L3.15,12.95z M9.85,12.2l1.3,0.75L12,11.47l0.85,1.48l1.3-0.75l-0.85-1.48H15v-1.5h-1.7l0.85-1.47 L12.85,7L12,8.47L11.15,7l-1.3,0.75l0.85,1.47H9v1.5h1.7L9.85,12.2z M23,9.22h-1.7l0.85-1.47L20.85,7L20,8.47L19.15,7l-1.3,0.75 l0.85,1.47H17v1.5h1.7l-0.85,1.48l1.3,0.75L20,11.47l0.85,1.48l1.3-0.75l-0.85-1.48H23V9.22z\"/></g></g>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

    [Inject]
    private IAppSession _appSession { get; set; }

    [Inject]
    private AccountEndpoint _accountEndpoint { get; set; }

    [Inject]
    private IDialogService _dialogService { get; set; }
    
    /// <summary>
    /// This field is replaced with a new list on every load, not mutated. The table receives the
    /// new instance on the next render.
    /// </summary>
    private List<AppUser> _items = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing is rendered until the base page marks the user authenticated.
        if (!_isAuthenticated)
        {
            return;
        }

        builder.OpenComponent<SectionTitle>(0);
        builder.AddAttribute(1, "ShowConnectionStatus", true);
        builder.AddAttribute(2, "Loader", _loading);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(4, "Users")));
        builder.CloseComponent();

        // This renders the add link to "/users/add" with the sync action hidden.
        builder.OpenComponent<TopActions>(5);
        builder.AddAttribute(6, "Label", "User");
        builder.AddAttribute(7, "Uri", "/users/add");
        builder.AddAttribute(8, "ShowSync", false);
        builder.CloseComponent();

        builder.OpenComponent<MudTable<AppUser>>(9);
        builder.AddAttribute(10, "Items", _items);
        builder.AddAttribute(11, "Dense", false);
        builder.AddAttribute(12, "Hover", true);
        builder.AddAttribute(13, "Bordered", false);
        builder.AddAttribute(14, "Striped", true);
        builder.AddAttribute(15, "HeaderContent", (RenderFragment)(headerBuilder =>
        {
            headerBuilder.OpenComponent<MudTh>(0);
            headerBuilder.AddAttribute(1, "ChildContent", (RenderFragment)(cellBuilder => cellBuilder.AddContent(2, "Full Name")));
            headerBuilder.CloseComponent();
            headerBuilder.OpenComponent<MudTh>(3);
            headerBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(cellBuilder => cellBuilder.AddContent(5, "Email")));
            headerBuilder.CloseComponent();
            // The third header cell is left empty so it lines up with the action-button column in
            // each row.
            headerBuilder.OpenComponent<MudTh>(6);
            headerBuilder.CloseComponent();
        }));
        // The fragment runs once per user, with context being that row's AppUser. The full name is
        // the first and last name joined by a single space.
        builder.AddAttribute(16, "RowTemplate", (RenderFragment<AppUser>)(context => rowBuilder =>
        {
            rowBuilder.OpenComponent<MudTd>(0);
            rowBuilder.AddAttribute(1, "DataLabel", "Full Name");
            rowBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(cellBuilder =>
            {
                cellBuilder.AddContent(3, context.FirstName);
                cellBuilder.AddContent(4, " ");
                cellBuilder.AddContent(5, context.LastName);
            }));
            rowBuilder.CloseComponent();

            rowBuilder.OpenComponent<MudTd>(6);
            rowBuilder.AddAttribute(7, "DataLabel", "Email");
            rowBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(cellBuilder => cellBuilder.AddContent(9, context.Email)));
            rowBuilder.CloseComponent();

            rowBuilder.OpenComponent<MudTd>(10);
            rowBuilder.AddAttribute(11, "Class", "text-end");
            rowBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(cellBuilder =>
            {
                // These buttons navigate through Href alone and have no click handler. Each link
                // embeds the row's user Id in the target path.
                AddLinkButton(cellBuilder, 13, RolesIcon, Color.Info, $"/users/roles/{context.Id}");
                AddLinkButton(cellBuilder, 14, GroupsIcon, Color.Info, $"/users/groups/{context.Id}");
                AddLinkButton(cellBuilder, 15, EditIcon, Color.Primary, $"/users/edit/{context.Id}");
                AddLinkButton(cellBuilder, 16, PasswordIcon, Color.Warning, $"/users/change-password/{context.Id}");

                cellBuilder.OpenComponent<MudIconButton>(17);
                cellBuilder.AddAttribute(18, "Icon", DeleteIcon);
                cellBuilder.AddAttribute(19, "Color", Color.Error);
                cellBuilder.AddAttribute(20, "Variant", Variant.Filled);
                cellBuilder.AddAttribute(21, "Size", Size.Medium);
                // The lambda captures this row's context, so each delete button passes its own
                // user's Id to DeleteRecord.
                cellBuilder.AddAttribute(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRecord(context.Id)));
                cellBuilder.CloseComponent();
            }));
            rowBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wrapping each button in a region gives it a private sequence space starting at 0. Four calls
    /// from one cell can then reuse sequences 0–6 without clashing, because only the region's own
    /// sequence (13–16) has to be unique in the caller.
    /// </summary>
    private static void AddLinkButton(RenderTreeBuilder builder, int sequence, string icon, Color color, string link)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudIconButton>(0);
        builder.AddAttribute(1, "Icon", icon);
        builder.AddAttribute(2, "Color", color);
        builder.AddAttribute(3, "Variant", Variant.Filled);
        builder.AddAttribute(4, "Size", Size.Medium);
        builder.AddAttribute(5, "Class", "me-2");
        builder.AddAttribute(6, "Href", link);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        if (!_isAuthenticated)
        {
            return;
        }
        
        await LoadData(onInit: true);
    }
    
    /// <summary>
    /// When LoadingStart returns true, the load is skipped. onInit is forwarded on the first load.
    /// DeleteRecord sets skipLoadingValidation because its own LoadingStart is still open when it
    /// reloads.
    /// </summary>
    private async Task LoadData(bool skipLoadingValidation = false, bool onInit = false)
    {
        if (this.LoadingStart(skipLoadingValidation, onInit))
        {
            return;
        }
        
        // The endpoint's sequence is materialised into a new list that replaces `_items`.
        _items = (await _accountEndpoint.GetUsers()).ToList();
        
        LoadingEnd();
    }
    
    private async Task DeleteRecord(Guid userId)
    {
        // When LoadingStart returns true, the click is ignored. Otherwise the loading state
        // started here is ended by LoadData in the finally block.
        if (this.LoadingStart())
        {
            return;
        }
        
        try
        {
            // An empty Id skips the dialog and the delete, but still reaches the reload in the
            // finally block.
            if (userId != Guid.Empty)
            {
                var parameters = new DialogParameters
                {
                    { "Message", "Are you sure you want to delete selected user?" },
                    { "ConfirmLabel", "Delete"},
                    { "Color", Color.Error},
                };
                // The confirmation dialog is shown with the Error color and a "Delete" label. A
                // cancel result returns before any server call.
                var dialog = _dialogService.Show<MudConfirmActionDialog>("Confirm user delete", parameters);
                var result = await dialog.Result;
                if (result.Canceled)
                {
                    return;
                }
                
                // The user is fetched again just before deleting. If the endpoint returns null,
                // the delete call is skipped and only the reload runs.
                var item = await _accountEndpoint.GetUserById(userId);
                if (item == null)
                {
                  return;
                }
                
                await _accountEndpoint.DeleteUser(userId);
            }
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
        }
        finally
        {
            // This runs on every path: cancel, missing user, success or exception. The list always
            // reflects the server afterwards, and LoadData's LoadingEnd closes the loading state
            // opened at the start of DeleteRecord.
            await LoadData(skipLoadingValidation: true);
        }
    }
}
