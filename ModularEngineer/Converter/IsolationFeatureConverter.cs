/*
 * Decides whether a tree row stays visible under the current isolation state, using its external
 * id, its model id and the isolated feature list bound together. If GlobalSettings holds a
 * model-level isolation list, rows of models outside that list are hidden. While any feature
 * isolation is active, rows of a model that is loaded in the scene but has no isolated features
 * are hidden. Feature rows then stay visible only if their key is found among the isolated
 * entries.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace ModularEngineer.Converter
{
    public class IsolationFeatureConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // If there are too few values, or an id or a list is missing, the row is shown, so
            // bindings that are not yet resolved never hide it.
            if (values.Length < 4 || 
                values[0] == null ||
                values[2] == null
                || values[3] == null)
                return true;
            string externalId = values[0].ToString();
            // A model id that is not a boxed int is read as 0.
            int modelId = values[1] is int ? (int)values[1] : 0;
            var isolationFeature = values[2] as ObservableCollection<string>;
            var alphaIsolationFeature = values[3] as ObservableCollection<string>;
            // Keys take the form of the model id, "^" and the external id; e.g. model 7 counts the
            // entries that begin with "7^".
            var count = isolationFeature.Where(p=>p.StartsWith(modelId+"^")).ToList().Count();
            if(GlobalSettings.Instance.IsolationModel.Count > 0)
            {
                if (!GlobalSettings.Instance.IsolationModel.Contains(modelId.ToString()))
                    return false;
            }
            if (isolationFeature.Count > 0 && count == 0 && GlobalSettings.Instance.SceneModelTag.Contains(modelId.ToString()))
            {
                return false;
            }
            // An external id of "0" marks a group node, which stays visible once the model-level
            // checks have passed.
            if(externalId == "0")
                return true;
            bool isVisible = true;

            if (isolationFeature != null && isolationFeature.Count > 0)
            {
                // An entry is one key or a group's keys joined by "#"; only this row's own key
                // counts.
                bool found = isolationFeature.Any(featureId =>
                    featureId.Split('#').Contains(modelId + "^" + externalId));
                if (!found)
                    isVisible = false;
            }
            return isVisible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
