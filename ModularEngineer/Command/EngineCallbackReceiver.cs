/*
 * Receives callbacks from script running in the embedded Chromium browser and answers them by
 * sending further scripts, built by EngineCommand, back to the same browser. When a model finishes
 * loading, the per-model and per-feature display state kept in GlobalSettings (colors, alphas,
 * hidden and isolated features, viewpoint) is replayed onto it, so a freshly loaded model shows
 * those settings. A feature pick moves the click highlight, records the picked feature and points
 * the attribute panel at that model's database. Feature keys throughout have the form
 * modelTag^featureId.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using ModularEngineer.Common;
using ModularEngineer.Controls;
using Newtonsoft.Json.Linq;

namespace ModularEngineer.Command
{
    public class EngineCallbackReceiver
    {
        public void LoadModelCallBack(string modelTag, string viewpointData)
        {
            // Counts finished loads across all models; the loading overlay is hidden after every
            // load, not only after the last one.
            GlobalSettings.LoadEndModelNum++;
            _ = GlobalSettings.Instance.MainWindow.browser.ExecuteScriptAsync("window.hideLoading();");
            var loadedNum = GlobalSettings.LoadEndModelNum;
            var totalNum = GlobalSettings.Instance.SceneModelTag.Count;
            if (GlobalSettings.Instance.ModelColor.ContainsKey(modelTag))
            {
                _ = GlobalSettings.Instance.MainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(modelTag, GlobalSettings.Instance.ModelColor[modelTag]));
            }
            if (GlobalSettings.Instance.HideModel.Contains(modelTag))
            {
                _ = GlobalSettings.Instance.MainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(modelTag, false));
            }
            if (GlobalSettings.Instance.ModelAlpha.ContainsKey(modelTag))
            {
                _ = GlobalSettings.Instance.MainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(modelTag, GlobalSettings.Instance.ModelAlpha[modelTag]));
            }
            // The trailing caret keeps tag 1 from matching features of model 12, whose keys look
            // like 12^305.
            var hides = GlobalSettings.Instance.HideFeature.Where(p => p.StartsWith(modelTag + "^")).ToList();
            var isos = GlobalSettings.Instance.IsolationFeature.Where(p => p.StartsWith(modelTag + "^")).ToList();
            if (hides.Count > 0)
            {
                // Hidden and isolated features each go out as one batch joined with '#', e.g.
                // "7^1#7^4"; hidden ones are set invisible, isolated ones visible.
                _ = GlobalSettings.Instance.MainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(string.Join("#", hides), false));
            }
            if (isos.Count > 0)
            {
                _ = GlobalSettings.Instance.MainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(string.Join("#", isos), true));
            }
            if (!string.IsNullOrEmpty(viewpointData))
            {
                // The viewpoint arrives URL-escaped and is unescaped before being passed to the
                // engine.
                _ = GlobalSettings.Instance.MainWindow.browser.ExecuteScriptAsync(EngineCommand.setViewPort(Uri.UnescapeDataString(viewpointData)));
            }
            foreach (var item in GlobalSettings.Instance.FeatureColor)
            {
                if (item.Key.StartsWith(modelTag + "^"))
                {
                    // Stored colors use mode 0, the same mode as the reset to white on deselect;
                    // mode 1 is used only for the click highlight.
                    _ = GlobalSettings.Instance.MainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(item.Key, item.Value, 0));
                }
            }
            foreach (var item in GlobalSettings.Instance.FeatureAlpha)
            {
                if (item.Key.StartsWith(modelTag + "^"))
                {
                    _ = GlobalSettings.Instance.MainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(item.Key, item.Value));
                }
            }
            // Raised through the dispatcher so the SceneModelTag change notification happens on
            // the UI thread after each load.
            Application.Current.Dispatcher.Invoke(async delegate
            {
                GlobalSettings.Instance.OnPropertyChanged("SceneModelTag");
            });
        }
        /// <summary>
        /// Called by the script of EngineCommand.AddSceneModel once a scene's model has loaded;
        /// the model is restored like any other, without a viewpoint.
        /// </summary>
        public void LoadSceneModelCallBack(string sceneId, string modelTag)
        {
            LoadModelCallBack(modelTag, "");
        }
        public async Task GetByEventCallBack(object jsonData, string businessType)
        {
            // A null payload becomes an empty string, which JObject.Parse rejects with an
            // exception; payloads without an id property are ignored.
            var resultStr = jsonData?.ToString() ?? "";
            var featureObj = Newtonsoft.Json.Linq.JObject.Parse(resultStr);
            if (featureObj.TryGetValue("id", StringComparison.OrdinalIgnoreCase, out var id))
            {
                // The previous pick is reset to white only if it is not hidden, isolated or
                // alpha-isolated, so a new pick does not overwrite those states.
                if (GlobalSettings.Instance.CurrentFeatureObj != null && GlobalSettings.Instance.CurrentFeatureObj.TryGetValue("id", StringComparison.OrdinalIgnoreCase, out var oldId) &&
                    !GlobalSettings.Instance.HideFeature.Contains(oldId.ToString()) && !GlobalSettings.Instance.IsolationFeature.Contains(oldId.ToString()) &&
                    !GlobalSettings.Instance.AlphaIsolationFeature.Contains(oldId.ToString()))
                {
                    // Awaited so the old highlight is cleared before the new one is applied; when
                    // the same feature is picked twice, it ends highlighted.
                    await GlobalSettings.Instance.MainWindow.browser.EvaluateScriptAsync(EngineCommand.FeatureSetColor(oldId.ToString(), "rgb(255, 255, 255)", 0));

                }
                await GlobalSettings.Instance.MainWindow.browser.EvaluateScriptAsync(EngineCommand.FeatureSetColor(id.ToString(), GlobalSettings.MouseClickFeatureColor, 1));
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Assigned through the dispatcher so the current-feature change happens on the
                    // UI thread.
                    GlobalSettings.Instance.CurrentFeatureObj = featureObj;
                }); if (GlobalSettings.Instance.MainWindow._viewToControl.ContainsKey("FeatureAttribute"))
                {
                    if (GlobalSettings.Instance.MainWindow._viewToControl["FeatureAttribute"] is ModelAttribute attrBase)
                    {
                        // The tag must be numeric for int.Parse and present in
                        // ModelOutputModelPathMap, otherwise an exception is thrown; a directory
                        // of out/12 gives the database out/12/12.db.
                        string modelTag = id.ToString().Split('^')[0];
                        string featureId = id.ToString().Split('^')[1];
                        string dir = GlobalSettings.ModelOutputModelPathMap[modelTag];
                        attrBase.GetDataByExternalId(Path.Combine(dir, Path.GetFileName(dir) + ".db"), featureId, int.Parse(modelTag));

                        if (GlobalSettings.Instance.MainWindow._viewToControl.ContainsKey("objectTree"))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // A pick in the 3D view clears any selection held by the object
                                // tree.
                                if (GlobalSettings.Instance.MainWindow._viewToControl["objectTree"] is ModularEngineer.Views.ProfessionalStructure tree)
                                {
                                    tree.ClearAllTreeViewSelection();
                                }
                            });
                        }
                    }
                }

            }

        }
        public void MeasurementDistanceCallBack(object jsonData, string businessType)
        {

        }
        public void ModelClipGetBoundsCallBack(string businessType, string modelTag, object jsonData)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var result = JObject.Parse(jsonData?.ToString() ?? "");
            });
        }
        public void PickupCoordinateCallBack(string businessType, string position)
        {
            // Expects comma-separated numbers, e.g. "1.5,2,3" gives [1.5, 2, 3]; a non-numeric
            // part throws FormatException.
            var values = position.Split(",").Select(p => double.Parse(p)).ToList();
        }
        public void GetBoxClippingStateCallBack(string businessType, string result)
        {
            // Only the "Section" business type reaches the dispatcher; any other value returns
            // without doing anything.
            if (businessType == "Section")
            {
                _ = Application.Current.Dispatcher.Invoke(async () =>
                {

                });
            }
        }
    }
}
