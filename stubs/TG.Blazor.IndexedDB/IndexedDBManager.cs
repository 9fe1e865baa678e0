// Stand-in for the TG.Blazor.IndexedDB package (not served by any registry here): only the members
// the client calls, doing the work in the browser's IndexedDB through wwwroot/indexedDb.js.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace TG.Blazor.IndexedDB;

public class StoreRecord<T>
{
    public string Storename { get; set; } = string.Empty;

    public T? Data { get; set; }
}

/// <summary>
/// Each store keeps records keyed by their "id" property.
/// </summary>
public class IndexedDBManager
{
    private readonly IJSRuntime _jsRuntime;
    private readonly string _dbName;
    private readonly string[] _storeNames;

    public IndexedDBManager(IJSRuntime jsRuntime, string dbName, string[] storeNames)
    {
        _jsRuntime = jsRuntime;
        _dbName = dbName;
        _storeNames = storeNames;
    }

    public async Task<TResult?> GetRecordById<TInput, TResult>(string storeName, TInput id) =>
        await Invoke<TResult?>("getRecordById", storeName, id);

    public async Task<List<TResult>> GetRecords<TResult>(string storeName) =>
        await Invoke<List<TResult>>("getRecords", storeName);

    /// <summary>
    /// Writes the record, replacing one with the same id, as UpdateRecord does.
    /// </summary>
    public async Task AddRecord<T>(StoreRecord<T> record) => await Invoke<object?>("putRecord", record.Storename, record.Data);

    public async Task UpdateRecord<T>(StoreRecord<T> record) => await Invoke<object?>("putRecord", record.Storename, record.Data);

    public async Task DeleteRecord<TInput>(string storeName, TInput id) => await Invoke<object?>("deleteRecord", storeName, id);

    public async Task ClearStore(string storeName) => await Invoke<object?>("clearStore", storeName);

    private ValueTask<T> Invoke<T>(string function, string storeName, object? argument = null) =>
        _jsRuntime.InvokeAsync<T>("indexedDbStub." + function, _dbName, _storeNames, storeName, argument);
}

public static class IndexedDBServiceCollectionExtensions
{
    /// <summary>
    /// Registers the manager for one database that holds the named stores.
    /// </summary>
    public static IServiceCollection AddIndexedDB(this IServiceCollection services, string dbName, params string[] storeNames) =>
        services.AddScoped(provider => new IndexedDBManager(provider.GetRequiredService<IJSRuntime>(), dbName, storeNames));
}
