using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using CefSharp;
using ModularEngineer.Command;
using ModularEngineer.Controls;
using ModularEngineer.Data;
using ModularEngineer.Views;
using ModularEngineer.Views.Popups;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModularEngineer
{
    /// <summary>
    /// The main window: the 3D engine page, the model list, the toolbar with its side panels, the
    /// page frame, the menu and the toasts.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>Open side panels by key ("objectTree", "FeatureAttribute", "exportTree", "objectModelSchedule").</summary>
        public Dictionary<string, UserControl> _viewToControl = new Dictionary<string, UserControl>();
        /// <summary>Saved views; emptied before every model reload.</summary>
        public Dictionary<string, Window> _viewToWindow = new Dictionary<string, Window>();

        private readonly MainToolBar _mainToolBar;
        private readonly ToastManager _toastManager;
        private readonly ProjectModelRepository _projectModelRepository = new ProjectModelRepository();
        private bool _pickEnabled;

        public MainWindow()
        {
            InitializeComponent();
            GlobalSettings.Instance.MainWindow = this;
            GlobalSettings.Browser = browser;

            // The engine page is served by the live-server App started; the engine calls back
            // through window.callbackHandler with camelCase method names.
            browser.JavascriptObjectRepository.Register("callbackHandler", new EngineCallbackReceiver(), isAsync: true);
            browser.Address = $"http://localhost:{GlobalSettings.ClientWebPagePort}/";

            _toastManager = new ToastManager(ToastPanel);
            _mainToolBar = new MainToolBar(this);
            ToolBarHost.Content = _mainToolBar;

            ModelList.SetParentWindow(this);
            ModelList.LoadModelRequested += (s, e) => ModelList.LoadModel();
            ModelList.ModelDeleted += ModelList_ModelDeleted;
        }

        public void ShowToast(string message, int duration = 3000)
        {
            _toastManager.Show(message, duration);
        }

        public MainToolBar GetMainToolBar()
        {
            return _mainToolBar;
        }

        /// <summary>
        /// Docks <paramref name="view"/> into <paramref name="container"/> under
        /// <paramref name="viewKey"/> and marks the toolbar button active. With
        /// <paramref name="toggle"/> a click on the button of an open panel closes it instead.
        /// </summary>
        public void SwitchButtonActiveStyle(object sender, string viewKey, UserControl view, bool toggle, DockPanel container, double width = 400, Dock dock = Dock.Left)
        {
            var button = sender as Button;
            if (_viewToControl.TryGetValue(viewKey, out var open))
            {
                RemoveView(viewKey, open);
                if (toggle)
                {
                    if (button != null)
                    {
                        button.Tag = "false";
                        button.Background = new SolidColorBrush(Colors.Transparent);
                    }
                    return;
                }
            }

            view.Width = width;
            DockPanel.SetDock(view, dock);
            container.Children.Add(view);
            _viewToControl[viewKey] = view;
            if (button != null)
            {
                button.Tag = "true";
                button.Background = new SolidColorBrush(Color.FromRgb(0xCC, 0xDD, 0xFF));
            }
        }

        public void RemoveView(string viewKey, UserControl view)
        {
            (view.Parent as Panel)?.Children.Remove(view);
            _viewToControl.Remove(viewKey);
        }

        /// <summary>
        /// Leaves the pages and shows the 3D view again, with an empty frame history.
        /// </summary>
        public void ClearMainFrameNavigation(bool clearContent)
        {
            if (clearContent)
                MainFrame.Content = null;
            while (MainFrame.CanGoBack)
                MainFrame.RemoveBackEntry();
            MainFrame.Visibility = Visibility.Collapsed;
        }

        private void MainFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // Emptying the frame is itself a navigation that journals the page left.
            if (e.Content == null)
            {
                while (MainFrame.CanGoBack)
                    MainFrame.RemoveBackEntry();
            }
        }

        private void ShowPage(Page page)
        {
            MainFrame.Visibility = Visibility.Visible;
            MainFrame.Navigate(page);
        }

        /// <summary>
        /// Loads the models selected for <paramref name="projectId"/> (GlobalSettings.ProjectLoadModel),
        /// unloading the ones no longer selected; with <paramref name="modelId"/> only that model
        /// is added to the scene.
        /// </summary>
        public void LoadModel(int projectId, int modelId = 0)
        {
            var scene = GlobalSettings.Instance.SceneModelTag;
            List<int> ids;
            if (modelId != 0)
            {
                ids = new List<int> { modelId };
            }
            else
            {
                ids = GlobalSettings.ProjectLoadModel.TryGetValue(projectId, out var selected) ? selected : new List<int>();
                var tags = ids.Select(id => id.ToString()).ToList();
                foreach (var tag in scene.Where(t => !tags.Contains(t)).ToList())
                {
                    var old = _projectModelRepository.GetById(int.Parse(tag));
                    if (old != null)
                        browser.ExecuteScriptAsync(SceneScript(old, false));
                    scene.Remove(tag);
                }
                // Models kept in the scene count as loaded; the engine callback counts the rest.
                GlobalSettings.LoadEndModelNum = scene.Count;
            }

            foreach (var id in ids)
            {
                var key = id.ToString();
                var model = _projectModelRepository.GetById(id);
                if (model == null || scene.Contains(key))
                    continue;
                // Only models finished in this run are in the map; earlier ones get the same folder.
                if (!GlobalSettings.ModelOutputModelPathMap.ContainsKey(key))
                    GlobalSettings.ModelOutputModelPathMap[key] = Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(), Path.GetFileNameWithoutExtension(model.OriginalName));
                browser.ExecuteScriptAsync(SceneScript(model, true));
                scene.Add(key);
            }

            // A click on a feature fills the attribute panel through getByEventCallBack.
            if (!_pickEnabled)
            {
                browser.ExecuteScriptAsync(EngineCommand.FeaturePick());
                _pickEnabled = true;
            }
        }

        /// <summary>
        /// The script that loads or unloads a model. Raster models (eTif) are map sources, or
        /// terrain when their config format is "dem".
        /// </summary>
        private static string SceneScript(ProjectModel model, bool load)
        {
            string tag = model.Id.ToString();
            if (model.ConvertType == "eTif")
            {
                var json = JsonConvert.DeserializeObject<JObject>(model.ConfigJson ?? "{}");
                if (json?["format"]?.ToString() == "dem")
                    return EngineCommand.SetTerrainSource(load ? ModelUrl(tag) : "");
                return load ? EngineCommand.AddCustomMapSource(tag, ModelUrl(tag)) : EngineCommand.RemoveCustomMapSource(tag);
            }
            return load ? EngineCommand.AddModel(tag, ModelUrl(tag)) : EngineCommand.RemoveModel(tag);
        }

        /// <summary>
        /// The model's output folder as the page's server sees it (ModelOutputPath lies inside
        /// ClientWebPagePath).
        /// </summary>
        private static string ModelUrl(string tag)
        {
            var relative = Path.GetRelativePath(GlobalSettings.ClientWebPagePath, GlobalSettings.ModelOutputModelPathMap[tag]);
            return $"http://localhost:{GlobalSettings.ClientWebPagePort}/" + string.Join("/", relative.Split('\\', '/').Select(Uri.EscapeDataString)) + "/";
        }

        /// <summary>
        /// Display all / cancel isolation: every model and changed feature is shown, opaque and
        /// uncoloured again, and the stored scene state is cleared.
        /// </summary>
        public void ResetScene()
        {
            var settings = GlobalSettings.Instance;
            foreach (var tag in settings.SceneModelTag)
            {
                browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(tag, true));
                browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(tag, 1));
                browser.ExecuteScriptAsync(EngineCommand.SetModelColor(tag));
            }
            var features = settings.HideFeature.Concat(settings.IsolationFeature).Concat(settings.AlphaIsolationFeature)
                .Concat(settings.FeatureAlpha.Keys).Concat(settings.FeatureColor.Keys).Distinct().ToList();
            if (features.Count > 0)
            {
                var ids = string.Join("#", features);
                browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(ids, true));
                browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(ids, 1));
                browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(ids));
            }
            GlobalSettings.ClearData();
            settings.HideNode.Clear();
            settings.IsolationNode.Clear();
        }

        private void ModelList_ModelDeleted(object sender, ModelListControl.ModelActionEventArgs e)
        {
            // The list has already taken the model out of the engine; its scene state goes too.
            foreach (var model in e.Models)
            {
                var tag = model.Id.ToString();
                GlobalSettings.Instance.SceneModelTag.Remove(tag);
                GlobalSettings.ModelOutputModelPathMap.Remove(tag);
                GlobalSettings.ClearData(tag);
            }
        }

        private void Bell_BellClicked(object sender, RoutedEventArgs e)
        {
            var popup = new NotificationPopup();
            popup.SetParentPopup(NotificationHost);
            NotificationHost.Child = popup;
            NotificationHost.IsOpen = true;
        }

        private void Login_Click(object sender, RoutedEventArgs e) => ShowPage(new Login(this));

        private void PreferenceSetting_Click(object sender, RoutedEventArgs e) => ShowPage(new PreferenceSetting(this));

        private void ConversionList_Click(object sender, RoutedEventArgs e) => ShowPage(new ConversionList(this));

        private void Purchase_Click(object sender, RoutedEventArgs e) => new Purchase(this) { Owner = this }.ShowDialog();

        private void CapacityInfo_Click(object sender, RoutedEventArgs e) => new CapacityInfoWindow { Owner = this }.ShowDialog();

        private void About_Click(object sender, RoutedEventArgs e) => new About { Owner = this }.ShowDialog();
    }
}
