/*
 * Turns an export status, bound together with a second value, into a localized status label looked
 * up by key in the application resources. Only the first value chooses the label. Reverse
 * conversion hands back the incoming array, or wraps a single value in a new one.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class ExportStatusConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // An unresolved or null status shows no text until the binding has a value.
            if (values.Length != 2 || values[0] is not int)
                return "";

            int? status = values[0] as int?;
            double? progress = values[1] as double?;
            //0 不转换
            //1-99 转换中
            //100 转换完成
            //-1 失败
            string resourceKey = string.Empty;
            // Any status outside 0 to 100 gets the failed label, not only -1; e.g. a status of 150
            // also shows as failed.
            if (status == 0)
                resourceKey = "Language.Waiting";
            else if (status >= 1 && status <= 99)
                resourceKey = "Language.Converting";
            else if (status == 100)
                resourceKey = "Language.ConvertSuccess";
            else
                resourceKey = "Language.Failed";
            // When the key is missing from the resources, the key text itself is displayed.
            return Application.Current.TryFindResource(resourceKey) ?? resourceKey;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return value is object[] values ? values : new object[] { value };
        }


    }
}
