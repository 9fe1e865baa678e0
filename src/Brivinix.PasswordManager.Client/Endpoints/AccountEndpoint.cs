/*
 * Wraps the account and user API calls for the client: it reads roles, users and user roles,
 * inserts and updates users, changes passwords, deletes users and rotates a user's encryption key.
 * Requests go through the inherited ApiGet and ApiPost helpers. Insert, update, password change,
 * key change and delete first require a current account in the session. Key rotation is the
 * longest path: it fetches items from the server, re-encrypts them locally, posts them back, then
 * reloads the session user, clears cached keys and resyncs local data.
 */
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using TG.Blazor.IndexedDB;

namespace Brivinix.PasswordManager.Client.Endpoints;

public class AccountEndpoint : AppEndpointBase
{
    public AccountEndpoint(IAppSession appSession, AppSettings appSettings, IndexedDBManager indexedDbManager,
        IHttpClientFactory httpClientFactory, AuthenticationStateProvider authStateProvider, IJSRuntime jsRuntime)
        : base(appSession, appSettings, indexedDbManager, httpClientFactory, authStateProvider, jsRuntime)
    {
    }

    public async Task<IEnumerable<AppRole>> GetRoles()
    {
        // A null response becomes an empty list, so callers can enumerate the result without
        // checks.
        return await ApiGet<List<AppRole>>("Account/GetRoles") ?? [];
    }
    
    public async Task<IEnumerable<AppUser>> GetUsers()
    {
        return await ApiGet<List<AppUser>>("Users/Get") ?? [];
    }

    public async Task<AppUser?> GetUserById(Guid recordId)
    {
        // An empty id returns null without calling the API.
        if (recordId == Guid.Empty)
        {
            return null;
        }
        return await ApiGet<AppUser>($"Users/GetById?id={recordId}");
    }

    public async Task<bool> InsertUser(UserRequest record)
    {
        if (record == null || record.Id == Guid.Empty || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid user");
        }

        // The timestamp is written onto the caller's object before posting, so the passed request
        // itself changes.
        record.LastModified = DateTime.UtcNow;
        return await ApiPost<UserRequest>("Users/Insert", record);
    }

    public async Task<bool> UpdateUser(UserRequest record)
    {
        if (record == null || record.Id == Guid.Empty || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid user");
        }
        
        record.LastModified = DateTime.UtcNow;
        return await ApiPost<UserRequest>("Users/Update", record);
    }
    
    public async Task<bool> ChangeUserPassword(ChangePasswordRequest record)
    {
        // Because && binds tighter than ||, a null Id passes and only a non-null empty Id is
        // rejected.
        if (record == null || _appSession.CurrentAccountId == Guid.Empty || record.Id != null && record.Id == Guid.Empty)
        {
            throw new ArgumentException("Invalid user");
        }
        
        return await ApiPost<ChangePasswordRequest>("Users/ChangePassword", record);
    }
    
    public async Task<bool> ChangeKey(ChangeKeyInput data, string currentEncryptionKey, string newEncryptionKey)
    {
        if (data == null || data.Id == Guid.Empty || string.IsNullOrEmpty(data.CurrentEncryptionHash)
                         || string.IsNullOrEmpty(data.NewEncryptionHash) || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid encryption key");
        }

        // Hashes that are equal when case is ignored mean no key change, so the method returns
        // true without contacting the server.
        if (data.CurrentEncryptionHash.Equals(data.NewEncryptionHash, StringComparison.InvariantCultureIgnoreCase))
        {
            return true;
        }

        var payload = new ChangeKeyRequest
        {
            Id =  data.Id,
            NewEncryptionHash = data.NewEncryptionHash,
            CurrentEncryptionHash = data.CurrentEncryptionHash,
        };
        // The server returns the items that ChangeItemsKey later rewrites; a null result ends the
        // rotation with false.
        var items = await ApiPost<List<AppItem>, ChangeKeyRequest>("Users/ChangeKey", payload);
        if (items == null)
        {
            return false;
        }
        // With no items, only the session user is reloaded; cached keys are kept and no sync runs.
        if (!items.Any())
        {
            _appSession.CurrentUser = await GetCurrentUser();
            return true;
        }
        
        // Items are attached to the same payload, so ChangeItemsKey can rewrite them and the
        // updated list goes back in one request.
        payload.Items = items;
        var success = await ChangeItemsKey(payload, currentEncryptionKey, newEncryptionKey);
        if (!success)
        {
            return false;
        }
        success = await ApiPost<ChangeKeyRequest>("Items/UpdateUserPasswordsEncryption", payload);
        if (!success)
        {
            return false;
        }

        // Order matters here: the user is reloaded, cached encryption keys are cleared, then local
        // data is resynced, and any earlier failure returns false before these steps.
        _appSession.CurrentUser = await GetCurrentUser();
        _appSession.ClearEncryptionKeys(true);

        await SyncData();
        
        return true;
    }

    public async Task<bool> DeleteUser(Guid recordId)
    {
        if (_appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid account identifier");
        }
        // An empty record id is rejected before anything is posted.
        if (recordId == Guid.Empty || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid item identifier");
        }
        return await ApiPost<RecordIdPayload>("Users/Delete", new RecordIdPayload { Id = recordId });
    }

    public async Task<IEnumerable<AppUserRole>> GetUserRoles(Guid recordId)
    {
        if (recordId == Guid.Empty)
        {
            return [];
        }
        return await ApiGet<List<AppUserRole>>($"Users/GetRoles?id={recordId}") ?? [];
    }
    
    public async Task<bool> AddUserRole(AppUserRole record)
    {
        return await ApiPost<AppUserRole>("Users/AddRole", record);
    }
    
    public async Task<bool> RemoveUserRole(AppUserRole record)
    {
        return await ApiPost<AppUserRole>("Users/RemoveRole", record);
    }
}
