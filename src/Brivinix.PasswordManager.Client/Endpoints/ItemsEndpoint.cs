/*
 * Handles items offline-first around the local IndexedDB store named by ItemsStoreName. Reads come
 * only from that store and are filtered and sorted in memory, and the server is used just to fill
 * the store when it is empty or an item is missing. Insert, update and delete try the server and
 * then write locally anyway, recording in IsSynchronized whether the server took the change, so
 * outOfSyncOnly can list pending items. Deletion only sets Deleted on the local record, and every
 * read hides such records. Import alone goes to the server first, followed by SyncItems.
 */
namespace Brivinix.PasswordManager.Client.Endpoints;

using System.Net.Http.Json;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Shared.Models;
using global::TG.Blazor.IndexedDB;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using System.Diagnostics;

public class ItemsEndpoint : AppEndpointBase
{
    public ItemsEndpoint(IAppSession appSession, AppSettings appSettings, IndexedDBManager indexedDbManager,
        IHttpClientFactory httpClientFactory, AuthenticationStateProvider authStateProvider, IJSRuntime jsRuntime) :
        base(appSession, appSettings, indexedDbManager, httpClientFactory, authStateProvider, jsRuntime)
    { }

    public async Task<IEnumerable<AppItem>?> Get(string searchText = "", Guid? groupId = null, bool outOfSyncOnly = false)
    {  
        _appSession.ConsoleLog("ItemsEndpoint.Get:START");
        // Elapsed milliseconds are logged as seconds after dividing by 1000, so 1530 ms prints as
        // 1.53.
        Stopwatch sw = new Stopwatch();
        sw.Start();
        await SyncDataIfRequired();
        _appSession.ConsoleLog($"SyncDataIfRequired: {sw.ElapsedMilliseconds / 1000d}");
        List<AppItem>? res;
        try
        {
            IEnumerable<AppItem>? localItems = await _indexedDbManager.GetRecords<AppItem>(ItemsStoreName);
            
            _appSession.ConsoleLog($"IndexedDbManager.GetRecords:ALL: {sw.ElapsedMilliseconds / 1000d}");
            // A null result from the store triggers SyncItems and one more read, and if that read
            // is still null an empty list is returned.
            if (localItems == null)
            {
                await SyncItems();
                localItems = await _indexedDbManager.GetRecords<AppItem>(ItemsStoreName);
                _appSession.ConsoleLog($"IndexedDbManager.GetRecords:ALL:AfterSync: {sw.ElapsedMilliseconds / 1000d}");
            }

            if (localItems == null)
            {
                return new List<AppItem>();
            }
            // The filters are chained lazily and all run together when the sequence is sorted and
            // listed below.
            localItems = localItems.Where(i => !i.Deleted);
            if (!string.IsNullOrEmpty(searchText))
            {
                // The search matches case-insensitively in user name, label, address or
                // description, skipping a null address or description; for example, "mail" finds
                // the label "Gmail".
                localItems = localItems.Where(i => i.UserName.Contains(searchText, StringComparison.InvariantCultureIgnoreCase) ||
                                                   i.Label.Contains(searchText, StringComparison.InvariantCultureIgnoreCase) ||
                                                   (i.Address != null && i.Address.Contains(searchText, StringComparison.InvariantCultureIgnoreCase)) ||
                                                   (i.Description != null && i.Description.Contains(searchText, StringComparison.InvariantCultureIgnoreCase)));
                _appSession.ConsoleLog($"IndexedDbManager.GetRecords:searchText: {sw.ElapsedMilliseconds / 1000d}");
            }
            if (groupId != null)
            {
                // Guid.Empty selects ungrouped items, meaning those with a null GroupId, while any
                // other id matches only that group.
                localItems = localItems.Where(i => i.GroupId == (groupId != Guid.Empty ? groupId : null));
                _appSession.ConsoleLog($"IndexedDbManager.GetRecords:groupId: {sw.ElapsedMilliseconds / 1000d}");
            }
            if (outOfSyncOnly)
            {
                localItems = localItems.Where(i => !i.IsSynchronized);
                _appSession.ConsoleLog($"IndexedDbManager.GetRecords:outOfSyncOnly: {sw.ElapsedMilliseconds / 1000d}");
            }
            _appSession.ConsoleLog($"IndexedDbManager.GetRecords:FILTERED: {sw.ElapsedMilliseconds / 1000d}");
            // Items are sorted by label, then by address, falling back to the user name where
            // there is no address.
            res = localItems.OrderBy(i => i.Label).ThenBy(i => i.Address ?? i.UserName).ToList();
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
            res = null;
        }
        sw.Stop();
        _appSession.ConsoleLog($"ItemsEndpoint.Get:END: {sw.ElapsedMilliseconds / 1000d}");
        // An exception anywhere above is logged and yields an empty list, so callers get a list
        // rather than null.
        return res ?? new List<AppItem>();
    }

    public async Task<AppItem?> GetById(Guid recordId)
    {
        await SyncDataIfRequired();
        // The sync still runs for an empty id, which then returns null without any lookup.
        if (recordId == Guid.Empty)
        {
            return null;
        }
        AppItem? item;
        try
        {
            item = await _indexedDbManager.GetRecordById<Guid, AppItem>(ItemsStoreName, recordId);
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
            item = null;
        }
        // A deletion kept locally as a flagged record reads as missing, as in every list read.
        if (item != null)
        {
            return item.Deleted ? null : item;
        }
        // An item is fetched from the server only when it is absent locally. It is then cached,
        // and a failed cache write is logged while the item is still returned.
        item = await ApiGet<AppItem>($"Items/GetById?id={recordId}");
        if (item == null) return item;
        try
        {
            await _indexedDbManager.AddRecord(new StoreRecord<AppItem>()
            {
                Storename = ItemsStoreName,
                Data = item
            });
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
        }
        return item;
    }
    
    public async Task<bool> InsertItem(AppItem? record)
    {
        await SyncDataIfRequired();
        if (record == null || record.Id == Guid.Empty || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid item");
        }
        // A new item starts with a creation time and no LastModified.
        record.CreatedAt = DateTime.UtcNow;
        record.LastModified = null;
        // The Group object is reloaded through GetGroupById when it is missing or does not match
        // GroupId, so the stored item carries the matching group.
        if (record.GroupId != null && record.Group?.Id != record.GroupId)
        {
            record.Group = await GetGroupById(record.GroupId.Value);
        }
        bool apiResult;
        try
        {
            apiResult = await ApiPost("Items/Insert", record);
        }
        catch (OfflineException ex)
        {
            _appSession.ConsoleLog(ex, true);
            apiResult = false;
        }
        bool dbResult;
        try
        {
            // The flag is set before the local write, so the stored copy records whether the
            // server has the item.
            record.IsSynchronized = apiResult;
            await _indexedDbManager.AddRecord(new StoreRecord<AppItem>
            {
                Storename = ItemsStoreName,
                Data = record
            });
            dbResult = true;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            dbResult = false;
        }
        // Returns true when either copy was saved: an offline insert stored locally gives true
        // with IsSynchronized false, and false comes only when both fail.
        return dbResult || apiResult;
    }

    public async Task<bool> UpdateItem(AppItem? record)
    {
        await SyncDataIfRequired();
        if (record == null || record.Id == Guid.Empty || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid item");
        }
        // An update stamps LastModified instead of CreatedAt and otherwise follows InsertItem step
        // for step, using UpdateRecord locally.
        record.LastModified = DateTime.UtcNow;
        if (record.GroupId != null && record.Group?.Id != record.GroupId)
        {
            record.Group = await GetGroupById(record.GroupId.Value);
        }
        bool apiResult;
        try
        {
            apiResult = await ApiPost("Items/Update", record);
        }
        catch (OfflineException ex)
        {
            _appSession.ConsoleLog(ex, true);
            apiResult = false;
        }
        bool dbResult;
        try
        {
            record.IsSynchronized = apiResult;
            await _indexedDbManager.UpdateRecord(new StoreRecord<AppItem>
            {
                Storename = ItemsStoreName,
                Data = record
            });
            dbResult = true;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            dbResult = false;
        }
        return dbResult || apiResult;
    }
    
    public async Task<bool> DeleteItem(Guid recordId)
    {
        await SyncDataIfRequired();
        if (recordId == Guid.Empty || _appSession.CurrentAccountId == Guid.Empty)
        {
            throw new ArgumentException("Invalid item identifier");
        }
        bool apiResult;
        try
        {
            apiResult = await ApiPost("Items/MarkAsDeleted",
                new RecordIdPayload { Id = recordId });
        }
        catch (OfflineException ex)
        {
            _appSession.ConsoleLog(ex, true);
            apiResult = false;
        }
        bool dbResult;
        try
        {
            // The local record is flagged rather than removed. This keeps it visible to
            // outOfSyncOnly until it is synced, while Get and GetById hide it.
            var record = await _indexedDbManager.GetRecordById<Guid, AppItem>(ItemsStoreName, recordId);
            if (record != null)
            {
                record.Deleted = true;
                record.LastModified = DateTime.UtcNow;
                record.IsSynchronized = apiResult;
                await _indexedDbManager.UpdateRecord(new StoreRecord<AppItem>
                {
                    Storename = ItemsStoreName,
                    Data = record
                });
            }
            // A record that is absent from the local store still counts as a local success.
            dbResult = true;
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            dbResult = false;
        }
        return dbResult || apiResult;
    }
    
    public async Task<bool> ImportItems(List<AppItem>? records)
    {
        // An empty list is refused with ArgumentException before any request is made.
        if (!records.Any())
        {
            throw new ArgumentException("Invalid item list");
        }
        if (!await ApiPost("Items/Import", records))
        {
            return false;
        }
        // Imported items are not written locally here, and SyncItems runs only after the server
        // accepts the import.
        await SyncItems();
        return true;
    }
}
