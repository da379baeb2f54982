/*
 * Provides the contents of the notifications popup, listing
 * NotificationManager.Instance.Notifications or showing an empty-state text when there are none.
 * Clicking an item or its details button marks it read; the details button also opens a modal
 * details window. The buttons at the top mark all notifications read, or clear them all and close
 * the host popup. The list refreshes after each of its own actions and on the manager's cleared
 * event, which it listens to only while loaded.
 */
using ModularEngineer.Services;
using ModularEngineer.Views;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ModularEngineer.Controls
{
    public partial class NotificationPopup : UserControl
    {
        /// <summary>
        /// Set by SetParentPopup; ClearAllButton_Click uses it to close the popup, so the host has
        /// to set it before that button can be used.
        /// </summary>
        private Popup _parentPopup;

        public NotificationPopup()
        {
            InitializeComponent();

            Loaded += (s, e) => NotificationManager.Instance.OnNotificationsCleared += OnNotificationsCleared;
            Unloaded += (s, e) => NotificationManager.Instance.OnNotificationsCleared -= OnNotificationsCleared;
            // The list is filled in the constructor, before Loaded, so the popup has content the
            // first time it opens.
            UpdateNotificationList();
        }

        public void SetParentPopup(Popup popup)
        {
            _parentPopup = popup;
        }

        /// <summary>
        /// The cleared event may be raised off the UI thread, so the refresh is marshalled onto the
        /// dispatcher when needed.
        /// </summary>
        private void OnNotificationsCleared()
        {
            if (Dispatcher.CheckAccess())
            {
                UpdateNotificationList();
            }
            else
            {
                Dispatcher.Invoke(() => UpdateNotificationList());
            }
        }

        private void UpdateNotificationList()
        {
            var notifications = NotificationManager.Instance.Notifications;

            // When the list is empty the previous ItemsSource is left in place, but the list is
            // hidden behind the empty-state text.
            if (notifications.Count == 0)

            {
                NotificationList.Visibility = Visibility.Collapsed;
                EmptyNotificationText.Visibility = Visibility.Visible;
            }
            else
            {
                NotificationList.Visibility = Visibility.Visible;
                EmptyNotificationText.Visibility = Visibility.Collapsed;
                NotificationList.ItemsSource = notifications;
            }
        }

        private void NotificationItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 点击通知项，标记为已读
            if (sender is FrameworkElement element && element.DataContext is TaskNotification notification)

            {
                NotificationManager.Instance.MarkAsRead(notification);

                // 刷新列表显示
                UpdateNotificationList();
            }
        }

        private void MarkAllReadButton_Click(object sender, RoutedEventArgs e)
        {
            NotificationManager.Instance.MarkAllAsRead();

            UpdateNotificationList();
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            NotificationManager.Instance.ClearAll();
            UpdateNotificationList();
            // The popup closes right after clearing, so the empty-state text is barely seen.
            _parentPopup.IsOpen = false;
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                Guid notificationId;
                // The button's Tag must hold the notification's Guid; any other Tag value, or an
                // id that is no longer in the list, does nothing.
                if (button.Tag is Guid id)
                {
                    notificationId = id;
                    var notification = FindNotificationById(notificationId);

                    if (notification != null)
                    {
                        ShowNotificationDetails(notification);
                    }
                }
            }
        }

        private TaskNotification? FindNotificationById(Guid id)
        {
            return NotificationManager.Instance.Notifications
                .FirstOrDefault(n => n.Id == id);
        }

        private void ShowNotificationDetails(TaskNotification notification)
        {
            // The notification is marked read and the list refreshed before ShowDialog blocks
            // until the details window closes.
            NotificationManager.Instance.MarkAsRead(notification);
            UpdateNotificationList();

            // 打开详情窗口
            var detailsWindow = new NotificationDetailsWindow(notification);

            // The owner is the application's main window, not the window that hosts this popup.
            detailsWindow.Owner = GlobalSettings.Instance.MainWindow;

            detailsWindow.ShowDialog();
        }
    }
}
