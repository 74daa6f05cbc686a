/*
 * Parses fixed-size NTFS file records from a byte buffer into NtfsRecord objects and keeps them in
 * a flat table indexed by record number. Parse checks the header and calls ApplyFixups, which
 * writes the saved sector tails back in place. It then walks the attributes up to the terminator,
 * collecting names, timestamps, attribute flags, sizes and the reparse tag. When mappings is set,
 * it also decodes run lists through DecodeRuns and keeps the raw attribute list.
 * AttributeReferences reads that list, Merge folds another record's fields into a record, and
 * NtfsRecordTable stores records by the low 48 bits of their reference.
 */
using System.Buffers.Binary;
using System.Text;

namespace Delve.Core;

/// <summary>
/// Holds a record's names, keeping the first one inline and allocating the list only when a second
/// name arrives, so a record with one name needs no list. A copy of this struct shares the same
/// additional list, because List is a reference type.
/// </summary>
internal struct NtfsNames : IEnumerable<NtfsName>
{
    NtfsName first;
    List<NtfsName>? additional;
    /// <summary>
    /// Emptiness is judged by first.Name, so adding a name whose Name is null to an empty set
    /// leaves Count at 0.
    /// </summary>
    public readonly int Count => first.Name is null ? 0 : 1 + (additional?.Count ?? 0);

    public NtfsName this[int index]
    {
        readonly get => index == 0 && Count > 0 ? first : additional![index - 1];
        set
        {
            if (index == 0 && Count > 0)
                first = value;
            else
                additional![index - 1] = value;
        }
    }

    /// <summary>
    /// Only the first name added to an empty set goes into the inline slot. Each later name is
    /// appended to the list, which is created on first use.
    /// </summary>
    public void Add(NtfsName name)
    {
        if (Count == 0)
            first = name;
        else
            (additional ??= []).Add(name);
    }

    public void AddRange(IEnumerable<NtfsName> names)
    {
        foreach (var name in names)
            Add(name);
    }

    public void Clear()
    {
        first = default;
        additional = null;
    }

    public readonly Enumerator GetEnumerator() => new(this);
    readonly IEnumerator<NtfsName> IEnumerable<NtfsName>.GetEnumerator() => GetEnumerator();
    readonly System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Keeps its own copy of the struct taken at creation. Index starts at -1 so the first MoveNext
    /// lands on index 0, which the indexer reads from the inline slot.
    /// </summary>
    public struct Enumerator(NtfsNames names) : IEnumerator<NtfsName>
    {
        readonly NtfsNames names = names;
        int index = -1;
        public readonly NtfsName Current => names[index];
        readonly object System.Collections.IEnumerator.Current => Current;
        public bool MoveNext() => ++index < names.Count;
        public void Reset() => index = -1;
        public readonly void Dispose()
        {
        }
    }
}

/// <summary>
/// Reference carries the sequence number in its top 16 bits and the record number in its low 48
/// bits. Logical and Allocated hold sizes in bytes.
/// </summary>
internal sealed class NtfsRecord
{
    public required ulong Reference;
    public ulong BaseReference;
    public ushort Links;
    public bool Directory;
    public bool HasStandard;
    public bool HasData;
    public bool PhysicalAllocationKnown;
    public bool ResidentData;
    public byte Visit;
    public FileAttributes Attributes;
    public DateTimeOffset? Modified;
    public long Logical;
    public long Allocated;
    public uint? ReparseTag;
    public NtfsNames Names;
    public List<NtfsExtent>? DataRuns;
    public List<NtfsExtent>? ListRuns;
    public byte[]? AttributeList;
    public long ListLength;

    /// <summary>
    /// Standard information and the data-stream sizes may arrive from only one of the two records;
    /// a second copy throws. The reparse tag is taken only if none is set yet, and names and data
    /// runs are appended. ListRuns, AttributeList and ListLength are not merged.
    /// </summary>
    public void Merge(NtfsRecord extension)
    {
        Names.AddRange(extension.Names);
        if (extension.HasStandard)
        {
            if (HasStandard)
                throw new InvalidDataException("Duplicate NTFS standard information.");
            HasStandard = true;
            Attributes = extension.Attributes;
            Modified = extension.Modified;
        }
        if (extension.HasData)
        {
            if (HasData)
                throw new InvalidDataException("Duplicate NTFS default data stream.");
            HasData = true;
            Logical = extension.Logical;
            Allocated = extension.Allocated;
            PhysicalAllocationKnown = extension.PhysicalAllocationKnown;
            ResidentData = extension.ResidentData;
        }
        ReparseTag ??= extension.ReparseTag;
        if (extension.DataRuns is { Count: > 0 } runs)
            (DataRuns ??= []).AddRange(runs);
    }
}

internal static class NtfsRecordParser
{
    internal static ushort U16(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);
    internal static uint U32(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);
    internal static ulong U64(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(bytes[offset..]);
    internal static long I64(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadInt64LittleEndian(bytes[offset..]);

    /// <summary>
    /// Returns null for an all-zero buffer or when bit 0x0001 of the flags word at offset 22 is
    /// clear, and throws InvalidDataException on any malformed structure. The buffer is modified in
    /// place by the fixups.
    /// </summary>
    internal static NtfsRecord? Parse(
        Span<byte> bytes,
        ulong number,
        int sectorSize,
        bool mappings = false,
        bool kernelRecord = false)
    {
        if (bytes.Length < 48)
            throw new InvalidDataException("Short NTFS record.");
        // A wrong signature is tolerated only when every byte is zero, so blank records are
        // skipped rather than reported.
        if (U32(bytes, 0) != 0x454C4946)
        {
            if (bytes.IndexOfAnyExcept((byte)0) < 0)
                return null;
            throw new InvalidDataException("Invalid NTFS record signature.");
        }
        if ((U16(bytes, 22) & 0x0001) == 0)
            return null;

        // Fixups must run before any field beyond the first sector is read, because until then the
        // last two bytes of each 512-byte sector hold the sequence number instead of record data.
        ApplyFixups(bytes, sectorSize, kernelRecord);
        var used = U32(bytes, 24);
        // The allocated size at offset 28 must equal the buffer length. The first-attribute offset
        // at 20 must be 8-aligned, at least 48, and leave room for a 4-byte type before the used
        // size.
        if (U32(bytes, 28) != bytes.Length || used > bytes.Length || U16(bytes, 20) < 48
            || U16(bytes, 20) % 8 != 0 || U16(bytes, 20) > used - 4)
            throw new InvalidDataException("Invalid NTFS record bounds.");
        // The record number must fit in 48 bits so that it can share a ulong with the sequence
        // number.
        if (number > 0x0000_ffff_ffff_ffff)
            throw new InvalidDataException("NTFS record number is out of range.");

        // For example, sequence 3 with record number 5 gives the reference 0x0003_0000_0000_0005.
        NtfsRecord result = new()
        {
            Reference = (ulong)U16(bytes, 16) << 48 | number,
            BaseReference = U64(bytes, 32),
            Links = U16(bytes, 18),
            Directory = (U16(bytes, 22) & 0x0002) != 0
        };

        // Each pass reads the type first, so a terminator type needs only 4 bytes, while a real
        // attribute needs a full 16-byte header.
        for (int offset = U16(bytes, 20); offset <= (int)(used - 4); )
        {
            var type = U32(bytes, offset);
            if (type == uint.MaxValue)
                return result;
            // The cast to int assumes that used fits in an int, which the header check ensures,
            // because used is no larger than the buffer.
            if (offset > (int)(used - 16))
                throw new InvalidDataException("Short NTFS attribute header.");
            var length = U32(bytes, offset + 4);
            if (length < 24 || length % 8 != 0 || length > used - offset)
                throw new InvalidDataException("Invalid NTFS attribute bounds.");

            var attribute = bytes.Slice(offset, (int)length);
            // Byte 9 counts UTF-16 characters, so it is doubled to get bytes. Only the unnamed
            // data attribute is treated as the default stream.
            var nameLength = attribute[9] * 2;
            var nameOffset = U16(attribute, 10);
            if (nameLength > 0 && (nameOffset < 16 || nameOffset > attribute.Length - nameLength))
                throw new InvalidDataException("Invalid NTFS attribute name.");
            var unnamed = nameLength == 0;

            // Form byte 0 marks a resident attribute whose value sits inside the record, and 1
            // marks a nonresident one described by mapping pairs. Any other value throws.
            if (attribute[8] == 0)
            {
                var valueLength = U32(attribute, 16);
                var valueOffset = U16(attribute, 20);
                if (valueOffset < 24 || valueLength > attribute.Length - valueOffset)
                    throw new InvalidDataException("Invalid resident NTFS attribute.");
                var value = attribute.Slice(valueOffset, (int)valueLength);
                if (type == 0x10)
                {
                    if (value.Length < 36 || result.HasStandard)
                        throw new InvalidDataException("Invalid standard information.");
                    result.HasStandard = true;
                    result.Modified = FileTime(I64(value, 8));
                    // Bit 0x0004_0000 is cleared from the stored flags. A zero result on a
                    // non-directory becomes 0x80, which is FileAttributes.Normal.
                    var raw = U32(value, 32) & ~0x0004_0000u;
                    result.Attributes = (FileAttributes)(raw is 0 && !result.Directory ? 0x80 : raw);
                }
                else if (type == 0x30)
                {
                    // Byte 64 holds the name length in characters and byte 65 holds a namespace
                    // value that must be 0 to 3. Names whose namespace is 2 are skipped entirely.
                    if (value.Length < 66 || value[65] > 3 || value[64] == 0 || value[64] * 2 > value.Length - 66)
                        throw new InvalidDataException("Invalid NTFS filename.");
                    if (value[65] == 2)
                    {
                        offset += (int)length;
                        continue;
                    }
                    var text = Encoding.Unicode.GetString(value.Slice(66, value[64] * 2));
                    // Names containing NUL or a path separator, and the name "..", are rejected,
                    // so a name cannot escape its directory when it is joined into a path.
                    if (text.AsSpan().IndexOfAny('\0', '/', '\\') >= 0 || text == "..")
                        throw new InvalidDataException("Unsafe NTFS filename.");
                    result.Names.Add(new(U64(value, 0), text, value[65]));
                }
                else if (type == 0x80 && unnamed)
                {
                    if (result.HasData)
                        throw new InvalidDataException("Duplicate NTFS data stream.");
                    result.HasData = true;
                    result.ResidentData = true;
                    result.Logical = value.Length;
                    // Addition binds tighter than &, so this rounds up to a multiple of 8: a
                    // 13-byte value gives 20 & ~7 = 16.
                    result.Allocated = value.Length + 7 & ~(long)7;
                }
                else if (type == 0xc0)
                {
                    if (value.Length < 8)
                        throw new InvalidDataException("Invalid NTFS reparse attribute.");
                    result.ReparseTag = U32(value, 0);
                }
                else if (type == 0x20 && mappings)
                {
                    result.AttributeList = value.ToArray();
                }
            }
            else if (attribute[8] == 1)
            {
                if (attribute.Length < 64)
                    throw new InvalidDataException("Short nonresident NTFS attribute.");
                var low = I64(attribute, 16);
                var high = I64(attribute, 24);
                var pairs = U16(attribute, 32);
                // High may equal low - 1, which allows an empty range. The mapping-pair offset
                // must fall after the 64-byte header and inside the attribute.
                if (low < 0 || high < low - 1 || pairs < 64 || pairs >= attribute.Length)
                    throw new InvalidDataException("Invalid nonresident NTFS bounds.");
                // Only the piece that starts at VCN 0 supplies the stream sizes. Pieces with a
                // higher starting VCN, possibly held in extension records, contribute runs only.
                if (type == 0x80 && unnamed && low == 0)
                {
                    if (result.HasData)
                        throw new InvalidDataException("Duplicate NTFS data stream.");
                    result.HasData = true;
                    result.Logical = I64(attribute, 48);
                    result.Allocated = I64(attribute, 40);
                    // When any of the 0x80ff flag bits is set and the header reaches offset 72,
                    // the value at 64 replaces Allocated and marks the physical allocation as
                    // known.
                    if ((U16(attribute, 12) & 0x80ff) != 0 && pairs >= 72)
                    {
                        result.Allocated = I64(attribute, 64);
                        result.PhysicalAllocationKnown = true;
                    }
                    if (result.Logical < 0 || result.Allocated < 0)
                        throw new InvalidDataException("Negative NTFS size.");
                }
                if (mappings && unnamed && (type is 0x20 or 0x80))
                {
                    var extents = DecodeRuns(attribute[pairs..], low, high);
                    if (type == 0x80)
                        (result.DataRuns ??= []).AddRange(extents);
                    else
                    {
                        (result.ListRuns ??= []).AddRange(extents);
                        // Like the data sizes, the attribute-list length is read only from the
                        // piece starting at VCN 0.
                        if (low == 0)
                            result.ListLength = I64(attribute, 48);
                    }
                }
            }
            else
            {
                throw new InvalidDataException("Unknown NTFS attribute form.");
            }

            offset += (int)length;
        }
        throw new InvalidDataException("Missing NTFS attribute terminator.");
    }

    /// <summary>
    /// Each 512-byte stride ends with a copy of the sequence number, and the array at offset table
    /// holds the original bytes. For a 1024-byte record, words must be 3: the sequence number plus
    /// one entry per sector. The stride is always 512, and sectorSize is only checked to be at
    /// least 512.
    /// </summary>
    internal static void ApplyFixups(Span<byte> record, int sectorSize, bool kernelRecord = false)
    {
        if (sectorSize < 512 || record.Length % 512 != 0)
            throw new InvalidDataException("Invalid NTFS sector geometry.");
        var table = U16(record, 4);
        var words = U16(record, 6);
        if (words != record.Length / 512 + 1 || table < 8 || table % 2 != 0 || table > 510 - words * 2)
            throw new InvalidDataException("Invalid NTFS update sequence array.");
        var sequence = U16(record, table);
        // A kernel record whose sector tails already equal the saved entries counts as fixed up
        // and is left unchanged, so applying the fixups twice does not fail.
        if (kernelRecord)
        {
            var unfixed = true;
            for (var sector = 1; sector < words; sector++)
                unfixed &= U16(record, sector * 512 - 2) == U16(record, table + sector * 2);
            if (unfixed)
                return;
        }
        // All tails are verified before any is restored, so a torn record throws without being
        // partly rewritten.
        for (var sector = 1; sector < words; sector++)
        {
            if (U16(record, sector * 512 - 2) != sequence)
                throw new InvalidDataException("Torn NTFS record.");
        }
        for (var sector = 1; sector < words; sector++)
            record.Slice(table + sector * 2, 2).CopyTo(record.Slice(sector * 512 - 2, 2));
    }

    /// <summary>
    /// Each pair starts with a header byte: the low nibble gives the byte count of the run length
    /// and the high nibble the byte count of a signed cluster delta. Header 0x21 followed by 10 00
    /// 01 gives a length of 16 clusters and a delta of 0x0100 = 256.
    /// </summary>
    internal static List<NtfsExtent> DecodeRuns(ReadOnlySpan<byte> pairs, long lowest, long highest)
    {
        List<NtfsExtent> result = [];
        long next = lowest;
        long lcn = 0;
        for (var offset = 0; offset < pairs.Length; )
        {
            var first = pairs[offset++];
            if (first is 0)
            {
                // The zero terminator is accepted only when the runs cover exactly lowest through
                // highest.
                if (next != checked(highest + 1))
                    throw new InvalidDataException("Incomplete NTFS mapping pairs.");
                return result;
            }
            // The check that the declared byte counts fit in the remaining bytes keeps the reads
            // below in bounds.
            if ((first & 0x0f) is < 1 or > 8 || first >> 4 > 8
                || offset > pairs.Length - (first & 0x0f) - (first >> 4))
                throw new InvalidDataException("Invalid NTFS mapping pair.");
            var length = 0UL;
            for (var index = 0; index < (first & 0x0f); index++)
                length |= (ulong)pairs[offset++] << index * 8;
            if (length is 0 || length > long.MaxValue)
                throw new InvalidDataException("Invalid NTFS run length.");
            var offsetDelta = 0L;
            for (var index = 0; index < first >> 4; index++)
                offsetDelta |= (long)pairs[offset++] << index * 8;
            // Deltas shorter than 8 bytes are sign-extended from their top byte. A single byte
            // 0xFF becomes -1, which moves the cluster address back by one.
            if (first >> 4 is > 0 and < 8 && (pairs[offset - 1] & 0x80) != 0)
                offsetDelta |= -1L << (first >> 4) * 8;
            // A pair with no delta bytes leaves the running address unchanged and is recorded with
            // cluster -1.
            if (first >> 4 > 0)
                lcn = checked(lcn + offsetDelta);
            if (lcn < 0)
                throw new InvalidDataException("Negative NTFS cluster address.");
            // Each extent gets the running VCN, its length, and either its absolute cluster or -1.
            result.Add(new(next, (long)length, first >> 4 is 0 ? -1 : lcn));
            next = checked(next + (long)length);
            if (next > checked(highest + 1))
                throw new InvalidDataException("NTFS mapping exceeds the declared range.");
        }
        throw new InvalidDataException("Unterminated NTFS mapping pairs.");
    }

    /// <summary>
    /// Each entry is at least 26 bytes long and gives its total length at +4, its name length in
    /// characters at +6 and its name offset at +7. The entry's record reference is read from +16.
    /// </summary>
    internal static IEnumerable<ulong> AttributeReferences(byte[] list)
    {
        for (var offset = 0; offset < list.Length; )
        {
            if (list.Length - offset < 26)
                throw new InvalidDataException("Short NTFS attribute-list entry.");
            var type = U32(list, offset);
            // A type of 0 or uint.MaxValue ends the list, which lets zero padding after the last
            // entry stop the walk.
            if (type is 0 or uint.MaxValue)
                yield break;
            var length = U16(list, offset + 4);
            var nameLength = list[offset + 6] * 2;
            var nameOffset = list[offset + 7];
            if (length < 26 || length > list.Length - offset
                || (nameLength > 0 && (nameOffset < 26 || nameOffset > length - nameLength)))
                throw new InvalidDataException("Invalid NTFS attribute-list entry.");
            // Type 128 matches the 0x80 data type used in Parse. One reference is yielded per
            // matching entry, so the same record can appear more than once.
            if (type == 128 && nameLength == 0)
                yield return U64(list, offset + 16);
            offset += length;
        }
    }

    /// <summary>
    /// Converts the raw file-time value and turns an out-of-range value into InvalidDataException,
    /// so callers see one exception type for all bad input.
    /// </summary>
    private static DateTimeOffset FileTime(long value)
    {
        try
        {
            return new(DateTime.FromFileTimeUtc(value));
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new InvalidDataException("Invalid NTFS timestamp.", exception);
        }
    }
}

/// <summary>The record map, indexed without hashing by sequence-stripped reference.</summary>
internal sealed class NtfsRecordTable
{
    /// <summary>
    /// Each slot index is a record number, the low 48 bits of a reference. An empty slot is null.
    /// </summary>
    private readonly NtfsRecord?[] slots;

    internal NtfsRecordTable(int capacity) => slots = new NtfsRecord?[capacity];

    /// <summary>
    /// Capacity is the largest record number plus one: keys whose record numbers are 0 and 5 give 6
    /// slots. Two keys with the same record number but different sequence numbers make Add throw.
    /// </summary>
    internal NtfsRecordTable(Dictionary<ulong, NtfsRecord> records)
        : this(records.Count is 0 ? 0 : checked((int)records.Keys.Max(reference => reference & 0xffff_ffff_ffff) + 1))
    {
        foreach (var record in records.Values)
            Add(record);
    }

    internal IEnumerable<NtfsRecord> Values
    {
        get
        {
            foreach (var record in slots)
                if (record is not null)
                    yield return record;
        }
    }

    internal NtfsRecord? At(int number) => number < slots.Length ? slots[number] : null;

    internal void Add(NtfsRecord record)
    {
        // Add rejects a record whose slot lies outside the array or is already filled.
        var slot = checked((int)(record.Reference & 0xffff_ffff_ffff));
        if (slot >= slots.Length || slots[slot] is not null)
            throw new InvalidDataException("Invalid or duplicate NTFS record number.");
        slots[slot] = record;
    }

    /// <summary>
    /// Returns true only when the stored reference matches in full, including the sequence number.
    /// On a sequence mismatch it returns false but still sets the out value to the occupant, so
    /// callers must check the return value.
    /// </summary>
    internal bool TryGetValue(ulong reference, out NtfsRecord? record)
    {
        var number = reference & 0xffff_ffff_ffff;
        record = number < (ulong)slots.Length ? slots[(int)number] : null;
        return record is not null && record.Reference == reference;
    }

    internal void Remove(ulong reference)
    {
        if (TryGetValue(reference, out _))
            slots[(int)(reference & 0xffff_ffff_ffff)] = null;
    }

    /// <summary>
    /// Clears the slots without shrinking the array, so the table keeps its capacity.
    /// </summary>
    internal void Clear() => Array.Clear(slots);
}
