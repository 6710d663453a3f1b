using RenreVex.AutoUp.Core.Entity;
using RenreVex.AutoUp.Detector.Comparer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace RenreVex.AutoUp.Tests
{
    public class DetectorTests : IDisposable
    {
        /// <summary>
        /// The random name keeps parallel or repeated runs from sharing files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string baseDir;

        public DetectorTests()
        {
            // Only source is created here; app appears through Install or downloads, and in
            // ReleaseWithoutListsPasses it never exists at all.
            baseDir = Path.Combine(root, "app");
            Directory.CreateDirectory(Path.Combine(root, "source"));
        }

        public void Dispose()
        {
            // The recursive delete removes both the released and the installed copies.
            Directory.Delete(root, true);
        }

        // Writes the content as a released file and returns its item, with a file:// Url.
        FileItem Item(string fileName, string content)
        {
            // The source name is unrelated to FileName, so the detector can find the content only
            // through Url.
            var source = Path.Combine(root, "source", Path.GetRandomFileName());
            File.WriteAllText(source, content);
            // Size and hash come from the bytes actually written, so they match what Install
            // writes for the same string.
            var bytes = File.ReadAllBytes(source);
            return new FileItem
            {
                FileName = fileName,
                Size = bytes.Length,
                Base64MD5 = Convert.ToBase64String(MD5.HashData(bytes)),
                Url = new Uri(source).AbsoluteUri
            };
        }

        string Install(string fileName, string content)
        {
            var path = Path.Combine(baseDir, fileName);
            // This creates nested folders such as "sub" for "sub/b.txt".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        RenreVex.AutoUp.Detector.Detector Detector(params FileItem[] items)
        {
            return new RenreVex.AutoUp.Detector.Detector(baseDir, new UpgradeInfo { FileItems = items.ToList() });
        }

        [Fact]
        public void QuickCheckReportsEachFileSmallestFirstAndFailsOnAnyDifference()
        {
            var detector = Detector(Item("a.txt", "aaaa"), Item("sub/b.txt", "bbb"));
            var a = Install("a.txt", "aaaa");
            var b = Install("sub/b.txt", "bbb");
            var calls = new List<(int, int, string)>();

            Assert.True(detector.QuickCheck((total, processed, path) => calls.Add((total, processed, path))));
            // The expected order is b (3 bytes) before a (4 bytes). Each call carries the total of
            // 2, the running count and the full installed path.
            Assert.Equal(new[] { (2, 1, b), (2, 2, a) }, calls);

            // Three failures follow: a larger size (4 vs 3 bytes), the same size with different
            // content ("bbc"), so only the digest differs, and a missing file.
            File.WriteAllText(b, "bbbb");
            Assert.False(detector.QuickCheck());
            File.WriteAllText(b, "bbc");
            Assert.False(detector.QuickCheck());
            File.Delete(b);
            Assert.False(detector.QuickCheck());
        }

        [Fact]
        public void QuickCheckOnThreadsChecksEveryFileAndSkipsNamesOutsideBaseDir()
        {
            var items = Enumerable.Range(0, 5).Select(i => Item("f" + i, "content " + i)).ToList();
            // "../outside.txt" lies outside baseDir and is never installed, yet QuickCheck(2) must
            // still pass, so such names are skipped rather than counted as missing.
            items.Insert(0, Item("../outside.txt", "x"));
            var detector = Detector(items.ToArray());
            for (var i = 0; i < 5; i++)
                Install("f" + i, "content " + i);

            Assert.True(detector.QuickCheck(2));
            // "content 5" has the same length as "content 4", so only the digest can reveal the
            // change.
            Install("f4", "content 5");
            Assert.False(detector.QuickCheck(2));
        }

        [Fact]
        public void CheckDownloadsMissingAndChangedFilesAndLeavesTheRest()
        {
            var detector = Detector(
                Item("good.txt", "good"),
                Item("data/new.txt", "new"),
                Item("size.txt", "right"),
                Item("content.txt", "right"),
                Item("../outside.txt", "outside"));
            // "../folder" must not be created, as the assertion below checks.
            detector.UpgradeInfo.Folders = new List<string> { "data", "../folder" };
            var good = Install("good.txt", "good");
            var written = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // An old fixed timestamp that survives Check proves the matching file was not
            // rewritten.
            File.SetLastWriteTimeUtc(good, written);
            // "wrong!" differs by size (6 vs 5 bytes), while "wrong" differs only by content.
            Install("size.txt", "wrong!");
            Install("content.txt", "wrong");

            detector.Check();

            Assert.Equal("new", File.ReadAllText(Path.Combine(baseDir, "data", "new.txt")));
            Assert.Equal("right", File.ReadAllText(Path.Combine(baseDir, "size.txt")));
            Assert.Equal("right", File.ReadAllText(Path.Combine(baseDir, "content.txt")));
            Assert.Equal(written, File.GetLastWriteTimeUtc(good));
            Assert.True(detector.QuickCheck());
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "folder")));

            // A download that fails is reported, not passed.
            var lost = Item("lost.txt", "lost");
            File.Delete(new Uri(lost.Url).LocalPath);
            detector.UpgradeInfo.FileItems.Add(lost);
            Assert.Throws<AggregateException>(() => detector.Check());
            Assert.False(File.Exists(Path.Combine(baseDir, "lost.txt")));
        }

        [Fact]
        public void FastCompareHandlerDownloadsWhatCheckCollected()
        {
            var detector = Detector(
                Item("new/a.txt", "a"),
                Item("new/b.txt", "bb"),
                Item("new/c.txt", "ccc"),
                Item("changed.txt", "right"));
            Install("changed.txt", "wrong!");
            var handler = new FastCompareHandler(2);

            detector.Check(handler);
            Assert.True(handler.IsChanged);
            // Check(handler) only collects differences: the changed file is expected gone and
            // nothing is downloaded yet.
            Assert.False(File.Exists(Path.Combine(baseDir, "changed.txt")));
            var reported = new List<FileItem>();
            handler.Download(item =>
            {
                // The lock guards the list in case Download calls back from more than one thread.
                lock (reported)
                    reported.Add(item);
            });

            // Every item is reported, including changed.txt; sorting makes the comparison ignore
            // order.
            Assert.Equal(detector.UpgradeInfo.FileItems.OrderBy(i => i.FileName), reported.OrderBy(i => i.FileName));
            Assert.True(detector.QuickCheck());
            Assert.False(handler.IsChanged);
        }

        [Fact]
        public void DownloadWithWrongMD5ThrowsNamingTheFile()
        {
            var item = Item("a.txt", "a");
            // "wrong" can never equal a real digest, so verification after the download fails.
            item.Base64MD5 = "wrong";
            var handler = new FastCompareHandler();
            Detector(item).Check(handler);

            var ex = Assert.Throws<AggregateException>(() => handler.Download());
            Assert.Contains(Path.Combine(baseDir, "a.txt"), ex.InnerException.Message);
        }

        [Fact]
        public void ReleaseWithoutListsPasses()
        {
            // No file or folder lists are set; all three calls must still succeed.
            var detector = new RenreVex.AutoUp.Detector.Detector(baseDir, new UpgradeInfo());

            Assert.True(detector.QuickCheck());
            Assert.True(detector.QuickCheck(2));
            detector.Check();
        }
    }
}
