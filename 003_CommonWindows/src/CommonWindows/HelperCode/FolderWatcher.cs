/*
 * Keeps an observable list of the files and top-level folders inside one folder in step with the
 * disk. The constructor fills Items from GetItems and then starts a FileSystemWatcher over the
 * whole subtree. Each change, rename or error is passed to the UI thread, where the handler edits
 * Items under a shared lock and then raises CollectionChanged. Changed paths are patched in place,
 * while a watcher error rebuilds the list.
 */
using CommonLib;
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace CommonWindows.HelperCode {
    public class FolderWatcher : IDisposable {
        private readonly FileSystemWatcher _watcher;
        private readonly object _onFilesystemChangeLockObject = new object();

        public ObservableCollection<FolderWatcherItem> Items { get; }

        /// <summary>
        /// Raised after each handled change, on the UI thread, with null arguments, so listeners
        /// re-read Items.
        /// </summary>
        public event NotifyCollectionChangedEventHandler? CollectionChanged;
        public string WatchedPath => _watcher?.Path;
        public FolderWatcher(string path) {
            ExceptionHelper.ThrowIfArgNull(path, nameof(path));
            if(Directory.Exists(path) == false) {
                // A missing folder is created so the watcher has a valid path to attach to.
                Directory.CreateDirectory(path);
            }
            Items = GetItems(path).ToObservable();

            _watcher = new FileSystemWatcher() {
                Path = path,
                IncludeSubdirectories = true,
                NotifyFilter =  NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            };
            _watcher.Changed += (s, e) => onFilesystemChange(s, e, Items, path);
            _watcher.Created += (s, e) => onFilesystemChange(s, e, Items, path);
            _watcher.Deleted += (s, e) => onFilesystemChange(s, e, Items, path);
            _watcher.Renamed += (s, e) => onFilesystemChange(s, e, Items, path);
            _watcher.Error += watcher_Error;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Lists immediate subdirectories and files, newest first. With includeRoot it returns one
        /// DirectoryItem for the folder itself. A missing folder, or a file path, gives an empty
        /// list.
        /// </summary>
        public static List<FolderWatcherItem> GetItems(string rootPath, bool includeRoot = false) {
            var list = new List<FolderWatcherItem>();
            var rootDirectory = new DirectoryInfo(rootPath);
            if(rootDirectory.Exists) {
                if(includeRoot) {
                    list.Add(new DirectoryItem(rootDirectory));
                } else {
                    // Access-denied errors are skipped, and an IOException only when the root's
                    // name matches the filter's suffix. GetFiles below is not guarded.
                    try {
                        foreach(var d in rootDirectory.GetDirectories())//can fail, example: "access denied" which should be ignored gracefully
                        {
                            list.Add(new DirectoryItem(d));
                        }
                    } catch(IOException) when(rootDirectory.FullName.EndsWith("\\T3RRA")) {
                    } catch(UnauthorizedAccessException) {
                    }
                    foreach(var f in rootDirectory.GetFiles()) {
                        list.Add(new FileItem(f));
                    }
                }

            }
            return list.OrderByDescending(item => item.ModifiedTime).ToList();
        }

        /// <summary>
        /// Reports the exception, then rebuilds Items from scratch.
        /// </summary>
        private void watcher_Error(object sender, ErrorEventArgs e) {
            Telemetry.TrackException(e.GetException());
            DispatcherHelper.RunOnUI(() => {
                lock(_onFilesystemChangeLockObject) {
                    Items.Clear();
                    Items.AddAll(GetItems(WatchedPath));//Add itmes degrades object oriented approach, so clear items first, then refresh
                }
            }, priority: DispatcherPriority.Send);
        }

        /// <summary>
        /// Every top-level item whose path starts with the changed path is dropped first, so a
        /// removed folder takes its entries with it.
        /// </summary>
        private void onFilesystemChange(object source, FileSystemEventArgs e, ObservableCollection<FolderWatcherItem> items, string rootPath) {

            var dispatcherPriority = DispatcherPriority.Send;
            DispatcherHelper.RunOnUI(() => {
                Console.WriteLine("File: " + e.FullPath + " " + e.ChangeType);
                lock(_onFilesystemChangeLockObject) {
                    //Root item for changed disk portion
                    items.RemoveAll(items.Where(i => i.Path.StartsWith(e.FullPath, StringComparison.OrdinalIgnoreCase)));

                    var updateParent = true;
                    switch(e.ChangeType) {
                        case WatcherChangeTypes.Created:
                            //Builds on previous structure
                            break;
                        case WatcherChangeTypes.Deleted:
                            //Builds on previous structure
                            break;
                        // Only this combination and unlisted change types skip the parent update.
                        case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
                            updateParent = false;
                            break;
                        case WatcherChangeTypes.Changed:
                            //Builds on previous structure
                            break;
                        // The old path must go too, because the prefix removal matched only the
                        // new one.
                        case WatcherChangeTypes.Renamed:
                            //Remove old name
                            items.RemoveAll(items.Where(i => i.Path == (e as RenamedEventArgs).OldFullPath));
                            break;
                        default:
                            updateParent = false;
                            break;
                    }
                    if(updateParent) {
                        //Find item that matches / updates
                        var dirItems = items.Select(i => i as DirectoryItem).Where(i => i != null);
                        dirItems = dirItems.Concat(dirItems.SelectMany(i => i.ChildDirectories));
                        var currentPath = e.FullPath;
                        var parentItemOfChange = dirItems.FirstOrDefault(i => i.Path == currentPath);
                        // Walks up a level at a time until a listed directory matches, or the root
                        // or drive root is reached. Example: with root C:\d and C:\d\a listed, a
                        // change to C:\d\a\b\c.txt tries c.txt, then b, then matches C:\d\a, which
                        // is refreshed.
                        while(parentItemOfChange is null && currentPath != rootPath && Path.GetPathRoot(currentPath) != currentPath) {
                            currentPath = Path.GetFullPath(Path.Combine(currentPath, ".."));//Get next level up
                            parentItemOfChange = dirItems.FirstOrDefault(i => i.Path == currentPath);
                        }
                        if(parentItemOfChange != null) {
                            parentItemOfChange.Refresh();
                        } else if(File.Exists(e.FullPath) && string.Equals(Path.GetDirectoryName(e.FullPath), rootPath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) {
                            items.Insert(0, new FileItem(new FileInfo(e.FullPath)));
                        } else {//Add filtered and sub items - probably a new root item, no attached items yet
                            // Anything else, such as a new top-level folder, is loaded as one
                            // DirectoryItem.
                            items.AddAll(GetItems(e.FullPath, includeRoot: true));
                        }
                    }
                }
                CollectionChanged?.Invoke(this, null);
            }, priority: dispatcherPriority);

        }

        /// <summary>
        /// Returns at once; clearing and watcher disposal happen later on a background task.
        /// </summary>
        public void Dispose() {
            System.Threading.Tasks.Task.Run(() => {
                DispatcherHelper.RunOnUI(() => this.Items?.Clear(), priority: DispatcherPriority.Send);
                this._watcher?.Dispose();
            });

        }
    }
}
