/*
 * Supplies the generic tree view with three lookups over folder-watcher entries: each entry's path
 * as its key, children only for directory entries, and the parent that the entry itself stores.
 */
using System.Collections.Generic;

using CommonWindows.HelperCode;

using Hardcodet.Wpf.GenericTreeView;

namespace WelveRix.Views.Windows
{
    public class FileTree : TreeViewBase<FolderWatcherItem>
    {
        public override string GetItemKey(FolderWatcherItem item)
        {
           return item.Path;
        }

        public override ICollection<FolderWatcherItem> GetChildItems(FolderWatcherItem parent)
        {

            if(parent is DirectoryItem dirparent)
            {
                return dirparent.Items;
            }
            // Entries that are not directories get a new, empty collection on every call, so they
            // show no children.
            return new System.Collections.ObjectModel.Collection<FolderWatcherItem>();
        }

        public override FolderWatcherItem GetParentItem(FolderWatcherItem item)
        {
            return item.Parent;
        }
    }

}
