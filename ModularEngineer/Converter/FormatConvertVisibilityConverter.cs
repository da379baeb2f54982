/*
 * Decides whether a format-convert control is visible from an export status and an export progress
 * bound together. Both values must be present and readable as integers, either boxed as int or as
 * text that parses; anything else collapses the control. Once both values parse, only the progress
 * decides the result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class FormatConvertVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
                return Visibility.Collapsed;

            // UnsetValue arrives while a binding is still unresolved, so the control stays hidden
            // until both sources have values.
            if (values[0] == DependencyProperty.UnsetValue || values[1] == DependencyProperty.UnsetValue)
                return Visibility.Collapsed;
            if (!(values[0] is int exportStatusValue))
            {
                if (values[0] == null || !int.TryParse(values[0].ToString(), out exportStatusValue))
                    return Visibility.Collapsed;
            }
            int exportProgressValue = 0;
            if (values[1] is int progressInt)
            {
                exportProgressValue = progressInt;
            }
            else if (values[1] != null && int.TryParse(values[1].ToString(), out int progressParsed))
            {
                exportProgressValue = progressParsed;
            }
            else
            {
                return Visibility.Collapsed;
            }
            // The control is visible only when progress is complete at 100 or negative; e.g. 100
            // or -1 shows it, and 50 hides it.
            if (exportProgressValue == 100 || exportProgressValue < 0)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
