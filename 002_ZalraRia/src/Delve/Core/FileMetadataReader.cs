using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Delve.Core;

/// <summary>
/// The directory walk's metadata. Sizes, attributes and times come from .NET's file APIs; on
/// Windows the item is also opened without following links to read its size on disk, link
/// count, file reference and reparse tag. Elsewhere the size on disk and identity stay unknown.
/// </summary>
internal sealed class FileMetadataReader : IFileMetadataReader
{
    public static readonly FileMetadataReader Instance = new();

    public FileMetadata Read(FileSystemInfo item)
    {
        var (logical, attributes, modified) = Basic(item);
        if (!OperatingSystem.IsWindows()) return new(logical, null, attributes, modified, null, 1, null);
        var directory = (attributes & FileAttributes.Directory) != 0;
        using var handle = Native.Open(item.FullName);
        if (handle.IsInvalid || !Native.GetFileInformationByHandle(handle, out var info)
            || !Native.GetFileInformationByHandleEx(handle, Native.FileStandardInfo, out Native.StandardInfo standard, Marshal.SizeOf<Native.StandardInfo>()))
            return new(logical, null, attributes, modified, null, 1, null) { Warning = "Size on disk unavailable: " + Native.LastError() };
        uint? tag = null;
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            tag = Native.GetFileInformationByHandleEx(handle, Native.FileAttributeTagInfo, out Native.AttributeTagInfo tagInfo, 8) ? tagInfo.ReparseTag : null;
        long allocated = directory ? 0 : standard.AllocationSize;
        // Compressed and sparse files occupy less than their allocation; the compressed size is
        // what they really take.
        if (!directory && (attributes & (FileAttributes.Compressed | FileAttributes.SparseFile)) != 0)
        {
            var low = Native.GetCompressedFileSizeW(item.FullName, out var high);
            if (low != uint.MaxValue || Marshal.GetLastWin32Error() == 0) allocated = (long)high << 32 | low;
        }
        return new(logical, allocated, attributes, modified,
            new FileIdentity(info.VolumeSerial, (ulong)info.IndexHigh << 32 | info.IndexLow), (int)info.Links, tag);
    }

    /// <summary>On Windows, one pass over a directory's table that serves the metadata of its children.</summary>
    public DirectoryMetadataBatch? OpenDirectory(string path) => OperatingSystem.IsWindows() ? DirectoryMetadataBatch.Open(path) : null;

    internal static (long Logical, FileAttributes Attributes, DateTimeOffset Modified) Basic(FileSystemInfo item)
    {
        var attributes = item.Attributes;
        // .NET reports a missing item as all attribute bits set rather than throwing.
        if ((int)attributes == -1) throw new FileNotFoundException($"Could not find '{item.FullName}'.", item.FullName);
        var logical = item is FileInfo file && (attributes & FileAttributes.Directory) == 0 ? file.Length : 0;
        return (logical, attributes, new DateTimeOffset(item.LastWriteTimeUtc));
    }
}

/// <summary>
/// A directory handle whose table of children (attributes, sizes, allocation, reparse tags, file
/// references) is read in one pass. Folders are answered from the table alone; files are opened
/// once more only for their link count. Names missing from the table, and compressed or sparse
/// files, are read singly.
/// </summary>
internal sealed class DirectoryMetadataBatch : IFileMetadataReader, IDisposable
{
    private readonly Dictionary<string, (long Logical, long Allocated, FileAttributes Attributes, long Modified, uint Tag, ulong Reference)> table =
        new(StringComparer.OrdinalIgnoreCase);
    private uint serial;

    private DirectoryMetadataBatch() { }

    internal static DirectoryMetadataBatch? Open(string path)
    {
        using var handle = Native.Open(path);
        if (handle.IsInvalid || !Native.GetFileInformationByHandle(handle, out var info)) return null;
        var batch = new DirectoryMetadataBatch { serial = info.VolumeSerial };
        var buffer = new byte[64 * 1024];
        // The first call restarts the listing; later calls continue it until no more files remain.
        for (var restart = true; Native.GetFileInformationByHandleEx(handle,
                 restart ? Native.FileIdExtdDirectoryRestartInfo : Native.FileIdExtdDirectoryInfo, buffer, buffer.Length); restart = false)
        {
            for (var offset = 0; ; )
            {
                var entry = buffer.AsSpan(offset);
                var name = Encoding.Unicode.GetString(entry.Slice(88, BinaryPrimitives.ReadInt32LittleEndian(entry[60..])));
                batch.table[name] = (BinaryPrimitives.ReadInt64LittleEndian(entry[40..]), BinaryPrimitives.ReadInt64LittleEndian(entry[48..]),
                    (FileAttributes)BinaryPrimitives.ReadUInt32LittleEndian(entry[56..]), BinaryPrimitives.ReadInt64LittleEndian(entry[24..]),
                    BinaryPrimitives.ReadUInt32LittleEndian(entry[68..]), BinaryPrimitives.ReadUInt64LittleEndian(entry[72..]));
                var next = BinaryPrimitives.ReadInt32LittleEndian(entry);
                if (next == 0) break;
                offset += next;
            }
        }
        return batch;
    }

    public FileMetadata Read(FileSystemInfo item)
    {
        // Compressed and sparse files need their compressed size, which the table does not hold.
        if (!table.TryGetValue(item.Name, out var facts) || (facts.Attributes & (FileAttributes.Compressed | FileAttributes.SparseFile)) != 0)
            return FileMetadataReader.Instance.Read(item);
        var directory = (facts.Attributes & FileAttributes.Directory) != 0;
        var links = 1;
        if (!directory)
        {
            using var handle = Native.Open(item.FullName);
            if (handle.IsInvalid || !Native.GetFileInformationByHandle(handle, out var info))
                return new(facts.Logical, null, facts.Attributes, Modified(facts.Modified), null, 1, null)
                    { Warning = "Size on disk unavailable: " + Native.LastError() };
            links = (int)info.Links;
        }
        return new(directory ? 0 : facts.Logical, directory ? 0 : facts.Allocated, facts.Attributes,
            Modified(facts.Modified), new FileIdentity(serial, facts.Reference), links,
            (facts.Attributes & FileAttributes.ReparsePoint) != 0 ? facts.Tag : null);
    }

    public void Dispose() => table.Clear();

    private static DateTimeOffset Modified(long fileTime) => new(DateTime.FromFileTimeUtc(fileTime));
}

/// <summary>The Windows calls behind the metadata readers; only reached when OperatingSystem.IsWindows().</summary>
internal static class Native
{
    internal const int FileStandardInfo = 1, FileAttributeTagInfo = 9, FileIdExtdDirectoryInfo = 19, FileIdExtdDirectoryRestartInfo = 20;

    [StructLayout(LayoutKind.Sequential)]
    internal struct HandleInfo
    {
        public uint Attributes, CreatedLow, CreatedHigh, AccessedLow, AccessedHigh, WrittenLow, WrittenHigh;
        public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct StandardInfo
    {
        public long AllocationSize, EndOfFile;
        public uint Links;
        public byte DeletePending, Directory;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AttributeTagInfo
    {
        public uint Attributes, ReparseTag;
    }

    /// <summary>Opens for attribute reads only, folders included, without following links.</summary>
    internal static SafeFileHandle Open(string path) =>
        CreateFileW(path, 0x80, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, 0x02000000 | 0x00200000, IntPtr.Zero);

    internal static string LastError() => Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError());

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetFileInformationByHandle(SafeFileHandle handle, out HandleInfo info);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int infoClass, out StandardInfo info, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int infoClass, out AttributeTagInfo info, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int infoClass, byte[] buffer, int size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint GetCompressedFileSizeW(string name, out uint high);
}
