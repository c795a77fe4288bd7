using Lorvodor.Core.Analysis;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Lorvodor.Core.Storage;

/// <summary>
/// A2PF — on-disk format for a lap's telemetry frames.
///
/// Format: gzip( raw ), where raw =
///   "A2PF" | u16 version | u16 columnCount | u32 frameCount |
///   for each column: u8 type, u8 nullable, u16 nameLen, utf8 name; then pad8
///   then per column (in order), each padded to an 8-byte boundary:
///     StringDict: u16 dictSize, dictSize × (u16 len + utf8), pad, frameCount × i16 index, pad
///     otherwise:  [null bitset ⌈n/8⌉, pad]  frameCount × value
/// Value columns are smooth / highly repetitive, so the gzip layer still
/// compresses the blob sensibly.
///
/// Schema contract: FrameRecord's core properties map 1:1 to core columns; its
/// optional ExtraJson property set is encoded as ONE presence byte column plus
/// ONE column per scalar extra property. FloatList extras (suspension travel) are
/// variable-length: a fixed-width "#len" column plus per-element columns.
/// A new extra property of an unsupported kind throws at first use — extend
/// the codec rather than silently serializing JSON.
/// </summary>
public static class LapFrameCodec
{
    public const ushort FormatVersion = 1;

    private static readonly byte[] Magic = "A2PF"u8.ToArray();

    private static readonly JsonSerializerOptions ExtraJsonOptions = new(JsonSerializerDefaults.Web);

    internal enum ColumnType : byte
    {
        Float32 = 1,
        Float64 = 2,
        Int32 = 3,
        Int64 = 4,
        Int16 = 5,
        UInt8 = 6,
        StringDict = 7,
    }

    /// <summary>
    /// One core (non-extra) FrameRecord property: its wire column name, column type,
    /// nullability, value accessors. The wire column name is the camelCase
    /// property name, so this table fully describes FrameRecord's serialized fields.
    /// </summary>
    private sealed record CoreColumn(
        string Name,
        ColumnType Type,
        bool Nullable,
        Func<FrameRecord, object?> Get,
        Action<FrameRecord, object?> Set);

    private static readonly CoreColumn[] CoreColumns =
    [
        new("packetId",            ColumnType.Int32,   false, f => f.PacketId,            (f, v) => f.PacketId = (int)v!),
        new("timestampMs",         ColumnType.Int64,   false, f => f.TimestampMs,         (f, v) => f.TimestampMs = (long)v!),
        new("distanceMeters",      ColumnType.Float64, false, f => f.DistanceMeters,      (f, v) => f.DistanceMeters = (double)v!),
        new("posX",                ColumnType.Float32, false, f => f.PosX,                (f, v) => f.PosX = (float)v!),
        new("posY",                ColumnType.Float32, false, f => f.PosY,                (f, v) => f.PosY = (float)v!),
        new("posZ",                ColumnType.Float32, false, f => f.PosZ,                (f, v) => f.PosZ = (float)v!),
        new("speedKmh",            ColumnType.Float32, false, f => f.SpeedKmh,            (f, v) => f.SpeedKmh = (float)v!),
        new("rpm",                 ColumnType.Float32, false, f => f.Rpm,                 (f, v) => f.Rpm = (float)v!),
        new("throttle",            ColumnType.Float32, false, f => f.Throttle,            (f, v) => f.Throttle = (float)v!),
        new("brake",               ColumnType.Float32, false, f => f.Brake,               (f, v) => f.Brake = (float)v!),
        new("gear",                ColumnType.Int32,   false, f => f.Gear,                (f, v) => f.Gear = (int)v!),
        new("clutch",              ColumnType.Float32, false, f => f.Clutch,              (f, v) => f.Clutch = (float)v!),
        new("tyreTempFL",          ColumnType.Float32, false, f => f.TyreTempFL,          (f, v) => f.TyreTempFL = (float)v!),
        new("tyreTempFR",          ColumnType.Float32, false, f => f.TyreTempFR,          (f, v) => f.TyreTempFR = (float)v!),
        new("tyreTempRL",          ColumnType.Float32, false, f => f.TyreTempRL,          (f, v) => f.TyreTempRL = (float)v!),
        new("tyreTempRR",          ColumnType.Float32, false, f => f.TyreTempRR,          (f, v) => f.TyreTempRR = (float)v!),
        new("steeringAngleDeg",    ColumnType.Float32, true,  f => f.SteeringAngleDeg,    (f, v) => f.SteeringAngleDeg = (float?)v),
    ];

    private enum ExtraKind { Float, Int, Short, String, FloatList }

    /// <summary>One FrameExtraData property, located by reflection: camelCase JSON
    /// name, kind, property accessor. Properties are auto-discovered, so adding
    /// one is enough unless its type is unsupported (type initializer throws).</summary>
    private sealed record ExtraField(PropertyInfo Property, string JsonName, ExtraKind Kind);

    /// <summary>
    /// This runs in the type initializer. An unsupported property type therefore makes every use of
    /// LapFrameCodec throw TypeInitializationException, not just extras handling.
    /// </summary>
    private static readonly ExtraField[] ExtraFields = typeof(FrameExtraData)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Select(p =>
        {
            var kind = p.PropertyType switch
            {
                _ when p.PropertyType == typeof(float?) => ExtraKind.Float,
                _ when p.PropertyType == typeof(int?) => ExtraKind.Int,
                _ when p.PropertyType == typeof(short?) => ExtraKind.Short,
                _ when p.PropertyType == typeof(string) => ExtraKind.String,
                _ when p.PropertyType == typeof(IReadOnlyList<float>) => ExtraKind.FloatList,
                _ => throw new NotSupportedException(
                    $"{nameof(LapFrameCodec)} can't encode FrameExtraData.{p.Name} of type {p.PropertyType.Name}; add support for it."),
            };
            // Names use the same camelCase policy as the web JSON options, so column names match
            // ExtraJson keys.
            return new ExtraField(p, JsonNamingPolicy.CamelCase.ConvertName(p.Name), kind);
        })
        .ToArray();
    private static readonly FrameExtraData EmptyExtra = new();

    // ---------------- public API ----------------

    public static byte[] Encode(IReadOnlyList<FrameRecord> frames, CompressionLevel level = CompressionLevel.SmallestSize)
    {
        using var raw = new MemoryStream();
        WriteRaw(raw, BuildColumns(frames), frames.Count);
        using var comp = new MemoryStream();
        // leaveOpen keeps comp usable after the gzip stream is disposed. Disposal flushes the gzip
        // trailer, so ToArray must come after this block.
        using (var gz = new GZipStream(comp, level, leaveOpen: true))
        {
            // WriteRaw leaves the stream positioned at its end, so it must be rewound before
            // copying.
            raw.Position = 0;
            raw.CopyTo(gz);
        }
        return comp.ToArray();
    }

    public static List<FrameRecord> Decode(byte[] data, long lapId, long sessionId)
    {
        var (columns, frameCount) = ReadRaw(Decompress(data));
        // Duplicate column names would make ToDictionary throw ArgumentException.
        var byName = columns.ToDictionary(c => c.Name);
        var records = new List<FrameRecord>(frameCount);
        for (var i = 0; i < frameCount; i++)
        {
            var frame = new FrameRecord { LapId = lapId, SessionId = sessionId };
            foreach (var cc in CoreColumns)
            {
                // Every core column must be present, or the dictionary lookup throws
                // KeyNotFoundException. Validate checks this up front.
                cc.Set(frame, byName[cc.Name].Values[i]);
            }

            // Blobs without the presence column decode with no extras at all.
            if (byName.TryGetValue(ExtraPresentColumn, out var presence) && (byte)presence.Values[i]! == 1)
            {
                // Extras are re-serialized with the same web (camelCase) options used to parse
                // them on encode. ExtraJson text is therefore normalized rather than
                // byte-identical to the input.
                frame.ExtraJson = JsonSerializer.Serialize(ReadExtra(byName, i), ExtraJsonOptions);
            }
            records.Add(frame);
        }
        return records;
    }

    /// <summary>Throws <see cref="InvalidDataException"/> / <see cref="EndOfStreamException"/>
    /// if <paramref name="data"/> is not a complete, well-formed A2PF blob;
    /// returns the frame count. Cheap enough to run on save (bytes
    /// reconstructed from an existing codec write would decode fine, so a real
    /// round-trip check would prove nothing).
    /// </summary>
    public static int Validate(byte[] data)
    {
        List<Column> columns;
        int frameCount;
        try
        {
            (columns, frameCount) = ReadRaw(Decompress(data));
        }
        catch (EndOfStreamException e)
        {
            // Truncation surfaces as InvalidDataException, so callers only need to catch one type.
            // Other read failures propagate unchanged.
            throw new InvalidDataException("A2PF file is truncated.", e);
        }

        var names = columns.Select(c => c.Name).ToHashSet();
        // Only core columns are required. Extra columns may be absent in any blob.
        var missingCore = CoreColumns.FirstOrDefault(cc => !names.Contains(cc.Name));
        if (missingCore is not null)
        {
            throw new InvalidDataException($"A2PF file is missing column '{missingCore.Name}'.");
        }

        return frameCount;
    }

    /// <summary>Lean track-render projection: packet id + world position per frame, reading only
    /// those three columns (skips every other column's bytes).</summary>
    public static List<LapTrackPoint> DecodeTrackPoints(byte[] data)
    {
        var (columns, frameCount) = ReadRaw(
            Decompress(data),
            name => name == "packetId" || name == "posX" || name == "posZ");
        var byName = columns.ToDictionary(c => c.Name);
        var packetIds = byName["packetId"].Values;
        var posX = byName["posX"].Values;
        var posZ = byName["posZ"].Values;
        var points = new List<LapTrackPoint>(frameCount);
        for (var i = 0; i < frameCount; i++)
        {
            points.Add(new LapTrackPoint((int)packetIds[i]!, (float)posX[i]!, (float)posZ[i]!));
        }

        return points;
    }

    /// <summary>Single-extra projection: only the surface type extra, skipping
    /// every other column's bytes. Null entries mean "not recorded".</summary>
    public static List<string?> DecodeSurfaceTypes(byte[] data)
    {
        // The filter and the lookup both build "extra.surfaceType", the same name BuildColumns
        // gives a scalar extra. A blob with no such column yields one null per frame rather than
        // throwing.
        var (columns, frameCount) = ReadRaw(Decompress(data), n => n == ExtraPresentColumn + ".surfaceType");
        var column = columns.FirstOrDefault(c => c.Name == ExtraPresentColumn + ".surfaceType");
        return column is null
            ? Enumerable.Repeat<string?>(null, frameCount).ToList()
            : column.Values.Cast<string?>().ToList();
    }

    private static byte[] Decompress(byte[] data)
        => data.Length >= 2 && data[0] == 31 && data[1] == 139 ? Gunzip(data) : data;

    // ---------------- column building ----------------

    private sealed class Column(string name, ColumnType type, bool nullable, int frameCount)
    {
        public string Name { get; } = name;
        public ColumnType Type { get; } = type;
        public bool Nullable { get; } = nullable;
        public object?[] Values { get; } = new object?[frameCount];
    }

    private static List<Column> BuildColumns(IReadOnlyList<FrameRecord> frames)
    {
        var n = frames.Count;
        var columns = new List<Column>();

        foreach (var cc in CoreColumns)
        {
            var col = new Column(cc.Name, cc.Type, cc.Nullable, n);
            for (var i = 0; i < n; i++)
            {
                col.Values[i] = cc.Get(frames[i]);
            }
            columns.Add(col);
        }

        // extras: presence column + one column per scalar property
        var extras = frames.Select(f => f.ExtraJson is null ? null : JsonSerializer.Deserialize<FrameExtraData>(f.ExtraJson, ExtraJsonOptions)).ToArray();
        var presence = new Column(ExtraPresentColumn, ColumnType.UInt8, false, n);
        for (var i = 0; i < n; i++)
        {
            // 1 marks a frame whose ExtraJson was non-null. Decode re-creates ExtraJson only for
            // these frames, so a frame without extras decodes with ExtraJson left unset.
            presence.Values[i] = (byte)(extras[i] is null ? 0 : 1);
        }
        columns.Add(presence);

        foreach (var field in ExtraFields)
        {
            var colName = "extra." + field.JsonName;
            if (field.Kind == ExtraKind.FloatList)
            {
                // Flattened into a "#len" column plus per-element columns so the
                // generic scalar handling (nullable bitset + raw values) works
                // unchanged; the #len column keeps null-vs-empty distinct.
                var lists = extras.Select(x => (IReadOnlyList<float>?)field.Property.GetValue(x ?? EmptyExtra)).ToArray();
                var len = new Column(colName + "#len", ColumnType.UInt8, true, n);
                for (var i = 0; i < n; i++)
                {
                    // Null length means "extras present but list not set" or "no extras". A zero
                    // length is a present empty list, and that distinction is what #len preserves.
                    len.Values[i] = extras[i] is null || lists[i] is null ? null : (byte)lists[i]!.Count;
                }
                columns.Add(len);

                // One element column exists per index up to the longest list in the lap.
                // DefaultIfEmpty covers a lap with zero frames, for which no element columns are
                // written.
                var maxLen = lists.Select(l => l?.Count ?? 0).DefaultIfEmpty(0).Max();
                for (var k = 0; k < maxLen; k++)
                {
                    var elem = new Column($"{colName}[{k}]", ColumnType.Float32, true, n);
                    for (var i = 0; i < n; i++)
                    {
                        // Slots past a frame's own list length are null, so shorter lists only set
                        // bits for their real elements.
                        elem.Values[i] = extras[i] is not null && lists[i] is { } l && k < l.Count ? l[k] : null;
                    }
                    columns.Add(elem);
                }
            }
            else
            {
                var type = field.Kind switch
                {
                    ExtraKind.Float => ColumnType.Float32,
                    ExtraKind.Int => ColumnType.Int32,
                    ExtraKind.Short => ColumnType.Int16,
                    _ => ColumnType.StringDict,
                };
                var col = new Column(colName, type, true, n);
                for (var i = 0; i < n; i++)
                {
                    col.Values[i] = extras[i] is null ? null : field.Property.GetValue(extras[i]);
                }
                columns.Add(col);
            }
        }

        return columns;
    }

    /// <summary>Reconstructs one frame's extras from its column values: a
    /// FrameExtraData with only the recorded properties set (the rest stay null).</summary>
    private static FrameExtraData ReadExtra(IReadOnlyDictionary<string, Column> byName, int i)
    {
        var extra = new FrameExtraData();
        foreach (var field in ExtraFields)
        {
            var colName = "extra." + field.JsonName;
            if (field.Kind == ExtraKind.FloatList)
            {
                // A missing #len column or a null length leaves the list property null. The
                // element columns are then never touched.
                if (!byName.TryGetValue(colName + "#len", out var lenCol) || lenCol.Values[i] is not byte len)
                {
                    // Missing or null length: the property stays at its default.
                    continue;
                }
                var list = new float[len];
                for (var k = 0; k < len; k++)
                {
                    // Element columns up to len are expected to exist and be non-null for this
                    // frame, as BuildColumns writes them.
                    list[k] = (float)byName[$"{colName}[{k}]"].Values[i]!;
                }
                field.Property.SetValue(extra, list);
            }
            else if (byName.TryGetValue(colName, out var col))
            {
                // A missing column leaves the property null, so blobs written before a property
                // existed still decode.
                field.Property.SetValue(extra, col.Values[i]);
            }
        }

        return extra;
    }

    // ---------------- raw layer ----------------

    private const string ExtraPresentColumn = "extra";

    private static void WriteRaw(Stream stream, List<Column> columns, int frameCount)
    {
        using var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        w.Write(Magic);
        w.Write(FormatVersion);
        // A checked cast makes more than 65535 columns, or an over-long name or dictionary, throw
        // OverflowException instead of writing a corrupt header.
        w.Write(checked((ushort)columns.Count));
        w.Write(checked((uint)frameCount));

        foreach (var col in columns)
        {
            var name = Encoding.UTF8.GetBytes(col.Name);
            w.Write((byte)col.Type);
            w.Write((byte)(col.Nullable ? 1 : 0));
            w.Write(checked((ushort)name.Length));
            w.Write(name);
        }
        Pad8(w);

        foreach (var col in columns)
        {
            if (col.Type == ColumnType.StringDict)
            {
                // Nulls are excluded, so the dictionary holds only real strings, in order of first
                // appearance.
                var dict = col.Values.OfType<string>().Distinct().ToList();
                var index = dict.Select((s, k) => (s, k)).ToDictionary(e => e.s, e => (short)e.k);
                w.Write(checked((ushort)dict.Count));
                foreach (var s in dict)
                {
                    var b = Encoding.UTF8.GetBytes(s);
                    w.Write(checked((ushort)b.Length));
                    w.Write(b);
                }
                Pad8(w);
                foreach (var v in col.Values)
                {
                    // -1 marks a null or non-string entry. Indexes are a column's first-seen order
                    // of distinct strings, so the same string always maps to the same index within
                    // that column.
                    w.Write(v is string s ? index[s] : (short)-1);
                }
                Pad8(w);
                continue;
            }

            if (col.Nullable)
            {
                var bs = new byte[(frameCount + 7) / 8];
                for (var i = 0; i < frameCount; i++)
                {
                    if (col.Values[i] is not null)
                    {
                        // Bit i&7 of byte i>>3 is set for a present value, so 10 frames use 2
                        // bytes with bits 0–1 of the second byte covering frames 8–9.
                        bs[i >> 3] |= (byte)(1 << (i & 7));
                    }
                }
                w.Write(bs);
                Pad8(w);
            }

            foreach (var v in col.Values)
            {
                WriteValue(w, col.Type, v);
            }

            Pad8(w);
        }
    }

    private static void WriteValue(BinaryWriter w, ColumnType type, object? v)
    {
        switch (type)
        {
            case ColumnType.Float32:
                // Nulls still occupy a full-width zero slot, which keeps every value column
                // exactly frameCount × width bytes. SkipColumn depends on this.
                w.Write(v is null ? 0f : (float)v);
                break;
            case ColumnType.Float64:
                w.Write(v is null ? 0d : (double)v);
                break;
            case ColumnType.Int32:
                w.Write(v is null ? 0 : (int)v);
                break;
            case ColumnType.Int64:
                w.Write(v is null ? 0L : (long)v);
                break;
            case ColumnType.Int16:
                w.Write(v is null ? (short)0 : (short)v);
                break;
            case ColumnType.UInt8:
                w.Write(v is null ? (byte)0 : (byte)v);
                break;
            default:
                throw new InvalidOperationException($"Unexpected column type {type}.");
        }
    }

    /// <summary>Reads every column, or only those <paramref name="want"/>
    /// selects — unwanted columns are skipped by seeking, never
    /// materialized.</summary>
    private static (List<Column> Columns, int FrameCount) ReadRaw(byte[] raw, Func<string, bool>? want = null)
    {
        using var r = new BinaryReader(new MemoryStream(raw), Encoding.UTF8);
        var magic = r.ReadBytes(4);
        if (!magic.AsSpan().SequenceEqual(Magic))
        {
            throw new InvalidDataException("Not an A2PF frames file.");
        }
        var version = r.ReadUInt16();
        if (version != FormatVersion)
        {
            throw new InvalidDataException($"Unsupported A2PF version {version} (expected {FormatVersion}).");
        }
        var colCount = r.ReadUInt16();
        // The checked cast throws OverflowException for counts above int.MaxValue, before any
        // per-frame array is allocated.
        var frameCount = checked((int)r.ReadUInt32());
        // Every column stores at least one byte per frame, so the frame count
        // can never exceed what the remaining bytes are able to hold.
        if ((long)Math.Max((int)colCount, 1) * frameCount > r.BaseStream.Length - r.BaseStream.Position)
        {
            throw new InvalidDataException($"A2PF frame count {frameCount} exceeds the file's data.");
        }

        var all = new List<Column>(colCount);
        for (var i = 0; i < colCount; i++)
        {
            var type = (ColumnType)r.ReadByte();
            // Only bit 0 is significant, matching the 0/1 the writer stores.
            var nullable = (r.ReadByte() & 1) == 1;
            var name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
            all.Add(new Column(name, type, nullable, frameCount));
        }
        Skip8(r);

        var columns = new List<Column>(all.Count);
        foreach (var col in all)
        {
            // Filtered-out columns are still walked with the same cursor but
            // skipped by seeking, never materializing values — so byte
            // positions stay identical to a full read.
            if (want is not null && !want(col.Name))
            {
                SkipColumn(r, col, frameCount);
                continue;
            }
            columns.Add(col);
            if (col.Type == ColumnType.StringDict)
            {
                var dictSize = r.ReadUInt16();
                var dict = new string[dictSize];
                for (var k = 0; k < dictSize; k++)
                {
                    dict[k] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
                }
                Skip8(r);
                for (var i = 0; i < frameCount; i++)
                {
                    var idx = r.ReadInt16();
                    // A negative index is the writer's null marker, -1. Non-negative indexes point
                    // into the dictionary that precedes the index array.
                    col.Values[i] = idx < 0 ? null : dict[idx];
                }
                Skip8(r);
                continue;
            }

            byte[]? nullBits = null;
            if (col.Nullable)
            {
                nullBits = r.ReadBytes((frameCount + 7) / 8);
                Skip8(r);
            }
            for (var i = 0; i < frameCount; i++)
            {
                var v = ReadValue(r, col.Type);
                // Values are always read, even for null slots, because the writer emits a
                // placeholder zero for every frame. A clear bit in the bitset (bit i&7 of byte
                // i>>3) turns the slot into null.
                col.Values[i] = nullBits == null || (nullBits[i >> 3] & (1 << (i & 7))) != 0 ? v : null;
            }
            Skip8(r);
        }
        return (columns, frameCount);
    }

    private static void SkipColumn(BinaryReader r, Column c, int frameCount)
    {
        if (c.Type == ColumnType.StringDict)
        {
            var dictSize = r.ReadUInt16();
            for (var k = 0; k < dictSize; k++)
            {
                // Each dictionary entry is a u16 length followed by that many bytes, so only the
                // length is read and the bytes are seeked past.
                r.BaseStream.Seek(r.ReadUInt16(), SeekOrigin.Current);
            }
            Skip8(r);
            r.BaseStream.Seek(2L * frameCount, SeekOrigin.Current); // int16 indexes
            Skip8(r);
            return;
        }

        if (c.Nullable)
        {
            r.BaseStream.Seek((frameCount + 7) / 8, SeekOrigin.Current);
            Skip8(r);
        }
        var width = c.Type switch
        {
            ColumnType.Float32 or ColumnType.Int32 => 4,
            ColumnType.Float64 or ColumnType.Int64 => 8,
            ColumnType.Int16 => 2,
            ColumnType.UInt8 => 1,
            _ => throw new InvalidDataException($"Unknown A2PF column type {(byte)c.Type}."),
        };
        r.BaseStream.Seek((long)width * frameCount, SeekOrigin.Current);
        Skip8(r);
    }

    private static object? ReadValue(BinaryReader r, ColumnType type) => type switch
    {
        // Each value is boxed as its own column type, so the setters' (int)/(long) casts unbox it.
        ColumnType.Float32 => (object)r.ReadSingle(),
        ColumnType.Float64 => r.ReadDouble(),
        ColumnType.Int32 => r.ReadInt32(),
        ColumnType.Int64 => r.ReadInt64(),
        ColumnType.Int16 => r.ReadInt16(),
        ColumnType.UInt8 => r.ReadByte(),
        _ => throw new InvalidDataException($"Unknown A2PF column type {(byte)type}."),
    };

    private static void Pad8(BinaryWriter w)
    {
        // Pads with zeros to the next multiple of 8 measured from the stream start. For example,
        // position 13 gets 3 bytes and position 16 gets none. The raw stream always starts at 0
        // here, so offsets stay aligned.
        var pad = (8 - (w.BaseStream.Position % 8)) % 8;
        for (var i = 0; i < pad; i++)
        {
            w.Write((byte)0);
        }
    }

    private static void Skip8(BinaryReader r)
    {
        // Mirrors Pad8. Reader and writer positions both count from the start of the raw buffer,
        // so the skips match the written padding.
        var pad = (8 - (r.BaseStream.Position % 8)) % 8;
        r.BaseStream.Seek(pad, SeekOrigin.Current);
    }

    private static byte[] Gunzip(byte[] data)
    {
        using var src = new MemoryStream(data);
        using var gz = new GZipStream(src, CompressionMode.Decompress);
        using var dst = new MemoryStream();
        gz.CopyTo(dst);
        return dst.ToArray();
    }
}
