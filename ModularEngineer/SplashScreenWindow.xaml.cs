/*
 * Shows a startup window whose status text, progress bar and percent label can be driven from any
 * thread. Each public method first checks whether it is on the window's dispatcher; if not, it
 * calls itself again through Dispatcher.Invoke and then writes the controls directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ModularEngineer
{
    /// <summary>
    /// 启动窗口
    /// </summary>
    public partial class SplashScreenWindow : Window
    {
        public SplashScreenWindow()
        {
            InitializeComponent();

            // 初始状态
            UpdateStatus("准备启动...", 0);
        }

        /// <summary>
        /// 更新状态显示
        /// </summary>
        public void UpdateStatus(string message, int progress)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so a background caller waits here until the controls have
                // been updated.
                Dispatcher.Invoke(() => UpdateStatus(message, progress));
                return;
            }

            StatusText.Text = message;
            ProgressBar.Value = progress;
            PercentText.Text = $"{progress}%";
        }

        /// <summary>
        /// 模拟进度增长（可选）
        /// </summary>
        public void IncrementProgress(int increment = 5)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => IncrementProgress(increment));
                return;
            }

            // Clamps at 100, e.g. a bar at 98 plus the default 5 becomes 100, and the label is
            // built from that clamped value rather than from the increment.
            ProgressBar.Value = Math.Min(100, ProgressBar.Value + increment);
            PercentText.Text = $"{ProgressBar.Value}%";
        }
    }
}
