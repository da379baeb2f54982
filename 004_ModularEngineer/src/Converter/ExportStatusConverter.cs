using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class ExportStatusConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length != 2)
                return "";

            // Both unboxing casts throw if the bound values are null or of another type; values[0]
            // must be a boxed int and values[1] a boxed double.
            int? status = (int)values[0];
            double? progress = (double)values[1];
            //0 不转换
            //1-99 转换中
            //100 转换完成
            //-1 失败
            string statusText = string.Empty;
            // Anything outside 0..100, such as -1, shows as failed.
            if (status == 0)
                statusText = "Language.Waiting";
            else if (status >= 1 && status <= 99)
                statusText = "Language.Converting";
            else if (status == 100)
                statusText = "Language.ConvertSuccess";
            else
                statusText = "Language.Failed";
            // Falls back to the resource key itself when no localized string is found, so a
            // missing key is visible in the UI.
            return Application.Current.TryFindResource(statusText) ?? statusText;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return value is object[] values ? values : new object[] { value };
        }


    }
}
