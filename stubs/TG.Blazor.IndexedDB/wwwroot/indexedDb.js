// Stand-in for the TG.Blazor.IndexedDB package's script: one database per name, an object store per
// store name keyed by "id", and one transaction per call.
window.indexedDbStub = (() => {
    const databases = {};

    const open = (dbName, storeNames) => databases[dbName] ??= new Promise((resolve, reject) => {
        const request = indexedDB.open(dbName, 1);
        request.onupgradeneeded = () => storeNames
            .filter(name => !request.result.objectStoreNames.contains(name))
            .forEach(name => request.result.createObjectStore(name, { keyPath: 'id' }));
        request.onsuccess = () => resolve(request.result);
        request.onerror = () => reject(request.error);
    });

    const run = (mode, action) => async (dbName, storeNames, storeName, argument) => {
        const db = await open(dbName, storeNames);
        return new Promise((resolve, reject) => {
            const request = action(db.transaction(storeName, mode).objectStore(storeName), argument);
            request.onsuccess = () => resolve(request.result ?? null);
            request.onerror = () => reject(request.error);
        });
    };

    return {
        getRecordById: run('readonly', (store, id) => store.get(id)),
        getRecords: run('readonly', store => store.getAll()),
        putRecord: run('readwrite', (store, data) => store.put(data)),
        deleteRecord: run('readwrite', (store, id) => store.delete(id)),
        clearStore: run('readwrite', store => store.clear())
    };
})();
