/*
 * Shows a model's failure details in a dialog. The constructor stores the ProjectModelDto and
 * fills the view once: it writes the model name, then the error message, then decides whether a
 * saved error log can be offered. If the error text, after trimming and whitespace collapsing,
 * starts with '{' and ends with '}', it is parsed as JSON and split into code, message and
 * exception fields; any other text is shown unchanged in a single text block. The log path worked
 * out at load is kept in a field so the download handler can later copy that file to a place the
 * user picks, reporting the outcome through a toast on the main window.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using ModularEngineer.Data.Models;

namespace ModularEngineer.Views;

public partial class ErrorDetailsWindow : Window
{
    private ProjectModelDto _model;
    /// <summary>
    /// Set only by CheckErrorLogFile; the download button is shown only when a file existed at this
    /// path at load time.
    /// </summary>
    private string _errorLogPath;

    public ErrorDetailsWindow(ProjectModelDto model)
    {
        InitializeComponent();
        _model = model;
        // InitializeComponent has to run first so that the named controls exist before
        // InitializeUI writes to them.
        InitializeUI();
    }

    private void InitializeUI()
    {
        SetTaskInfo();
        SetErrorInfo();
        CheckErrorLogFile();
    }

    private void CheckErrorLogFile()
    {
        // Any exception while building or checking the path, such as invalid path characters, is
        // caught below and treated as no log.
        try
        {
            // Construct the error log file path
            var modelFolderPath = Path.Combine(GlobalSettings.ModelOutputPath, _model.ProjectId.ToString());
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(_model.OriginalName);
            var fileDir = Path.Combine(modelFolderPath, fileNameWithoutExtension);
            // For ProjectId 42 and OriginalName "pump.step" this gives
            // ModelOutputPath\42\pump\errorLog.error, so the extension of the original name plays
            // no part in the folder.
            _errorLogPath = Path.Combine(fileDir, "errorLog.error");

            // Check if error log file exists
            if (File.Exists(_errorLogPath))
            {
                DownloadErrorLogButton.Visibility = Visibility.Visible;
            }
            else
            {
                DownloadErrorLogButton.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            // If any error occurs, hide the download button
            DownloadErrorLogButton.Visibility = Visibility.Collapsed;
        }
    }

    private void SetTaskInfo()
    {
        ModelNameText.Text = _model.ModelName;
    }

    private void SetErrorInfo()
    {
        // A null or empty message shows a localized placeholder in the plain text block instead of
        // the structured grid.
        if (string.IsNullOrEmpty(_model.ErrMsg))
        {
            ErrorInfoGrid.Visibility = Visibility.Collapsed;
            ErrorText.Visibility = Visibility.Visible;
            ErrorText.Text = (Application.Current.TryFindResource("Language.NoErrorMessage")).ToString();
            return;
        }

        try
        {
            // Trim the error message
            var cleanedErrorMsg = _model.ErrMsg.Trim();
            // Remove line breaks and tabs
            cleanedErrorMsg = System.Text.RegularExpressions.Regex.Replace(cleanedErrorMsg, @"[\r\n\t]", "");
            // Remove excess whitespace
            cleanedErrorMsg = System.Text.RegularExpressions.Regex.Replace(cleanedErrorMsg, @"\s+", " ");

            // List pattern: true only when the cleaned text's first character is '{' and its last
            // is '}', so "  {\"code\":1}\n" qualifies but "[1]" or plain text does not. The
            // cleaned copy only picks the branch; the original text is what gets parsed, and JSON
            // allows the surrounding whitespace.
            if (cleanedErrorMsg is ['{', .., '}'])
            {
                // Attempt to parse JSON
                using var jsonDoc = JsonDocument.Parse(_model.ErrMsg);
                var root = jsonDoc.RootElement;

                // Show structured display
                ErrorInfoGrid.Visibility = Visibility.Visible;
                ErrorText.Visibility = Visibility.Collapsed;

                // Set error code
                if (root.TryGetProperty("code", out var codeElement))
                {
                    // ToString gives a string's value and any other value's JSON text, for example
                    // a number such as 500.
                    ErrorCodeText.Text = codeElement.ToString();
                }
                else
                {
                    // Each missing key falls back to the localized "not available" text, so a
                    // partial object such as {"msg":"x"} still fills all three fields.
                    ErrorCodeText.Text = (Application.Current.TryFindResource("Language.NotAvailable")).ToString() ?? "N/A";
                }

                // Set error message
                if (root.TryGetProperty("msg", out var msgElement))
                {
                    ErrorMessageText.Text = msgElement.ToString();
                }
                else
                {
                    ErrorMessageText.Text = (Application.Current.TryFindResource("Language.NotAvailable")).ToString() ?? "N/A";
                }

                // Set exception message
                if (root.TryGetProperty("exmsg", out var exMsgElement))
                {
                    ExceptionMessageText.Text = exMsgElement.ToString();
                }
                else
                {
                    ExceptionMessageText.Text = (Application.Current.TryFindResource("Language.NotAvailable")).ToString() ?? "N/A";
                }
            }
            else
            {
                // Not valid JSON format, display the original message directly
                ErrorInfoGrid.Visibility = Visibility.Collapsed;
                ErrorText.Visibility = Visibility.Visible;
                ErrorText.Text = _model.ErrMsg;
            }
        }
        catch (JsonException)
        {
            // JSON parsing error, display the original message directly
            ErrorInfoGrid.Visibility = Visibility.Collapsed;
            // Reached when the text looked like a JSON object but failed to parse, for example
            // "{oops}"; it falls back to the plain text view.
            ErrorText.Visibility = Visibility.Visible;
            ErrorText.Text = _model.ErrMsg;
        }
    }

    /// <summary>
    /// The OK and Close buttons both just close the window and set no DialogResult.
    /// </summary>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Directly close the window
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Close button click event
        Close();
    }

    /// <summary>
    /// The suggested name keeps the full original name, so "pump.step" becomes
    /// "pump.step_errorLog.error", and the copy overwrites an existing target. Cancelling the
    /// dialog shows no toast; any exception, including a failed copy, shows the failure toast.
    /// </summary>
    private void DownloadErrorLogButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Create save file dialog
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Error Log Files (*.error)|*.error|All files (*.*)|*.*",
                Title = (Application.Current.TryFindResource("Language.SaveErrorLogFile")).ToString(),
                FileName = _model.OriginalName + "_errorLog.error"
            };

            // Show save dialog
            if (saveFileDialog.ShowDialog() == true)
            {
                // Copy file to chosen location
                File.Copy(_errorLogPath, saveFileDialog.FileName, true);

                // show download operation results
                GlobalSettings.Instance.MainWindow.ShowToast(Application.Current.TryFindResource("Language.ErrorLogDownloadSuccess").ToString(),5000);
            }
        }
        catch (Exception)
        {
            GlobalSettings.Instance.MainWindow.ShowToast(Application.Current.TryFindResource("Language.ErrorLogDownloadFailed").ToString(),5000);
        }
    }
}
