/*
 * Stand-in for the FileGDB.Core library, which no package registry serves: opens a File
 * Geodatabase folder by reading its catalog table a00000001.gdbtable whole, and names each entry
 * by its GDB_Items path, so that an item of feature dataset Transport is called "Transport\Roads".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FileGDB.Core;

public sealed class FileGDB : IDisposable
{
    private readonly string _folder;

    private FileGDB(string folder, List<CatalogEntry> catalog)
    {
        _folder = folder;
        Catalog = catalog;
    }

    /// <summary>The catalog's entries in catalog (ObjectID) order.</summary>
    public IReadOnlyList<CatalogEntry> Catalog { get; }

    /// <summary>Throws when the folder holds no catalog table, as a folder that is not a geodatabase.</summary>
    public static FileGDB Open(string path)
    {
        var rows = new List<(int Id, string Name)>();
        using (var catalog = new Table(TablePath(path, 1)))
        {
            int name = catalog.IndexOf("Name");
            foreach (var (oid, values) in catalog.ReadRows())
            {
                rows.Add(((int)oid, values[name] ?? ""));
            }
        }

        Dictionary<string, string> paths = ReadItemPaths(path, rows);
        var entries = rows
            .Select(r => new CatalogEntry(path, r.Id, paths.TryGetValue(r.Name, out string? p) ? p.Substring(1) : r.Name))
            .ToList();
        return new FileGDB(path, entries);
    }

    public Table OpenTable(int id) => new Table(TablePath(_folder, id));

    /// <summary>Nothing is held open: Open reads the catalog whole.</summary>
    public void Dispose()
    {
    }

    internal static string TablePath(string folder, int id) => Path.Combine(folder, $"a{id:x8}.gdbtable");

    /// <summary>
    /// Item name to its GDB_Items path ("\Transport\Roads", "\Wells"), names compared
    /// case-insensitively; empty where the geodatabase has no GDB_Items table (9.x).
    /// </summary>
    private static Dictionary<string, string> ReadItemPaths(string folder, List<(int Id, string Name)> rows)
    {
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var items = rows.Find(r => string.Equals(r.Name, "GDB_Items", StringComparison.OrdinalIgnoreCase));
        string file = TablePath(folder, items.Id);
        if (items.Name is null || !File.Exists(file))
        {
            return paths;
        }

        using var table = new Table(file);
        int name = table.IndexOf("Name");
        int path = table.IndexOf("Path");
        foreach (var (_, values) in table.ReadRows())
        {
            if (values[name] is { } n && values[path] is { } p && p.StartsWith('\\'))
            {
                paths.TryAdd(n, p);
            }
        }
        return paths;
    }
}
