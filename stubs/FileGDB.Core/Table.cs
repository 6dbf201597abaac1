/*
 * Stand-in for the FileGDB.Core library, which no package registry serves: one .gdbtable file.
 * Opening reads the header and walks every field descriptor; rows are read only on request, through
 * the .gdbtablx offsets beside the file, and only their string values are decoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FileGDB.Core;

public sealed class Table : IDisposable
{
    private const uint Utf8Strings = 1 << 8;
    private const uint HasM = 1u << 30;
    private const uint HasZ = 1u << 31;

    private readonly string _path;
    private readonly BinaryReader _reader;
    private readonly bool _utf8;
    /// <summary>Each row starts with one null flag per nullable field (ObjectID aside), eight to a byte.</summary>
    private readonly int _nullFlagBytes;

    internal Table(string path)
    {
        _path = path;
        _reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        try
        {
            // Header: version 3 keeps the valid row count at 4, version 4 (64-bit ObjectIDs) at 16.
            int version = _reader.ReadInt32();
            int validRows = _reader.ReadInt32();
            _reader.BaseStream.Position = 16;
            long validRows64 = _reader.ReadInt64();
            RowCount = version == 4 ? validRows64 : validRows;
            _reader.BaseStream.Position = 32;
            // The field section sits at 40 in Esri's files and at 54 in GDAL's; skip its size and version.
            _reader.BaseStream.Position = _reader.ReadInt64() + 8;
            uint layerFlags = _reader.ReadUInt32();
            GeometryType = (GeometryType)(layerFlags & 0xFF);
            _utf8 = (layerFlags & Utf8Strings) != 0;

            int count = _reader.ReadUInt16();
            var fields = new List<Field>(count);
            for (int i = 0; i < count; i++)
            {
                fields.Add(ReadField(layerFlags));
            }
            Fields = fields;
            _nullFlagBytes = (fields.Count(f => f.Nullable && f.Type != FieldType.ObjectID) + 7) / 8;
        }
        catch
        {
            _reader.Dispose();
            throw;
        }
    }

    public GeometryType GeometryType { get; }

    /// <summary>In file order, ObjectID and Geometry fields included.</summary>
    public IReadOnlyList<Field> Fields { get; }

    /// <summary>The header's count of valid (not deleted) rows.</summary>
    public long RowCount { get; }

    public void Dispose() => _reader.Dispose();

    internal int IndexOf(string fieldName)
    {
        int index = Fields.ToList().FindIndex(f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : throw new InvalidDataException($"{Path.GetFileName(_path)}: no field {fieldName}");
    }

    /// <summary>
    /// Every present row in ObjectID order, with its string values by field index (null for NULLs
    /// and for fields of other types).
    /// </summary>
    internal IEnumerable<(long Oid, string?[] Values)> ReadRows()
    {
        using var tablx = new BinaryReader(new FileStream(Path.ChangeExtension(_path, ".gdbtablx"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        int version = tablx.ReadInt32();
        long pages = version == 4 ? tablx.ReadInt64() : tablx.ReadInt32();
        long slotCount = version == 4 ? 0 : tablx.ReadInt32();
        int offsetSize = tablx.ReadInt32();
        if (pages == 0)
        {
            yield break;
        }

        // The trailer after the offset pages tells, in a page bitmap, which pages of 1024 ObjectIDs
        // are present; without one, slot i holds ObjectID i + 1.
        tablx.BaseStream.Position = 16 + offsetSize * 1024L * pages;
        byte[]? bitmap = null;
        if (version == 4)
        {
            slotCount = tablx.ReadInt64();
            int sectionSize = tablx.ReadInt32();
            if (sectionSize != 0)
            {
                bitmap = sectionSize == 32842
                    ? tablx.ReadBytes(sectionSize)[22..32790]
                    : throw new InvalidDataException($"{Path.GetFileName(_path)}: unknown .gdbtablx page section");
            }
        }
        else
        {
            int bitmapWords = tablx.ReadInt32();
            tablx.BaseStream.Position += 12;
            if (bitmapWords != 0)
            {
                bitmap = tablx.ReadBytes(bitmapWords * 4);
            }
        }

        for (long oid = 1; oid <= slotCount; oid++)
        {
            long slot = oid - 1;
            if (bitmap is not null)
            {
                long page = slot / 1024;
                if ((bitmap[page >> 3] & (1 << (int)(page & 7))) == 0)
                {
                    continue;
                }
                long pagesBefore = 0;
                for (long p = 0; p < page; p++)
                {
                    pagesBefore += (bitmap[p >> 3] >> (int)(p & 7)) & 1;
                }
                slot = pagesBefore * 1024 + slot % 1024;
            }

            tablx.BaseStream.Position = 16 + slot * offsetSize;
            long offset = 0;
            for (int b = 0; b < offsetSize; b++)
            {
                offset |= (long)tablx.ReadByte() << (8 * b);
            }
            if (offset != 0)
            {
                yield return (oid, ReadRow(offset));
            }
        }
    }

    private Field ReadField(uint layerFlags)
    {
        string name = ReadName();
        string alias = ReadName();
        var type = (FieldType)_reader.ReadByte();
        byte flags;
        byte rasterType = 0;
        switch (type)
        {
            case FieldType.String:
                _reader.ReadInt32(); // maximum length
                flags = _reader.ReadByte();
                SkipDefault(flags, ReadVarUInt());
                break;
            case FieldType.ObjectID:
            case FieldType.Binary:
            case FieldType.XML:
            case FieldType.GUID:
            case FieldType.GlobalID:
                _reader.ReadByte();
                flags = _reader.ReadByte();
                break;
            case FieldType.Geometry:
                _reader.ReadByte();
                flags = _reader.ReadByte();
                SkipSpatialReference(true);
                // Extent: x and y always, z and m as the layer flags (not the field's) say.
                int extents = 4 + ((layerFlags & HasZ) != 0 ? 2 : 0) + ((layerFlags & HasM) != 0 ? 2 : 0);
                Skip(extents * 8 + 1);
                Skip(_reader.ReadInt32() * 8); // spatial grid sizes
                break;
            case FieldType.Raster:
                _reader.ReadByte();
                flags = _reader.ReadByte();
                Skip(_reader.ReadByte() * 2); // raster column name
                SkipSpatialReference(false);
                rasterType = _reader.ReadByte();
                break;
            default:
                // Numbers, dates and times: width, flags, default length.
                _reader.ReadByte();
                flags = _reader.ReadByte();
                SkipDefault(flags, _reader.ReadByte());
                break;
        }

        return new Field { Name = name, Alias = alias, Type = type, Nullable = (flags & 1) != 0, RasterType = rasterType };
    }

    /// <summary>
    /// WKT, then origins, scales and tolerances; a geometry field always has the latter, a raster
    /// field only where its flags are not 0.
    /// </summary>
    private void SkipSpatialReference(bool geometry)
    {
        Skip(_reader.ReadUInt16()); // WKT, UTF-16, length in bytes
        byte geometryFlags = _reader.ReadByte();
        if (geometry || geometryFlags != 0)
        {
            int m = (geometryFlags & 2) != 0 ? 3 : 0;
            int z = (geometryFlags & 4) != 0 ? 3 : 0;
            Skip((4 + m + z) * 8);
        }
    }

    private void SkipDefault(byte flags, long length)
    {
        if ((flags & 4) != 0)
        {
            Skip(length);
        }
    }

    private string?[] ReadRow(long offset)
    {
        _reader.BaseStream.Position = offset + 4; // after the blob's size
        var values = new string?[Fields.Count];
        byte[] nullFlags = _reader.ReadBytes(_nullFlagBytes);
        int nullable = 0;
        for (int i = 0; i < Fields.Count; i++)
        {
            Field field = Fields[i];
            if (field.Type == FieldType.ObjectID)
            {
                continue;
            }
            if (field.Nullable)
            {
                bool isNull = (nullFlags[nullable >> 3] & (1 << (nullable & 7))) != 0;
                nullable++;
                if (isNull)
                {
                    continue;
                }
            }

            int size = field.Type switch
            {
                FieldType.Int16 => 2,
                FieldType.Int32 or FieldType.Float32 => 4,
                FieldType.Float64 or FieldType.DateTime or FieldType.Int64 or FieldType.DateOnly or FieldType.TimeOnly => 8,
                FieldType.DateTimeWithOffset => 10,
                FieldType.GUID or FieldType.GlobalID => 16,
                FieldType.Raster when field.RasterType == 1 => 4,
                _ => -1
            };
            if (size >= 0)
            {
                Skip(size);
                continue;
            }

            // Strings, XML, binary, geometry and the other raster kinds: a length, then the bytes.
            byte[] bytes = _reader.ReadBytes((int)ReadVarUInt());
            if (field.Type == FieldType.String)
            {
                values[i] = (_utf8 ? Encoding.UTF8 : Encoding.Unicode).GetString(bytes);
            }
        }
        return values;
    }

    private string ReadName() => Encoding.Unicode.GetString(_reader.ReadBytes(_reader.ReadByte() * 2));

    private long ReadVarUInt()
    {
        long value = 0;
        for (int shift = 0; ; shift += 7)
        {
            byte b = _reader.ReadByte();
            value |= (long)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                return value;
            }
        }
    }

    private void Skip(long count) => _reader.BaseStream.Position += count;
}
