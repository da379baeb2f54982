/*
 * Shows a bell with an unread-count badge, driven by events from the shared NotificationManager.
 * When a notification is added the bell shakes, and when the unread count changes the badge is
 * updated. The manager's events may be raised off the UI thread, so each handler re-invokes itself
 * on the dispatcher first. Clicks on the bell are passed on to the host through BellClicked.
 */
using ModularEngineer.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ModularEngineer.Controls
{
    public partial class NotificationBell : UserControl
    {
        /// <summary>
        /// Raised with this control as the sender and the button's original event args; the host
        /// decides what to open.
        /// </summary>
        public event RoutedEventHandler BellClicked;

        /// <summary>
        /// Subscribes to the shared NotificationManager while loaded and sets the badge on each
        /// load, so unread notifications that arrived before this control was shown are shown.
        /// </summary>
        public NotificationBell()
        {
            InitializeComponent();

            Loaded += (s, e) =>
            {
                NotificationManager.Instance.OnNotificationAdded += OnNotificationAdded;
                NotificationManager.Instance.OnUnreadCountChanged += OnUnreadCountChanged;
                UpdateUnreadCount(NotificationManager.Instance.UnreadCount);
            };
            // Unsubscribing on unload keeps the long-lived NotificationManager from holding on to
            // and calling into a removed control.
            Unloaded += (s, e) =>
            {
                NotificationManager.Instance.OnNotificationAdded -= OnNotificationAdded;
                NotificationManager.Instance.OnUnreadCountChanged -= OnUnreadCountChanged;
            };
        }

        private void OnNotificationAdded(TaskNotification notification)
        {
            // Dispatcher.Invoke blocks the raising thread until the UI thread has run the handler,
            // and on that second call the access check passes.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnNotificationAdded(notification));
                return;
            }

            AnimateBell();
        }

        private void OnUnreadCountChanged(int count)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnUnreadCountChanged(count));
                return;
            }

            UpdateUnreadCount(count);
        }

        private void UpdateUnreadCount(int count)
        {
            if (count > 0)
            {
                UnreadBadge.Visibility = Visibility.Visible;
                // The text is capped, so 150 shows "99+" and 5 shows "5".
                UnreadCountText.Text = count > 99 ? "99+" : count.ToString();
            }
            else
            {
                // The old count text stays in place but is hidden together with the badge.
                UnreadBadge.Visibility = Visibility.Collapsed;
            }
        }

        private void AnimateBell()
        {
            // 创建摇铃动画
            var storyboard = new Storyboard();

            // Rotates 0 to 30 degrees in 100 ms and back again, twice, for about 400 ms in all.
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 30,
                Duration = TimeSpan.FromMilliseconds(100),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2)
            };

            Storyboard.SetTarget(animation, BellButton);
            Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.(RotateTransform.Angle)"));

            BellButton.RenderTransformOrigin = new Point(0.5, 0.5);
            // The property path only resolves when RenderTransform is a RotateTransform, so a new
            // one is assigned first; the 0.5, 0.5 origin makes the bell rock around its centre.
            BellButton.RenderTransform = new RotateTransform();

            storyboard.Children.Add(animation);
            storyboard.Begin();
        }

        private void BellButton_Click(object sender, RoutedEventArgs e)
        {
            BellClicked?.Invoke(this, e);
        }
    }
}
