/*
 * Converts a bound collection of ModelExportDto items into a bool for enabling export buttons by
 * counting the items whose Selected is set and checking that count against the converter
 * parameter. Parameter "1" needs exactly one selected item, "0+" and "1+" need at least one, and
 * "min-max" needs a count in an inclusive range. A missing, non-string or unrecognized parameter
 * falls back to at least one, a value that is not a collection yields false, and conversion works
 * in one direction only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using ModularEngineer.Data.Models;

namespace ModularEngineer.Views;

public class ExportButtonSelectedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        IEnumerable<ModelExportDto> items = value switch
        {
            // Safely convert to a collection of ModelExportDto
            IEnumerable<ModelExportDto> enumerable => enumerable,
            System.ComponentModel.ICollectionView view => view.Cast<ModelExportDto>(),
            IEnumerable collection => collection.Cast<ModelExportDto>(),
            _ => null
        };

        if (items == null) return false;

        // Count the number of selected items
        int selectedCount = items.Count(x => x.Selected);

        // Calculate the result based on the converter parameter
        if (parameter is not string paramString) return selectedCount > 0;
        switch (paramString)
        {
            case "1":
                return selectedCount == 1;
            case "0+":
                return selectedCount > 0;
            case "1+":
                return selectedCount >= 1;
            default:
                {
                    if (paramString.Contains('-'))
                    {
                        // For "2-4" with three items selected, min 2 and max 4 give true. Text
                        // with another dash, such as "-1-3", splits into three parts and drops to
                        // the default.
                        var range = paramString.Split('-');
                        if (range.Length == 2 &&
                            int.TryParse(range[0], out int min) &&
                            int.TryParse(range[1], out int max))
                        {
                            return selectedCount >= min && selectedCount <= max;
                        }
                    }
                    break;
                }
        }

        // By default, enable the button if at least one item is selected
        return selectedCount > 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        =>
            throw new NotSupportedException();
}
