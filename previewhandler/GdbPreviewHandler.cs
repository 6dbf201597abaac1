/*
 * The Explorer preview-pane handler that GdbShellRegistrar registers under the ShellEx preview key
 * of .gdb, its ProgId and Directory. The system's preview host creates it through
 * GdbPreviewHandler.comhost.dll (registered by install.bat), initialises it with the selected
 * folder's path, gives it a parent window and rectangle, and calls DoPreview, which shows a
 * GdbPreviewControl in a child window loaded without field details.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GdbSchemaParser;

[ComVisible(true)]
[Guid("7A4C1B2E-8D3F-4B9A-9E5C-0F1A2B3C4D5E")]
[ClassInterface(ClassInterfaceType.None)]
public sealed class GdbPreviewHandler : IPreviewHandler, IInitializeWithFile, IInitializeWithItem, IOleWindow, IObjectWithSite
{
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const int S_FALSE = 1;
    private const int E_FAIL = unchecked((int)0x80004005);

    private string? _path;
    private IntPtr _parent;
    private RECT _rect;
    private object? _site;
    private HwndSource? _source;

    public void Initialize(string filePath, uint mode) => _path = filePath;

    /// <summary>A .gdb is a folder, so the host may hand it over as a shell item.</summary>
    public void Initialize(IShellItem item, uint mode) => item.GetDisplayName(SIGDN_FILESYSPATH, out _path);

    public void SetWindow(IntPtr hwnd, ref RECT rect)
    {
        _parent = hwnd;
        _rect = rect;
        if (_source is not null)
        {
            SetParent(_source.Handle, hwnd);
            Resize();
        }
    }

    public void SetRect(ref RECT rect)
    {
        _rect = rect;
        Resize();
    }

    public void DoPreview()
    {
        var control = new GdbPreviewControl();
        _source = new HwndSource(new HwndSourceParameters("GdbPreview")
        {
            ParentWindow = _parent,
            WindowStyle = WS_CHILD | WS_VISIBLE,
            PositionX = _rect.Left,
            PositionY = _rect.Top,
            Width = _rect.Right - _rect.Left,
            Height = _rect.Bottom - _rect.Top
        })
        {
            RootVisual = control
        };
        // The control has no background of its own, and a window's default clear colour is black.
        _source.CompositionTarget.BackgroundColor = SystemColors.WindowColor;
        // Started as a dispatcher operation, so that the load continues on this thread after its
        // background parse, as it does in the viewer's window.
        control.Dispatcher.InvokeAsync(() => control.LoadGdbAsync(_path ?? string.Empty));
    }

    public void Unload()
    {
        _source?.Dispose();
        _source = null;
    }

    public void SetFocus()
    {
        if (_source is not null)
        {
            SetNativeFocus(_source.Handle);
        }
    }

    public void QueryFocus(out IntPtr hwnd) => hwnd = GetFocus();

    /// <summary>No keystroke of the host's is handled here.</summary>
    public int TranslateAccelerator(IntPtr msg) => S_FALSE;

    public void GetWindow(out IntPtr hwnd) => hwnd = _source?.Handle ?? throw new COMException("No preview window", E_FAIL);

    public void ContextSensitiveHelp(bool enterMode) => throw new NotImplementedException();

    public void SetSite(object? site) => _site = site;

    public void GetSite(ref Guid iid, out IntPtr site)
    {
        IntPtr unknown = Marshal.GetIUnknownForObject(_site ?? throw new COMException("No site", E_FAIL));
        try
        {
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in iid, out site));
        }
        finally
        {
            Marshal.Release(unknown);
        }
    }

    private void Resize()
    {
        if (_source is not null)
        {
            SetWindowPos(_source.Handle, IntPtr.Zero, _rect.Left, _rect.Top, _rect.Right - _rect.Left,
                _rect.Bottom - _rect.Top, SWP_NOZORDER | SWP_NOACTIVATE);
        }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr child, IntPtr newParent);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "SetFocus")]
    private static extern IntPtr SetNativeFocus(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetFocus();
}

[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

// The COM interfaces the preview host calls, with their IIDs and method order from shobjidl_core.h
// and oleidl.h (IOleWindow), ocidl.h (IObjectWithSite).

[ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPreviewHandler
{
    void SetWindow(IntPtr hwnd, ref RECT rect);
    void SetRect(ref RECT rect);
    void DoPreview();
    void Unload();
    void SetFocus();
    void QueryFocus(out IntPtr hwnd);
    [PreserveSig]
    int TranslateAccelerator(IntPtr msg);
}

[ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitializeWithFile
{
    void Initialize([MarshalAs(UnmanagedType.LPWStr)] string filePath, uint mode);
}

[ComImport, Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitializeWithItem
{
    void Initialize(IShellItem item, uint mode);
}

[ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellItem
{
    void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid iid, out IntPtr result);
    void GetParent(out IShellItem parent);
    void GetDisplayName(uint kind, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    void GetAttributes(uint mask, out uint attributes);
    void Compare(IShellItem other, uint hint, out int order);
}

[ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOleWindow
{
    void GetWindow(out IntPtr hwnd);
    void ContextSensitiveHelp(bool enterMode);
}

[ComImport, Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IObjectWithSite
{
    void SetSite([MarshalAs(UnmanagedType.IUnknown)] object? site);
    void GetSite(ref Guid iid, out IntPtr site);
}
