/*
 * Builds a small tree in a fresh temp folder and drains FileListEnumerator in sets of at most
 * three. It checks the order, count and uniqueness of the paths, and that GetNextSetInfo's per-set
 * counts add up to the tree's items and bytes. The tree is deleted after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RPCViewerDnDUtility.CommonClasses;
using Xunit;

namespace RPCViewerDnDUtility.Tests
{
    public class FileListEnumeratorTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps runs from sharing a folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "dnd-enum-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string MakeFile(string relativePath, int size)
        {
            string path = Path.Combine(root, relativePath);
            // Creates the parent folders first, so nested paths can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        [Fact]
        public void WalksFoldersBeforeTheirContentsInBoundedSetsAndCountsTheBytes()
        {
            string photos = Path.Combine(root, "photos");
            MakeFile(@"photos/a.jpg", 100);
            MakeFile(@"photos/2019/b.jpg", 200);
            MakeFile(@"photos/2019/june/c.jpg", 300);
            // An empty folder still counts as an item in the walk.
            Directory.CreateDirectory(Path.Combine(root, "photos/empty"));
            string lone = MakeFile("lone.txt", 50);
            CArchiveList list = new CArchiveList();
            list.add(lone);
            list.add(photos);

            FileListEnumerator enumerator = new FileListEnumerator();
            enumerator.Init_input_list(ref list);
            List<string> all = new List<string>();
            List<string> set = new List<string>();
            int rc;
            // GetNextSet gives 1 while it has filled a set and 0 at the end; set is cleared here
            // so each pass sees only the newest set.
            while ((rc = enumerator.GetNextSet(ref set, 3)) == 1)
            {
                Assert.InRange(set.Count, 1, 3);
                all.AddRange(set);
                set.Clear();
            }
            Assert.Equal(0, rc);
            // Asking again after the end still gives 0.
            Assert.Equal(0, enumerator.GetNextSet(ref set, 3));

            // The 8 items are lone.txt, photos, a.jpg, 2019, b.jpg, june, c.jpg and empty.
            Assert.Equal(8, all.Count);
            Assert.Equal(lone, all[0]);
            Assert.Equal(photos, all[1]);
            Assert.Equal(all.Count, all.Distinct().Count());
            for (int i = 0; i < all.Count; i++)
            {
                string parent = Path.GetDirectoryName(all[i]);
                // Top-level items sit directly in root, which is never listed itself.
                if (parent != root)
                {
                    // Each folder must be listed before anything inside it.
                    Assert.True(all.IndexOf(parent) >= 0 && all.IndexOf(parent) < i, parent + " must come before " + all[i]);
                }
            }

            // As FileTransferEngine.calculate_total_progress_info adds up the totals.
            FileListEnumerator counter = new FileListEnumerator(ref list);
            long nitems = 0, size = 0, totalItems = 0, totalSize = 0;
            while (counter.GetNextSetInfo(ref nitems, ref size, 3) > 0)
            {
                Assert.InRange(nitems, 1, 3);
                totalItems += nitems;
                totalSize += size;
            }
            Assert.Equal(8, totalItems);
            // 650 is 50 + 100 + 200 + 300; folders add no bytes.
            Assert.Equal(650, totalSize);
        }
    }
}
