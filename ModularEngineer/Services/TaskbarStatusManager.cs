/*
 * Mirrors the scan service's lightweight tasks on the main window's taskbar button and tints the
 * window background while they run. The constructor subscribes to the started, completed and
 * failed events and prepares a TaskbarItemInfo. Each event only triggers UpdateProgress on the
 * dispatcher captured at construction. UpdateProgress shows a bar and tint while work remains;
 * otherwise it clears both, restores the saved background and resets the service's counters.
 */
using ModularEngineer.Data.Models;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace ModularEngineer.Services
{
    /// <summary>
    /// 任务栏状态管理器 - 控制任务栏图标的进度条和窗口背景色
    /// </summary>
    public class TaskbarStatusManager
    {
        private readonly Window _mainWindow;
        private readonly ModelScanService _scanService;
        private readonly Dispatcher _dispatcher;

        private bool _isInitialized;
        private bool _isTaskRunning;
        /// <summary>
        /// The window background as it was before the first tint. It holds a value only while a
        /// tint is applied.
        /// </summary>
        private Color? _originalBackground;

        public TaskbarStatusManager(Window mainWindow, ModelScanService scanService)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            _scanService = scanService ?? throw new ArgumentNullException(nameof(scanService));
            // Dispatcher of the constructing thread, so the manager must be created on the thread
            // that owns the window for queued updates to reach it there.
            _dispatcher = Dispatcher.CurrentDispatcher;

            // 订阅轻量化事件
            _scanService.OnLightweightStarted += OnTaskStarted;
            _scanService.OnLightweightCompleted += OnTaskCompleted;
            _scanService.OnLightweightFailed += OnTaskFailed;

            Initialize();
        }

        private void Initialize()
        {
            if (_isInitialized)
                return;

            try
            {
                if (_mainWindow.TaskbarItemInfo == null)
                {
                    _mainWindow.TaskbarItemInfo = new TaskbarItemInfo();
                }

                // 初始状态为空
                _mainWindow.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                // Set only when setup succeeds; if setup threw, UpdateProgress returns at once
                // from then on and no progress is ever shown.
                _isInitialized = true;
            }
            catch (Exception)
            {
                // 静默处理初始化失败
            }
        }

        private void OnTaskStarted(ProjectModelDto model)
        {
            // Runs inline on the owning thread and otherwise queues the update asynchronously. The
            // completed and failed handlers do the same and ignore their arguments.
            if (_dispatcher.CheckAccess())
            {
                UpdateProgress();
            }
            else
            {
                _dispatcher.BeginInvoke(() => UpdateProgress());
            }
        }

        private void OnTaskCompleted(ProjectModelDto model)
        {
            if (_dispatcher.CheckAccess())
            {
                UpdateProgress();
            }
            else
            {
                _dispatcher.BeginInvoke(() => UpdateProgress());
            }
        }

        private void OnTaskFailed(ProjectModelDto model, Exception ex)
        {
            if (_dispatcher.CheckAccess())
            {
                UpdateProgress();
            }
            else
            {
                _dispatcher.BeginInvoke(() => UpdateProgress());
            }
        }

        /// <summary>
        /// 根据当前任务状态更新进度条
        /// </summary>
        private void UpdateProgress()
        {
            if (!_isInitialized)
                return;

            if (!_dispatcher.CheckAccess())
            {
                // Re-queues itself when reached from another thread, so the window and taskbar are
                // touched only on the owning thread.
                _dispatcher.BeginInvoke(() => UpdateProgress());
                return;
            }

            try
            {
                var taskbarInfo = _mainWindow.TaskbarItemInfo;
                if (taskbarInfo == null)
                    return;

                bool hasActiveTasks = _scanService.HasActiveTasks;
                double progress = _scanService.ProgressPercentage;

                // 检查是否全部完成（算上出模型一起的进度）
                bool isComplete = _scanService.TotalTaskCount > 0 &&
                                  _scanService.CompletedTaskCount >= _scanService.TotalTaskCount;

                // Completion by counts overrides the active flag: with 3 of 3 tasks completed the
                // bar is cleared even if HasActiveTasks is still true. With a total of 0,
                // HasActiveTasks alone decides.
                if (hasActiveTasks && !isComplete)
                {
                    // 有任务在执行中且未完成，显示进度条
                    taskbarInfo.ProgressState = TaskbarItemProgressState.Normal;

                    // 如果没有进度（刚开始），设置最小进度为0.1
                    taskbarInfo.ProgressValue = Math.Max(0.1, progress);

                    // 修改窗口背景色（任务执行中显示浅蓝色）
                    if (_mainWindow.Background is SolidColorBrush bgBrush)
                    {
                        // 保存原始背景色
                        if (!_originalBackground.HasValue)
                        {
                            // Saved only before the first tint, since later updates would
                            // otherwise record the tint itself as the original; a non-solid
                            // background is never tinted. Alpha is 50 plus 100 times progress, so
                            // 0.5 gives 100.
                            _originalBackground = bgBrush.Color;
                        }

                        // 设置浅蓝色背景
                        _mainWindow.Background = new SolidColorBrush(
                            Color.FromArgb(
                                (byte)(50 + progress * 100), // 根据进度调整透明度
                                0, 120, 215)); // Windows蓝色
                    }
                }
                else
                {
                    // 全部完成或无任务，清除进度条和背景色
                    taskbarInfo.ProgressState = TaskbarItemProgressState.None;
                    taskbarInfo.ProgressValue = 0;

                    // 恢复原始背景色
                    if (_originalBackground.HasValue)
                    {
                        // Clearing the field lets the next run save the background afresh.
                        _mainWindow.Background = new SolidColorBrush(_originalBackground.Value);
                        _originalBackground = null;
                    }

                    // 重置计数器
                    ResetCounters();
                }
            }
            catch (Exception)
            {
                // 静默处理状态更新失败
            }
        }

        /// <summary>
        /// 重置计数器
        /// </summary>
        private void ResetCounters()
        {
            // Counters reset only once the service reports no active tasks. A run judged complete
            // by counts while a task is still flagged active keeps its counts.
            if (!_scanService.HasActiveTasks)
            {
                _scanService.ResetCounters();

                // 清除任务栏状态
                if (_mainWindow.TaskbarItemInfo != null)
                {
                    _mainWindow.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
                    _mainWindow.TaskbarItemInfo.ProgressValue = 0;
                }
            }
        }

        /// <summary>
        /// 重置任务栏状态（用于应用程序关闭时）
        /// </summary>
        public void ResetTaskbarStatus()
        {
            // Unlike UpdateProgress it skips the _isInitialized check and leaves the service's
            // counters untouched. It queues itself onto the owning thread when called from
            // elsewhere.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(() => ResetTaskbarStatus());
                return;
            }

            try
            {
                var taskbarInfo = _mainWindow.TaskbarItemInfo;
                if (taskbarInfo != null)
                {
                    taskbarInfo.ProgressState = TaskbarItemProgressState.None;
                    taskbarInfo.ProgressValue = 0;
                }

                // 恢复背景色
                if (_originalBackground.HasValue)
                {
                    _mainWindow.Background = new SolidColorBrush(_originalBackground.Value);
                    _originalBackground = null;
                }
            }
            catch (Exception)
            {
                // 忽略重置失败
            }
        }
    }
}
