/*
 * Collects the files a comparison found missing or changed, then downloads them in parallel.
 * Detector.Check calls Missing and Changed, which record each local path with its FileItem in
 * ChangedItems; Changed first deletes the stale copy. Download splits that map with Balance and
 * runs one task per group. Each downloaded file's MD5 is checked, and the map is cleared once
 * every task has finished.
 */
using RenreVex.AutoUp.Core.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace RenreVex.AutoUp.Detector.Comparer
{
    public class FastCompareHandler : ICompareHandler
    {
        /// <summary>
        /// maximumThreads is passed to Balance to decide how the queued downloads are grouped into
        /// tasks.
        /// </summary>
        public FastCompareHandler(int maximumThreads = 5)
        {
            MaximumThreads = maximumThreads;
        }

        public bool IsChanged => ChangedItems.Count > 0;
        public int MaximumThreads { get; }

        /// <summary>
        /// Keyed by local full path, so Dictionary.Add throws if the same path is reported twice
        /// before Download clears it.
        /// </summary>
        Dictionary<string, FileItem> ChangedItems { get; } = new Dictionary<string, FileItem>();

        public virtual void Changed(FileItem item, FileInfo file)
        {
            file.Delete();
            ChangedItems.Add(file.FullName, item);
        }

        public virtual void Missing(FileItem item, FileInfo file)
        {
            ChangedItems.Add(file.FullName, item);
        }

        public virtual void Pass(FileItem item, FileInfo file)
        {

        }

        public void Download(Action<FileItem> downloadCompleteCallback = null)
        {
            if (!IsChanged)
                return;
            var tasks = new List<Task>();

            // Each group gets its own task and its own WebClient, so downloads within a group run
            // one after another while the groups run side by side.
            foreach (var items in ChangedItems.Balance(MaximumThreads))
            {
                tasks.Add(Task.Factory.StartNew(() =>
                {
                    using (var webClient = new WebClient())
                    {
                        foreach (var item in items)
                        {
                            try
                            {
                                webClient.DownloadFile(item.Value.Url, item.Key);
                            }
                            catch (WebException ex)
                            {
                                // If the target directory does not exist, it is created and the
                                // download is tried once more; any other web failure propagates
                                // out of the task.
                                if (ex.InnerException != null && ex.InnerException.GetType() == typeof(DirectoryNotFoundException))
                                {
                                    new FileInfo(item.Key).Directory.Create();
                                    webClient.DownloadFile(item.Value.Url, item.Key);
                                }
                                else
                                    throw ex;
                            }

                            // A hash mismatch throws inside the task, and Task.WaitAll re-raises
                            // it wrapped in an AggregateException, so ChangedItems.Clear is
                            // skipped; the callback below runs on the worker tasks, possibly
                            // several at once.
                            if (item.Value.Base64MD5 != new FileInfo(item.Key).GetMD5().ToBase64String())
                                throw new Exception("The downloaded file MD5 is incorrect. File: " + item.Key + ", Url: " + item.Value.Url);
                            downloadCompleteCallback?.Invoke(item.Value);
                        }
                    }
                }));
            }
            Task.WaitAll(tasks.ToArray());
            ChangedItems.Clear();
        }
    }
}
