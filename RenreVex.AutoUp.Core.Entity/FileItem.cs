/*
 * Describes one file of a release with the values needed to fetch it and check the downloaded
 * result.
 */
using System;

namespace RenreVex.AutoUp.Core.Entity
{
    /// <summary>
    /// All members are plain settable properties, and nothing here checks Size or the checksum.
    /// </summary>
    public class FileItem
    {
        /// <summary>
        /// 文件名称
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 文件大小(Byte)
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Base64编码后的MD5校验值
        /// </summary>
        public string Base64MD5 { get; set; }

        /// <summary>
        /// 文件下载地址
        /// </summary>
        public string Url { get; set; }
    }
}
