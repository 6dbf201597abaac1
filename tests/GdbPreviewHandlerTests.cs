/*
 * These tests drive GdbPreviewHandler with the calls the preview host makes. A shell item for
 * data/city.gdb initialises the handler, a WPF window serves as the parent, and DoPreview builds
 * the preview. The test then reaches the created GdbPreviewControl through GetWindow and
 * HwndSource.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.Tests;

public class GdbPreviewHandlerTests
{
    /// <summary>
    /// With PreserveSig false, a failing HRESULT becomes an exception, so a missing data folder
    /// fails the test at this call.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid iid, out IShellItem item);

    /// <summary>The calls the preview host makes for a selected folder, in its order.</summary>
    [Fact]
    public void DoPreview_ShowsTheFolderWithoutFieldsInAChildOfTheHostWindow() => Wpf.Run(async () =>
    {
        var host = new Window { Width = 400, Height = 300 };
        host.Show();
        try
        {
            var handler = new GdbPreviewHandler();
            Guid iid = typeof(IShellItem).GUID;
            SHCreateItemFromParsingName(Wpf.DataPath, IntPtr.Zero, ref iid, out IShellItem item);
            handler.Initialize(item, 0);
            var rect = new RECT { Right = 300, Bottom = 200 };
            handler.SetWindow(new WindowInteropHelper(host).Handle, ref rect);
            // The host calls in from native code, where no synchronization context is set.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            handler.DoPreview();
            // The context is restored so that the test's own awaits go on resuming on the
            // dispatcher.
            SynchronizationContext.SetSynchronizationContext(context);

            handler.GetWindow(out IntPtr window);
            var control = (GdbPreviewControl)HwndSource.FromHwnd(window).RootVisual;
            // DoPreview only queues the load as a dispatcher operation, so the test polls until
            // the root appears.
            await Wpf.WaitFor(() => control.GdbTreeView.HasItems && Wpf.Roots(control).Single().Name == "city.gdb");
            Wpf.AssertTree(Wpf.TreeWithoutFields, control);

            handler.Unload();
            // Unload disposes the HwndSource and sets it to null, so GetWindow then throws a
            // COMException carrying E_FAIL.
            Assert.Throws<COMException>(() => handler.GetWindow(out _));
        }
        finally
        {
            host.Close();
        }
    });
}
