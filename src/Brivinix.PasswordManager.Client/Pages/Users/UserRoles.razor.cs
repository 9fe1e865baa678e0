/*
 * Admin-only page that loads one user by route Id, all roles and that user's assigned roles, then
 * lets roles be assigned or removed. OnInitializedAsync fills _user, _items and _assignedItems;
 * AddRole and RemoveRole call the account endpoint and change _assignedItems only when the call
 * reports success. Failures from either handler are gathered in _errors, which each handler clears
 * first.
 */
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;

namespace Brivinix.PasswordManager.Client.Pages.Users;

[Authorize(Roles = "Admin")]
[Route("/users/roles/{Id:guid}")]
public partial class UserRoles : PageBase
{
    /// <summary>
    /// Where the page sends the browser when Id is empty or no user is found for it.
    /// </summary>
    private const string ParentRoute = "/users";

    [Parameter]
    public Guid Id { get; set; }

    [Inject]
    private AccountEndpoint _accountEndpoint { get; set; }

    [Inject]
    private IAppSession _appSession { get; set; }

    private AppUser _user { get; set; } = new AppUser();
    private List<AppRole> _items { get; set; } = new();
    /// <summary>
    /// Updated in place after each successful add or remove instead of being fetched again.
    /// </summary>
    private List<AppUserRole> _assignedItems { get; set; } = new();

    private readonly List<string> _errors = new();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // Returns before any endpoint call when the base page reports no authenticated user.
        if (!_isAuthenticated)
        {
            return;
        }

        if (Id == Guid.Empty)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }

        LoadingStart(false, true);
        var user = await _accountEndpoint.GetUserById(Id);
        if (user == null)
        {
            _navigationManager.NavigateTo(ParentRoute);
            return;
        }

        _user = user;
        // Roles are requested only after the user lookup succeeds, so a missing user causes no
        // role requests.
        _items = (await _accountEndpoint.GetRoles()).ToList();
        _assignedItems = (await _accountEndpoint.GetUserRoles(Id)).ToList();
        LoadingEnd(false);
    }

    private async Task AddRole(Guid roleId, string roleName)
    {
        // A true result from LoadingStart makes the handler return at once without calling the
        // endpoint.
        if (LoadingStart(false, false))
        {
            return;
        }
        _errors.Clear();
        try
        {
            var record = new AppUserRole
            {
                UserId = _user.Id,
                RoleId = roleId,
                RoleName = roleName
            };
            var added = await _accountEndpoint.AddUserRole(record);
            if (added)
            {
                // The same record sent to the endpoint is added, so the list reflects only
                // confirmed assignments.
                _assignedItems.Add(record);
            }
            else
            {
                _errors.Add("Unable to assign role!");
            }
        }
        catch (UserErrorException ue)
        {
            // A UserErrorException message is shown as is, while other exceptions are logged and
            // replaced by a generic message.
            _errors.Add(ue.Message);
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
            _errors.Add("Error assigning role!");
        }
        finally
        {
            LoadingEnd(false);
        }
    }

    private async Task RemoveRole(Guid roleId, string roleName)
    {
        if (LoadingStart(false, false))
        {
            return;
        }
        _errors.Clear();
        try
        {
            var added = await _accountEndpoint.RemoveUserRole(new AppUserRole
            {
                UserId = _user.Id,
                RoleId = roleId,
                RoleName = roleName
            });
            if (added)
            {
                // Matches on RoleId alone and removes only the first match; with no match the list
                // stays unchanged.
                var existing = _assignedItems.Find(r => r.RoleId == roleId);
                if (existing != null)
                {
                    _assignedItems.Remove(existing);
                }
            }
            else
            {
                _errors.Add("Unable to assign role!");
            }
        }
        catch (UserErrorException ue)
        {
            _errors.Add(ue.Message);
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
            _errors.Add("Error assigning role!");
        }
        finally
        {
            // In finally, so LoadingEnd also runs when the endpoint call throws.
            LoadingEnd(false);
        }
    }
}
