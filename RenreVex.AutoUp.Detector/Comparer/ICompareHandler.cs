/*
 * Defines the three outcomes Detector.Check reports for each file, plus a handler that reacts by
 * downloading immediately and synchronously through one shared WebClient.
 */
using RenreVex.AutoUp.Core.Entity;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace RenreVex.AutoUp.Detector.Comparer
{
    public interface ICompareHandler
    {
        void Missing(FileItem item, FileInfo file);
        void Changed(FileItem item, FileInfo file);
        void Pass(FileItem item, FileInfo file);
    }

    public class SimpleCompareHandler : ICompareHandler
    {
        public readonly WebClient client;

        public SimpleCompareHandler()
        {
            client = new WebClient();
        }

        /// <summary>
        /// The file existed, so its directory does too; the stale copy is deleted and replaced from
        /// item.Url.
        /// </summary>
        public virtual void Changed(FileItem item, FileInfo file)
        {
            file.Delete();
            client.DownloadFile(item.Url, file.FullName);
        }

        public virtual void Missing(FileItem item, FileInfo file)
        {
            try
            {
                client.DownloadFile(item.Url, file.FullName);
                Thread.Sleep(100);

            }
            catch (WebException ex)
            {
                // If the target directory does not exist yet, it is created and the download is
                // tried once more; other failures are rethrown to Check, which collects them.
                if (ex.InnerException != null && ex.InnerException.GetType() == typeof(DirectoryNotFoundException))
                {
                    file.Directory.Create();
                    client.DownloadFile(item.Url, file.FullName);
                }
                else
                    throw ex;
            }
        }

        public virtual void Pass(FileItem item, FileInfo file)
        {
        }
    }

}
