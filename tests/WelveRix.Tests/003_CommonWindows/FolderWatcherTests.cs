using System;
using System.IO;
using System.Linq;
using System.Threading;
using CommonWindows.HelperCode;
using Xunit;

namespace WelveRix.Tests.CommonWindows
{
    public class FolderWatcherTests
    {
        [Fact]
        public void SeesAFileAppearInAWatchedFolder()
        {
            var root = Path.Combine(Path.GetTempPath(), "FolderWatcher_" + Guid.NewGuid().ToString("N"));
            var farm = Path.Combine(root, "Grower", "Farm");
            Directory.CreateDirectory(farm);
            try
            {
                var watcher = new FolderWatcher(root);
                var grower = Assert.IsType<DirectoryItem>(Assert.Single(watcher.Items));
                var changed = new ManualResetEventSlim();
                watcher.CollectionChanged += (s, e) => changed.Set();
                Thread.Sleep(1500); // on Linux the watcher adds its watches on the subfolders in the background (slower on a busy machine)

                File.WriteAllText(Path.Combine(farm, "Field.tci"), "x");

                var found = false;
                for (var i = 0; i < 50 && !found; i++)
                {
                    changed.Wait(100);
                    found = grower.ChildDirectories.SelectMany(d => d.Items).Any(f => f is FileItem && f.Name == "Field.tci");
                }
                Assert.True(found);
                watcher.Dispose();
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void SeesAFileAppearInTheWatchedFolderItself()
        {
            var root = Path.Combine(Path.GetTempPath(), "FolderWatcher_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                var watcher = new FolderWatcher(root);
                var changed = new ManualResetEventSlim();
                watcher.CollectionChanged += (s, e) => changed.Set();
                Thread.Sleep(500);

                File.WriteAllText(Path.Combine(root, "Field.tci"), "x");

                var found = false;
                for (var i = 0; i < 50 && !found; i++)
                {
                    changed.Wait(100);
                    found = watcher.Items.ToList().Any(f => f is FileItem && f.Name == "Field.tci");
                }
                Assert.True(found);
                watcher.Dispose();
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
