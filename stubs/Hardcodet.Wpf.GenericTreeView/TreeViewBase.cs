// Stand-in for Hardcodet's generic WPF tree view (not served): a plain WPF TreeView whose nodes take
// their children from GetChildItems. The root items go in the usual ItemsSource/Items.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Hardcodet.Wpf.GenericTreeView
{
    public abstract class TreeViewBase<T> : TreeView where T : class
    {
        /// <summary>A key that tells one item from another.</summary>
        public abstract string GetItemKey(T item);

        public abstract ICollection<T> GetChildItems(T parent);

        public abstract T GetParentItem(T item);

        protected override DependencyObject GetContainerForItemOverride() => new Node(this);

        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItem;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            fillChildren(element, item);
        }

        private void fillChildren(DependencyObject element, object item)
        {
            if (element is TreeViewItem node && item is T data)
                node.ItemsSource = GetChildItems(data);
        }

        private sealed class Node : TreeViewItem
        {
            private readonly TreeViewBase<T> _tree;

            public Node(TreeViewBase<T> tree)
            {
                _tree = tree;
            }

            protected override DependencyObject GetContainerForItemOverride() => new Node(_tree);

            protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeViewItem;

            protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
            {
                base.PrepareContainerForItemOverride(element, item);
                _tree.fillChildren(element, item);
            }
        }
    }
}
