/*
 * Turns a length-unit name, read from the bound value's ToString, into a localized unit label
 * looked up in the application resources. Each known unit has its own Language.Unit resource key
 * and a built-in label that is used when the key is absent. An unknown name is shown as given, and
 * empty or null input shows nothing. Conversion back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class UnitToResourceConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Text that is empty after ToString is treated like null, so a blank unit displays
            // nothing.
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                return "";
            }
            string? typeValue = value.ToString();
            // Names match exactly and case-sensitively; e.g. "eM" resolves the Language.UnitM
            // resource, while "em" is returned as typed.
            switch (typeValue)
            {
                case "eMM":
                    {
                        // TryFindResource returns null for a missing key instead of throwing,
                        // which lets the ?? supply the built-in label.
                        return Application.Current.TryFindResource("Language.UnitMM") ?? "毫米";
                    }
                case "eCM":
                    {
                        return Application.Current.TryFindResource("Language.UnitCM") ?? "厘米";
                    }
                case "eDM":
                    {
                        return Application.Current.TryFindResource("Language.UnitDM") ?? "分米";
                    }
                case "eM":
                    {
                        return Application.Current.TryFindResource("Language.UnitM") ?? "米";
                    }
                case "eIN":
                    {
                        return Application.Current.TryFindResource("Language.UnitIN") ?? "英寸";
                    }
                case "eFT":
                    {
                        return Application.Current.TryFindResource("Language.UnitFT") ?? "英尺";
                    }
                case "eYD":
                    {
                        return Application.Current.TryFindResource("Language.UnitYD") ?? "码";
                    }
                case "eMI":
                    {
                        return Application.Current.TryFindResource("Language.UnitMI") ?? "英里";
                    }
                default:
                    // An unrecognised unit passes through unchanged rather than failing.
                    return typeValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
