/*
 * Looks up the preview handler class id for the file's extension through the shell association
 * query, and later, when Avalonia asks for the native control, creates a plain child window and
 * starts that handler out of process inside it. The handler is given the file as a stream when it
 * accepts one, otherwise as a path, then a frame site, the window and its pixel bounds, and is
 * told to draw. The handler reference and the accelerator table are the state shared across these
 * steps. Unload releases both and is called from teardown, from Dispose and from the failure path,
 * so it must cope with either being unset. Failures reach the owner through Failed and Escape
 * through CloseRequested, both posted to the UI thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Delve.Desktop;

/// <summary>
/// Hosts the Windows preview handler registered for a file's type, the one Explorer's preview pane
/// uses, in a child window. The handler runs in the system's preview host process and reads the
/// file through a read-only stream. Elsewhere, or when no handler is registered for the type,
/// TryCreate returns null and the preview window shows its own fallback.
/// </summary>
public sealed class NativeFilePreview : NativeControlHost, IDisposable
{
    /// <summary>
    /// The IPreviewHandler interface id as text, the same id as the Guid attribute on the interface
    /// below; the association query looks the handler up under this shellex key.
    /// </summary>
    private const string PreviewHandlerKey = "{8895b1c6-b41f-4c1c-a562-0d564250836f}";
    private readonly string path;
    private readonly Guid handlerClass;
    private IPreviewHandler? handler;
    /// <summary>
    /// Handle of the Escape accelerator table, created on first request by Frame.GetWindowContext
    /// and destroyed by Unload; zero means none exists.
    /// </summary>
    private IntPtr accelerators;

    public event Action? CloseRequested;
    public event Action<string>? Failed;

    private NativeFilePreview(string path, Guid handlerClass)
    {
        this.path = path;
        this.handlerClass = handlerClass;
    }

    public static NativeFilePreview? TryCreate(string path)
    {
        // A path whose extension comes back empty returns null before any native call is made.
        if (!OperatingSystem.IsWindows() || Path.GetExtension(path) is not { Length: > 0 } extension) return null;
        // A braced class id is 38 characters plus a terminator, so 64 is enough. The length goes
        // in as the capacity and comes back as the characters written; any nonzero result,
        // including a buffer that is too small, gives null.
        var buffer = new char[64];
        var length = (uint)buffer.Length;
        // ASSOCF_INIT_DEFAULTTOSTAR (4) also finds handlers registered for every type; the
        // ASSOCSTR_SHELLEXTENSION (16) query returns the handler's class id as text.
        if (AssocQueryStringW(4, 16, extension, PreviewHandlerKey, buffer, ref length) != 0) return null;
        // The length is clamped to the buffer and trailing terminators are trimmed, so 39 written
        // characters (the braced id plus its null) parse to the class id.
        return Guid.TryParse(buffer.AsSpan(0, (int)Math.Min(length, (uint)buffer.Length)).TrimEnd('\0'), out var id)
            ? new NativeFilePreview(path, id) : null;
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        if (!OperatingSystem.IsWindows()) return base.CreateNativeControlCore(parent);
        // WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN
        var host = CreateWindowExW(0, "Static", null, 0x40000000 | 0x10000000 | 0x02000000, 0, 0, 1, 1, parent.Handle, 0, 0, 0);
        try
        {
            // CLSCTX_LOCAL_SERVER: the handler runs in the preview host process, not in Delve.
            var iid = typeof(IPreviewHandler).GUID;
            var id = handlerClass;
            // A failing HRESULT becomes a COMException, which the catch below turns into a Failed
            // report.
            Marshal.ThrowExceptionForHR(CoCreateInstance(ref id, 0, 4, ref iid, out var instance));
            handler = (IPreviewHandler)instance;
            if (handler is IInitializeWithStream withStream)
            {
                // STGM_READ | STGM_SHARE_DENY_NONE: the file is never opened for writing.
                Marshal.ThrowExceptionForHR(SHCreateStreamOnFileEx(path, 0x40, 0, false, 0, out var stream));
                withStream.Initialize(stream, 0);
            }
            else if (handler is IInitializeWithFile withFile) withFile.Initialize(path, 0);
            else throw new COMException("This file type's previewer cannot be started here.");
            (handler as IObjectWithSite)?.SetSite(new Frame(this));
            var bounds = PixelRect(Bounds.Size);
            handler.SetWindow(host, ref bounds);
            handler.DoPreview();
        }
        catch (Exception error) when (error is COMException or InvalidCastException or IOException or UnauthorizedAccessException)
        {
            // Any partly started handler is released, but the host window is still returned so
            // that Avalonia later has a handle to pass to DestroyNativeControlCore.
            Unload();
            var reason = "Preview unavailable. " + error.Message;
            // Reported after attaching finishes, because the handler removes this control.
            Dispatcher.UIThread.Post(() => Failed?.Invoke(reason));
        }
        return new PlatformHandle(host, "HWND");
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        if (!OperatingSystem.IsWindows())
        {
            base.DestroyNativeControlCore(control);
            return;
        }
        // The handler is unloaded before the window it draws into is destroyed.
        Unload();
        DestroyWindow(control.Handle);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = base.ArrangeOverride(finalSize);
        if (handler is not null && OperatingSystem.IsWindows())
        {
            var bounds = PixelRect(size);
            // A handler that fails while resizing leaves layout to finish normally.
            try { handler.SetRect(ref bounds); }
            catch (COMException) { }
        }
        return size;
    }

    public void Dispose() => Unload();

    private Area PixelRect(Size size)
    {
        // Avalonia sizes are device-independent, while the handler needs device pixels. At scale
        // 1.5 a width of 200.3 becomes Ceiling(300.45) = 301. Left and Top stay 0 because the
        // rectangle is relative to the host window, and a control with no top level uses scale 1.
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        return new Area { Right = (int)Math.Ceiling(size.Width * scale), Bottom = (int)Math.Ceiling(size.Height * scale) };
    }

    private void Unload()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Clearing handler afterwards makes repeated calls harmless. The site is cleared first so
        // the handler drops its reference to Frame, and FinalReleaseComObject then releases the
        // runtime wrapper completely.
        if (handler is not null)
        {
            try
            {
                (handler as IObjectWithSite)?.SetSite(null);
                handler.Unload();
            }
            catch (COMException) { }
            Marshal.FinalReleaseComObject(handler);
            handler = null;
        }
        if (accelerators != 0) DestroyAcceleratorTable(accelerators);
        accelerators = 0;
    }

    /// <summary>The handler forwards keys it does not use; Escape asks to close the preview.</summary>
    [ComVisible(true)]
    private sealed class Frame(NativeFilePreview owner) : IPreviewHandlerFrame
    {
        public void GetWindowContext(out FrameInfo info)
        {
            // FVIRTKEY with VK_ESCAPE is the one accelerator the handler hands back.
            if (owner.accelerators == 0) owner.accelerators = CreateAcceleratorTableW([new Accelerator { Flags = 1, Key = 0x1B, Command = 1 }], 1);
            info = new FrameInfo { Accelerators = owner.accelerators, Count = 1 };
        }

        public int TranslateAccelerator(ref Message message)
        {
            // WM_KEYDOWN with VK_ESCAPE
            if (message.Id != 0x100 || message.WParam != 0x1B) return 1;
            Dispatcher.UIThread.Post(() => owner.CloseRequested?.Invoke());
            return 0;
        }
    }

    /// <summary>
    /// Laid out like the Win32 RECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Area { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct FrameInfo { public IntPtr Accelerators; public uint Count; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Accelerator { public byte Flags; public ushort Key, Command; }

    /// <summary>
    /// Laid out like the Win32 MSG, with the cursor point as X and Y.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Message { public IntPtr Window; public uint Id; public IntPtr WParam, LParam; public uint Time; public int X, Y; }

    [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPreviewHandler
    {
        void SetWindow(IntPtr window, ref Area bounds);
        void SetRect(ref Area bounds);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out IntPtr window);
        /// <summary>
        /// PreserveSig returns the raw HRESULT, so S_FALSE is not turned into an exception.
        /// </summary>
        [PreserveSig] int TranslateAccelerator(ref Message message);
    }

    [ComImport, Guid("fec87aaf-35f9-447a-adb7-20234491401a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPreviewHandlerFrame
    {
        void GetWindowContext(out FrameInfo info);
        /// <summary>
        /// PreserveSig lets Frame return S_FALSE as a plain int.
        /// </summary>
        [PreserveSig] int TranslateAccelerator(ref Message message);
    }

    [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithStream
    {
        void Initialize(IStream stream, uint mode);
    }

    [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithFile
    {
        void Initialize([MarshalAs(UnmanagedType.LPWStr)] string path, uint mode);
    }

    [ComImport, Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectWithSite
    {
        void SetSite([MarshalAs(UnmanagedType.IUnknown)] object? site);
        void GetSite(ref Guid iid, out IntPtr site);
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryStringW(uint flags, int kind, string association, string extra, [Out] char[] buffer, ref uint length);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateStreamOnFileEx(string file, uint mode, uint attributes, bool create, IntPtr template, out IStream stream);

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(ref Guid id, IntPtr outer, uint context, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object instance);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowExW(uint extendedStyle, string className, string? title, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr window);

    /// <summary>
    /// The runtime marshals the managed entries into the native table layout; count must not exceed
    /// the array length.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr CreateAcceleratorTableW(Accelerator[] entries, int count);

    [DllImport("user32.dll")]
    private static extern bool DestroyAcceleratorTable(IntPtr table);
}
