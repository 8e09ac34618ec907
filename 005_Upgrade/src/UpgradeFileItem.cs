/*
 * Tracks one file's upgrade: the AppFile being fetched, its download or install status, the bytes
 * received so far and a cancel flag. Setters raise change notifications only when a value really
 * changes. AppUpgradeTask listens for ReceivedSize to update its totals, and the processor moves
 * Status forward as the file is downloaded, installed or rolled back.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Upgrade
{
    public class UpgradeFileItem : NotifyObjectBase
    {
        public UpgradeFileItem(AppFile fileItem)
        {
            this.FileItem = fileItem;
        }

        public AppFile FileItem
        {
            get;
            private set;
        }

        /// <summary>
        /// 文件下载状态
        /// </summary>
        public enum UpgradeStatus
        {
            /// <summary>
            /// 未开始
            /// </summary>
            [Display(Description = "未开始")]
            NotStarted,

            /// <summary>
            /// 接收中
            /// </summary>
            [Display(Description = "下载中")]
            Downloading,

            /// <summary>
            /// 接收完成
            /// </summary>
            [Display(Description = "下载完成")]
            Downloaded,

            /// <summary>
            /// 安装完成
            /// </summary>
            [Display(Description = "安装完成")]
            Installed,

            /// <summary>
            /// 下载失败
            /// </summary>
            [Display(Description = "下载失败")]
            DownloadFailed,

            /// <summary>
            /// 回滚成功
            /// </summary>
            [Display(Description = "安装失败，回滚成功")]
            Rollback,

            /// <summary>
            /// 回滚失败
            /// </summary>
            [Display(Description = "安装失败，回滚失败")]
            RollbackFailed,

            /// <summary>
            /// 正在取消
            /// </summary>
            [Display(Description = "正在取消")]
            Canceling,

            /// <summary>
            /// 已取消
            /// </summary>
            [Display(Description = "用户取消")]
            Canceled,
        }

        private UpgradeStatus _status;

        /// <summary>
        /// 下载状态
        /// </summary>
        public UpgradeStatus Status
        {
            get
            {
                return this._status;
            }
            internal set
            {
                // Writing an equal value is ignored, so repeated writes raise no notification.
                if (this._status == value) return;
                this._status = value;
                OnPropertyChanged(() => this.Status);
            }
        }

        private long _receivedSize;
        /// <summary>
        /// 接收到的大小
        /// </summary>
        public long ReceivedSize
        {
            get
            {
                return this._receivedSize;
            }
            internal set
            {
                if (this._receivedSize == value) return;
                this._receivedSize = value;
                // ReceivedPercentage is derived from the received size, so it is announced
                // together with it.
                this.OnPropertyChanged(() => this.ReceivedSize);
                OnPropertyChanged(() => this.ReceivedPercentage);
            }
        }


        /// <summary>
        /// 接收进度百分比
        /// </summary>
        public double ReceivedPercentage
        {
            get
            {
                // A fraction from 0 to 1 against the compressed size; a missing file or a zero
                // size gives 0. Example: 256 of 1024 bytes gives 0.25.
                if (FileItem == null || FileItem.ZippedSize == 0)
                {
                    return 0;
                }
                return ((double)_receivedSize) / FileItem.ZippedSize;
            }
        }


        private bool _canceled = false;

        /// <summary>
        /// 取消下载
        /// </summary>
        public void Cancel()
        {
            // Only marks the item Canceling and raises the flag; this class never sets the
            // Canceled status itself.
            this.Status = UpgradeStatus.Canceling;
            _canceled = true;
        }

        /// <summary>
        /// 是否已经取消
        /// </summary>
        public bool Canceled
        {
            get
            {
                return _canceled;
            }
            internal set
            {
                // Writing the flag directly leaves Status untouched, so clearing it after Cancel
                // keeps the item in Canceling.
                _canceled = value;
            }
        }
    }
}
