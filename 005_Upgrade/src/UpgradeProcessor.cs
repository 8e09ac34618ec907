/*
 * Runs one application's upgrade from start to finish. It checks which files differ, then
 * downloads and decompresses each one into the download folder. It then backs up the current
 * copies, replaces them, and rolls back if a replacement fails. Process drives these stages in
 * that order and writes each outcome to the task's Status, while per-file outcomes go to each
 * UpgradeFileItem's Status. Cancel only raises a flag that is read between stages and between
 * items. The Installed status set during replacement is what rollback later uses to choose which
 * files to restore from their backups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using System.IO;
using QUABETRO;

namespace Upgrade
{
    /// <summary>
    /// 升级过程的处理类，请勿引用系统程序集，以方便后续编码
    /// </summary>
    internal class UpgradeProcessor
    {
        /// <summary>
        /// Supplies the raw bytes for a file; it receives the UpgradeFileItem along with the URL.
        /// </summary>
        private IFileDownload _fileDownloader;
        private AppUpgradeTask _task;
        private Uri _upgradeServerUrl;
        /// <summary>
        /// Set by Cancel; read before and after the download stage and before each file's download.
        /// </summary>
        private bool _canceled;
        private string _appFolder;
        private string _downloadFolder;
        private string _backupFolder;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="fileDownloader"></param>
        public UpgradeProcessor(IFileDownload fileDownloader, AppUpgradeTask task, Uri upgradeServerUrl)
        {
            this._fileDownloader = fileDownloader;
            this._task = task;
            this._upgradeServerUrl = upgradeServerUrl;
            // The folders are resolved from the task's app once, at construction.
            this._appFolder = AppHelper.GetAppFolder(task.App);
            this._downloadFolder = AppHelper.GetAppDownloadFolder(task.App);
            this._backupFolder = AppHelper.GetAppBackupFolder(task.App);
        }

        /// <summary>
        /// 开始处理
        /// </summary>
        public void Process()
        {
            // Checking is reported before the check runs; if the task was already checked,
            // DetermineUpgradeItems reuses that result instead of checking again.
            _task.Status = AppUpgradeTask.TaskStatus.Checking;

            _task.DetermineUpgradeItems();

            // Nothing to upgrade counts as success, including when the app folder is missing and
            // the check left the list empty.
            if (_task.UpgradingFilesCount == 0)
            {
                _task.Status = AppUpgradeTask.TaskStatus.Completed;
                return;
            }

            if (_canceled)
            {
                _task.Status = AppUpgradeTask.TaskStatus.Canceled;
                return;
            }

            _task.Status = AppUpgradeTask.TaskStatus.Upgrading;

            var downloadResult = tryDownloadAndUnzipFiles(_task);

            // Cancellation takes priority over the download result, so a download stopped by
            // cancel is reported as Canceled, not DownloadFailed.
            if (_canceled)
            {
                _task.Status = AppUpgradeTask.TaskStatus.Canceled;
                return;
            }
            else if (downloadResult)
            {
                // Installation is attempted only when every item downloaded; any failed item skips
                // installation entirely.
                var installResult = tryInstallFiles(_task);
                if (installResult)
                {
                    _task.Status = AppUpgradeTask.TaskStatus.Completed;
                }
                else
                {
                    _task.Status = AppUpgradeTask.TaskStatus.InstallFailed;
                }
            }
            else
            {
                _task.Status = AppUpgradeTask.TaskStatus.DownloadFailed;
            }
        }

        /// <summary>
        /// 退出更新，继续取消
        /// </summary>
        public void Cancel()
        {
            // Only sets the flag; a file already being fetched finishes, and the install stage
            // does not read the flag.
            _canceled = true;
        }

        /// <summary>
        /// 尝试下载并解压文件
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool tryDownloadAndUnzipFiles(AppUpgradeTask task)
        {
            // Items are handled one at a time in list order; the first failure stops the loop and
            // leaves later items untouched.
            foreach (var di in task.UpgradeItems)
            {
                if (_canceled)
                {
                    return false;
                }

                task.CurrentProcessingUpgradeItem = di;

                // 事先判断是否已经下载到最新版本文件，如果在下载后没有立即进行替换的情况下，会出现这种情况，此时跳过该文件的下载即可
                if (AppHelper.IsFileLatestVersionDownloaded(this.Task.App, di.FileItem))
                {
                    // A file already downloaded at its latest version counts as fully received, so
                    // ReceivedSize still reaches TotalUpgradingSize and progress can reach 1.
                    di.ReceivedSize = di.FileItem.ZippedSize;
                    di.Status = UpgradeFileItem.UpgradeStatus.Downloaded;
                    continue;
                }

                var file = AppHelper.GetDownloadFileFullPath(task.App, di.FileItem);
                try
                {
                    // 下载文件预处理
                    if (File.Exists(file))
                    {
                        // Attributes are reset so Delete is not blocked by them; a stale download
                        // is removed before fetching again.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    else
                    {
                        // With no old file at the path, the folder may not exist yet, so it is
                        // created.
                        AppHelper.MakeSureFoldersExist(file);
                    }

                    var url = AppHelper.GetDownloadUrl(task.App, di.FileItem, this._upgradeServerUrl);

                    // 文件读取
                    byte[] downloadData = null;
                    // Retry budget: an IOException adds 1 and any other exception adds 4, and the
                    // error is rethrown once the counter reaches 10. Starting at 1, this allows 9
                    // attempts when only IOExceptions occur and 3 when only other exceptions
                    // occur; mixed errors fall in between.
                    int errTime = 1;
                    while (true)
                    {
                        try
                        {
                            downloadData = this._fileDownloader.Download(di, url);
                            break;
                        }
                        catch (IOException ex)
                        {
                            LogHelper.LogMsg("下载文件失败，开始重试第{0}次：{1}\r\n{2}", errTime, file, ex.ToString());
                            LogHelper.LogMsg("Donwload的URL:{0}", url);
                            errTime++;
                            if (errTime >= 10)
                            {
                                throw ex;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogMsg("下载文件失败，开始重试第{0}次：{1}\r\n{2}", errTime, file, ex.ToString());
                            LogHelper.LogMsg("Donwload的URL:{0}", url);
                            errTime += 4;
                            if (errTime >= 10)
                            {
                                throw ex;
                            }
                        }
                    }

                    // 解压缩
                    byte[] uncompressedData;
                    // The downloaded bytes are zlib-compressed; only the decompressed bytes are
                    // written to disk.
                    ZLibHelper.Decompress(downloadData, 0, downloadData.Length, out uncompressedData);

                    // 保存
                    AppHelper.MakeSureFoldersExist(file);
                    if (File.Exists(file))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }

                    // The file is written only after a complete download and decompression, so a
                    // failed attempt leaves no file at this path.
                    File.WriteAllBytes(file, uncompressedData);
                    di.Status = UpgradeFileItem.UpgradeStatus.Downloaded;
                    LogHelper.LogMsg("下载文件成功：{0}", file);
                }
                catch (UnauthorizedAccessException ex) when (ex.Message.Contains("Access to the path") && ex.Message.Contains("is denied"))
                {
                    // The filter matches only when the message contains those English phrases;
                    // other access errors go to the general handler. Both handlers mark the item
                    // DownloadFailed and stop the loop, and only the logged hint differs.
                    di.Status = UpgradeFileItem.UpgradeStatus.DownloadFailed;
                    LogHelper.LogMsg("下载文件失败：{0}\r\n{1},可能是360拦截，请关闭360后重试", file, ex.ToString());
                    return false;
                }
                catch (Exception ex)
                {
                    di.Status = UpgradeFileItem.UpgradeStatus.DownloadFailed;
                    LogHelper.LogMsg("下载文件失败：{0}\r\n{1}", file, ex.ToString());
                    return false;
                }
            }
            // Reached only when every item was downloaded or was already present.
            return true;
        }

        /// <summary>
        /// 读取Xml节点
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        private string ReadXmlNode(XElement xmlNode, string attributeName)
        {
            // Returns null when either the node or the named attribute is missing; otherwise it
            // returns the attribute's text.
            if (xmlNode == null)
            {
                return null;
            }

            if (xmlNode.Attribute(attributeName) == null)
            {
                return null;
            }

            return xmlNode.Attribute(attributeName).Value;
        }

        /// <summary>
        /// 尝试安装新程序
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool tryInstallFiles(AppUpgradeTask task)
        {
            // A failed backup returns before any file is replaced, so there is nothing to roll
            // back.
            if (!tryBackupCurrentFiles(task))
            {
                return false;
            }

            if (!tryReplaceFiles(task))
            {
                // Rollback restores only items marked Installed; the result stays false whatever
                // the rollback achieves.
                tryRollbackFiles(task);

                return false;
            }

            return true;
        }

        /// <summary>
        /// 备份现有文件
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool tryBackupCurrentFiles(AppUpgradeTask task)
        {
            // 文件路径和最新文件的文件路径的对应关系
            var backedUpFilesPath = new List<Tuple<string, string, UpgradeFileItem>>();

            // 选择性去备份旧的文件，因为这里会有新增加和修改后的文件，故不使用当前程序的所有文件的方式来进行备份
            bool backupFailed = false;
            // Only files that already exist in the app folder are backed up; new files have no old
            // copy to keep.
            foreach (var di in task.UpgradeItems)
            {
                var file = AppHelper.GetAppFileFullPath(task.App, di.FileItem);
                if (!File.Exists(file))
                {
                    continue;
                }

                var backupFile = AppHelper.GetBackupFileFullPath(task.App, di.FileItem);
                try
                {
                    // An old backup is removed first because File.Copy without overwrite throws
                    // when the target exists.
                    if (File.Exists(backupFile))
                    {
                        File.SetAttributes(backupFile, FileAttributes.Normal);
                        File.Delete(backupFile);
                    }
                    else
                    {
                        AppHelper.MakeSureFoldersExist(backupFile);
                    }

                    File.Copy(file, backupFile);
                    // The copy's attributes are reset so later Replace, Delete or rollback steps
                    // can overwrite it.
                    File.SetAttributes(backupFile, FileAttributes.Normal);

                    backedUpFilesPath.Add(new Tuple<string, string, UpgradeFileItem>(file, backupFile, di));
                    LogHelper.LogMsg("备份文件成功：{0}", file);
                }
                catch (Exception ex)
                {
                    LogHelper.LogMsg("备份文件失败：{0}\r\n{1}", file, ex.ToString());
                    backupFailed = true;
                    // The first failure stops the loop; backups already made stay on disk.
                    break;
                }
            }

            return !backupFailed;
        }

        /// <summary>
        /// 替换最新文件
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool tryReplaceFiles(AppUpgradeTask task)
        {
            // Two passes: component files first, then Files.version entries, so a failure in the
            // first pass returns before any Files.version is replaced. The match is by substring,
            // so any name containing Files.version waits for the second pass.
            foreach (var di in task.UpgradeItems)
            {
                if (di.FileItem.FileName.Contains("Files.version"))
                {
                    continue;
                }

                if (!ReplaceFile(task.App, di))
                {
                    return false;
                }
            }

            foreach (var di in task.UpgradeItems)
            {
                if (di.FileItem.FileName.Contains("Files.version") && !ReplaceFile(task.App, di))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 替换文件
        /// </summary>
        /// <param name="app"></param>
        /// <param name="fileItem"></param>
        /// <returns></returns>
        private bool ReplaceFile(AppInfo app, UpgradeFileItem fileItem)
        {
            // Puts one downloaded file in place of the app file, keeping the previous app file at
            // the backup path.
            var file = AppHelper.GetAppFileFullPath(app, fileItem.FileItem);
            var backupFile = AppHelper.GetBackupFileFullPath(app, fileItem.FileItem);
            var downloadFile = AppHelper.GetDownloadFileFullPath(app, fileItem.FileItem);

            // 替换文件
            try
            {
                AppHelper.MakeSureFoldersExist(file);

                if (File.Exists(file))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    // File.Replace moves the download into place and saves the previous file to
                    // the backup path in one step, so the download file is gone afterwards.
                    File.Replace(downloadFile, file, backupFile, false);
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                else
                {
                    // A file that is new to the app is simply copied in; it is still marked
                    // Installed below.
                    File.Copy(downloadFile, file);
                }

                fileItem.Status = UpgradeFileItem.UpgradeStatus.Installed;
                LogHelper.LogMsg("替换文件成功：{0}", file);
            }
            catch (Exception ex)
            {
                // Fallback: clear the folder's attributes, move the current file to the backup
                // path, then copy the download in.
                LogHelper.LogMsg("替换文件失败：{0}\r\n{1},移动文件后重新替换", file, ex.ToString());
                try
                {
                    var ds = new DirectoryInfo(Path.GetDirectoryName(file));
                    ds.Attributes = 0;

                    // The backup path is emptied first because File.Move fails when its target
                    // exists.
                    File.SetAttributes(backupFile, FileAttributes.Normal);
                    File.Delete(backupFile);

                    if (File.Exists(file))
                    {
                        File.Move(file, backupFile);
                        File.SetAttributes(backupFile, FileAttributes.Normal);
                        // Installed is set as soon as the old file has moved, so a later rollback
                        // restores this file even if the copy below fails.
                        fileItem.Status = UpgradeFileItem.UpgradeStatus.Installed;

                    }

                    File.Copy(downloadFile, file);
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                catch (Exception ex2)
                {
                    LogHelper.LogMsg("重新替换文件失败：{0}\r\n{1}", file, ex2.ToString());
                    return false;
                }

                // A successful fallback counts as a successful replacement.
                return true;
            }

            return true;
        }

        /// <summary>
        /// 回退文件，失败的则绝对不再回退
        /// </summary>
        /// <param name="task"></param>
        private void tryRollbackFiles(AppUpgradeTask task)
        {
            // Only items marked Installed are restored; items that never reached that status keep
            // whatever is on disk.
            foreach (var item in task.UpgradeItems)
            {
                var file = AppHelper.GetAppFileFullPath(task.App, item.FileItem);
                var backupFile = AppHelper.GetBackupFileFullPath(task.App, item.FileItem);
                if (item.Status == UpgradeFileItem.UpgradeStatus.Installed)
                {
                    // Without a backup the item is marked RollbackFailed, and its current file is
                    // left as it is.
                    if (File.Exists(backupFile))
                    {
                        try
                        {
                            if (File.Exists(file))
                            {
                                File.SetAttributes(file, FileAttributes.Normal);
                                File.Delete(file);
                            }
                            // The backup is copied, not moved, so it stays available.
                            File.Copy(backupFile, file);

                            item.Status = UpgradeFileItem.UpgradeStatus.Rollback;
                            LogHelper.LogMsg("回滚文件成功：{0}", file);
                        }
                        catch (Exception ex)
                        {
                            item.Status = UpgradeFileItem.UpgradeStatus.RollbackFailed;
                            LogHelper.LogMsg("回滚文件失败：{0}\r\n{1}", file, ex.ToString());
                        }
                    }
                    else
                    {
                        item.Status = UpgradeFileItem.UpgradeStatus.RollbackFailed;
                        LogHelper.LogMsg("回滚文件失败：{0}，在备份文件夹中未找到文件", file);
                    }
                }
            }
        }
        /// <summary>
        /// Copies the top-level files of one folder into another, creating the target folder if
        /// needed. Subfolders are ignored, names containing Files.version are skipped, and existing
        /// targets are overwritten after their attributes are cleared.
        /// </summary>
        private void CopyFile(string sourcePath, string destinationPath)
        {
            DirectoryInfo dir = new DirectoryInfo(sourcePath);
            Directory.CreateDirectory(destinationPath);
            foreach (FileSystemInfo fsysInfo in dir.GetFileSystemInfos())
            {
                if (fsysInfo.Name.Contains("Files.version"))
                {
                    continue;
                }
                String destName = Path.Combine(destinationPath, fsysInfo.Name);
                if (fsysInfo is FileInfo)          //如果是文件，复制文件
                {
                    if (File.Exists(destName))
                    {
                        File.SetAttributes(destName, FileAttributes.Normal);
                    }
                    File.Copy(fsysInfo.FullName, destName, true);
                    if (File.Exists(destName))
                    {
                        File.SetAttributes(destName, FileAttributes.Normal);
                    }
                }
            }
        }



        /// <summary>
        /// 持有的任务
        /// </summary>
        public AppUpgradeTask Task
        {
            get
            {
                return this._task;
            }
        }
    }
}
