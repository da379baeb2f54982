/*
 * Formats a DateTime as a relative age using localised format strings from application resources.
 * Once the age reaches 30 days it switches to a fixed year-month-day date. Any value that is not a
 * DateTime gives an empty string.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converters
{
    /// <summary>
    /// 将时间转换为相对时间（如：3分钟前）
    /// </summary>
    public class TimeAgoConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is DateTime time)
            {
                // Measured against local now, so the value should be a local time; a future time
                // gives a negative span and shows as just now. Example: 90 minutes ago fails the
                // under-60 test and gives HoursAgo with 1.
                var diff = DateTime.Now - time;

                if (diff.TotalMinutes < 1)
                    return Application.Current.TryFindResource("Language.JustNow").ToString();
                if (diff.TotalMinutes < 60)
                    return string.Format(Application.Current.TryFindResource("Language.MinutesAgo").ToString(), (int)diff.TotalMinutes);
                if (diff.TotalHours < 24)
                    return string.Format(Application.Current.TryFindResource("Language.HoursAgo").ToString(), (int)diff.TotalHours);
                if (diff.TotalDays < 30)
                    return string.Format(Application.Current.TryFindResource("Language.DaysAgo").ToString(), (int)diff.TotalDays);

                return time.ToString("yyyy-MM-dd");
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
