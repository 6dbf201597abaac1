/*
 * Test helper: runs a test body on an STA thread whose WPF dispatcher turns until the body's task
 * ends, and reads the tree a GdbPreviewControl displays. Data: data/city.gdb, written by GDAL
 * 3.6.2's OpenFileGDB driver: feature dataset Transport with line class Roads (NAME: NOT NULL,
 * alias "Road name"; LANES), point class Wells, table Owners and polygon class Parcels at the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.Tests;

internal static class Wpf
{
    public const string TreeWithoutFields = """
        city.gdb
          Transport
            Roads  [线要素]
              2 条记录
          Wells  [点要素]
            3 条记录
          Owners  [表格]
            1 条记录
          Parcels  [面要素]
            2 条记录
        """;

    public static string DataPath => Path.Combine(AppContext.BaseDirectory, "data", "city.gdb");

    public static void Run(Func<Task> body)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            var frame = new DispatcherFrame();
            body().ContinueWith(task =>
            {
                failure = task.Exception?.InnerException;
                frame.Continue = false;
            }, TaskScheduler.FromCurrentSynchronizationContext());
            Dispatcher.PushFrame(frame);
            Dispatcher.CurrentDispatcher.InvokeShutdown();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            ExceptionDispatchInfo.Throw(failure);
        }
    }

    public static async Task WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(20);
        }
        Assert.True(condition());
    }

    /// <summary>The data loaded the way the preview pane loads it: without field nodes.</summary>
    public static async Task<GdbPreviewControl> LoadAsync()
    {
        var control = new GdbPreviewControl();
        await control.LoadGdbAsync(DataPath);
        return control;
    }

    public static void Click(ButtonBase button) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    public static IEnumerable<GdbTreeNode> Roots(GdbPreviewControl control) => (IEnumerable<GdbTreeNode>)control.GdbTreeView.ItemsSource;

    public static IEnumerable<(GdbTreeNode Node, int Depth)> Nodes(GdbPreviewControl control) => Walk(Roots(control), 0);

    public static GdbTreeNode Find(GdbPreviewControl control, string name) => Nodes(control).First(n => n.Node.Name == name).Node;

    public static string[] Expanded(GdbPreviewControl control) => Nodes(control).Where(n => n.Node.IsExpanded).Select(n => n.Node.Name).ToArray();

    /// <summary>The displayed tree as text, one node a line, indented two spaces a level.</summary>
    public static void AssertTree(string expected, GdbPreviewControl control) => Assert.Equal(
        expected.ReplaceLineEndings("\n"),
        string.Join("\n", Nodes(control).Select(n => new string(' ', 2 * n.Depth) + n.Node.DisplayText.Trim())));

    private static IEnumerable<(GdbTreeNode, int)> Walk(IEnumerable<GdbTreeNode> nodes, int depth) =>
        nodes.SelectMany(n => Walk(n.Children, depth + 1).Prepend((n, depth)));
}
