/*
 * Builds NTFS file records byte by byte, feeds them to NtfsRecordParser and then to
 * NtfsTreeBuilder, and checks the parsed fields, the rolled-up tree and the refusal of damaged or
 * inconsistent input. Record lays out the header and calls Resident for each resident attribute.
 * It finishes with the update sequence, so each record passes the 512-byte sector check unless a
 * test alters it afterwards. Volume parses a set of records keyed by their full references and
 * always adds record 5 as a root that names itself as parent.
 */
using System.Buffers.Binary;
using System.Text;
using Delve.Core;

namespace Delve.Core.Tests;

public sealed class NtfsTests
{
    /// <summary>
    /// File references carry a sequence number in their top 16 bits; every reference here uses
    /// sequence 1, matching the 1 that Record writes at offset 16.
    /// </summary>
    private const ulong Sequence = 1UL << 48;
    private static ulong Ref(ulong number) => Sequence | number;

    /// <summary>
    /// A 1024-byte file record as NTFS stores it: header, standard information, file names, an
    /// unnamed data stream (resident up to 700 bytes, else nonresident), the end marker, and the
    /// update sequence protecting both sector tails.
    /// </summary>
    internal static byte[] Record(bool directory, long? size, params (ulong Parent, string Name)[] names)
    {
        var bytes = new byte[1024];
        var span = bytes.AsSpan();
        Encoding.ASCII.GetBytes("FILE").CopyTo(span);
        // The update sequence array starts at offset 48 and holds 3 words: the sequence number
        // plus one saved tail for each of the two 512-byte sectors.
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], 48);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], 3);
        BinaryPrimitives.WriteUInt16LittleEndian(span[16..], 1);
        // The link count equals the number of names, so a record given two names stands for a
        // hard-linked file.
        BinaryPrimitives.WriteUInt16LittleEndian(span[18..], (ushort)names.Length);
        // Attributes begin at offset 56, the first multiple of 8 past the 48 + 3 * 2 = 54 bytes of
        // header and sequence array.
        BinaryPrimitives.WriteUInt16LittleEndian(span[20..], 56);
        // Flag 1 marks the record in use and flag 2 marks a directory; the unused-record test
        // clears this byte and gets null from the parser.
        BinaryPrimitives.WriteUInt16LittleEndian(span[22..], (ushort)(directory ? 3 : 1));
        BinaryPrimitives.WriteUInt32LittleEndian(span[28..], 1024);
        var offset = 56;
        var standard = new byte[72];
        // The time written at offset 8 of standard information is what the parser test reads back
        // as Modified.
        BinaryPrimitives.WriteInt64LittleEndian(standard.AsSpan(8), new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc());
        offset = Resident(span, offset, 0x10, standard);
        foreach (var (parent, name) in names)
        {
            // File name value: parent reference at 0, name length in characters at 64, namespace 1
            // at 65 and the UTF-16 name from 66, so "notes.txt" needs 66 + 9 * 2 = 84 bytes.
            var value = new byte[66 + name.Length * 2];
            BinaryPrimitives.WriteUInt64LittleEndian(value, parent);
            value[64] = (byte)name.Length;
            value[65] = 1;
            Encoding.Unicode.GetBytes(name).CopyTo(value, 66);
            offset = Resident(span, offset, 0x30, value);
        }
        // Sizes up to 700 bytes stay inside the record as a zero-filled value; a null size, as
        // passed for directories, writes no data attribute at all.
        if (size is <= 700) offset = Resident(span, offset, 0x80, new byte[size.Value]);
        else if (size is { } large)
        {
            // Nonresident: sizes in the header, then one run of 4 clusters at cluster 16.
            var attribute = span.Slice(offset, 72);
            BinaryPrimitives.WriteUInt32LittleEndian(attribute, 0x80);
            BinaryPrimitives.WriteUInt32LittleEndian(attribute[4..], 72);
            attribute[8] = 1;
            // Header fields: nonresident flag at 8, last virtual cluster 3 (clusters 0 to 3) at
            // 24, run list offset 64 at 32, allocated size at 40 and real size at 48.
            BinaryPrimitives.WriteInt64LittleEndian(attribute[24..], 3);
            BinaryPrimitives.WriteUInt16LittleEndian(attribute[32..], 64);
            // Allocated size rounds up to whole 4096-byte clusters, so 10,000 becomes 3 * 4096 =
            // 12,288, the value the parser test expects.
            BinaryPrimitives.WriteInt64LittleEndian(attribute[40..], (large + 4095) / 4096 * 4096);
            BinaryPrimitives.WriteInt64LittleEndian(attribute[48..], large);
            // Run header 0x11 gives one length byte and one offset byte, so this reads as length 4
            // at cluster 16, followed by a zero terminator.
            new byte[] { 0x11, 4, 16, 0 }.CopyTo(attribute[64..]);
            offset += 72;
        }
        // An all-ones type marks the end of the attributes, and the bytes-in-use count at 24
        // includes its 8 bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(span[24..], (uint)offset + 8);
        // The update sequence: each sector's last word moves into the array and the sequence
        // number takes its place.
        BinaryPrimitives.WriteUInt16LittleEndian(span[48..], 7);
        // Sector 1's tail (bytes 510 and 511) moves to 50 and sector 2's (1022 and 1023) to 52,
        // each replaced by 7. The torn-record test flips byte 1022 so that this match fails.
        for (var sector = 1; sector <= 2; sector++)
        {
            span.Slice(sector * 512 - 2, 2).CopyTo(span[(48 + sector * 2)..]);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(sector * 512 - 2)..], 7);
        }
        return bytes;
    }

    private static int Resident(Span<byte> record, int offset, uint type, byte[] value)
    {
        // A resident attribute is its 24-byte header plus the value, rounded up to 8: standard
        // information of 72 bytes takes (24 + 72 + 7) / 8 * 8 = 96.
        var length = (24 + value.Length + 7) / 8 * 8;
        BinaryPrimitives.WriteUInt32LittleEndian(record[offset..], type);
        BinaryPrimitives.WriteUInt32LittleEndian(record[(offset + 4)..], (uint)length);
        // Value length goes at 16 and value offset 24 at 20, pointing the parser at the bytes
        // copied just below.
        BinaryPrimitives.WriteUInt32LittleEndian(record[(offset + 16)..], (uint)value.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(record[(offset + 20)..], 24);
        value.CopyTo(record[(offset + 24)..]);
        // Returns where the next attribute begins; Record threads this offset through every write
        // that follows.
        return offset + length;
    }

    /// <summary>
    /// Uses 512-byte sectors to match Record; the ! holds because only records in use are passed
    /// here.
    /// </summary>
    private static NtfsRecord Parse(byte[] bytes, ulong number, bool mappings = false) =>
        NtfsRecordParser.Parse(bytes, number, 512, mappings)!;

    private static Dictionary<ulong, NtfsRecord> Volume(params (ulong Number, byte[] Bytes)[] records)
    {
        var all = new[] { (5UL, Record(true, null, (Ref(5), "."))) }.Concat(records);
        // Keys are full references with sequence 1, the same form that file names use for their
        // parents, so parent lookups find these records.
        return all.ToDictionary(record => Ref(record.Item1), record => Parse(record.Item2, record.Item1));
    }

    [Fact]
    public void ParserReadsNamesSizesAndRuns()
    {
        var file = Parse(Record(false, 13, (Ref(5), "notes.txt")), 40);
        // The 13 resident bytes come back with an allocated size of 16.
        Assert.Equal((Ref(40), false, 13L, 16L), (file.Reference, file.Directory, file.Logical, file.Allocated));
        Assert.Equal(new NtfsName(Ref(5), "notes.txt", 1), file.Names[0]);
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 0, 0, 0, TimeSpan.Zero), file.Modified);
        Assert.Equal(FileAttributes.Normal, file.Attributes);

        // With mappings requested, the nonresident record keeps its single run: 4 clusters at
        // cluster 16, starting at virtual cluster 0.
        var large = Parse(Record(false, 10_000, (Ref(5), "big.bin")), 41, mappings: true);
        Assert.Equal((10_000L, 12_288L, false), (large.Logical, large.Allocated, large.ResidentData));
        Assert.Equal([new NtfsExtent(0, 4, 16)], large.DataRuns!);
    }

    [Fact]
    public void ParserRejectsTornRecordsAndSkipsUnusedOnes()
    {
        var torn = Record(false, 5, (Ref(5), "a"));
        torn[1022] ^= 0xff;
        Assert.Contains("Torn", Assert.Throws<InvalidDataException>(() => Parse(torn, 40)).Message);

        var free = Record(false, 5, (Ref(5), "a"));
        free[22] = 0;
        Assert.Null(NtfsRecordParser.Parse(free, 40, 512));
        Assert.Null(NtfsRecordParser.Parse(new byte[1024], 40, 512));
        // A name containing ..\ is refused instead of becoming part of a path.
        var unsafeName = Record(false, 5, (Ref(5), "..\\x"));
        Assert.Throws<InvalidDataException>(() => Parse(unsafeName, 40));
    }

    [Fact]
    public void MappingPairsDecodeToSignedRelativeExtents()
    {
        // 16 clusters at 256, then 8 clusters one cluster back (255), then a sparse run of 4.
        var runs = NtfsRecordParser.DecodeRuns([0x21, 0x10, 0x00, 0x01, 0x11, 0x08, 0xFF, 0x01, 0x04, 0x00], 0, 27);
        Assert.Equal([new(0, 16, 256), new(16, 8, 255), new(24, 4, -1)], runs);
        // The first case fills the range 0 to 27 exactly (16 + 8 + 4 = 28 clusters); this list
        // yields only 8 clusters for the same range and is rejected.
        Assert.Throws<InvalidDataException>(() => NtfsRecordParser.DecodeRuns([0x11, 0x08, 0x01, 0x00], 0, 27));
    }

    [Fact]
    public void TreeBuilderRollsUpTheVolumeAndChargesHardLinksOnce()
    {
        var records = Volume(
            (64, Record(true, null, (Ref(5), "docs"))),
            (65, Record(false, 100, (Ref(64), "a.txt"))),
            (66, Record(false, 5000, (Ref(5), "b.bin"))),
            (67, Record(false, 300, (Ref(5), "link1"), (Ref(64), "link2"))));

        // Traced totals: logical 100 + 5000 + 300 + 300 = 5700, counting the linked file under
        // both names. Unique is 5400, counting it once. Allocated is 8192 for b.bin, 104 for a.txt
        // and 304 for the link, giving 8600. The four files are a.txt, b.bin, link1 and link2.
        var result = NtfsTreeBuilder.Build("/vol", 9, records);
        var root = result.Root;

        Assert.Equal(ScanBackend.NtfsFileTable, result.Backend);
        // Children come largest first: b.bin 5000, docs 400, link1 300.
        Assert.Equal(["b.bin", "docs", "link1"], root.Children.Select(child => child.Name));
        Assert.Equal((5700L, 5400L, 8600L, 4), (root.Bytes, root.UniqueBytes, root.AllocatedBytes!.Value, root.FileCount));
        var docs = root.Children[1];
        Assert.Equal("/vol/docs/link2", docs.Children.Single(child => child.Name == "link2").Path);
        // link1 is the secondary name, so the link's data is charged to link2 under docs and link1
        // adds no allocated bytes.
        Assert.True(root.Children[2].IsSecondaryHardLink);
        Assert.Equal(0, root.Children[2].AllocatedBytes);
        Assert.Equal(304 + 104, docs.AllocatedBytes);
    }

    [Fact]
    public void TreeBuilderAppliesExclusions()
    {
        var records = Volume(
            (64, Record(true, null, (Ref(5), "docs"))),
            (65, Record(false, 100, (Ref(64), "a.txt"))),
            (66, Record(false, 50, (Ref(5), "b.bin"))));

        // Excluding the docs folder counts as one excluded path; a.txt inside it is dropped
        // without a separate count.
        var result = NtfsTreeBuilder.Build("/vol", 9, records, exclusions: new ScanExclusions("docs"));

        Assert.Equal(1, result.ExcludedPaths);
        Assert.Equal(["b.bin"], result.Root.Children.Select(child => child.Name));
        Assert.Equal(50, result.Root.Bytes);
    }

    [Fact]
    public void TreeBuilderRefusesInconsistentTables()
    {
        // A child whose parent record is a file rather than a directory is reported as a stale
        // parent.
        var underFile = Volume(
            (64, Record(false, 10, (Ref(5), "file"))),
            (65, Record(false, 10, (Ref(64), "child"))));
        Assert.Contains("Stale NTFS parent", Assert.Throws<InvalidDataException>(() => NtfsTreeBuilder.Build("/vol", 9, underFile)).Message);

        // Two directories that name each other as parent never reach the root, and the builder
        // reports them as cyclic.
        var cycle = Volume(
            (64, Record(true, null, (Ref(65), "a"))),
            (65, Record(true, null, (Ref(64), "b"))));
        Assert.Contains("Cyclic", Assert.Throws<InvalidDataException>(() => NtfsTreeBuilder.Build("/vol", 9, cycle)).Message);
    }
}
