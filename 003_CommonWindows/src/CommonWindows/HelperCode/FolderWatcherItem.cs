/*
 * Models folder entries with a path, timestamps, a Parent link and a Reference to the item a copy
 * came from, plus helpers to copy and flatten trees. Items compare by Path and Reference, so two
 * copies of one FileItem are equal while differing from their source.
 */
using System.IO;
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CommonWindows.HelperCode {
	public static class FolderWatcherItemExtensions {
		/// <summary>
		/// Lazily yields copies of items that pass the filter. The filter tests the source item, so
		/// a failing directory drops its whole subtree. Kept directories get recursively filtered
		/// children, re-parented to the copy.
		/// </summary>
		public static IEnumerable<FolderWatcherItem> CloneAndFilter(this IEnumerable<FolderWatcherItem> items, Func<FolderWatcherItem, bool> filter) {
			foreach(var item in items.ToList()) {
				var clone = item.Clone();
				if(item is DirectoryItem d && clone is DirectoryItem d2) {
					d2.Items = CloneAndFilter(d.Items, filter).ToObservable();
					foreach(var i in d2.Items.ToList()) {
						i.Parent = d2;
					}
				}
				if(filter(item)) {
					yield return clone;
				}
			}
		}

		/// <summary>
		/// Pre-order: each item precedes its descendants.
		/// </summary>
		public static IEnumerable<FolderWatcherItem> SelectMany(this IEnumerable<FolderWatcherItem> items) {
			foreach(var item in items) {
				yield return item;
				if(item is DirectoryItem d) {
					foreach(var child in SelectMany(d.Items)) {
						yield return child;
					}
				}
			}
		}
	}

	public abstract class FolderWatcherItem {
		public string Name { get; set; }
		/// <summary>
		/// Similar to Name, but without file extensions
		/// </summary>
		public string NameWithoutExtension => System.IO.Path.GetFileNameWithoutExtension(Name);
		public string Path { get; set; }
		public DateTime CreatedTime { get; internal set; }
		public DateTime ModifiedTime { get; internal set; }
		public FolderWatcherItem Reference { get; set; }
		public DirectoryItem Parent { get; set; }
		/// <summary>
		/// A top-level item has depth 0, its child 1.
		/// </summary>
		public uint Depth {
			get {
				uint depth = 0;
				DirectoryItem p = Parent;
				while(p != null) {
					depth++;
					p = p.Parent;
				}
				return depth;
			}
		}

		public abstract FolderWatcherItem Clone();
		public override string ToString() {
			return Name;
		}
		public override int GetHashCode() {
			unchecked {
				// Hashes the same pair that == and Equals compare.
				return ((Path?.GetHashCode() ?? 0) * 397) ^ (Reference?.GetHashCode() ?? 0);
			}
		}
		public override bool Equals(object obj) {
			if(obj is FolderWatcherItem fwi && fwi.Path == this.Path && fwi.Reference == this.Reference) {
				return true;
			}
			return base.Equals(obj);
		}

		public static bool operator ==(FolderWatcherItem obj1, FolderWatcherItem obj2) {
			if(ReferenceEquals(obj1, obj2)) {
				return true;
			}
			if(obj1 is null || obj2 is null) {
				return false;
			}
			return obj1.Path == obj2.Path && obj2.Reference == obj1.Reference;
		}

		public static bool operator !=(FolderWatcherItem obj1, FolderWatcherItem obj2) {
			return !(obj1 == obj2);
		}
	}

	public class FileItem : FolderWatcherItem {
		public long Size { get; internal set; }
		public FileInfo FileInfo { get; private set; }

		public FileItem() : base() {

		}

		public FileItem(string fullPath) : this(new FileInfo(fullPath)) {

		}

		public FileItem(FileInfo file) : base() {
			FileInfo = file;
			Name = file.Name;
			Path = file.FullName;
			ModifiedTime = file.LastWriteTime;
			CreatedTime = file.CreationTime;
			// Size stays 0 for a file that no longer exists.
			if(File.Exists(file.FullName)) {
				Size = file.Length;
			}
		}

		public override FolderWatcherItem Clone() {
			// FileInfo is not copied; Reference points back at this item.
			return new FileItem() {
				Parent = this.Parent,
				Name = this.Name,
				Path = this.Path,
				ModifiedTime = this.ModifiedTime,
				CreatedTime = this.CreatedTime,
				Size = this.Size,
				Reference = this,
			};
		}

	}

}
