/*
 * Compares the files listed in an UpgradeInfo against a local base directory. The two QuickCheck
 * overloads only answer whether everything matches, one sequentially with progress and one across
 * parallel tasks. Check instead creates the listed folders and reports each file to an
 * ICompareHandler as missing, changed or passing. All three test a file by existence, then size,
 * then MD5, so the costly hash is computed only when the cheaper tests pass. All of them resolve
 * names through GetPathInBaseDir and skip any name that would land outside BaseDir.
 */
using RenreVex.AutoUp.Core.Entity;
using RenreVex.AutoUp.Detector.Comparer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace RenreVex.AutoUp.Detector
{
    public class Detector
    {
        public Detector(string baseDir, UpgradeInfo upgradeInfo)
        {
            BaseDir = baseDir;
            UpgradeInfo = upgradeInfo;
        }

        public string BaseDir { get; }
        public UpgradeInfo UpgradeInfo { get; }

        public bool QuickCheck(Action<int, int, string> itemCheckCallback = null)
        {
            // Smallest files are checked first, so cheap mismatches are found before large files
            // are hashed; the method returns false at the first mismatch.
            var items = (UpgradeInfo.FileItems ?? new List<FileItem>()).OrderBy(f => f.Size);
            int total = items.Count();
            int processed = 0;

            foreach (var item in items)
            {
                processed++;

                var path = GetPathInBaseDir(item.FileName);
                if (path == null)
                    continue;
                var file = new FileInfo(path);

                // The callback gets the total, the 1-based count so far and the full path, before
                // the file is tested; skipped paths still count toward processed but raise no
                // callback.
                if (itemCheckCallback != null)
                    itemCheckCallback.Invoke(total, processed, file.FullName);

                if (!file.Exists)
                    return false;
                if (file.Length != item.Size)
                    return false;
                if (file.GetMD5().ToBase64String() != item.Base64MD5)
                    return false;
            }
            return true;
        }
        public bool QuickCheck(byte threadCount)
        {
            var result = true;

            // The tasks share the result flag, and each one checks it before every item so that it
            // stops once another task has found a mismatch.
            var groups = (UpgradeInfo.FileItems ?? new List<FileItem>()).Balance(threadCount);
            var tasks = new List<Task>();
            foreach (var group in groups)
            {
                var task = new Task(() =>
                {
                    foreach (var item in group)
                    {
                        if (!result)
                            return;
                        var path = GetPathInBaseDir(item.FileName);
                        if (path == null)
                            continue;
                        var file = new FileInfo(path);
                        if (!file.Exists
                            || file.Length != item.Size
                            || file.GetMD5().ToBase64String() != item.Base64MD5)
                        {
                            result = false;
                            return;
                        }
                    }
                });
                tasks.Add(task);
                task.Start();
            }
            Task.WaitAll(tasks.ToArray());
            return result;
        }

        public void Check(ICompareHandler handler = null)
        {
            // Without a handler, SimpleCompareHandler is used, which downloads during this loop.
            if (handler == null)
                handler = new SimpleCompareHandler();

            // Folders are created before any file is handled, so listed folders exist even when no
            // file goes into them.
            if (UpgradeInfo.Folders != null)
                foreach (var item in UpgradeInfo.Folders)
                {
                    var folder = GetPathInBaseDir(item);
                    if (folder == null)
                        continue;
                    Directory.CreateDirectory(folder);
                }
            // Each test has its own try, so a failure for one file is recorded and the loop moves
            // on to the next file; all errors surface together as one AggregateException after the
            // loop.
            var errors = new List<Exception>();
            try
            {
                if (UpgradeInfo.FileItems != null)
                {
                    foreach (var item in UpgradeInfo.FileItems)
                    {
                        var path = GetPathInBaseDir(item.FileName);
                        if (path == null)
                            continue;
                        var file = new FileInfo(path);
                        try
                        {
                            if (!file.Exists)
                            {
                                handler.Missing(item, file);
                                continue;
                            }
                        }
                        catch (Exception ex) { errors.Add(ex); continue; }
                        try
                        {
                            if (file.Length != item.Size)
                            {

                                handler.Changed(item, file);
                                continue;
                            }
                        }
                        catch (Exception ex) { errors.Add(ex); continue; }
                        try
                        {
                            if (file.GetMD5().ToBase64String() != item.Base64MD5)
                            {
                                handler.Changed(item, file);
                                continue;
                            }
                        }
                        catch (Exception ex) { errors.Add(ex); continue; }
                        // Pass has no per-file catch, so an exception here reaches the outer catch
                        // and ends the loop for the remaining files.
                        handler.Pass(item, file);
                    }
                }
            }
            catch (Exception ex) { errors.Add(ex); }
            if (errors.Count > 0)
                throw new AggregateException(errors);
        }

        private string GetPathInBaseDir(string name)
        {
            // The root gets a trailing separator so that a sibling such as C:\app2 is not accepted
            // as lying inside C:\app.
            var root = Path.GetFullPath(BaseDir + Path.DirectorySeparatorChar);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(BaseDir + Path.DirectorySeparatorChar + name);
            // For example, BaseDir C:\app with name ..\x.dll resolves to C:\x.dll, which does not
            // start with C:\app\, so null is returned and callers skip the item; the comparison
            // ignores case.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
    }
}
