/*
 * Stand-in for the FileGDB.Core library, which no package registry serves: a catalog entry, a
 * field descriptor, and the geometry and field type codes of the .gdbtable format.
 */
using System;
using System.IO;

namespace FileGDB.Core;

public sealed class CatalogEntry
{
    private readonly string _folder;

    internal CatalogEntry(string folder, int id, string name)
    {
        _folder = folder;
        ID = id;
        Name = name;
    }

    public int ID { get; }

    /// <summary>The GDB_Items path without its leading backslash, else the catalog name.</summary>
    public string Name { get; }

    public bool IsSystemTable() => Name.StartsWith("GDB_", StringComparison.Ordinal);

    /// <summary>False for entries such as GDB_ReplicaLog, which the catalog lists without files.</summary>
    public bool TableExists() => File.Exists(FileGDB.TablePath(_folder, ID));
}

public sealed class Field
{
    public string Name { get; init; } = "";
    public string Alias { get; init; } = "";
    public FieldType Type { get; init; }
    public bool Nullable { get; init; }
    /// <summary>Raster fields only: 0 external, 1 managed, 2 inline; tells how a row stores the value.</summary>
    internal byte RasterType { get; init; }
}

public enum GeometryType
{
    None = 0,
    Point = 1,
    Multipoint = 2,
    Polyline = 3,
    Polygon = 4
}

public enum FieldType
{
    Int16 = 0,
    Int32 = 1,
    Float32 = 2,
    Float64 = 3,
    String = 4,
    DateTime = 5,
    ObjectID = 6,
    Geometry = 7,
    Binary = 8,
    Raster = 9,
    GUID = 10,
    GlobalID = 11,
    XML = 12,
    Int64 = 13,
    DateOnly = 14,
    TimeOnly = 15,
    DateTimeWithOffset = 16
}
