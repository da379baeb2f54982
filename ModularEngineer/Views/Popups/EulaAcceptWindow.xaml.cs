/*
 * Shows the EULA, rendered from a markdown file into a flow document, and enables Accept only once
 * the checkbox is ticked. Accept, or a confirmed decline, sets _dialogConfirmed and then reports
 * true or false through DialogResult. If the window was not opened as a dialog, it falls back to
 * Close. Any other close attempt is cancelled and turned into the decline confirmation.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ModularEngineer.Helpers;

namespace ModularEngineer.Views.Popups
{
    public partial class EulaAcceptWindow : Window
    {
        /// <summary>
        /// While false, OnClosing cancels every close, so it must be set before any close the code
        /// itself starts.
        /// </summary>
        private bool _dialogConfirmed;

        public EulaAcceptWindow()
        {
            InitializeComponent();
            // Built from the application base directory, so the working directory does not affect
            // it.
            var eulaPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Resources",
                "Agreements",
                "eula.md"
            );
            DocumentViewer.Document = MarkdownToFlowDocument.ConvertFromMarkdownFileForCurrentTheme(eulaPath);
        }

        private void AcceptCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing to true keeps the button disabled when
            // unchecked or indeterminate.
            BtnAccept.IsEnabled = AcceptCheckBox.IsChecked == true;
        }

        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            // Set before DialogResult, because assigning DialogResult closes the window and runs
            // OnClosing.
            _dialogConfirmed = true;
            SetDialogResultOrClose(true);
        }

        private void BtnDecline_Click(object sender, RoutedEventArgs e)
        {
            Decline();
        }

        private void Decline()
        {
            var title = Application.Current.TryFindResource("Language.EulaDeclineConfirmTitle")?.ToString() ?? "Decline EULA";
            var message = Application.Current.TryFindResource("Language.EulaDeclineConfirm")?.ToString()
                ?? "If you do not accept the End User License Agreement, the application will exit. Continue?";
            // Any answer other than Confirm leaves the dialog open.
            if (MessageDialog.ShowQuestion(this, title, message, true) == MessageDialogResult.Confirm)
            {
                _dialogConfirmed = true;
                SetDialogResultOrClose(false);
            }
        }

        private void SetDialogResultOrClose(bool value)
        {
            try
            {
                // Throws InvalidOperationException when the window was shown with Show instead of
                // ShowDialog. The result value is then lost and the window only closes.
                DialogResult = value;
            }
            catch (System.InvalidOperationException)
            {
                Close();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_dialogConfirmed)
            {
                e.Cancel = true;
                // Deferred so the prompt opens after the current closing event has finished.
                Dispatcher.BeginInvoke(new System.Action(Decline));
                return;
            }

            base.OnClosing(e);
        }
    }
}
