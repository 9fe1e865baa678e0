/*
 * Manages groups against the server while keeping a copy of the user's own groups in the local
 * IndexedDB store named by GroupsStoreName. Writes go to the server first and are mirrored locally
 * only after the server accepts them. OfflineException and user errors from ApiPost are not caught
 * here, so they reach the caller. Reads call SyncDataIfRequired first, prefer the local store and
 * fall back to the server, while membership lists always come from the server. Changing a group's
 * key is a round trip: the server returns the group's items, they go through ChangeItemsKey, they
 * are posted back, and then cached keys are cleared and data resynced.
 */
namespace Brivinix.PasswordManager.Client.Endpoints;

using System.Net.Http.Json;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Shared.Models;
using global::TG.Blazor.IndexedDB;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;

public class GroupsEndpoint : AppEndpointBase
{
    public GroupsEndpoint(IAppSession appSession, AppSettings appSettings, IndexedDBManager indexedDbManager,
        IHttpClientFactory httpClientFactory, AuthenticationStateProvider authStateProvider, IJSRuntime jsRuntime) :
        base(appSession, appSettings, indexedDbManager, httpClientFactory, authStateProvider, jsRuntime)
    { }

    public async Task<IEnumerable<AppGroup>?> Get(bool forAdmin = false)
    {
        await SyncDataIfRequired();
        List<AppGroup>? res;
        try
        {
            // Local groups come back sorted by name, and a failed read is logged and treated like
            // an empty store, so the server is asked instead.
            res = (await _indexedDbManager.GetRecords<AppGroup>(GroupsStoreName))?.OrderBy(g => g.Name).ToList();
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
            res = null;
        }
        // An empty local store counts as a miss, so a server fetch follows rather than returning
        // an empty list. The local store holds only the user's own groups, so the admin list
        // always comes from the server.
        if (res is { Count: > 0 } && !forAdmin)
        {
            return res;
        }
        var localRes = res;
        // When forAdmin is set, the a=true query is added to request the admin list.
        res = await ApiGet<List<AppGroup>>(forAdmin ? "Groups/Get?a=true" : "Groups/Get");
        // A null server result becomes the local list, or an empty one, so callers never have to
        // handle null. The admin list is not cached, so it never reaches the user's own list.
        if (res == null || forAdmin) return res ?? localRes ?? new List<AppGroup>();
        try
        {
            // Each fetched group is written locally in parallel through AddGroupToLocalDb, and if
            // any write fails the error is logged and the server list is still returned.
            await Task.WhenAll(res.Select(AddGroupToLocalDb));
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
        }
        return res;
    }
    
    public async Task<AppGroup?> GetById(Guid recordId)
    {
        await SyncDataIfRequired();
        return await GetGroupById(recordId);
    }

    public async Task<bool> InsertGroup(AppGroup? record)
    {
        // Requires a non-empty group id and a signed-in account, and otherwise throws
        // ArgumentException before any request is made.
        if (record == null || record.Id == Guid.Empty || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid group");
        }
        // The timestamp is set before posting, so the server and the local copy carry the same
        // value.
        record.LastModified = DateTime.UtcNow;
        if (!await ApiPost("Groups/Insert", record))
        {
            // A rejected insert leaves the local store untouched.
            return false;
        }
        try
        {
            await _indexedDbManager.AddRecord(new StoreRecord<AppGroup>
            {
                Storename = GroupsStoreName,
                Data = record
            });
            return true;
        }
        catch (Exception e)
        {
            // At this point the server already holds the group, so false only means that the local
            // copy was not written.
            _appSession.ConsoleLog(e, true);
            return false;
        }
    }

    public async Task<bool> UpdateGroup(AppGroup? record)
    {
        if (record == null || record.Id == Guid.Empty || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid group");
        }
        record.LastModified = DateTime.UtcNow;
        if (!await ApiPost("Groups/Update", record))
        {
            return false;
        }
        try
        {
            // The posted group, including its new LastModified, is written over the local record.
            await _indexedDbManager.UpdateRecord(new StoreRecord<AppGroup>
            {
                Storename = GroupsStoreName,
                Data = record
            });
            return true;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            return false;
        }
    }

    public async Task<bool> ChangeKey(ChangeKeyInput data, string? currentEncryptionKey, string? newEncryptionKey)
    {
        if (data == null || data.Id == Guid.Empty ||
            string.IsNullOrEmpty(data.CurrentEncryptionHash) ||
            string.IsNullOrEmpty(data.NewEncryptionHash) ||
            _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid encryption key");
        }

        // The hashes are compared ignoring case, so the same key in different letter case counts
        // as unchanged and nothing is sent.
        if (data.CurrentEncryptionHash.Equals(data.NewEncryptionHash, StringComparison.InvariantCultureIgnoreCase))
        {
            // Nothing to change here
            return true;
        }
        var payload = new ChangeKeyRequest
        {
            Id = data.Id,
            NewEncryptionHash = data.NewEncryptionHash,
            CurrentEncryptionHash = data.CurrentEncryptionHash
        };
        // The server answers with the group's items, and null means the request failed.
        var items = await ApiPost<List<AppItem>, ChangeKeyRequest>("Groups/ChangeKey", payload);
        if (items == null)
        {
            return false;
        }
        // An empty group has nothing to process, so only the group list is refreshed.
        if (!items.Any())
        {
            await SyncGroups();
            return true;
        }
        payload.Items = items;
        // The items returned by the server travel in payload.Items to ChangeItemsKey along with
        // both keys, and a false result stops before anything is posted back.
        if (!await ChangeItemsKey(payload, currentEncryptionKey, newEncryptionKey))
        {
            return false;
        }
        if (!await ApiPost("Items/UpdateGroupPasswordsEncryption", payload))
        {
            return false;
        }
        // Cached keys for this group are cleared only after both posts succeed, so any earlier
        // failure leaves them as they were, and SyncData runs afterwards.
        _appSession.ClearEncryptionKeys(false, data.Id);
        await SyncData();
        return true;
    }
    
    public async Task<bool> DeleteGroup(Guid recordId)
    {
        if (_appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid account identifier");
        }
        if (recordId == Guid.Empty || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid item identifier");
        }
        // Deletion goes to the server first, and the local record is removed only after the server
        // accepts it.
        if (!await ApiPost("Groups/Delete", new RecordIdPayload { Id = recordId }))
        {
            return false;
        }
        try
        {
            await _indexedDbManager.DeleteRecord(GroupsStoreName, recordId);
            return true;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            return false;
        }
    }

    public async Task<IEnumerable<AppUserGroup>> GetUserGroups(Guid recordId)
    {
        await SyncDataIfRequired();
        // An empty id returns an empty list without a request, and a failed request also yields an
        // empty list.
        if (recordId == Guid.Empty)
        {
            return new List<AppUserGroup>();
        }
        return await ApiGet<List<AppUserGroup>>($"Groups/GetUserGroups?id={recordId}") ??
               new List<AppUserGroup>();
    }

    public async Task<IEnumerable<AppUserGroup>> GetGroupUsers(Guid recordId)
    {
        await SyncDataIfRequired();
        if (recordId == Guid.Empty)
        {
            return new List<AppUserGroup>();
        }
        return await ApiGet<List<AppUserGroup>>($"Groups/GetGroupUsers?id={recordId}") ??
               new List<AppUserGroup>();
    }

    /// <summary>
    /// This is a direct pass-through, so offline and user errors thrown by ApiPost reach the
    /// caller.
    /// </summary>
    public async Task<bool> AddUserGroup(AppUserGroup record)
    {
        return await ApiPost("Groups/AddUser", record);
    }

    public async Task<bool> RemoveUserGroup(AppUserGroup record)
    {
        return await ApiPost("Groups/RemoveUser", record);
    }
}
