/*
 * Maps a bool to Visible or Hidden, flipping it first when ConverterParameter reads "Invert".
 * Hidden keeps the element's layout space, and any non-bool value, null included, also gives
 * Hidden.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                bool invert = parameter?.ToString() == "Invert";
                if (invert)
                {
                    boolValue = !boolValue;
                }
                return boolValue ? Visibility.Visible : Visibility.Hidden;
            }
            return Visibility.Hidden;
        }

        /// <summary>
        /// Throws, so the converter suits one-way bindings only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
