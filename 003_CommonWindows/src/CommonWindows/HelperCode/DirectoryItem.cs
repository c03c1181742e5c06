using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;

using CommonLib.HelperCode;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// THis class represents a directory or folder. It contains a list of folder items which could be directory items or file items.
    /// </summary>
    public class DirectoryItem : FolderWatcherItem
    {
        /// <summary>
        /// Points to the items that are subordinate in this item.
        /// </summary>
        public ObservableCollection<FolderWatcherItem> Items { get; set; } = new ObservableCollection<FolderWatcherItem>();
        public DirectoryItem() { }

        /// <summary>
        ///  Creates an item from a directory path
        /// </summary>
        /// <param name="fullPath"></param>
        public DirectoryItem(string fullPath) : this(new DirectoryInfo(fullPath)) { }
        public DirectoryItem(DirectoryInfo directory)
        {
            Name = directory.Name;
            ModifiedTime = directory.LastWriteTime;
            CreatedTime = directory.CreationTime;
            Path = directory.FullName;
            DirectoryInfo = directory;
            Items = new ObservableCollection<FolderWatcherItem>();
            Refresh();
        }

        /// <summary>
        /// DirectoryInfo connected to this directory item
        /// </summary>
        public DirectoryInfo DirectoryInfo { get; private set; }


        /// <summary>
        /// Child directories (not including files - and not including this directory)
        /// </summary>
        public IEnumerable<DirectoryItem> ChildDirectories
        {
            get
            {
                // get all the child directories organized in no particular order
                IEnumerable<DirectoryItem> childDirectories = from i in Items select i as DirectoryItem into i where i != null select i;

                // process this recursively, and concat the list 
                return childDirectories.Concat(childDirectories.SelectMany(i => i.ChildDirectories));

            }
        }


        /// <summary>
        /// updates children 
        /// </summary>
        public void Refresh()
        {
            Items.Clear();
            List<FolderWatcherItem> items = FolderWatcher.GetItems(Path);
            foreach (FolderWatcherItem item in items) { item.Parent =  this;} 
            Items.AddAll(items);

        }


        public override FolderWatcherItem Clone()
        {
            DirectoryItem clone = new DirectoryItem
            {
                Name = Name,
                ModifiedTime = ModifiedTime,
                CreatedTime = CreatedTime,
                Path = Path,
                Parent = Parent,
                Reference = this,
                Items = (from i in Items select i.Clone()).ToObservable(),
            };
            foreach (FolderWatcherItem item in clone.Items) { item.Parent = clone; }
            return clone;
        }

        /// <summary>
        /// this item is shown (duh) but has no equivalent in the file system
        /// </summary>
        public void AddFakeItem(FolderWatcherItem item)
        {
            Items.Add(item);
            item.Parent = this;
        }
    }
}
