/*
 * A node of a display tree for a geodatabase catalog. It holds the node's text, icon path and
 * styling, the CatalogEntry it represents and its child nodes; a node with no ItemType is a
 * grouping container.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using FileGDB.Core;

namespace GdbSchemaParser
{
    public class GdbTreeNode
    {
        public string Key { get; set; } = "";
        public string IconPath { get; set; }
        public string DisplayText { get; set; } = "";
        public string Name { get; set; } = "";
        public string SearchText { get; set; } = "";
        public Brush TextColor { get; set; } = Brushes.Black;
        public FontWeight TextWeight { get; set; } = FontWeights.Normal;
        public List<GdbTreeNode> Children { get; set; } = new List<GdbTreeNode>();
        public CatalogEntry CatalogEntry { get; set; }
        // GDB 项类型，null 表示分组容器
        public string ItemType { get; set; }
        public int OriginalIndex { get; set; }

        public bool IsContainer => ItemType == null;

        /// <summary>浅表复制:只复制自身字段,不复制 Children 集合。</summary>
        public GdbTreeNode CloneShallow()
        {
            // Children is not copied: the clone gets a fresh empty list from the initializer, so
            // adding to it leaves the source untouched, while CatalogEntry and TextColor remain
            // shared references.
            return new GdbTreeNode
            {
                Key = Key,
                IconPath = IconPath,
                DisplayText = DisplayText,
                Name = Name,
                SearchText = SearchText,
                TextColor = TextColor,
                TextWeight = TextWeight,
                CatalogEntry = CatalogEntry,
                ItemType = ItemType,
                OriginalIndex = OriginalIndex,
                IsExpanded = IsExpanded
            };
        }

        public bool IsExpanded { get; set; }
    }
}
