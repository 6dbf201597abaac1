/*
 * Each test runs on Wpf.Run's STA dispatcher thread and loads data/city.gdb into a MainWindow or a
 * GdbPreviewControl. The tests then change the control's search box, type toggles, sort box or
 * expansion buttons. They check the result either by comparing the whole displayed tree as text
 * through Wpf.AssertTree (one node a line, indented two spaces a level) or by reading node names
 * and expansion flags from the tree view's ItemsSource. The checks run straight after each change,
 * so the control has to rebuild its view synchronously when a filter or sort changes.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GdbSchemaParser;
using Xunit;

namespace GDBPreviewer.Tests;

public class GdbPreviewControlTests
{
    [Fact]
    public void MainWindow_ShowsTheGeodatabaseWithFields() => Wpf.Run(async () =>
    {
        var window = new MainWindow(Wpf.DataPath);
        window.Show();
        try
        {
            // The window loads on its own, so WaitFor polls up to 500 times, 20 ms apart (about 10
            // s), until the status bar shows the loaded message, and only then reads the tree.
            await Wpf.WaitFor(() => window.TxtStatusBar.Text == "已加载: city.gdb");
            Assert.Equal("city.gdb - GDB Previewer", window.Title);
            Assert.Equal("city.gdb", window.TxtWindowTitle.Text);
            Assert.Equal(Wpf.DataPath, window.TxtPathInfo.Text);
            // System tables and GDB_ReplicaLog (in the catalog without a file) are left out.
            Wpf.AssertTree("""
                city.gdb
                  Transport
                    Roads  [线要素]
                      共 2 条记录
                      NAME (字符串) [Road name] (必填)
                      LANES (整型)
                  Wells  [点要素]
                    共 3 条记录
                    WELL_ID (字符串)
                    DEPTH (双精度浮点)
                  Owners  [表格]
                    共 1 条记录
                    OWNER (字符串)
                    SHARE (整型)
                  Parcels  [面要素]
                    共 2 条记录
                    AREA (双精度浮点)
                """, window.PreviewCore);
        }
        finally
        {
            window.Close();
        }
    });

    [Fact]
    public void LoadGdbAsync_ShowsPlaceholderForAFolderThatIsNoGeodatabaseAndForAMissingOne() => Wpf.Run(async () =>
    {
        var control = new GdbPreviewControl();
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The empty temporary folder has no a00000001.gdbtable, so FileGDB.Open fails while
            // opening the catalog table, and the control shows that failure as a single root node.
            await control.LoadGdbAsync(folder, true);
            Assert.StartsWith("解析异常：", Wpf.Roots(control).Single().DisplayText);
            // A path that does not exist gives a different placeholder than a parse failure: the
            // whole tree is one error line.
            await control.LoadGdbAsync(Path.Combine(folder, "missing.gdb"), true);
            Wpf.AssertTree("错误：找不到指定的 GDB 路径", control);
            // An earlier load still parsing when a later one ends keeps none of its result.
            Task earlier = control.LoadGdbAsync(Wpf.DataPath, true);
            await control.LoadGdbAsync(Path.Combine(folder, "missing.gdb"), true);
            // Awaiting the earlier load after the later one has finished lets its continuation
            // run, so the next assertion proves that the continuation leaves the tree alone.
            await earlier;
            Wpf.AssertTree("错误：找不到指定的 GDB 路径", control);
        }
        finally
        {
            // A non-recursive delete is enough because nothing was written into the folder;
            // missing.gdb was never created.
            Directory.Delete(folder);
        }
    });

    [Fact]
    public void Search_KeepsMatchesWithTheirAncestorsAndDescendants() => Wpf.Run(async () =>
    {
        var control = await Wpf.LoadAsync();
        // The surrounding spaces and the lower case still match Roads, so the search text is
        // expected to be trimmed and compared without case; the Transport and city.gdb ancestors
        // and the record-count child stay.
        control.TxtSearch.Text = " road ";
        Wpf.AssertTree("""
            city.gdb
              Transport
                Roads  [线要素]
                  2 条记录
            """, control);
        // A dataset that matches keeps all its items.
        control.TxtSearch.Text = "transport";
        Wpf.AssertTree("""
            city.gdb
              Transport
                Roads  [线要素]
                  2 条记录
            """, control);
        // This matches only the record-count text under Owners, so the search covers the display
        // text of child nodes, not just item names.
        control.TxtSearch.Text = "1 条";
        Wpf.AssertTree("""
            city.gdb
              Owners  [表格]
                1 条记录
            """, control);
        // Roots are always kept, so a search that matches nothing leaves the root alone.
        control.TxtSearch.Text = "nothing like it";
        Wpf.AssertTree("city.gdb", control);
        control.TxtSearch.Text = "";
        // An empty search brings back the full tree of the field-less load.
        Wpf.AssertTree(Wpf.TreeWithoutFields, control);
    });

    [Fact]
    public void TypeToggles_HideTheirItemsUntilReset() => Wpf.Run(async () =>
    {
        var control = await Wpf.LoadAsync();
        // Line hides Roads and point hides Wells, while Owners and Parcels are untouched.
        control.TglLine.IsChecked = false;
        control.TglPoint.IsChecked = false;
        // A dataset whose items are all hidden by type still shows.
        Wpf.AssertTree("""
            city.gdb
              Transport
              Owners  [表格]
                1 条记录
              Parcels  [面要素]
                2 条记录
            """, control);
        Wpf.Click(control.BtnResetFilters);
        Assert.True(control.TglLine.IsChecked);
        Assert.True(control.TglPoint.IsChecked);
        Wpf.AssertTree(Wpf.TreeWithoutFields, control);
    });

    [Fact]
    public void Sort_OrdersByCatalogNameOrTypeWithDatasetsFirst() => Wpf.Run(async () =>
    {
        var control = await Wpf.LoadAsync();
        string Order() => string.Join(",", Wpf.Roots(control).Single().Children.Select(n => n.Name));
        // In all three orders Transport comes first; index 1 sorts the rest by name, and index 0
        // restores catalog order.
        control.CmbSort.SelectedIndex = 1;
        Assert.Equal("Transport,Owners,Parcels,Wells", Order());
        control.CmbSort.SelectedIndex = 2;
        Assert.Equal("Transport,Wells,Parcels,Owners", Order());
        control.CmbSort.SelectedIndex = 0;
        Assert.Equal("Transport,Wells,Owners,Parcels", Order());
    });

    [Fact]
    public void Expansion_FollowsUserAndButtonsAcrossFilterChanges() => Wpf.Run(async () =>
    {
        var control = await Wpf.LoadAsync();
        Assert.Equal(["city.gdb"], Wpf.Expanded(control));
        // As the TreeViewItem's two-way IsExpanded binding does when the user opens a node.
        Wpf.Find(control, "Wells").IsExpanded = true;
        // Re-sorting rebuilds the view, yet Wells keeps the expansion the user gave it.
        control.CmbSort.SelectedIndex = 1;
        Assert.Equal(["city.gdb", "Wells"], Wpf.Expanded(control));

        Wpf.Click(control.BtnExpandAll);
        // The data holds no raster, so this toggle only rebuilds the view; every node stays
        // expanded after Expand all.
        control.TglRaster.IsChecked = false;
        Assert.All(Wpf.Nodes(control), n => Assert.True(n.Node.IsExpanded));

        Wpf.Click(control.BtnCollapseAll);
        // Collapse all closes the root as well.
        Assert.Empty(Wpf.Expanded(control));
        // With nothing remembered, the next view opens the root again.
        control.TglRaster.IsChecked = true;
        Assert.Equal(["city.gdb"], Wpf.Expanded(control));
    });
}
