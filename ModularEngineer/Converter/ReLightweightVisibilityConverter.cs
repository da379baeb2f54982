/*
 * Decides whether a re-lightweight control is shown from an export status, an export progress and
 * an optional remaining-space value. Only status 1 can make the control visible. Status 2, every
 * other status, and a status or progress that is not an int all hide it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class ReLightweightVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 2)
            {
                if (values[0] is int exportStatus && values[1] is int exportProgress)
                {

                    // 1. 检查 exportStatus 是否为 2，如果是则隐藏
                    if (exportStatus == 2)
                    {
                        return Visibility.Collapsed;
                    }
                    // Progress counts as finished when it is 100 or negative.
                    bool exportProgressCondition = (exportProgress == 100 || exportProgress < 0);
                    // 2. 详细检查
                    if (exportStatus == 1)
                    {
                        // 检查第三个值（如果有，且是 double 类型）
                        if (values.Length >= 3 && values[2] is double remainingSpaceGB)
                        {
                            // A third value of type double adds its own gate, which passes at 100
                            // or more or at 0 or less; e.g. 50 hides the control even when
                            // progress is 100.
                            bool remainingSpaceCondition = remainingSpaceGB >= 100 || remainingSpaceGB <= 0;

                            // 如果所有条件都满足，则显示
                            if (exportProgressCondition && remainingSpaceCondition)
                            {
                                return Visibility.Visible;
                            }
                            return Visibility.Collapsed;
                        }
                        // 如果只有两个值，或者第三个值不符合，则检查前两个值
                        if (exportProgressCondition)
                        {
                            return Visibility.Visible;
                        }
                    }

                }
            }

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
