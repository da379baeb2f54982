/*
 * Keeps an in-memory, newest-first list of task completion and failure notifications, along with
 * an unread counter, on one lazily created shared instance. The dispatcher captured when that
 * instance is built is treated as the UI thread. Adding and clearing run on that dispatcher,
 * directly if the caller is already on it and through a blocking Invoke otherwise, so the
 * ObservableCollection changes only there. Every change to the counter raises
 * OnUnreadCountChanged, and adds and clears raise their own events after the collection is
 * updated. TaskNotification is the plain record stored for each entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ModularEngineer.Data.Models;

namespace ModularEngineer.Services
{
    public class NotificationManager
    {
        /// <summary>
        /// Lazy creates the instance thread-safely by default, and the constructor runs on
        /// whichever thread first reads Instance, which fixes the dispatcher below.
        /// </summary>
        private static readonly Lazy<NotificationManager> _instance = new Lazy<NotificationManager>(() => new NotificationManager());
        public static NotificationManager Instance => _instance.Value;

        private readonly ObservableCollection<TaskNotification> _notifications;
        /// <summary>
        /// Counts unread items separately from the collection; the add, mark and clear methods keep
        /// it in step.
        /// </summary>
        private int _unreadCount;
        private readonly Dispatcher _uiDispatcher;

        private NotificationManager()
        {
            _notifications = new ObservableCollection<TaskNotification>();
            // CurrentDispatcher returns the calling thread's dispatcher, creating one if that
            // thread has none, so the first access must happen on the UI thread.
            _uiDispatcher = Dispatcher.CurrentDispatcher;
            
            // 记录通知管理器初始化
            if (GlobalSettings.IsLoggingEnabled)
            {
                GlobalSettings.Logger.Info("Notification manager initialized");
            }
        }

        public ObservableCollection<TaskNotification> Notifications => _notifications;
        public int UnreadCount => _unreadCount;

        public void AddTaskCompletedNotification(ProjectModelDto model, TaskType taskType = TaskType.Lightweight)
        {
            // Message holds only the model name, while the whole model travels with the
            // notification for later use.
            var notification = new TaskNotification
            {
                Id = Guid.NewGuid(),
                Model = model, // 新增：存储模型信息
                Message = model.ModelName, // 修改：只显示文件名
                Timestamp = DateTime.Now,
                IsRead = false,
                TaskType = taskType // 新增：任务类型
            };

            // 记录通知添加
            if (GlobalSettings.IsLoggingEnabled)
            {
                GlobalSettings.Logger.Info($"Added task completion notification: {model.ModelName} (ID: {model.Id}), TaskType: {taskType}");
            }

            // Invoke blocks the calling thread until the add has run on the UI thread.
            if (_uiDispatcher.CheckAccess())
            {
                AddNotificationInternal(notification);
            }
            else
            {
                _uiDispatcher.Invoke(() => AddNotificationInternal(notification));
            }
        }
        
        public void AddTaskFailedNotification(ProjectModelDto model, Exception ex = null, TaskType taskType = TaskType.Lightweight)
        {
            // Without an exception, the error text falls back to "Unknown error".
            var notification = new TaskNotification
            {
                Id = Guid.NewGuid(),
                Model = model, // 新增：存储模型信息
                Message = model.ModelName, // 修改：只显示文件名
                ErrorMessage = ex != null ? ex.Message : "Unknown error",
                Timestamp = DateTime.Now,
                IsRead = false,
                TaskType = taskType // 新增：任务类型
            };

            // 记录失败通知添加
            if (GlobalSettings.IsLoggingEnabled)
            {
                var errorMsg = notification.ErrorMessage;
                GlobalSettings.Logger.Warning($"Added task failure notification: {model.ModelName} (ID: {model.Id}), TaskType: {taskType}, Error: {errorMsg}");
            }

            if (_uiDispatcher.CheckAccess())
            {
                AddNotificationInternal(notification);
            }
            else
            {
                _uiDispatcher.Invoke(() => AddNotificationInternal(notification));
            }
        }

        private void AddNotificationInternal(TaskNotification notification)
        {
            // Inserting at index 0 keeps the list newest first, and the counter is raised before
            // the events so handlers see the new count.
            _notifications.Insert(0, notification); // 新通知添加到顶部
            _unreadCount++;
            OnNotificationAdded?.Invoke(notification);
            OnUnreadCountChanged?.Invoke(_unreadCount);
        }

        public void MarkAsRead(TaskNotification notification)
        {
            // The IsRead check stops repeat calls from decrementing the counter twice.
            if (!notification.IsRead)
            {
                notification.IsRead = true;
                _unreadCount--;
                OnUnreadCountChanged?.Invoke(_unreadCount);
            }
        }

        public void MarkAllAsRead()
        {
            foreach (var notification in _notifications)
            {
                notification.IsRead = true;
            }
            // The event fires only if something was unread, so calling this when nothing is unread
            // raises nothing.
            if (_unreadCount > 0)
            {
                _unreadCount = 0;
                OnUnreadCountChanged?.Invoke(0);
            }
        }

        public void ClearAll()
        {
            // 记录清空通知
            if (GlobalSettings.IsLoggingEnabled)
            {
                // This is logged before the clear is dispatched, so the count is the number about
                // to be removed.
                GlobalSettings.Logger.Info($"Cleared all notifications, total count: {_notifications.Count}");
            }
            
            if (_uiDispatcher.CheckAccess())
            {
                ClearAllInternal();
            }
            else
            {
                _uiDispatcher.Invoke(ClearAllInternal);
            }
        }

        private void ClearAllInternal()
        {
            _notifications.Clear();
            // The counter is reset before both events fire, so handlers see an empty state.
            _unreadCount = 0;
            OnUnreadCountChanged?.Invoke(0);
            OnNotificationsCleared?.Invoke();
        }

        public event Action<TaskNotification> OnNotificationAdded;
        public event Action<int> OnUnreadCountChanged;
        public event Action OnNotificationsCleared;
    }

    /// <summary>
    /// Holds the data for one notification; Id is a fresh Guid on every add, so two notifications
    /// for the same model are still distinct entries.
    /// </summary>
    public class TaskNotification
    {
        public Guid Id { get; set; }
        public ProjectModelDto Model { get; set; } // 新增：存储模型信息
        public string Message { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime Timestamp { get; set; }
        public bool IsRead { get; set; }
        public TaskType TaskType { get; set; } // 新增：任务类型
    }
}
