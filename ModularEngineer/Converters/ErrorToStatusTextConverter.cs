/*
 * Produces a bracketed status label from an error message, with failure for any non-empty string
 * and success otherwise. The localised word comes from application resources, with English
 * fallbacks. Example: a message with Language.Failed set to "Failed" gives "[Failed]".
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converters
{
    /// <summary>
    /// 将错误信息转换为状态文本
    /// </summary>
    public class ErrorToStatusTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string errMsg = value as string;

            if (errMsg != null && !string.IsNullOrEmpty(errMsg))
            {
                // 失败状态
                try
                {
                    // A resource that exists but is not a string falls back to the English word
                    // through ??. A missing key throws and is caught below with the same word.
                    string failedText = Application.Current.FindResource("Language.Failed") as string ?? "Failed";
                    return $"[{failedText}]";
                }
                catch (ResourceReferenceKeyNotFoundException)
                {
                    return "[Failed]";
                }
            }
            else
            {
                // 成功状态
                try
                {
                    // An empty or null message, or a non-string value, takes this branch.
                    string successText = Application.Current.FindResource("Language.Success") as string ?? "Success";
                    return $"[{successText}]";
                }
                catch (ResourceReferenceKeyNotFoundException)
                {
                    return "[Success]";
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
