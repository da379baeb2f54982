/*
 * Picks an application-wide Style by error message: a non-empty string selects ErrorStatusStyle
 * and anything else SuccessStatusStyle. When the chosen key is missing, FindResource throws, and
 * the catch builds an Ellipse style in code. Its Fill is red or green by the same test, so the
 * result still works on an Ellipse.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ModularEngineer.Converters
{
    /// <summary>
    /// 将错误信息转换为状态样式
    /// </summary>
    public class ErrorToStatusStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string errMsg = value as string;

            try
            {
                // If the key exists but holds something other than a Style, the as cast yields
                // null rather than reaching the fallback.
                if (errMsg != null && !string.IsNullOrEmpty(errMsg))
                {
                    // 失败状态 - 红色
                    return Application.Current.FindResource("ErrorStatusStyle") as Style;
                }
                else
                {
                    // 成功状态 - 绿色
                    return Application.Current.FindResource("SuccessStatusStyle") as Style;
                }
            }
            catch (ResourceReferenceKeyNotFoundException)
            {
                // 如果资源不存在，返回默认样式
                Style defaultStyle = new Style(typeof(System.Windows.Shapes.Ellipse));
                // Repeats the outer test because the catch covers both lookups and must rebuild
                // whichever style was asked for.
                if (errMsg != null && !string.IsNullOrEmpty(errMsg))
                {
                    defaultStyle.Setters.Add(new Setter(System.Windows.Shapes.Ellipse.FillProperty,
                        new SolidColorBrush(Colors.Red)));
                }
                else
                {
                    defaultStyle.Setters.Add(new Setter(System.Windows.Shapes.Ellipse.FillProperty,
                        new SolidColorBrush(Colors.Green)));
                }
                return defaultStyle;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
