/*
 * Holds the upgrade state of one application: which of its files need replacing, how many
 * compressed bytes they total, how many have been received, and an overall status.
 * DetermineUpgradeItems compares the app's file list with what is installed and fills
 * UpgradeItems. A processor then sets Status and CurrentProcessingUpgradeItem while each item's
 * ReceivedSize grows. Each UpgradeFileItem's change notifications are relayed, so bound views see
 * the aggregate ReceivedSize and ProcessedPercentage move. UpgradeItemsChecked makes the check run
 * only once unless it is forced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq.Expressions;

namespace Upgrade
{
    public class AppUpgradeTask : NotifyObjectBase
    {
        private AppInfo _appInfo;
        private List<UpgradeFileItem> _upgradeItems = new List<UpgradeFileItem>();
        /// <summary>
        /// Set only after a finished check; a missing app folder leaves it false, so the next call
        /// checks again.
        /// </summary>
        internal bool UpgradeItemsChecked = false;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="appInfo"></param>
        /// <param name="upgradePart"></param>
        internal AppUpgradeTask(AppInfo appInfo, UpgradePart upgradePart = UpgradePart.All)
        {
            this._appInfo = appInfo;
            this.Part = upgradePart;
        }

        /// <summary>
        /// Turns a child item's ReceivedSize change into change notifications for the aggregate
        /// ReceivedSize and ProcessedPercentage; it only fires for items subscribed by the
        /// UpgradeItems setter.
        /// </summary>
        private void di_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ReceivedSize")
            {
                this.OnPropertyChanged(() => this.ProcessedPercentage);
                this.OnPropertyChanged(() => this.ReceivedSize);
            }
        }

        /// <summary>
        /// 表示当前应用程序可以更新的部件
        /// </summary>
        [Flags]
        public enum UpgradePart
        {
            /// <summary>
            /// 图标和描述
            /// </summary>
            IconAndDescription = 1,

            /// <summary>
            /// 常规文件（含Files.version）
            /// </summary>
            ComponentFiles = 2,

            /// <summary>
            /// 所有内容
            /// </summary>
            All = IconAndDescription + ComponentFiles,
        }


        /// <summary>
        /// 需要更新的插件列表
        /// </summary>
        public IEnumerable<UpgradeFileItem> UpgradeItems
        {
            get
            {
                // Returns a fresh copy on each read, so callers cannot change the internal list,
                // and each aggregate property below walks a newly built list.
                return _upgradeItems.ToList();
            }
            internal set
            {
                // Reference check only; because the getter hands out copies, passing its result
                // back still rebuilds the list and resubscribes.
                if (value == this._upgradeItems) return;
                if (this._upgradeItems != null)
                {
                    // Detach the handler from the outgoing items so they no longer drive this
                    // task's progress notifications.
                    foreach (var x in this._upgradeItems)
                    {
                        x.PropertyChanged -= new PropertyChangedEventHandler(di_PropertyChanged);
                    }
                }
                if (value != null)
                {
                    // Copies the incoming sequence, so later changes to the caller's collection
                    // are not seen here.
                    this._upgradeItems = value.ToList();
                    foreach (var item in this._upgradeItems)
                    {
                        item.PropertyChanged += new PropertyChangedEventHandler(di_PropertyChanged);
                    }
                }
                else
                {
                    // Null becomes an empty list, keeping the count and the sums at zero.
                    this._upgradeItems = new List<UpgradeFileItem>();
                }
                OnPropertyChanged(() => this.UpgradeItems);

                // Every aggregate is derived from the list, so all of them are announced after a
                // replacement.
                OnPropertyChanged(() => this.TotalUpgradingSize);
                OnPropertyChanged(() => this.TotalUpgradingSizeKB);
                OnPropertyChanged(() => this.UpgradingFilesCount);
                OnPropertyChanged(() => this.ReceivedSize);
                OnPropertyChanged(() => this.ProcessedPercentage);
            }
        }

        /// <summary>
        /// 更新状态
        /// </summary>
        public enum TaskStatus
        {
            /// <summary>
            /// 未开始
            /// </summary>
            [Display(Description = "未开始")]
            NotStarted,

            /// <summary>
            /// 检查更新中
            /// </summary>
            [Display(Description = "检查更新")]
            Checking,

            /// <summary>
            /// 正在更新
            /// </summary>
            [Display(Description = "正在更新")]
            Upgrading,

            /// <summary>
            /// 已完成
            /// </summary>
            [Display(Description = "已完成")]
            Completed,

            /// <summary>
            /// 已取消
            /// </summary>
            [Display(Description = "已取消")]
            Canceled,

            /// <summary>
            /// 下载失败
            /// </summary>
            [Display(Description = "下载失败")]
            DownloadFailed,

            /// <summary>
            /// 安装失败
            /// </summary>
            [Display(Description = "安装失败")]
            InstallFailed,

        }

        private TaskStatus _status;

        /// <summary>
        /// 更新状态
        /// </summary>
        public TaskStatus Status
        {
            get
            {
                return this._status;
            }
            internal set
            {
                if (this._status == value) return;
                this._status = value;
                OnPropertyChanged(() => this.Status);
                // ProcessedPercentage is announced too, because with a zero total size it reports
                // 1 only once Status is Completed.
                OnPropertyChanged(() => this.ProcessedPercentage);
            }
        }

        /// <summary>
        /// 更新是否已经结束（已完成、已取消或是有下载/安装错误）
        /// </summary>
        public bool Processed
        {
            get
            {
                // NotStarted, Checking and Upgrading count as still running; these four statuses
                // mark the task as ended.
                if (this._status == TaskStatus.Completed ||
                this._status == TaskStatus.DownloadFailed ||
                this._status == TaskStatus.InstallFailed ||
                this._status == TaskStatus.Canceled)
                {
                    return true;
                }

                return false;
            }
        }

        private UpgradeFileItem _currentProcessingUpgradeItem;

        /// <summary>
        /// 当前正在处理的文件
        /// </summary>
        public UpgradeFileItem CurrentProcessingUpgradeItem
        {
            get
            {
                return this._currentProcessingUpgradeItem;
            }
            internal set
            {
                if (this._currentProcessingUpgradeItem == value) return;
                this._currentProcessingUpgradeItem = value;
                this.OnPropertyChanged(() => this.CurrentProcessingUpgradeItem);
            }
        }

        /// <summary>
        /// 处理完成百分比
        /// </summary>
        public double ProcessedPercentage
        {
            get
            {
                // The result is a fraction from 0 to 1, not a percent. With nothing to download,
                // the task reports 0 until it is Completed and then 1, which avoids dividing by
                // zero.
                if (this.TotalUpgradingSize == 0)
                {
                    if (this.Status == TaskStatus.Completed)
                    {
                        return 1;
                    }
                    return 0;
                }
                // Example: 512 of 2048 compressed bytes received gives 0.25.
                return ((double)ReceivedSize) / TotalUpgradingSize;
            }
        }

        /// <summary>
        /// 总更新文件大小
        /// </summary>
        /// <returns></returns>
        public long TotalUpgradingSize
        {
            get
            {
                if (UpgradeItems == null)
                {
                    return 0;
                }
                else
                {
                    // Sums the compressed ZippedSize values, the same measure that received bytes
                    // are compared against, so a fully received set gives 1.
                    return UpgradeItems.Sum(di => di.FileItem.ZippedSize);
                }
            }
        }

        /// <summary>
        /// 总更新的文件大小（KB）
        /// </summary>
        public long TotalUpgradingSizeKB
        {
            get
            {
                var size = this.TotalUpgradingSize;
                // Math.Round uses banker's rounding by default: 1536 bytes (1.5 KB) becomes 2, and
                // 2560 bytes (2.5 KB) also becomes 2.
                long result = (long)Math.Round(((double)size) / 1024, 0);
                // A nonzero size that rounds to 0 is shown as 1 KB, for example 300 bytes, or
                // exactly 512 bytes (0.5 rounds to 0).
                if (result == 0 && size > 0)
                {
                    result = 1;
                }

                return result;
            }
        }

        /// <summary>
        /// 已接收大小
        /// </summary>
        /// <returns></returns>
        public long ReceivedSize
        {
            get
            {
                if (UpgradeItems == null)
                {
                    return 0;
                }
                else
                {
                    // Adds up each item's received bytes; items the processor skips as already
                    // downloaded contribute their full ZippedSize.
                    return UpgradeItems.Sum(di => di.ReceivedSize);
                }
            }
        }

        /// <summary>
        /// 更新文件数
        /// </summary>
        /// <returns></returns>
        public int UpgradingFilesCount
        {
            get
            {
                if (_upgradeItems == null)
                {
                    return 0;
                }
                else
                {
                    // Counts the internal list directly, including any Files.version entries that
                    // DetermineUpgradeItems added.
                    return _upgradeItems.Count;
                }
            }
        }


        /// <summary>
        /// 应用类型信息
        /// </summary>
        public AppInfo App
        {
            get
            {
                return _appInfo;
            }
        }

        /// <summary>
        /// 应用当前可以进行的升级节点
        /// </summary>
        public UpgradePart Part
        {
            // Fixed at construction; decides whether DetermineUpgradeItems looks at component
            // files.
            get;
            private set;
        }

        /// <summary>
        /// 检查需要更新的部分，如果已经检查更新过则不重复检查，除非强制 
        /// </summary>
        /// <param name="forceRecheck"></param>
        public void DetermineUpgradeItems(bool forceRecheck = false)
        {
            // Returns early unless forced or not yet checked; a forced recheck rebuilds the list
            // from scratch and resubscribes the handlers.
            if (this.UpgradeItemsChecked && !forceRecheck)
            {
                return;
            }

            var appFolder = AppHelper.GetAppFolder(this._appInfo);
            // With no app folder, the method returns before touching either the list or the
            // checked flag.
            if (string.IsNullOrWhiteSpace(appFolder))
            {
                // 应用程序尚未更新过
                return;
            }


            List<UpgradeFileItem> results = new List<UpgradeFileItem>();
            // All is 1 + 2 = 3, so both All and ComponentFiles pass this test. IconAndDescription
            // alone (1) leaves the results empty, yet the task is still marked checked with zero
            // items.
            if ((this.Part & UpgradePart.ComponentFiles) > 0)
            {
                foreach (var fileItem in this.App.Files)
                {
                    // Files already at their latest installed version are left out; each remaining
                    // file becomes a new item with zero received bytes.
                    if (AppHelper.IsFileLatestVersionInstalled(this._appInfo, fileItem, appFolder))
                    {
                        continue;
                    }

                    var di = new UpgradeFileItem(fileItem);
                    results.Add(di);
                }

                // 如果关键文件中的文件列表产生了版本变化，则对应的Files.version也需要重新下载
                // （文件列表表示可能的改变，而已经处于最新版本的文件已经被跳过，故此时如果存在版本发生变化的文件列表，则表示对应文件列表增加）
                var changedVersionFileListGroups = results.GroupBy(x => x.FileItem.FileFolder).ToList();
                // For each folder that has a changed file, the Files.version entry listed in
                // App.Files is added. Example: a changed file in folder plugins adds the entry
                // whose FileName equals Path.Combine("plugins", "Files.version"), matched by
                // exact, case-sensitive string equality.
                foreach (var g in changedVersionFileListGroups)
                {
                    var foundFileItem = this.App.Files.FirstOrDefault(x => x.FileName == Path.Combine(g.Key, "Files.version"));
                    // The Any check keeps the list from being added twice when Files.version
                    // itself was already out of date.
                    if (foundFileItem != null && !results.Any(x => x.FileItem == foundFileItem))
                    {
                        var fileListZipItem = new UpgradeFileItem(foundFileItem);
                        results.Add(fileListZipItem);
                    }
                }
            }

            // Assigning through the setter subscribes the new items and raises every aggregate
            // notification before the flag is set.
            this.UpgradeItems = results;
            this.UpgradeItemsChecked = true;
        }


        /// <summary>
        /// 升级本插件是否完成升级
        /// </summary>
        /// <returns></returns>
        public bool GetIsUpgradeModuleUpgraded()
        {
            var loadedFileNames = new List<string>();
            // Collects only the file names of every assembly loaded in the current AppDomain.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                var fileName = assembly.Location;
                fileName = Path.GetFileName(fileName);
                loadedFileNames.Add(fileName);
            }

            // True only when the task is Completed and at least one upgraded file's name, with its
            // directory dropped, matches a loaded assembly's file name ignoring case. For example,
            // an item named Lib.dll matches a loaded LIB.DLL.
            if (this.Status == TaskStatus.Completed && this.UpgradeItems != null && this.UpgradeItems.Any(item => loadedFileNames.Contains(Path.GetFileName(item.FileItem.FileName), StringComparer.OrdinalIgnoreCase)))
            {
                return true;
            }
            return false;
        }
    }
}
