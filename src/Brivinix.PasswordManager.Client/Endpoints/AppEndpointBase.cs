/*
 * Keeps a browser IndexedDB cache of groups and items in step with a server API, and re-encrypts
 * item passwords through JavaScript interop. Group lookups try the local store first and fall back
 * to the API, caching what comes back. Synchronization runs groups before items: local records
 * with no server record of the same Id are uploaded, then the local store is rewritten or updated
 * from the server's list. SyncDataIfRequired runs the same two passes only when the session's
 * interval and next-sync time allow, then records when it ran.
 */
using System.Security.Claims;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using TG.Blazor.IndexedDB;

namespace Brivinix.PasswordManager.Client.Endpoints;

/// <summary>
/// Adds the JavaScript runtime to the session, settings, storage, HTTP and authentication
/// dependencies passed to the base endpoint, whose storage manager, session logger and API helpers
/// every method here uses.
/// </summary>
public class AppEndpointBase : EndpointBase
{
    /// <summary>
    /// Every local read, write and clear in this class goes through these two names, so renaming
    /// one changes which IndexedDB store is used.
    /// </summary>
    protected const string GroupsStoreName = "Groups";
    protected const string ItemsStoreName = "Items";
    /// <summary>
    /// Used only by ChangeItemsKey, for the cryptoAesDecrypt and cryptoAesEncrypt interop calls.
    /// </summary>
    protected readonly IJSRuntime _jsRuntime;

    public AppEndpointBase(IAppSession appSession, AppSettings appSettings, IndexedDBManager indexedDbManager,
        IHttpClientFactory httpClientFactory, AuthenticationStateProvider authStateProvider,
        IJSRuntime jsRuntime) : base(appSession, appSettings, indexedDbManager, httpClientFactory, authStateProvider)
    {
        _jsRuntime = jsRuntime;
    }

    public async Task<AppGroup?> GetGroupById(Guid recordId)
    {
        // An empty Id returns null without touching storage or the network.
        if (recordId == Guid.Empty)
        {
            return null;
        }
        AppGroup? record;
        // A storage failure is logged and treated as a cache miss, so the API is still tried.
        try
        {
            record = await _indexedDbManager.GetRecordById<Guid, AppGroup>(GroupsStoreName, recordId);
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            record = null;
        }
        if (record != null)
        {
            return record;
        }
        record = await ApiGet<AppGroup>($"Groups/GetById?id={recordId}");
        // Nothing came back from the server, so there is nothing to cache.
        if (record == null) return record;
        try
        {
            // A failed cache write is only logged; the caller still gets the server record.
            await _indexedDbManager.AddRecord(new StoreRecord<AppGroup>
            {
                Storename = GroupsStoreName, Data = record
            });
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
        }

        return record;
    }
    
    /// <summary>
    /// Groups are synced before items, the same order SyncDataIfRequired uses.
    /// </summary>
    public async Task SyncData()
    {
        await SyncGroups();
        await SyncItems();
    }

    protected async Task SyncGroups()
    {
        var serverRecords = await ApiGet<List<AppGroup>>("Groups/Get");
        // Returning here leaves the local store untouched, so a failed fetch never reaches the
        // ClearStore below.
        if (serverRecords == null)
        {
            return;
        }
        List<AppGroup> localRecords;
        try
        {
            localRecords = await _indexedDbManager.GetRecords<AppGroup>(GroupsStoreName);
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            // A failed read counts as an empty store: nothing is uploaded, but the store is still
            // cleared and refilled from the server.
            localRecords = new List<AppGroup>();
        }

        var reSync = false;
        // Left join from local to server keeps only local groups with no server group of the same
        // Id. Example: local {A, B} and server {B, C} upload only A.
        foreach (var record in localRecords.GroupJoin(serverRecords, 
                     localRecord => localRecord.Id,
                     serverRecord => serverRecord.Id, 
                     (localRecord, joined) => new
                     {
                         localRecord, joined
                     })
                     .SelectMany(e => e.joined.DefaultIfEmpty(), (e, joinedRecord) => new
                     {
                         e, joinedRecord
                     })
                     .Where(e => e.joinedRecord == null)
                     .Select(e => e.e.localRecord))
        {
            // Set before the upload is tried, so the server list is fetched again even when every
            // insert failed.
            reSync = true;
            try
            {
                await ApiPost<AppGroup>("Groups/Insert", record);
            }
            catch (Exception e)
            {
                _appSession.ConsoleLog(e, true);
            }
        }

        if (reSync)
        {
            // The second fetch brings back groups the server accepted; if it fails, the store is
            // left as it was.
            serverRecords = await ApiGet<List<AppGroup>>("Groups/Get");
            if (serverRecords == null) return;
        }
        try
        {
            // The store is cleared before the server list is written, so any local group the
            // server did not accept is lost. The writes are awaited, so the store is filled when
            // the sync returns and their exceptions reach this catch.
            await _indexedDbManager.ClearStore(GroupsStoreName);
            await Task.WhenAll(serverRecords.Select(AddGroupToLocalDb));
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
        }
    }
    
    protected async Task SyncItems()
    {
        // No group or search text, so the full item list is requested.
        var serverRecords = await GetItemsFromApi();
        if (serverRecords == null)
        {
            return;
        }
        List<AppItem> localRecords;
        try
        {
            localRecords = await _indexedDbManager.GetRecords<AppItem>(ItemsStoreName);
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            // As with groups, a failed read means no uploads; the second pass then adds every
            // server item locally.
            localRecords = new List<AppItem>();
        }

        // Local items with no server record by Id are uploaded first. Those the server accepted
        // are then marked synchronized locally, but serverRecords is not fetched again, so the
        // second pass still sees them as missing and adds them to local storage from the server
        // list only if the server already had them.
        foreach (var record in localRecords.GroupJoin(serverRecords, 
                     localRecord => localRecord.Id,
                     serverRecord => serverRecord.Id, 
                     (localRecord, joined) => new
                     {
                         localRecord, joined
                     })
                     .SelectMany(e => e.joined.DefaultIfEmpty(), (e, joinedRecord) => new
                     {
                         e, joinedRecord
                     })
                     .Where(e => e.joinedRecord == null)
                     .Select(e => e.e.localRecord))
        {
            try
            {
                // An item with a blank hash gets one computed and saved before it is sent.
                var itemForUpload = await RefreshItemHash(record);
                // The server's answer is stored on the item and saved locally whether it accepted
                // or not.
                itemForUpload.IsSynchronized = await ApiPost<AppItem>("Items/Insert", itemForUpload);
                await _indexedDbManager.UpdateRecord(new StoreRecord<AppItem>
                {
                    Storename = ItemsStoreName, Data = itemForUpload
                });
            }
            catch (Exception e)
            {
                _appSession.ConsoleLog(e, true);
            }
        }
        // Items pulled or pushed here have the server record on the left, so a server row with no
        // local match has a null localRecord and is added locally. A hash mismatch (a missing
        // hash included) or two empty hashes also selects the pair, even when LastModified is
        // equal.
        foreach (var (serverRecord, localRecord) in serverRecords.GroupJoin(localRecords, 
                     serverRecord => serverRecord.Id,
                     localRecord => localRecord.Id, 
                     (serverRecord, joined) => new
                     {
                         serverRecord, joined
                     })
                     .SelectMany(e => e.joined.DefaultIfEmpty(), (e, joinedRecord) => new
                     {
                         e, joinedRecord
                     })
                     .Where(e => e.joinedRecord == null 
                                 || e.e.serverRecord.LastModified != e.joinedRecord.LastModified 
                                 || !string.Equals(e.e.serverRecord.Hash, e.joinedRecord.Hash, StringComparison.InvariantCultureIgnoreCase)
                                 || (string.IsNullOrEmpty(e.e.serverRecord.Hash) 
                                     && string.IsNullOrEmpty(e.joinedRecord.Hash)))
                     .Select(e => (e.e.serverRecord, e.joinedRecord)))
        {
            try
            {
                // Add a new item from server to local db
                if (localRecord == null)
                {
                    // Came from the server, so it counts as synchronized.
                    serverRecord.IsSynchronized = true;
                    await _indexedDbManager.AddRecord(new StoreRecord<AppItem>
                    {
                        Storename = ItemsStoreName, Data = serverRecord
                    });
                    continue;
                }
                // Only a strictly newer server timestamp wins. Example: equal LastModified but
                // different hashes fall through, so the local copy is sent to Items/Update.
                if (serverRecord.LastModified > localRecord.LastModified)
                {
                    serverRecord.IsSynchronized = true;
                    await _indexedDbManager.UpdateRecord(new StoreRecord<AppItem>
                    {
                        Storename = ItemsStoreName, Data = serverRecord
                    });
                    continue;
                }
                var itemForUpload = await RefreshItemHash(localRecord);
                // Upload local changes; the record stays out of sync if the server refuses them
                itemForUpload.IsSynchronized = await ApiPost<AppItem>("Items/Update", itemForUpload);
                // Update local db record
                await _indexedDbManager.UpdateRecord(new StoreRecord<AppItem>
                {
                    Storename = ItemsStoreName, Data = itemForUpload
                });
            }
            catch (Exception e)
            {
                _appSession.ConsoleLog(e, true);
            }
        }
    }

    protected async Task SyncDataIfRequired()
    {
        // A zero or negative interval turns auto sync off; otherwise nothing runs until
        // NextSyncDateTime has passed.
        if (_appSession.AutoSyncInterval <= 0 || _appSession.NextSyncDateTime > DateTime.UtcNow)
        {
            return;
        }
        await SyncGroups();
        await SyncItems();
        // Recorded only after both passes return.
        _appSession.LastAutoSync = DateTime.UtcNow;
    }

    /// <summary>
    /// Callers await the returned task, so they see when the write ends and whether it failed.
    /// </summary>
    protected async Task AddGroupToLocalDb(AppGroup record)
    {
        await _indexedDbManager.AddRecord(new StoreRecord<AppGroup>
        {
            Storename = GroupsStoreName, Data = record
        });
    }
    protected async void AddItemToLocalDb(AppItem record)
    {
        await _indexedDbManager.AddRecord(new StoreRecord<AppItem>
        {
            Storename = ItemsStoreName, Data = record
        });
    }

    /// <summary>
    /// The first parameter added starts with "?" and any later one with "&amp;". Example: a group
    /// Id plus search text "a b" gives Items/Get?gId={groupId}&amp;q=a%20b.
    /// </summary>
    protected async Task<List<AppItem>?> GetItemsFromApi(Guid? groupId = null, string searchText = "")
    {
        var queryParams = string.Empty;
        if (groupId != null)
        {
            queryParams += queryParams.Length > 0 ? $"&gId={groupId}" : $"?gId={groupId}";
        }

        if (!string.IsNullOrEmpty(searchText))
        {
            // EscapeDataString percent-encodes the text so characters such as & or spaces cannot
            // break the query.
            var escapedSearchText = Uri.EscapeDataString(searchText);
            queryParams += queryParams.Length > 0 ? $"&q={escapedSearchText}" : $"?q={escapedSearchText}";
        }

        return await ApiGet<List<AppItem>>("Items/Get" + queryParams);
    }
    
    /// <summary>
    /// Re-encrypts each item's password in place from the current key to the new one and stamps the
    /// new encryption hash. It returns false without changes when there are no items or either key
    /// is empty. On a failure midway, items already handled keep their new password and hash while
    /// the method returns false. Example: if the third item fails to decrypt, the first two are
    /// already re-encrypted.
    /// </summary>
    protected async Task<bool> ChangeItemsKey(ChangeKeyRequest payload, string? currentEncryptionKey, string newEncryptionKey)
    {
        if (!payload.Items.Any() || string.IsNullOrEmpty(currentEncryptionKey) || string.IsNullOrEmpty(newEncryptionKey))
        {
            return false;
        }

        try
        {
            foreach (var item in payload.Items)
            {
                var decryptedPass = await _jsRuntime.InvokeAsync<string?>("cryptoAesDecrypt", item.Password, currentEncryptionKey);
                // An empty or null result is treated as a failed decryption and stops the whole
                // loop.
                if (string.IsNullOrEmpty(decryptedPass))
                {
                    throw new Exception("Unable to decrypt password");
                }
                // A null result from JavaScript becomes empty so the check below catches it.
                item.Password = await _jsRuntime.InvokeAsync<string?>("cryptoAesEncrypt", decryptedPass, newEncryptionKey) ?? string.Empty;
                if (string.IsNullOrEmpty(item.Password))
                {
                    throw new Exception("Unable to encrypt password");
                }
                item.EncryptionHash = payload.NewEncryptionHash;
            }
            return true;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            return false;
        }
    }

    /// <summary>
    /// A hash is computed only when the current one is blank or whitespace; a non-blank hash is
    /// returned as is without being checked against the item's contents.
    /// </summary>
    private async Task<AppItem> RefreshItemHash(AppItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Hash))
        {
            return item;
        }
        item.UpdateHash();
        // The new hash is saved at once, so it persists even if the upload that follows fails.
        await _indexedDbManager.UpdateRecord(new StoreRecord<AppItem>
        {
            Storename = ItemsStoreName, Data = item
        });
        return item;
    }
}
