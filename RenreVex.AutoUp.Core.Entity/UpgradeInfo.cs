/*
 * Describes one release as a whole and holds its files as FileItem records, each carrying its own
 * address next to the shared BaseUrl here.
 */
using System;
using System.Collections.Generic;

namespace RenreVex.AutoUp.Core.Entity
{
    /// <summary>
    /// Version is kept as text, so nothing here parses or compares it. None of the lists has an
    /// initializer, so they start as null, and code reading Folders, FileItems, DeleteFilter or
    /// UnpackItems must handle a null list as well as an empty one.
    /// </summary>
    public class UpgradeInfo
    {
        /// <summary>
        /// 升级信息版本: 主.次.****Build
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 升级信息发布日期
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// 升级介绍
        /// </summary>
        public string Introduce { get; set; }

        /// <summary>
        /// 文件下载基准地址
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// 文件夹项
        /// </summary>
        public List<string> Folders { get; set; }

        /// <summary>
        /// 文件项
        /// </summary>
        public List<FileItem> FileItems { get; set; }

        /// <summary>
        /// 删除过滤
        /// </summary>
        public List<string> DeleteFilter { get; set; }

        /// <summary>
        /// 解压项
        /// </summary>
        public List<string> UnpackItems { get; set; }

        /// <summary>
        /// 更新完成后的启动目标
        /// </summary>
        public string StartTarget { get; set; }
    }
}
