/*
 * Maps a bool to Visible or Collapsed, XOR-ing it with the Invert parameter. Collapsed frees the
 * element's layout space, unlike Hidden.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                // 检查反转参数（XAML中使用 ConverterParameter=Invert）
                bool invert = parameter?.ToString() == "Invert";
                // 如果反转，则当为 true 时显示为 Collapsed，当为 false 时显示为 Visible
                return (boolValue ^ invert) ? Visibility.Visible : Visibility.Collapsed;
            }
            // Null and non-bool values are never inverted: they stay Collapsed even when the
            // parameter is Invert.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
