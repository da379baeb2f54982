/*
 * Turns an error message into a status brush: red when the value is a string with any characters,
 * green otherwise. A null, empty or non-string value therefore reads as success.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ModularEngineer.Converters
{
    /// <summary>
    /// 将错误信息转换为状态颜色
    /// </summary>
    public class ErrorToStatusColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // 如果 ErrMsg 为空或 null，表示成功（绿色）
            // 如果 ErrMsg 有值，表示失败（红色）
            string errMsg = value as string;

            // IsNullOrEmpty rather than IsNullOrWhiteSpace, so a message of only spaces still
            // counts as failure. A new brush is created on each call.
            if (errMsg != null && !string.IsNullOrEmpty(errMsg))
            {
                // 失败 - 红色
                return new SolidColorBrush(Colors.Red);
            }
            else
            {
                // 成功 - 绿色
                return new SolidColorBrush(Colors.Green);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
