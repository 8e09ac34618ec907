/*
 * Keeps the updater's shared state in one instance. TryRefreshAppList takes the first configured
 * upgrade server that serves a parsable application list and stores that list, a downloader that
 * matches the server's scheme, and the server URL. GenerateUpgradeTask turns one listed
 * application into a task. EnqueueUpgradeTasks runs tasks with the stored downloader and URL, so a
 * successful refresh must come before it.
 */
using System;
using System.Collections.Generic;

namespace Upgrade
{
    /// <summary>
    /// 连接配置、升级服务器的应用列表和升级处理
    /// </summary>
    public class UpgradeProxy
    {
        private static readonly UpgradeProxy _instance = new UpgradeProxy();
        private List<AppInfo> _appList;
        private IFileDownload _fileDownloader;
        private Uri _upgradeServerUrl;

        private UpgradeProxy()
        {
        }

        public static UpgradeProxy GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// 依次尝试配置中的升级服务器，获取应用列表；配置无效或所有服务器都无法连接时返回false
        /// </summary>
        public bool TryRefreshAppList()
        {
            if (!Config.IsConfigValid)
            {
                return false;
            }

            if (!Config.Enabled)
            {
                _appList = new List<AppInfo>();
                return true;
            }

            // Servers are tried in their configured order; an exception from one, whether in the
            // download or in parsing, is logged and the next server is tried.
            foreach (var server in Config.UpgradeServerUrls)
            {
                try
                {
                    IFileDownload downloader = server.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)
                        ? (IFileDownload)new FtpFileDownloader() : new HttpFileDownloader(null);
                    using (var stream = downloader.Download(string.Format("{0}/{1}", server, Consts.FILE_APPLIST)))
                    {
                        _appList = AppListParser.Parse(stream, true);
                    }
                    // The downloader and URL are stored only after the list has parsed, so a
                    // failing server never replaces what an earlier success stored.
                    _fileDownloader = downloader;
                    _upgradeServerUrl = new Uri(server);
                    return true;
                }
                catch (Exception ex)
                {
                    LogHelper.LogMsg("获取应用列表失败：{0}\r\n{1}", server, ex.ToString());
                }
            }

            return false;
        }

        public List<AppInfo> GetAppList()
        {
            return _appList;
        }

        /// <summary>
        /// 生成升级任务，没有需要升级的文件时返回null
        /// </summary>
        public AppUpgradeTask GenerateUpgradeTask(AppInfo app, AppUpgradeTask.UpgradePart part)
        {
            var task = new AppUpgradeTask(app, part);
            task.DetermineUpgradeItems();
            return task.UpgradingFilesCount > 0 ? task : null;
        }

        /// <summary>
        /// 依次处理升级任务
        /// </summary>
        public void EnqueueUpgradeTasks(IEnumerable<AppUpgradeTask> tasks)
        {
            foreach (var task in tasks)
            {
                // Each task runs to its end before the next one starts.
                new UpgradeProcessor(_fileDownloader, task, _upgradeServerUrl).Process();
            }
        }
    }
}
