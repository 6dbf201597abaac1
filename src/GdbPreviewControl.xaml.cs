/*
 * Loads a geodatabase's catalog into a tree of GdbTreeNode objects and shows a filtered, sorted
 * copy of it in the TreeView. LoadGdbAsync parses on a worker thread into _sourceRootNodes, which
 * filtering only reads. Every search, type toggle or sort change calls ApplyCurrentView, which
 * rebuilds _displayedRootNodes from that source through FilterClone. Because the TreeViewItem
 * IsExpanded binding is two-way, the user's expand and collapse actions land on the displayed
 * copies, so they are harvested into _expandedKeys before each rebuild and reapplied by key. A
 * single placeholder node stands in for the tree while loading, on errors and when nothing
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FileGDB.Core;
using WpfTreeView = System.Windows.Controls.TreeView;

namespace GdbSchemaParser;

public partial class GdbPreviewControl : UserControl
{
    /// <summary>
    /// Mirrors the sort combo box by item position: index 1 gives Name, 2 gives Type, and any other
    /// index gives Default (see GetSortMode).
    /// </summary>
    private enum SortMode
    {
        Default,
        Name,
        Type
    }

    private static readonly SolidColorBrush s_rootColor;
    private static readonly SolidColorBrush s_dsColor;
    private static readonly SolidColorBrush s_featureColor;
    private static readonly SolidColorBrush s_fieldColor;
    private static readonly SolidColorBrush s_countColor;

    /// <summary>
    /// The brushes are frozen because ParseGdbInBackground assigns them to nodes on a worker
    /// thread; a frozen Freezable may be used from any thread, an unfrozen one only from the thread
    /// that created it.
    /// </summary>
    static GdbPreviewControl()
    {
        s_rootColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A1A"));
        s_rootColor.Freeze();
        s_dsColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0063D1"));
        s_dsColor.Freeze();
        s_featureColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#404040"));
        s_featureColor.Freeze();
        s_fieldColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#808080"));
        s_fieldColor.Freeze();
        s_countColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#107C10"));
        s_countColor.Freeze();
    }

    /// <summary>
    /// Keys of nodes the user left expanded, compared case-insensitively; the set outlives every
    /// rebuild of the displayed tree and is cleared only by a new load.
    /// </summary>
    private readonly HashSet<string> _expandedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The full parsed tree; the display is always rebuilt from it, never from the previously
    /// filtered copy.
    /// </summary>
    private List<GdbTreeNode> _sourceRootNodes = new();
    private List<GdbTreeNode> _displayedRootNodes = new();
    /// <summary>
    /// Set while code changes the toggles itself, so their change events do not each trigger a
    /// rebuild.
    /// </summary>
    private bool _isUiUpdating;
    private int _totalItems;
    /// <summary>
    /// Counts the loads started; a load that is no longer the latest when its parse ends drops its
    /// result.
    /// </summary>
    private int _loadVersion;

    public GdbPreviewControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads without field details: each item gets at most a record-count child.
    /// </summary>
    public async Task LoadGdbAsync(string gdbPath)
    {
        await LoadGdbAsync(gdbPath, false);
    }

    /// <summary>
    /// All state is reset before parsing, so a second load does not mix in nodes or remembered keys
    /// from the previous folder. The placeholder is shown at once, and the await hands control back
    /// to the UI while the catalog is read. Any exception from the worker, including one from
    /// FileGDB.Core, ends up as placeholder text instead of propagating to the caller. A load that a
    /// later one has overtaken shows neither its tree nor its error.
    /// </summary>
    public async Task LoadGdbAsync(string gdbPath, bool showFields)
    {
        int loadVersion = ++_loadVersion;
        _sourceRootNodes.Clear();
        _displayedRootNodes.Clear();
        _expandedKeys.Clear();
        _totalItems = 0;

        SetPlaceholder("正在解析数据库架构...");

        if (!Directory.Exists(gdbPath))
        {
            SetPlaceholder("错误：找不到指定的 GDB 路径");
            return;
        }

        try
        {
            var (roots, itemCount) = await Task.Run(() => ParseGdbInBackground(gdbPath, showFields));
            if (loadVersion != _loadVersion) return;
            _sourceRootNodes = roots;
            _totalItems = itemCount;

            // Pre-seeding the root's key opens the first view one level deep, and because
            // _expandedKeys is then non-empty, FilterClone's fallback for an empty key set does
            // not apply.
            if (_sourceRootNodes.Count > 0)
            {
                _sourceRootNodes[0].IsExpanded = true;
                _expandedKeys.Add(_sourceRootNodes[0].Key);
            }

            // State is not harvested here, because the displayed list still holds only the
            // placeholder, whose expansion has no meaning for the new tree.
            ApplyCurrentView(false);
        }
        catch (Exception ex)
        {
            if (loadVersion != _loadVersion) return;
            SetPlaceholder("解析异常：" + ex.Message);
        }
    }

    /// <summary>
    /// Replaces only the displayed list and leaves _sourceRootNodes untouched, so a later filter
    /// change can bring the real tree back.
    /// </summary>
    private void SetPlaceholder(string message)
    {
        _displayedRootNodes = new List<GdbTreeNode>
        {
            new()
            {
                Key = "placeholder",
                DisplayText = message,
                Name = message,
                SearchText = message,
                TextColor = s_fieldColor,
                TextWeight = FontWeights.Normal,
                IsExpanded = true
            }
        };
        GdbTreeView.ItemsSource = _displayedRootNodes;
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipped while BtnResetFilters_Click sets the toggles; the same guard is used by the
        // toggle and sort handlers below.
        if (_isUiUpdating) return;
        ApplyCurrentView(true);
    }

    private void FilterToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUiUpdating) return;
        ApplyCurrentView(true);
    }

    private void CmbSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUiUpdating) return;
        ApplyCurrentView(true);
    }

    private void BtnResetFilters_Click(object sender, RoutedEventArgs e)
    {
        // The flag is cleared in finally so a throwing setter cannot leave all later filter events
        // ignored. The single rebuild runs only after all five toggles have been set.
        _isUiUpdating = true;
        try
        {
            TglPoint.IsChecked = true;
            TglLine.IsChecked = true;
            TglPolygon.IsChecked = true;
            TglTable.IsChecked = true;
            TglRaster.IsChecked = true;
        }
        finally
        {
            _isUiUpdating = false;
        }
        ApplyCurrentView(true);
    }

    private void ApplyCurrentView(bool preserveState)
    {
        // Nothing to filter until a load has produced nodes; while loading or after a failed load,
        // the placeholder stays.
        if (_sourceRootNodes.Count == 0) return;

        if (preserveState)
        {
            // Expansion is harvested from the current display before it is replaced, since the
            // two-way binding keeps those nodes in step with the UI.
            SaveExpandedState(_displayedRootNodes);
        }

        // Surrounding spaces are trimmed, so a query of "  roads " searches for "roads"; a blank
        // query matches everything.
        string query = (TxtSearch?.Text ?? string.Empty).Trim();
        HashSet<string> allowedTypes = GetAllowedTypes();
        SortMode sortMode = GetSortMode();

        var filtered = new List<GdbTreeNode>();
        foreach (GdbTreeNode root in _sourceRootNodes)
        {
            GdbTreeNode? filteredRoot = FilterClone(
                root,
                query,
                allowedTypes,
                sortMode,
                ancestorMatched: false,
                forceRoot: true);
            if (filteredRoot is not null)
            {
                filtered.Add(filteredRoot);
            }
        }

        if (filtered.Count == 0)
        {
            SetPlaceholder("没有符合条件的对象");
            return;
        }

        _displayedRootNodes = filtered;
        GdbTreeView.ItemsSource = _displayedRootNodes;
    }

    /// <summary>
    /// Walks the whole displayed tree: an expanded node adds its key and a collapsed one removes
    /// it. Nodes hidden by the current filter are not visited, so they keep their last remembered
    /// state. Blank keys are skipped.
    /// </summary>
    private void SaveExpandedState(IEnumerable<GdbTreeNode> nodes)
    {
        foreach (GdbTreeNode node in nodes)
        {
            if (!string.IsNullOrWhiteSpace(node.Key))
            {
                if (node.IsExpanded)
                {
                    _expandedKeys.Add(node.Key);
                }
                else
                {
                    _expandedKeys.Remove(node.Key);
                }
            }

            if (node.Children.Count > 0)
            {
                SaveExpandedState(node.Children);
            }
        }
    }

    /// <summary>
    /// Builds the set of ItemType values that may be shown from the five toggles. "unknown" is
    /// always added because no toggle controls it, so items with an unrecognised geometry are never
    /// hidden by type.
    /// </summary>
    private HashSet<string> GetAllowedTypes()
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (TglPoint?.IsChecked == true) allowed.Add("point");
        if (TglLine?.IsChecked == true) allowed.Add("line");
        if (TglPolygon?.IsChecked == true) allowed.Add("polygon");
        if (TglTable?.IsChecked == true) allowed.Add("table");
        if (TglRaster?.IsChecked == true) allowed.Add("raster");
        allowed.Add("unknown");
        return allowed;
    }

    private SortMode GetSortMode()
    {
        // Reading with null checks makes a missing combo box mean Default.
        int selected = CmbSort?.SelectedIndex ?? 0;
        return selected switch
        {
            1 => SortMode.Name,
            2 => SortMode.Type,
            _ => SortMode.Default
        };
    }

    /// <summary>
    /// Returns a filtered copy of node and its subtree, or null to drop it; the source node is only
    /// read. Type filtering comes first, so a catalog item whose type is switched off is dropped
    /// together with all its children. After that, a node survives if it or an ancestor matches the
    /// query, or, for a container, if a descendant survives. Example with query "road": dataset
    /// "Transport" holds item "Roads". The item matches itself, so its count and field nodes are
    /// kept through ancestorMatched, and the dataset, which does not match, is kept because it has
    /// a surviving child.
    /// </summary>
    private GdbTreeNode? FilterClone(
        GdbTreeNode node,
        string query,
        HashSet<string> allowedTypes,
        SortMode sortMode,
        bool ancestorMatched,
        bool forceRoot = false)
    {
        bool queryEmpty = string.IsNullOrWhiteSpace(query);
        bool selfMatch = queryEmpty || ContainsQuery(node.SearchText, query);
        bool effectiveMatch = ancestorMatched || selfMatch || queryEmpty;

        bool isFilterableType = IsFilterableType(node.ItemType);
        // ItemType is null for root, dataset, count and field nodes, so the toggles remove only
        // catalog items.
        if (isFilterableType && node.ItemType is not null && !allowedTypes.Contains(node.ItemType))
        {
            return null;
        }

        // A match is passed down only during a search; with an empty query every node already
        // matches itself.
        bool childrenAncestorMatched = effectiveMatch && !queryEmpty;
        var matchedChildren = new List<GdbTreeNode>();
        foreach (GdbTreeNode child in SortChildren(node.Children, sortMode))
        {
            GdbTreeNode? filteredChild = FilterClone(
                child,
                query,
                allowedTypes,
                sortMode,
                childrenAncestorMatched);
            if (filteredChild is not null)
            {
                matchedChildren.Add(filteredChild);
            }
        }

        bool keepNode;
        if (forceRoot)
        {
            keepNode = true;
        }
        else if (isFilterableType)
        {
            // Catalog items stay when they or an ancestor match, such as every item of a dataset
            // whose name contains the query.
            keepNode = effectiveMatch || matchedChildren.Count > 0;
        }
        else if (node.Children.Count > 0)
        {
            // A dataset needs its own match or a surviving child. With an empty query selfMatch is
            // true, so a dataset whose items are all switched off by type still shows, with no
            // children.
            keepNode = selfMatch || matchedChildren.Count > 0;
        }
        else
        {
            // Field and count leaves follow the match of their item or of any ancestor.
            keepNode = effectiveMatch;
        }

        if (!keepNode)
        {
            return null;
        }

        var copy = node.CloneShallow();
        // Expansion comes from the remembered keys. Roots fall back to expanded when no key is
        // remembered at all, for example after every node has been collapsed and harvested.
        copy.IsExpanded = _expandedKeys.Contains(copy.Key) || (forceRoot && _expandedKeys.Count == 0);
        // The copy gets the filtered list as its children, so the source node's own children are
        // left as they were.
        copy.Children = matchedChildren;
        return copy;
    }

    /// <summary>
    /// Case-insensitive substring test on SearchText; a null source counts as empty, so it matches
    /// only a blank query. Example: "Roads 线要素 Transport\Roads" contains "ROAD".
    /// </summary>
    private static bool ContainsQuery(string? source, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        return (source ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsFilterableType(string? itemType)
    {
        // Matches exactly the item types that ParseGdbInBackground produces; a null ItemType marks
        // root, dataset, count and field nodes.
        return itemType is "point" or "line" or "polygon" or "table" or "raster" or "unknown";
    }

    /// <summary>
    /// Orders one level of siblings. Both non-default modes put nodes whose IsContainer is true
    /// first and end with OriginalIndex as a tie-break, so equal names keep parse order; Default
    /// restores parse order alone. Example with equal IsContainer: point "Wells", table "Owners"
    /// and polygon "Parcels" sort as Owners, Parcels, Wells by name and as Wells, Parcels, Owners
    /// by type.
    /// </summary>
    private static IEnumerable<GdbTreeNode> SortChildren(IEnumerable<GdbTreeNode> children, SortMode sortMode)
    {
        return sortMode switch
        {
            SortMode.Name => children
                .OrderBy(n => n.IsContainer ? 0 : 1)
                .ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(n => n.OriginalIndex),
            SortMode.Type => children
                .OrderBy(n => n.IsContainer ? 0 : 1)
                .ThenBy(n => GetTypeOrder(n.ItemType))
                .ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(n => n.OriginalIndex),
            _ => children.OrderBy(n => n.OriginalIndex)
        };
    }

    /// <summary>
    /// A null ItemType ranks first, and "unknown" ranks last at 9, after raster at 5.
    /// </summary>
    private static int GetTypeOrder(string? itemType)
    {
        return itemType switch
        {
            null => 0,
            "point" => 1,
            "line" => 2,
            "polygon" => 3,
            "table" => 4,
            "raster" => 5,
            _ => 9
        };
    }

    /// <summary>
    /// Runs on a worker thread through Task.Run, so it builds only plain node objects with frozen
    /// brushes and touches no control. Each non-system catalog entry that has a table becomes one
    /// item node, placed under a dataset node or directly under the single root. A shared order
    /// counter stamps OriginalIndex in encounter order so that Default sorting can restore it.
    /// Returns a one-element root list and the number of items added.
    /// </summary>
    private (List<GdbTreeNode> Roots, int ItemCount) ParseGdbInBackground(string path, bool showFields)
    {
        string gdbName = Path.GetFileName(path);
        int itemCount = 0;
        int order = 0;

        var gdbRoot = new GdbTreeNode
        {
            Key = $"root:{path}",
            IconPath = "pack://application:,,,/icons/.gdb_256.ico",
            DisplayText = gdbName,
            Name = gdbName,
            SearchText = gdbName,
            TextColor = s_rootColor,
            TextWeight = FontWeights.Bold,
            OriginalIndex = order++,
            IsExpanded = true
        };

        // Dataset nodes are created the first time one of their items is seen, keyed
        // case-insensitively.
        var datasetNodes = new Dictionary<string, GdbTreeNode>(StringComparer.OrdinalIgnoreCase);
        var rootLevelNodes = new List<GdbTreeNode>();

        // The geodatabase is disposed when the walk ends, also when an exception leaves this
        // method and LoadGdbAsync reports it.
        using (var gdb = FileGDB.Core.FileGDB.Open(path))
        {
            foreach (var entry in gdb.Catalog)
            {
                // System tables and entries without table data are left out of both the tree and
                // the item count.
                if (entry.IsSystemTable() || !entry.TableExists())
                {
                    continue;
                }

                string fullName = entry.Name;
                string displayName;
                string? parentDatasetName = null;

                // Names of items inside a dataset carry the dataset name before the first
                // backslash: "Transport\Roads" gives dataset "Transport" and display name "Roads".
                // Names without a backslash go at root level.
                int slashIndex = fullName.IndexOf('\\');
                if (slashIndex >= 0)
                {
                    parentDatasetName = fullName.Substring(0, slashIndex);
                    displayName = fullName.Substring(slashIndex + 1);
                }
                else
                {
                    displayName = fullName;
                }

                FileGDB.Core.Table table;
                try
                {
                    table = gdb.OpenTable(entry.ID);
                }
                catch
                {
                    // An entry whose table cannot be opened is skipped and not counted.
                    continue;
                }

                using (table)
                {
                    var geom = table.GeometryType;
                    bool isRaster = false;
                    
                    // Without geometry the table is either a plain table or a raster; any field of
                    // type Raster marks it as a raster.
                    if (geom == FileGDB.Core.GeometryType.None)
                    {
                        foreach (var field in table.Fields)
                        {
                            if (field.Type == FileGDB.Core.FieldType.Raster)
                            {
                                isRaster = true;
                                break;
                            }
                        }
                    }

                    string? iconPath;
                    string type;
                    if (geom == FileGDB.Core.GeometryType.None)
                    {
                        iconPath = isRaster 
                            ? "pack://application:,,,/icons/Raster Dataset_256.ico" 
                            : "pack://application:,,,/icons/Table_256.ico";
                        type = isRaster ? "raster" : "table";
                    }
                    else if (geom == FileGDB.Core.GeometryType.Point || geom == FileGDB.Core.GeometryType.Multipoint)
                    {
                        // Point and Multipoint share the point type, toggle and icon.
                        iconPath = "pack://application:,,,/icons/Point_256.ico";
                        type = "point";
                    }
                    else if (geom == FileGDB.Core.GeometryType.Polyline)
                    {
                        iconPath = "pack://application:,,,/icons/Polyline_256.ico";
                        type = "line";
                    }
                    else if (geom == FileGDB.Core.GeometryType.Polygon)
                    {
                        iconPath = "pack://application:,,,/icons/Polygon_256.ico";
                        type = "polygon";
                    }
                    else
                    {
                        // Any other geometry gets no icon and the "unknown" type, which no toggle
                        // hides.
                        iconPath = null;
                        type = "unknown";
                    }

                    // The localized type label is shown in brackets after the name and is included
                    // in SearchText, so items can also be found by their type label.
                    string typeCN = type switch
                    {
                        "point" => "点要素",
                        "line" => "线要素",
                        "polygon" => "面要素",
                        "raster" => "栅格",
                        "table" => "表格",
                        _ => "未知"
                    };

                    // The key uses the full catalog name, so items with the same name in different
                    // datasets keep separate expanded state. SearchText also holds the full name,
                    // so searching for a dataset name finds its items as well.
                    var featureNode = new GdbTreeNode
                    {
                        Key = $"item:{entry.Name}",
                        IconPath = iconPath,
                        DisplayText = $"{displayName}  [{typeCN}]",
                        Name = displayName,
                        SearchText = $"{displayName} {typeCN} {entry.Name}",
                        TextColor = s_featureColor,
                        CatalogEntry = entry,
                        ItemType = type,
                        OriginalIndex = order++
                    };

                    // With field details on, non-raster items get a count node plus one node per
                    // field; otherwise they get only the count node, and rasters get no children
                    // at all.
                    if (showFields && type != "raster")
                    {
                        AddFieldDetailNodes(featureNode, table, ref order);
                    }
                    else
                    {
                        if (!isRaster)
                        {
                            // An exception from RowCount only leaves out the count node; the item
                            // itself is still added.
                            try
                            {
                                featureNode.Children.Add(new GdbTreeNode
                                {
                                    Key = featureNode.Key + ":count",
                                    DisplayText = $"  {table.RowCount} 条记录",
                                    Name = "记录数",
                                    SearchText = $"{table.RowCount} 条记录 记录数",
                                    TextColor = s_countColor,
                                    TextWeight = FontWeights.Normal,
                                    OriginalIndex = order++
                                });
                            }
                            catch { }
                        }
                    }

                    // Counted once per item added to the tree, whatever its type.
                    itemCount++;

                    if (parentDatasetName is not null)
                    {
                        if (!datasetNodes.ContainsKey(parentDatasetName))
                        {
                            // The dataset's OriginalIndex is taken when its first item is met,
                            // after that item's own index, and this is what places it among
                            // root-level items in Default order.
                            datasetNodes[parentDatasetName] = new GdbTreeNode
                            {
                                Key = $"dataset:{parentDatasetName}",
                                IconPath = "pack://application:,,,/icons/Feature Dataset_256.ico",
                                DisplayText = parentDatasetName,
                                Name = parentDatasetName,
                                SearchText = parentDatasetName,
                                TextColor = s_dsColor,
                                TextWeight = FontWeights.SemiBold,
                                OriginalIndex = order++
                            };
                        }
                        datasetNodes[parentDatasetName].Children.Add(featureNode);
                    }
                    else
                    {
                        rootLevelNodes.Add(featureNode);
                    }
                }
            }
        }

        // Datasets are added here before root-level items, but FilterClone re-sorts every level.
        // In Default mode the root's children are therefore shown by OriginalIndex.
        foreach (var ds in datasetNodes.Values.OrderBy(n => n.OriginalIndex))
        {
            gdbRoot.Children.Add(ds);
        }
        gdbRoot.Children.AddRange(rootLevelNodes.OrderBy(n => n.OriginalIndex));

        return (new List<GdbTreeNode> { gdbRoot }, itemCount);
    }

    /// <summary>
    /// Appends a count node and one node per attribute field to parentNode, continuing the caller's
    /// order counter through ref so the new nodes keep parse order. ObjectID and Geometry fields
    /// are left out. A non-nullable String field NAME with alias "Name" gets the label "  NAME
    /// (&lt;String label&gt;) [Name] (必填)". Field keys add ":field:" and the field name to the item
    /// key.
    /// </summary>
    private void AddFieldDetailNodes(GdbTreeNode parentNode, FileGDB.Core.Table table, ref int order)
    {
        try
        {
                // As in ParseGdbInBackground, a failing RowCount only leaves out the count node;
                // the field nodes are still added.
                parentNode.Children.Add(new GdbTreeNode
                {
                    Key = parentNode.Key + ":count",
                    DisplayText = $"  共 {table.RowCount} 条记录",
                    Name = "记录数",
                    SearchText = $"{table.RowCount} 条记录 记录数",
                    TextColor = s_countColor,
                    TextWeight = FontWeights.Normal,
                    OriginalIndex = order++
                });
        }
        catch { }

        foreach (var field in table.Fields)
        {
            if (field.Type == FileGDB.Core.FieldType.ObjectID ||
                field.Type == FileGDB.Core.FieldType.Geometry)
            {
                continue;
            }

            string typeName = GetFieldTypeName(field.Type);
            string aliasStr = !string.IsNullOrEmpty(field.Alias) ? $" [{field.Alias}]" : "";
            string nullableStr = field.Nullable ? "" : " (必填)";
            string fullName = $"  {field.Name} ({typeName}){aliasStr}{nullableStr}";

            parentNode.Children.Add(new GdbTreeNode
            {
                Key = parentNode.Key + ":field:" + field.Name,
                DisplayText = fullName,
                Name = field.Name,
                SearchText = $"{field.Name} {typeName} {field.Alias}",
                TextColor = s_fieldColor,
                TextWeight = FontWeights.Normal,
                OriginalIndex = order++
            });
        }
    }

    private void BtnExpandAll_Click(object sender, RoutedEventArgs e)
    {
        SetExpandedRecursive(_displayedRootNodes, true);
        SaveExpandedState(_displayedRootNodes);
        GdbTreeView.Items.Refresh();
    }

    private void BtnCollapseAll_Click(object sender, RoutedEventArgs e)
    {
        SetExpandedRecursive(_displayedRootNodes, false);
        SaveExpandedState(_displayedRootNodes);
        GdbTreeView.Items.Refresh();
    }

    private static void SetExpandedRecursive(IEnumerable<GdbTreeNode> nodes, bool expanded)
    {
        foreach (GdbTreeNode node in nodes)
        {
            node.IsExpanded = expanded;
            SetExpandedRecursive(node.Children, expanded);
        }
    }

    /// <summary>
    /// Gives the label used in field nodes and in their SearchText; a FieldType outside the listed
    /// cases falls back to its enum name.
    /// </summary>
    private static string GetFieldTypeName(FileGDB.Core.FieldType type)
    {
        return type switch
        {
            FileGDB.Core.FieldType.Int16 => "短整型",
            FileGDB.Core.FieldType.Int32 => "整型",
            FileGDB.Core.FieldType.Float32 => "单精度浮点",
            FileGDB.Core.FieldType.Float64 => "双精度浮点",
            FileGDB.Core.FieldType.String => "字符串",
            FileGDB.Core.FieldType.DateTime => "日期时间",
            FileGDB.Core.FieldType.ObjectID => "对象ID",
            FileGDB.Core.FieldType.Geometry => "几何",
            FileGDB.Core.FieldType.Binary => "二进制",
            FileGDB.Core.FieldType.Raster => "栅格",
            FileGDB.Core.FieldType.GUID => "GUID",
            FileGDB.Core.FieldType.GlobalID => "全局ID",
            FileGDB.Core.FieldType.XML => "XML",
            FileGDB.Core.FieldType.Int64 => "长整型",
            FileGDB.Core.FieldType.DateOnly => "仅日期",
            FileGDB.Core.FieldType.TimeOnly => "仅时间",
            FileGDB.Core.FieldType.DateTimeWithOffset => "带时区日期时间",
            _ => type.ToString()
        };
    }
}
