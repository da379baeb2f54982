/*
 * Turns a bound collection of project models into a bool that says whether the number of selected
 * items meets the condition named by the converter parameter. A typed list is used as it is. A
 * collection view or any other enumerable is cast element by element. Any other value yields
 * false. Conversion runs one way only.
 */
using System.Collections;
using System.Globalization;
using System.Windows.Data;
using ModularEngineer.Data.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System;

namespace ModularEngineer.Converter
{
    public class ButtonSelectedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Cast is lazy, so an element that is not a ProjectModelDto throws only when the count
            // below enumerates it.
            IEnumerable<ProjectModelDto> list = value switch
            {
                IEnumerable<ProjectModelDto> typedList => typedList,
                ICollectionView view => view.Cast<ProjectModelDto>(),
                IEnumerable enumerable => enumerable.Cast<ProjectModelDto>(),
                _ => null
            };

            if (list == null)
                return false;
            int selectedCount = list.Count(x => x.Selected);
            string? condition = parameter as string;
            // The recognised parameters are "1" for exactly one, "0+" and "1+" for at least one,
            // and "min-max" for an inclusive range; e.g. "2-4" with 3 selected gives true.
            if (condition != null)
            {
                if (condition == "1")
                    return selectedCount == 1;
                if (condition == "0+")
                    return selectedCount > 0;
                if (condition == "1+")
                    return selectedCount >= 1;

                if (condition.Contains("-"))
                {
                    var parts = condition.Split('-');
                    // Range text that does not split into exactly two integers, such as "1-2-3",
                    // "a-b" or "-1", falls through to the default below.
                    if (parts.Length == 2 &&
                        int.TryParse(parts[0], out int min) &&
                        int.TryParse(parts[1], out int max))
                    {
                        return selectedCount >= min && selectedCount <= max;
                    }
                }
            }
            // A null, unrecognised or malformed parameter falls back to "at least one selected".
            return selectedCount > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
