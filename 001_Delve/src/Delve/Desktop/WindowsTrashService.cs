using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Delve.Core;

namespace Delve.Desktop;

/// <summary>
/// Moves cleanup items to the Windows Recycle Bin through the shell's file operation, the way
/// Explorer does, and puts them back. A receipt's restore token is the item's path inside the
/// Recycle Bin ($Recycle.Bin\&lt;user&gt;\$R…), which the shell reports after the move. Other systems
/// have no Recycle Bin here: every call throws PlatformNotSupportedException, which the cleanup
/// collector reports as a per-item failure, so nothing is moved or deleted.
/// </summary>
public sealed class WindowsTrashService(IntPtr owner) : ITrashService
{
    // FOF_SILENT | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOFX_EARLYFAILURE: Delve's own review is the
    // confirmation, and errors come back to the caller instead of a shell dialog.
    private const uint Quiet = 0x4 | 0x10 | 0x400 | 0x00100000;
    // FOF_ALLOWUNDO | FOFX_RECYCLEONDELETE, and FOF_WANTNUKEWARNING so that an item too large for the
    // Recycle Bin is only destroyed after the shell has asked.
    private const uint Recycle = Quiet | 0x40 | 0x00080000 | 0x4000;

    public Task<TrashReceipt> RecycleAsync(CleanupItem item, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) throw NotOnWindows();
        var path = item.Path;
        return OnShellThread(() =>
        {
            var recycled = Delete(path, Recycle);
            if (recycled is null)
                throw new IOException(Exists(path)
                    ? "The Recycle Bin did not take this item."
                    : "This item was deleted instead of being moved to the Recycle Bin, so it cannot be restored.");
            return new TrashReceipt(path, recycled);
        });
    }

    public Task RestoreAsync(TrashReceipt receipt, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) throw NotOnWindows();
        return Task.Run(() =>
        {
            var recycled = receipt.RestoreToken;
            var name = Path.GetFileName(recycled);
            if (!name.StartsWith("$R", StringComparison.OrdinalIgnoreCase) || !Exists(recycled))
                throw new IOException("This item is no longer in the Recycle Bin.");
            // The receipt stays valid when the original path is taken: nothing has moved yet.
            if (Exists(receipt.OriginalPath))
                throw new IOException("Something else now occupies " + receipt.OriginalPath + ". Move it away, then undo again.");
            Directory.CreateDirectory(Path.GetDirectoryName(receipt.OriginalPath)!);
            // The Recycle Bin lives on the item's own volume, so this is a rename; neither move
            // replaces an existing item.
            if (Directory.Exists(recycled)) Directory.Move(recycled, receipt.OriginalPath);
            else File.Move(recycled, receipt.OriginalPath, overwrite: false);
            // $I… beside it records the original path and date for the Recycle Bin's own list.
            File.Delete(Path.Combine(Path.GetDirectoryName(recycled)!, "$I" + name[2..]));
        }, cancellation);
    }

    public Task DeletePermanentlyAsync(CleanupItem item, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) throw NotOnWindows();
        var path = item.Path;
        return OnShellThread(() =>
        {
            // An item without a reviewed fingerprint, or one that changed since, is never deleted.
            (item.Fingerprint ?? throw new IOException("Review this item before deleting it.")).RequireUnchanged(path);
            Delete(path, Quiet);
            if (Exists(path)) throw new IOException("This item could not be deleted.");
            return true;
        });
    }

    private static PlatformNotSupportedException NotOnWindows() =>
        new("Moving items to the Recycle Bin is available in the Windows build.");

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>The shell's file operation needs a single-threaded apartment of its own.</summary>
    [SupportedOSPlatform("windows")]
    private static Task<T> OnShellThread<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception error) { done.SetException(error); }
        }) { IsBackground = true, Name = "Delve Recycle Bin" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>Deletes or recycles one item; returns where the shell put it, if anywhere.</summary>
    private string? Delete(string path, uint flags)
    {
        if (!OperatingSystem.IsWindows()) throw NotOnWindows();
        var operation = (IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("3ad05575-8857-4850-9277-11b85bdb8e09"), true)!)!;
        try
        {
            var iid = typeof(IShellItem).GUID;
            Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path, 0, ref iid, out var item));
            var progress = new Progress();
            operation.SetOperationFlags(flags);
            if (owner != 0) operation.SetOwnerWindow(owner);
            operation.DeleteItem(item, progress);
            operation.PerformOperations();
            if (progress.Result < 0) Marshal.ThrowExceptionForHR(progress.Result);
            operation.GetAnyOperationsAborted(out var aborted);
            if (aborted) throw new IOException("The move to the Recycle Bin was cancelled.");
            return progress.Recycled;
        }
        finally { Marshal.FinalReleaseComObject(operation); }
    }

    [ComVisible(true)]
    private sealed class Progress : IFileOperationProgressSink
    {
        public int Result;
        public string? Recycled;

        public void PostDeleteItem(uint flags, IShellItem item, int result, IShellItem? created)
        {
            Result = result;
            // SIGDN_FILESYSPATH of the new item: its path inside the Recycle Bin.
            if (result >= 0 && created is not null && created.GetDisplayName(0x80058000, out var name) >= 0)
            {
                Recycled = Marshal.PtrToStringUni(name);
                Marshal.FreeCoTaskMem(name);
            }
        }

        public void StartOperations() { }
        public void FinishOperations(int result) { }
        public void PreRenameItem(uint flags, IShellItem item, string? newName) { }
        public void PostRenameItem(uint flags, IShellItem item, string? newName, int result, IShellItem? created) { }
        public void PreMoveItem(uint flags, IShellItem item, IShellItem folder, string? newName) { }
        public void PostMoveItem(uint flags, IShellItem item, IShellItem folder, string? newName, int result, IShellItem? created) { }
        public void PreCopyItem(uint flags, IShellItem item, IShellItem folder, string? newName) { }
        public void PostCopyItem(uint flags, IShellItem item, IShellItem folder, string? newName, int result, IShellItem? created) { }
        public void PreDeleteItem(uint flags, IShellItem item) { }
        public void PreNewItem(uint flags, IShellItem folder, string? newName) { }
        public void PostNewItem(uint flags, IShellItem folder, string? newName, string? template, uint attributes, int result, IShellItem? created) { }
        public void UpdateProgress(uint total, uint done) { }
        public void ResetTimer() { }
        public void PauseTimer() { }
        public void ResumeTimer() { }
    }

    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        void Advise(IFileOperationProgressSink sink, out uint cookie);
        void Unadvise(uint cookie);
        void SetOperationFlags(uint flags);
        void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
        void SetProgressDialog(IntPtr dialog);
        void SetProperties(IntPtr properties);
        void SetOwnerWindow(IntPtr owner);
        void ApplyPropertiesToItem(IShellItem item);
        void ApplyPropertiesToItems([MarshalAs(UnmanagedType.IUnknown)] object items);
        void RenameItem(IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string newName, IFileOperationProgressSink? sink);
        void RenameItems([MarshalAs(UnmanagedType.IUnknown)] object items, [MarshalAs(UnmanagedType.LPWStr)] string newName);
        void MoveItem(IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName, IFileOperationProgressSink? sink);
        void MoveItems([MarshalAs(UnmanagedType.IUnknown)] object items, IShellItem folder);
        void CopyItem(IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName, IFileOperationProgressSink? sink);
        void CopyItems([MarshalAs(UnmanagedType.IUnknown)] object items, IShellItem folder);
        void DeleteItem(IShellItem item, IFileOperationProgressSink? sink);
        void DeleteItems([MarshalAs(UnmanagedType.IUnknown)] object items);
        void NewItem(IShellItem folder, uint attributes, [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string? template, IFileOperationProgressSink? sink);
        void PerformOperations();
        void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }

    [ComImport, Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperationProgressSink
    {
        void StartOperations();
        void FinishOperations(int result);
        void PreRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string? newName, int result, IShellItem? created);
        void PreMoveItem(uint flags, IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostMoveItem(uint flags, IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName, int result, IShellItem? created);
        void PreCopyItem(uint flags, IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostCopyItem(uint flags, IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName, int result, IShellItem? created);
        void PreDeleteItem(uint flags, IShellItem item);
        void PostDeleteItem(uint flags, IShellItem item, int result, IShellItem? created);
        void PreNewItem(uint flags, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostNewItem(uint flags, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string? newName, [MarshalAs(UnmanagedType.LPWStr)] string? template, uint attributes, int result, IShellItem? created);
        void UpdateProgress(uint total, uint done);
        void ResetTimer();
        void PauseTimer();
        void ResumeTimer();
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result);
        void GetParent(out IShellItem parent);
        [PreserveSig] int GetDisplayName(uint kind, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid, out IShellItem item);
}
