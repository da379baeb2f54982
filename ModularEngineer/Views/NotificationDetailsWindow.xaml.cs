/*
 * Shows the details of one finished task notification. The constructor stores the notification and
 * fills the window straight away. Success means an empty ErrorMessage, and that one test sets the
 * status colour and text, the task status line, and whether the error card appears.
 */
using ModularEngineer.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ModularEngineer.Views
{
    /// <summary>
    /// NotificationDetailsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class NotificationDetailsWindow : Window
    {
        private TaskNotification _notification;


        public NotificationDetailsWindow(TaskNotification notification)
        {
            InitializeComponent();
            _notification = notification;
            InitializeUI();
        }



        private void InitializeUI()
        {
            TitleText.Text = _notification.Model.ModelName;

            // A null or empty ErrorMessage counts as success.
            bool isSuccess = string.IsNullOrEmpty(_notification.ErrorMessage);

            if (isSuccess)
            {
                StatusIcon.Fill = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                StatusText.Text = Application.Current.TryFindResource("Language.Completed").ToString();
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                StatusIcon.Fill = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                StatusText.Text = Application.Current.TryFindResource("Language.Failed").ToString();
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }

            SetTaskInfo();

            if (!isSuccess)
            {
                SetErrorInfo();
            }
        }


        private void SetTaskInfo()
        {
            string taskTypeKey = _notification.TaskType == TaskType.FormatConversion ? "Language.ModelFormatConversion" : "Language.ModelLightweighting";
            // If the resource key is missing, the key itself is shown instead of nothing.
            TaskNameText.Text = Application.Current.TryFindResource(taskTypeKey)?.ToString() ?? taskTypeKey;

            OriginalNameText.Text = _notification.Model.ModelName;

            TaskStatusText.Text = string.IsNullOrEmpty(_notification.ErrorMessage) ? Application.Current.TryFindResource("Language.Completed").ToString() : Application.Current.TryFindResource("Language.Failed").ToString();

            // The timestamp is shown with a 24-hour clock, to the second.
            CompletionTimeText.Text = _notification.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        }

        
        /// <summary>
        /// The error card is only made visible on failure, so a successful task never shows it.
        /// </summary>
        private void SetErrorInfo()
        {
            ErrorText.Text = _notification.ErrorMessage;
            ErrorInfoCard.Visibility = Visibility.Visible;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
