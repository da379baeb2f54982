/*
 * Reduces any number of bound values to one bool for a MultiBinding. It is true as soon as one
 * value counts as having content. Convert walks the values in order and stops at the first hit,
 * and HasContent judges each value by its runtime type.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class AnyCollectionHasItemsConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // No bound values at all is treated like all of them being empty.
            if (values == null || values.Length == 0)
            {
                return false;
            }

            foreach (var value in values)
            {
                if (HasContent(value))
                {
                    return true;
                }
            }

            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Type checks run from most to least specific, and string is tested before the enumerable
        /// branch so its characters are never enumerated. Example: 0, "  " and an empty list each
        /// give false, and so does -3, since only numbers above zero count.
        /// </summary>
        private static bool HasContent(object value)
        {
            if (value == null || value == DependencyProperty.UnsetValue)
            {
                return false;
            }

            if (value is bool b)
            {
                return b;
            }

            if (value is string s)
            {
                return !string.IsNullOrWhiteSpace(s);
            }

            if (value is ICollection collection)
            {
                return collection.Count > 0;
            }

            if (value is IEnumerable enumerable && value is not string)
            {
                // Only the first element is fetched, so a lazy sequence is never enumerated to the
                // end.
                foreach (var _ in enumerable)
                {
                    return true;
                }

                return false;
            }

            if (value is IConvertible convertible)
            {
                switch (convertible.GetTypeCode())
                {
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return convertible.ToDouble(CultureInfo.InvariantCulture) > 0;
                }
            }

            // Non-numeric IConvertible values such as a DateTime or char, and any other object,
            // end up here and count as content.
            return true;
        }
    }
}
