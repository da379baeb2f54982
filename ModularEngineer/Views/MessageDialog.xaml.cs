/*
 * Shows a modal message box whose look and buttons are set before display. Each static helper
 * forwards to Show, which builds the window, sets its title, chooses an icon and title-bar colour
 * from the message type, and turns the message text into rich inlines. Show then configures the
 * buttons and blocks in ShowDialog. After the dialog closes, Show returns Result, which records
 * which of the three buttons closed the window.
 */
using ModularEngineer.Common;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.SqlSugar;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ModularEngineer.Views
{
    /// <summary>
    /// MessageDialog.xaml 的交互逻辑
    /// </summary>
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// Set only by the button handlers; if the window closes another way, it keeps the enum's
        /// default value.
        /// </summary>
        public MessageDialogResult Result { get; private set; }

        /// <summary>
        /// Keyboard focus is moved to the confirm button once the window has loaded.
        /// </summary>
        public MessageDialog()
        {
            InitializeComponent();
            Loaded += MessageDialog_Loaded;
        }

        private void MessageDialog_Loaded(object sender, RoutedEventArgs e)
        {
            ConfirmButton.Focus();
        }


        /// <summary>
        /// Info and Success hide Cancel by default; Warning, Error and Question show it.
        /// </summary>
        public static MessageDialogResult ShowInfo(Window owner, string title, string message, bool showCancel = false)
        {
            return Show(owner, title, message, MessageType.Info, showCancel);
        }

        public static MessageDialogResult ShowSuccess(Window owner, string title, string message, bool showCancel = false)
        {
            return Show(owner, title, message, MessageType.Success, showCancel);
        }

        public static MessageDialogResult ShowWarning(Window owner, string title, string message, bool showCancel = true)
        {
            return Show(owner, title, message, MessageType.Warning, showCancel);
        }


        public static MessageDialogResult ShowError(Window owner, string title, string message, bool showCancel = true)
        {
            return Show(owner, title, message, MessageType.Error, showCancel);
        }

        public static MessageDialogResult ShowQuestion(Window owner, string title, string message, bool showCancel = true)
        {
            return Show(owner, title, message, MessageType.Question, showCancel);
        }


        /// <summary>
        /// Blank confirmText or cancelText keeps the captions defined in XAML. Because ShowDialog
        /// blocks, Result is read only after one of the handlers has closed the window.
        /// </summary>
        public static MessageDialogResult Show(Window owner, string title, string message,
            MessageType type = MessageType.Info, bool showCancel = true,
            string confirmText = "",
            string cancelText = "")
        {
            var dialog = new MessageDialog
            {
                Owner = owner
            };
            dialog.DialogTitle.Text = title;
            dialog.SetMessageType(type);
            dialog.SetMessage(message);
            dialog.SetButtons(showCancel, confirmText, cancelText);
            dialog.ShowDialog();
            return dialog.Result;
        }

        /// <summary>
        /// Unknown values fall through to default, so Info and any other type share the same icon
        /// and colour.
        /// </summary>
        private void SetMessageType(MessageType type)
        {
            string icon = "";
            Brush brush;

            switch (type)
            {
                case MessageType.Success:
                    icon = "\uE73E";
                    brush = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    break;
                case MessageType.Warning:
                    icon = "\uE7BA";
                    brush = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                    break;
                case MessageType.Error:
                    icon = "\uE783";
                    brush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                    break;
                case MessageType.Question:
                    icon = "\uE711";
                    brush = new SolidColorBrush(Color.FromRgb(156, 39, 176));
                    break;
                default:
                    icon = "\uE946";
                    brush = new SolidColorBrush(Color.FromRgb(33, 150, 243));
                    break;
            }

            TitleIcon.Text = icon;
            TitleBar.Background = brush;
        }

        /// <summary>
        /// An empty or null message leaves the document empty instead of adding an empty paragraph.
        /// </summary>
        private void SetMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                MessageContent.Document.Blocks.Clear();
                return;
            }

            var paragraph = new Paragraph();
            ProcessTextWithLinks(paragraph, message);

            MessageContent.Document.Blocks.Clear();
            MessageContent.Document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Scans the text for two kinds of markup and copies the plain text between matches as
        /// ordinary runs. [text](target) becomes a clickable hyperlink, and {text} becomes bold red
        /// text. For example, "See [Help](target) or {stop}" produces a "See " run, a "Help"
        /// hyperlink, an " or " run and a bold red "stop" run.
        /// </summary>
        private void ProcessTextWithLinks(Paragraph paragraph, string text)
        {
            // 定义链接模式: [文本](URL)
            string linkPattern = @"\[([^\]]+)\]\(([^)]+)\)";
            // 定义红字模式: {文本}
            string redTextPattern = @"\{([^}]+)\}";
            // Wrapping each pattern in its own group numbers the captures as follows: 1 is the
            // whole link, 2 is the link text, 3 is the target, 4 is the whole brace match and 5 is
            // the brace text.
            string combinedPattern = $@"({linkPattern})|({redTextPattern})";

            var regex = new Regex(combinedPattern);
            int currentIndex = 0;

            foreach (Match match in regex.Matches(text))
            {
                // Text between the previous match and this one is kept as plain text.
                if (match.Index > currentIndex)
                {
                    string normalText = text.Substring(currentIndex, match.Index - currentIndex);
                    paragraph.Inlines.Add(new Run(normalText));
                }

                if (match.Groups[2].Success && match.Groups[3].Success)
                {
                    string linkText = match.Groups[2].Value;
                    string linkUrl = match.Groups[3].Value;

                    var hyperlink = new Hyperlink(new Run(linkText))
                    {
                        Foreground = new SolidColorBrush(Color.FromRgb(33, 150, 243)),
                        TextDecorations = System.Windows.TextDecorations.Underline,
                        Cursor = System.Windows.Input.Cursors.Hand
                    };

                    // The target is opened through the shell. If that fails, an error box is shown
                    // instead of letting the exception escape the click.
                    hyperlink.Click += (s, e) =>
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = linkUrl,
                                UseShellExecute = true
                            });
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"无法打开链接: {ex.Message}", "错误",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    };

                    paragraph.Inlines.Add(hyperlink);
                }
                else if (match.Groups[5].Success) // 红字匹配
                {
                    var redText = new Run(match.Groups[5].Value)
                    {
                        Foreground = new SolidColorBrush(Colors.Red),
                        FontWeight = FontWeights.Bold
                    };
                    paragraph.Inlines.Add(redText);
                }

                // Moving past the match keeps the next gap calculation correct; markup characters
                // are never copied into the output.
                currentIndex = match.Index + match.Length;
            }

            // Text after the last match, or the whole string when nothing matched, is added as a
            // final plain run.
            if (currentIndex < text.Length)
            {
                string remainingText = text.Substring(currentIndex);
                paragraph.Inlines.Add(new Run(remainingText));
            }
        }

        private void SetButtons(bool showCancel, string confirmText, string cancelText)
        {
            if (!string.IsNullOrEmpty(confirmText))
            {
                ConfirmButton.Content = confirmText;
            }

            if (!string.IsNullOrEmpty(cancelText))
            {
                CancelButton.Content = cancelText;
            }

            // Cancel and Close are mutually exclusive: exactly one of them is visible.
            CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
            CloseButton.Visibility = !showCancel ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageDialogResult.Confirm;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageDialogResult.Cancel;
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageDialogResult.Close;
            // With a null DialogResult, ShowDialog returns null and Result reports Close, which
            // tells this outcome apart from both Confirm and Cancel.
            DialogResult = null;
            Close();
        }

        /// <summary>
        /// DragMove is only valid while the left button is held, so the state is checked before
        /// calling it.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
