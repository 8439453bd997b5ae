/*
 * Gives callers integer handles in place of database objects. OpenManaged opens or creates the
 * file and stores the database under a fresh handle. The other entry points look the handle up
 * under a lock and then work on the database outside it, and CloseManaged removes the handle
 * before disposing the database. An unknown handle makes every data method return false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DallaBex;

/// <summary>
/// Handle-based entry points over databases opened with <see cref="LorrovexDatabaseFactory"/>.
/// </summary>
public static class LorrovexNativeExports
{
    private static readonly Dictionary<nint, ILorrovexDatabase> Handles = new();
    /// <summary>
    /// Handles start at 1 and only grow, so 0 is never issued and the number of a closed handle is
    /// not handed out again.
    /// </summary>
    private static nint _next = 1;
    private static readonly Lock Gate = new();

    public static nint OpenManaged(string path)
    {
        // The database is opened before the lock is taken, so a slow open does not block other
        // lookups. If the open throws, no handle number is used up.
        ILorrovexDatabase db = LorrovexDatabaseFactory.OpenOrCreate(
            new LorrovexOpenOptions
            {
                DatabaseFilePath = path,
                CreateIfNotExists = true
            },
            null);

        using Lock.Scope scope = Gate.EnterScope();
        nint handle = _next++;
        Handles[handle] = db;
        return handle;
    }

    public static void CloseManaged(nint handle)
    {
        ILorrovexDatabase? db;
        using (Lock.Scope scope = Gate.EnterScope())
        {
            // Removing the entry under the lock means only one caller gets the database for a
            // given handle, so closing twice disposes it once. Dispose runs outside the lock.
            if (!Handles.Remove(handle, out db))
            {
                return;
            }
        }

        db.Dispose();
    }

    public static bool UpsertManaged(nint handle, string collection, string id, ReadOnlyMemory<byte> utf8)
    {
        if (!TryGet(handle, out ILorrovexDatabase? db) || db is null)
        {
            return false;
        }

        ILorrovexCollection coll = db.GetCollection(collection);
        // Existing ids are replaced and new ones inserted. The method returns true whenever the
        // handle resolves, and exceptions from the collection propagate.
        if (coll.Exists(id))
        {
            coll.ReplaceUtf8(id, utf8);
        }
        else
        {
            coll.InsertUtf8(id, utf8);
        }

        return true;
    }

    public static bool TryGetManaged(nint handle, string collection, string id, out ReadOnlyMemory<byte> utf8)
    {
        utf8 = ReadOnlyMemory<byte>.Empty;
        if (!TryGet(handle, out ILorrovexDatabase? db) || db is null)
        {
            return false;
        }

        return db.GetCollection(collection).TryGetUtf8ById(id, out utf8);
    }

    public static bool DeleteManaged(nint handle, string collection, string id)
    {
        if (!TryGet(handle, out ILorrovexDatabase? db) || db is null)
        {
            return false;
        }

        ILorrovexCollection coll = db.GetCollection(collection);
        // A missing document returns false without calling Delete. False therefore means either an
        // unknown handle or no such document.
        if (!coll.Exists(id))
        {
            return false;
        }

        coll.Delete(id);
        return true;
    }

    public static bool ExistsManaged(nint handle, string collection, string id)
    {
        if (!TryGet(handle, out ILorrovexDatabase? db) || db is null)
        {
            return false;
        }

        return db.GetCollection(collection).Exists(id);
    }

    private static bool TryGet(nint handle, out ILorrovexDatabase? db)
    {
        using Lock.Scope scope = Gate.EnterScope();
        return Handles.TryGetValue(handle, out db);
    }
}
