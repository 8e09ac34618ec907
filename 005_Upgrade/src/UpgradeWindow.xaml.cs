/*
 * Checks whether the platform apps need an upgrade, runs their upgrade tasks in the background,
 * shows progress in a modal window and hands back an UpgradeReport. StartUpgrade first calls
 * CheckNeedUpgrade, which fills _tasks and subscribes to each task's PropertyChanged event. It
 * then starts startUpgrade on a thread-pool task and blocks in ShowDialog. Task events are
 * marshalled to the UI thread by task_PropertyChanged, which updates the progress and decides the
 * outcome. Every outcome, including the user's close button, ends in onUpgradeCompleted, which
 * stores _upgradeReport and closes the window so that ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Threading.Tasks;

namespace Upgrade
{
    public partial class UpgradeWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Built by CheckNeedUpgrade and null until then; it stays null if the check fails before
        /// the list is created, which is why later code tests it for null.
        /// </summary>
        private List<AppUpgradeTask> _tasks;
        /// <summary>
        /// Set only by onUpgradeCompleted and returned by StartUpgrade after the dialog closes;
        /// each call to onUpgradeCompleted replaces it.
        /// </summary>
        private UpgradeReport _upgradeReport;
        private double _totalProcessingPercentage;
        private UpgradeProxy _upgradeProxy;
        private string _currentStatus;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Read only in OnApplyTemplate, so it must be assigned before the template is applied to
        /// take effect.
        /// </summary>
        public Bitmap BitmapBackground { get; set; }

        /// <summary>
        /// Releases the GDI bitmap handle created by Bitmap.GetHbitmap.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public UpgradeWindow()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against the window itself, so CurrentStatus and
            // TotalProcessingPercentage drive the UI through PropertyChanged.
            this.DataContext = this;
        }
        //重写了 OnApplyTemplate 方法，该方法会在应用模板时被调用
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            //在 OnApplyTemplate 方法中，首先判断了当前窗口的背景图片是否为空，如果不为空，则创建 BitmapSource 对象，并将其设置为 ImageBrush 的源
            if (BitmapBackground != null)
            {
                var hBitmap = BitmapBackground.GetHbitmap();
                BitmapSource bmpSrc = Imaging.CreateBitmapSourceFromHBitmap(hBitmap,
              IntPtr.Zero, Int32Rect.Empty,
              BitmapSizeOptions.FromEmptyOptions());
                // The handle is released once the BitmapSource has been built from it; otherwise
                // each template application would keep a GDI object alive.
                DeleteObject(hBitmap);
                Background = new ImageBrush(bmpSrc);
            }  
        }
        /// <summary>
        /// Blocks the caller until the window closes. It returns Accomplished straight away when
        /// nothing needs upgrading, without showing the window.
        /// </summary>
        public UpgradeReport StartUpgrade()
        {
            if (!CheckNeedUpgrade())
            {
                LogHelper.LogMsg("版本一致,不需要自动升级..");
                return new UpgradeReport() { Result = UpgradeResult.Accomplished };
            }
            // A failed check has already stored its report and closed the window.
            if (_upgradeReport != null)
            {
                return _upgradeReport;
            }
                
            LogHelper.LogMsg("版本不一致,开始自动升级..");
            // startUpgrade runs off the UI thread, so everything it and onUpgradeCompleted do to
            // the window goes through the Dispatcher.
            Task.Factory.StartNew(startUpgrade);            
            // The handler is attached before ShowDialog so that it is in place when the window
            // first loads.
            Loaded += UpgradeWindow_Loaded;
            ShowDialog();
            return _upgradeReport;
        }

        private void UpgradeWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AdjustWindowSize();
            //Bring myself to front
            Activate();
        }

        private void AdjustWindowSize()
        {
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var p = e.GetPosition(this);
            // DragMove is only started for points inside the window's rendered size.
            if (p.X < this.ActualWidth && p.Y < this.ActualHeight)
            {
                this.DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns false only when the check succeeds and finds zero tasks. It returns true when
        /// tasks exist, and also after a failure, where onUpgradeCompleted has already stored a
        /// Failed report for StartUpgrade to return.
        /// </summary>
        private bool CheckNeedUpgrade()
        {
            try
            {
                LogHelper.LogMsg("开始检查是否需要升级..");
                this.CurrentStatus = "正在检查更新";
                UpgradeProxy = UpgradeProxy.GetInstance();
                var isLatestInfo = UpgradeProxy.TryRefreshAppList();
                var appInfos = UpgradeProxy.GetAppList();

                // Both a successful refresh and a non-null app list are required; otherwise the
                // user is told and the current version is kept.
                if (isLatestInfo && appInfos != null)
                {
                    _tasks = new List<AppUpgradeTask>();
                    // Only apps of type Platform are considered, and a null task from
                    // GenerateUpgradeTask means that app needs no upgrade.
                    foreach (var appInfo in appInfos.Where(app => app.Type == AppType.Platform))
                    {
                        var task = UpgradeProxy.GenerateUpgradeTask(appInfo, AppUpgradeTask.UpgradePart.All);
                        if (task != null)
                        {
                            // Subscribing before the tasks are enqueued means no progress or
                            // status change is missed.
                            task.PropertyChanged += task_PropertyChanged;
                            _tasks.Add(task);
                        }
                    }
                    LogHelper.LogMsg($"检测到需要升级文件个数:【{_tasks.Count}】");
                    return _tasks.Count > 0;
                }
                else
                {
                    CurrentStatus = "检查更新失败";
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MyMessageBox.ShowDialog("检查更新失败", "无法连接到自动升级服务器，\"确定\"后仍使用当前版本。\r\n请检查网络");
                    }));
                    onUpgradeCompleted(UpgradeResult.Failed);
                }
            }
            catch (Exception)
            {
                this.CurrentStatus = "升级异常";
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MyMessageBox.ShowDialog("检查更新失败", "出现未知异常，\"确定\"后仍使用当前版本。\r\n请检查网络 ");
                }));
                onUpgradeCompleted(UpgradeResult.Failed);
            }

            // Reached only after a failure branch; returning true sends StartUpgrade to its
            // stored-report check.
            return true;
        }

        //开始升级
        private void startUpgrade()
        {
            try
            {
                // If _tasks is null, the exception lands in the catch below, which then skips the
                // message box but still reports Failed.
                if (_tasks.Count > 0)
                {
                    this.CurrentStatus = "正在升级";
                    UpgradeProxy.EnqueueUpgradeTasks(_tasks);
                }
                else
                {
                    this.CurrentStatus = "已经是最新版本";
                    onUpgradeCompleted(UpgradeResult.Accomplished);
                }
            }
            catch (Exception)
            {
                this.CurrentStatus = "升级异常";
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (_tasks != null)
                    {
                        MyMessageBox.ShowDialog("检查更新失败", "出现未知异常，\"确定\"后仍使用当前版本。\r\n请检查网络");
                    }
                }));
                onUpgradeCompleted(UpgradeResult.Failed);
            }
        }

        private void task_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_tasks == null)
                return;
            // BeginInvoke queues the work on the UI thread without blocking the task thread that
            // raised the event.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.PropertyName == "ProcessedPercentage")
                {
                    var taskCount = _tasks.Count;
                    // Averages the tasks by dividing each task's percentage by the count before
                    // summing; for example, tasks at 100 and 50 give 50 + 25 = 75.
                    TotalProcessingPercentage = _tasks.Sum(t => t.ProcessedPercentage / taskCount);
                }
                else if (e.PropertyName == "Status")
                {
                    // Success needs every task Completed. Otherwise, once every task has finished
                    // processing with at least one not Completed, the upgrade is reported as
                    // failed.
                    if (_tasks.All(t => t.Status == AppUpgradeTask.TaskStatus.Completed))
                    {
                        this.CurrentStatus = "升级完成";
                        onUpgradeCompleted(UpgradeResult.Accomplished);
                    }
                    else if (_tasks.All(t => t.Processed))
                    {
                        if (_tasks.All(t => t.Status == AppUpgradeTask.TaskStatus.Completed))
                        {
                            this.CurrentStatus = "升级完成";
                            onUpgradeCompleted(UpgradeResult.Accomplished);
                        }
                        else
                        {
                            this.CurrentStatus = "升级失败";
                            // Runs inside the BeginInvoke callback, so the message box is shown on
                            // the UI thread before the window closes.
                            MyMessageBox.ShowDialog("升级失败", "升级失败，请检查网络，部分功能可能无法正常使用。\r\n请检查网络");
                            onUpgradeCompleted(UpgradeResult.Failed);
                        }
                    }
                }
            }));
        }

        private void onPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// May be called from the worker thread or the UI thread. Dispatcher.Invoke runs Close on
        /// the UI thread and waits for it to finish.
        /// </summary>
        private void onUpgradeCompleted(UpgradeResult result)
        {
            var isUpgradeModuleUpgraded = false;
            // The report records whether any task upgraded the upgrade module itself.
            if (_tasks != null)
                isUpgradeModuleUpgraded = _tasks.Any(t => t.GetIsUpgradeModuleUpgraded());

            _upgradeReport = new UpgradeReport()
            {
                Result = result,
                UpgradeModuleUpgraded = isUpgradeModuleUpgraded
            };
            this.Dispatcher.Invoke(new Action(Close));
        }
        public double TotalProcessingPercentage
        {
            get { return _totalProcessingPercentage; }
            set
            {
                // Skipping equal values avoids raising PropertyChanged when nothing changed; the
                // same rule holds for the other two properties.
                if (value == _totalProcessingPercentage)
                    return;
                _totalProcessingPercentage = value;
                onPropertyChanged("TotalProcessingPercentage");
            }
        }

        public UpgradeProxy UpgradeProxy
        {
            get { return _upgradeProxy; }
            set
            {
                if (_upgradeProxy == value)
                    return;
                _upgradeProxy = value;
                onPropertyChanged("UpgradeProxy");
            }
        }

        public string CurrentStatus
        {
            get { return _currentStatus; }
            set
            {
                if (_currentStatus == value)
                    return;
                _currentStatus = value;
                onPropertyChanged("CurrentStatus");
            }
        }

        private void BtnMin_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnClose_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Closing by the user reports Canceled through the same path as the other outcomes.
            onUpgradeCompleted(UpgradeResult.Canceled);
        }
    }
}
