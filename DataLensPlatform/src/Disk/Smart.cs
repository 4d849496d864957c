using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DataLens.Platform.Disk;

/// <summary>
/// Normalized disk health data. <c>null</c> means the drive did not report that value
/// (many SATA drives omit what NVMe provides), in which case the corresponding
/// health signal is simply not contributed — rating must not be derived from absence.
/// </summary>
public sealed record SmartData
{
    public string Source { get; init; } = "";
    public double? PercentUsed { get; init; }          // 0–100+; NVMe may report more than 100
    public int? AvailableSparePercent { get; init; }
    public int? SpareThreshold { get; init; }
    public double? TemperatureC { get; init; }
    public long? PowerOnHours { get; init; }
    public long? PowerCycles { get; init; }
    public long? UnsafeShutdowns { get; init; }
    public long? MediaErrors { get; init; }
    public long? ErrorLogEntries { get; init; }
    public long? BytesRead { get; init; }
    public long? BytesWritten { get; init; }
    public int CriticalWarning { get; init; }
}

/// <summary>
/// Queries drive SMART data through direct PhysicalDrive IOCTLs. No driver install is
/// needed; ATA SMART attribute READ DATA may require admin, in which case wear attributes
/// are simply unavailable and rating degrades gracefully.
/// </summary>
public static class Smart
{
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    private const uint SMART_RCV_DRIVE_DATA = 0x7C088;
    private const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_RW = 0x00000003, OPEN_EXISTING = 3;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        nint sec, uint disp, uint flags, nint tmpl);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code,
        byte[] inBuf, int inSize, byte[] outBuf, int outSize, out int returned, nint ov);

    private static SafeFileHandle Open(int disk, bool write)
    {
        // Access 0 opens the drive for queries only, which usually succeeds without administrator
        // rights.
        return CreateFileW($@"\\.\PhysicalDrive{disk}",
            write ? GENERIC_READ | GENERIC_WRITE : 0, FILE_SHARE_RW, 0,
            OPEN_EXISTING, 0, 0);
    }

    /// <summary>Read SMART for a numbered physical drive; null if unavailable.</summary>
    public static SmartData? Read(int disk, string busType)
    {
        // Any bus type other than NVMe takes the ATA SMART path.
        bool nvme = busType.Equals("NVMe", StringComparison.OrdinalIgnoreCase);
        // A handle without access rights is tried first, then a read/write handle.
        foreach (bool write in new[] { false, true })
        {
            try
            {
                using var h = Open(disk, write);
                // An invalid handle skips to the read/write attempt instead of returning null.
                if (h.IsInvalid) continue;
                var d = nvme ? ReadNvme(h) : ReadAta(h);
                if (d is not null) return d;
            }
            catch { /* access denied or unsupported — try next approach */ }
        }
        return null;
    }

    // ---------------------------------------------------------------- NVMe --

    private static SmartData? ReadNvme(SafeFileHandle h)
    {
        // STORAGE_PROTOCOL_SPECIFIC_DATA + STORAGE_PROPERTY_QUERY (SMART/NVMe log page 0x02)
        var buf = new byte[560];
        var s = buf.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(s[0..], 50);                    // PropertyId: StorageDeviceProtocolSpecificProperty
        BinaryPrimitives.WriteUInt32LittleEndian(s[4..], 0);                     // Type: PropertyStandardQuery
        var q = s[8..];
        BinaryPrimitives.WriteUInt32LittleEndian(q[0..], 3);                     // ProtocolType: Nvme
        BinaryPrimitives.WriteUInt32LittleEndian(q[4..], 2);                     // DataType: log page
        BinaryPrimitives.WriteUInt32LittleEndian(q[8..], 2);                     // RequestValue: page id
        BinaryPrimitives.WriteUInt32LittleEndian(q[12..], 0);
        // The offset is relative to the protocol structure at byte 8, so 8 + 40 + 512 fills the
        // 560-byte buffer exactly.
        BinaryPrimitives.WriteUInt32LittleEndian(q[16..], 40);                   // ProtocolDataOffset → Data at +48
        BinaryPrimitives.WriteUInt32LittleEndian(q[20..], 512);                  // ProtocolDataLength
        if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, buf, buf.Length, buf, buf.Length, out _, 0))
            return null;
        // The driver overwrites the offset and length fields at bytes 24 and 28.
        var dataOffset = BinaryPrimitives.ReadUInt32LittleEndian(s[24..]);   // returned ProtocolDataOffset
        var dataLength = BinaryPrimitives.ReadUInt32LittleEndian(s[28..]);   // returned ProtocolDataLength
        // Parsing reads up to byte 184, so at least 192 bytes must be present and inside the
        // buffer.
        if (dataLength < 192 || 8 + dataOffset + 192 > buf.Length) return null;
        return ParseNvmeHealth(buf.AsSpan(8 + (int)dataOffset, (int)Math.Min(dataLength, 512u)));
    }

    /// <summary>
    /// Counters above long.MaxValue are clamped so they never turn negative.
    /// </summary>
    private static long U64(ReadOnlySpan<byte> l, int at) =>
        (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(l[at..]), (ulong)long.MaxValue);

    /// <summary>Parse a 512-byte NVMe SMART/Health log page.</summary>
    public static SmartData ParseNvmeHealth(ReadOnlySpan<byte> l)
    {
        // The log reports temperature in kelvin; 0 or implausible readings become null. For
        // example, 310 K gives 36.85 °C.
        int tempK = BinaryPrimitives.ReadUInt16LittleEndian(l[1..]);
        return new SmartData
        {
            Source = "NVMe health log",
            CriticalWarning = l[0],
            TemperatureC = tempK is > 0 and < 1000 ? tempK - 273.15 : null,
            AvailableSparePercent = l[3],
            SpareThreshold = l[4],
            PercentUsed = l[5],                  // may exceed 100
            BytesRead = U64(l, 32) * 512_000,    // Data Unit Read is in thousands of 512-byte units
            BytesWritten = U64(l, 48) * 512_000,
            PowerCycles = U64(l, 112),
            PowerOnHours = U64(l, 128),
            UnsafeShutdowns = U64(l, 144),
            MediaErrors = U64(l, 160),
            ErrorLogEntries = U64(l, 176)
        };
    }

    // ----------------------------------------------------------------- ATA --

    private static SmartData? ReadAta(SafeFileHandle h)
    {
        // SENDCMDINPARAMS { BufferSize=512, DRIVE_REGS{ READ ATTRIBUTES }, DriveNumber=0 }
        var inP = new byte[36];
        // BufferSize is one 512-byte attribute sector.
        BinaryPrimitives.WriteUInt32LittleEndian(inP.AsSpan(), 512);
        inP[4] = 0xD0; inP[5] = 0x01; inP[6] = 0x01; inP[7] = 0x4F; inP[8] = 0xC2; inP[9] = 0xA0; inP[10] = 0xB0;
        // A 16-byte output header precedes the sector, which is why parsing starts at 16.
        var result = new byte[16 + 512];
        if (!DeviceIoControl(h, SMART_RCV_DRIVE_DATA, inP, inP.Length, result, result.Length, out _, 0))
            return null;
        return ParseAtaAttributes(result.AsSpan(16, 512));
    }

    /// <summary>
    /// Parse the 512-byte SMART attribute sector. Attributes are 12-byte entries from
    /// offset 2: [id][flags x2][value][worst][raw x6(LE)]. Common IDs: 5 reallocated,
    /// 9 power-on hours, 12 power cycles, 177/231/233 life/wear, 194 temperature.
    /// </summary>
    public static SmartData? ParseAtaAttributes(ReadOnlySpan<byte> sector)
    {
        var attrs = new Dictionary<int, (int value, long raw)>();
        // 30 entries of 12 bytes after the 2-byte header end at byte 362, inside the sector.
        for (int i = 0; i < 30; i++)
        {
            int off = 2 + i * 12;
            int id = sector[off];
            // An id of 0 marks an empty slot.
            if (id == 0) continue;
            long raw = 0;
            // The raw field is six little-endian bytes, read from the most significant byte down.
            // For example, bytes 10 01 00 00 00 00 give 0x0110 = 272.
            for (int b = 5; b >= 0; b--) raw = (raw << 8) | sector[off + 5 + b];
            // A duplicate id overwrites the earlier entry.
            attrs[id] = (sector[off + 3], raw);   // normalized value is at offset 3
        }
        // An empty table returns null so that Read tries the next handle.
        if (attrs.Count == 0) return null;
        long? Raw(int id) => attrs.TryGetValue(id, out var v) ? v.raw : null;

        double? pct = null;
        // Wear attributes in order; the first with a valid normalized value wins
        foreach (int id in new[] { 177, 231, 233 })
            if (attrs.TryGetValue(id, out var v) && v.value is > 0 and <= 100)
            { pct = 100 - v.value; break; }

        return new SmartData
        {
            Source = "ATA SMART",
            PercentUsed = pct,
            PowerOnHours = Raw(9) is { } h ? h & 0xFFFFFFFF : null,
            PowerCycles = Raw(12),
            TemperatureC = Raw(194) is { } t ? t & 0xFF : null,
            BytesWritten = Raw(241) is { } lba ? lba * 512 : null,
            UnsafeShutdowns = Raw(174) ?? Raw(192),
            MediaErrors = (Raw(5) ?? 0) + (Raw(197) ?? 0) + (Raw(198) ?? 0)
        };
    }
}
