/*
 * Shows the project's finished models as root nodes of a tree in one of three layouts (types 1 and
 * 2, plus per-project custom trees as type 3), and turns clicks on its nodes into engine scripts
 * run in the CefSharp browser to highlight, zoom, color and restore scene objects. On Loaded,
 * ExportTree_Loaded fills the combo box options and starts LoadDataAsync, which queries the models
 * and adds one root per model. InitData then subscribes to GlobalSettings so that scene, hide and
 * isolation changes refresh each root's status flags on the UI thread. The fields lastModelId and
 * lastFeatureId carry the previous selection from click to click, so the next click and the
 * Unloaded handler can undo its highlight. Export opens a popup for the selected node, and Import
 * checks an Excel sheet, reads it and upserts its values as custom properties of the selected
 * model.
 */
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using ModularEngineer.Command;
using ModularEngineer.Common;
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.Models;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.ViewModel;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SqlSugar;
using Point = System.Windows.Point;

namespace ModularEngineer.Controls
{
    public partial class ExportTree : UserControl
    {
        /// <summary>
        /// Host window: its browser receives every engine script, and its _viewToControl registry
        /// holds the attribute panel that clicks update or close.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Source of the type 3 combo box options: only top-level rows (ParentId 0) of the current
        /// project become options.
        /// </summary>
        private readonly SqlSugarRepository<CustomTreeEntity> customTreeRepository;
        /// <summary>
        /// Holds the parts of custom trees; a click on a CustomTreeType 2 node collects its feature
        /// ids from here.
        /// </summary>
        private readonly SqlSugarRepository<CustomTreePart> customTreePartRepository;
        private readonly SqlSugarRepository<ProjectModel> projectModelRepository;
        /// <summary>
        /// Import target: rows are matched per model, external id, property set and property name,
        /// then updated or inserted.
        /// </summary>
        private readonly SqlSugarRepository<ModelCustomProperty> modelCustomPropertyRepository;
        private List<string> treeTypeList = new List<string>();
        /// <summary>
        /// Models found by the last LoadDataAsync query. LoadTreeDataAsync reuses this list to
        /// rebuild the roots for another tree type without querying again, and Unloaded clears it.
        /// </summary>
        private List<ProjectModel> projectModelList = new List<ProjectModel>();
        /// <summary>
        /// The exact HideFeature instance that holds this control's handler. Keeping it lets the
        /// handler be detached from that instance after GlobalSettings has replaced the property
        /// with a new collection.
        /// </summary>
        private ObservableCollection<string> _currentHideFeatureCollection;
        /// <summary>
        /// The IsolationFeature instance that holds this control's handler, kept for the same
        /// detach-on-replace reason.
        /// </summary>
        private ObservableCollection<string> _currentIsolationFeatureCollection;
        /// <summary>
        /// The AlphaIsolationFeature instance that holds this control's handler. Its changes
        /// refresh the isolation status, the same as IsolationFeature.
        /// </summary>
        private ObservableCollection<string> _currentTransparencyIsolationFeatureCollection;
        /// <summary>
        /// True between Loaded and Unloaded. RefreshTreeData and ComboBoxType_SelectionChanged
        /// return early while it is false.
        /// </summary>
        private bool _isInitialized = false;
        private const int DoubleClickTime = 500;
        private DateTime _lastClickTime = DateTime.MinValue;
        private object _lastClickedItem;
        /// <summary>
        /// Ids of the previous feature selection: "modelId^externalId" for one feature, or a
        /// "#"-joined list copied from a group node's CachedFeatureIds. The next click first
        /// restores these features to defaults, then reapplies the stored overrides.
        /// </summary>
        private string lastFeatureId = string.Empty;
        /// <summary>
        /// Model id of the previous model-level highlight, or empty when the last click picked
        /// features. It is restored on the next click and on unload.
        /// </summary>
        private string lastModelId = string.Empty;
        /// <summary>
        /// Shared guard for LoadDataAsync and LoadTreeDataAsync, so that only one rebuild of
        /// TreeData runs at a time; each method clears it in its finally block.
        /// </summary>
        private bool _isLoading = false;

        /// <summary>
        /// Creates its own repository instances and hooks the load and unload handlers. Because
        /// ExportTree_Loaded is attached before the InitData lambda, the view model is reset before
        /// the GlobalSettings subscriptions are renewed.
        /// </summary>
        public ExportTree(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            projectModelRepository = new SqlSugarRepository<ProjectModel>();
            customTreeRepository = new SqlSugarRepository<CustomTreeEntity>();
            customTreePartRepository = new SqlSugarRepository<CustomTreePart>();
            modelCustomPropertyRepository = new SqlSugarRepository<ModelCustomProperty>();
            Loaded += ExportTree_Loaded;
            Unloaded += ExportTree_Unloaded;
            // This second Loaded handler runs after ExportTree_Loaded. It re-binds to
            // the GlobalSettings events and collections on every load.
            Loaded += async (sender, e) =>
            {
                await InitData();
            };
        }

        /// <summary>
        /// Nothing here is awaited, so the method completes synchronously. Each handler is detached
        /// before it is attached again; removing a delegate that is not attached has no effect, so
        /// repeated loads leave exactly one subscription per event.
        /// </summary>
        private async Task InitData()
        {
            // 移除旧的事件订阅
            GlobalSettings.Instance.PropertyChanged -= OnGlobalSettingsPropertyChanged;
            // The SceneModelTag collection is watched directly as well as through PropertyChanged,
            // so adding or removing a scene model refreshes the roots even when the property
            // itself is not reassigned.
            GlobalSettings.Instance.SceneModelTag.CollectionChanged -= OnSceneModelTagCollectionChanged;
            var localizationService = LocalizationService.Instance;
            if (localizationService != null)
            {
                localizationService.LanguageChanged -= OnLanguageChanged;
            }
            // These stored fields may point to older instances than the current GlobalSettings
            // collections; detaching from the stored ones keeps those old collections from still
            // calling into this control.
            if (_currentHideFeatureCollection != null)
                _currentHideFeatureCollection.CollectionChanged -= OnCurrentHideFeatureCollectionChanged;
            if (_currentIsolationFeatureCollection != null)
                _currentIsolationFeatureCollection.CollectionChanged -=
                    OnCurrentIsolationFeatureCollectionChanged;
            if (_currentTransparencyIsolationFeatureCollection != null)
                _currentTransparencyIsolationFeatureCollection.CollectionChanged -=
                    OnCurrentTransparencyIsolationFeatureCollectionChanged;
            // 订阅新的事件
            GlobalSettings.Instance.PropertyChanged += OnGlobalSettingsPropertyChanged;
            GlobalSettings.Instance.SceneModelTag.CollectionChanged += OnSceneModelTagCollectionChanged;
            if (localizationService != null)
            {
                localizationService.LanguageChanged += OnLanguageChanged;
            }
            // The instance is stored before the handler is attached, so a later property change or
            // unload detaches from this same collection.
            _currentHideFeatureCollection = GlobalSettings.Instance.HideFeature;
            if (_currentHideFeatureCollection != null)
                _currentHideFeatureCollection.CollectionChanged += OnCurrentHideFeatureCollectionChanged;
            _currentIsolationFeatureCollection = GlobalSettings.Instance.IsolationFeature;
            if (_currentIsolationFeatureCollection != null)
                _currentIsolationFeatureCollection.CollectionChanged +=
                    OnCurrentIsolationFeatureCollectionChanged;
            _currentTransparencyIsolationFeatureCollection = GlobalSettings.Instance.AlphaIsolationFeature;
            if (_currentTransparencyIsolationFeatureCollection != null)
                _currentTransparencyIsolationFeatureCollection.CollectionChanged +=
                    OnCurrentTransparencyIsolationFeatureCollectionChanged;
        }

        /// <summary>
        /// Resets the shared view model and adds the two fixed combo box options with Type 1 and
        /// Type 2, which become the TreeType of the built roots. The localized texts come from
        /// application resources, and each key must exist because ToString is called on the lookup
        /// result.
        /// </summary>
        private void ExportTree_Loaded(object sender, RoutedEventArgs e)
        {
            _isInitialized = true;
            ExportTreeViewModel.Instance.TreeData.Clear();
            ExportTreeViewModel.Instance.ComboBoxOptions.Clear();
            ExportTreeViewModel.Instance.ComboBoxOptions.Add(new ExportComboBoxOption()
            {
                Name = "FloorTree",
                Display = Application.Current.TryFindResource("Language.FloorTree").ToString(),
                Type = 1
            });
            ExportTreeViewModel.Instance.ComboBoxOptions.Add(new ExportComboBoxOption()
            {
                Name = "ProfessionalTree",
                Display = Application.Current.TryFindResource("Language.ProfessionalTree").ToString(),
                Type = 2
            });

            // The view binds to the singleton view model, so the TreeData and ComboBoxOptions
            // changed here and in the loaders appear in the control.
            this.DataContext = ExportTreeViewModel.Instance;
            // Started without awaiting, so Loaded returns at once. LoadDataAsync catches and logs
            // its own exceptions, which keeps failures out of the event handler.
            LoadDataAsync();
        }

        /// <summary>
        /// 异步加载构件树数据
        /// </summary>
        private async Task LoadDataAsync()
        {
            // Drops the call when a rebuild is already in progress, for example a RefreshTreeData
            // that arrives during the initial load.
            if (_isLoading) return;
            _isLoading = true;
            try
            {
                // If called off the UI thread, the work moves to the dispatcher. _isLoading is
                // cleared first, so that re-entry passes the guard and loads.
                if (!Dispatcher.CheckAccess())
                {
                    _isLoading = false;
                    await Dispatcher.InvokeAsync(LoadDataAsync);
                    return;
                }

                // Type 3 options are rebuilt and the selection is reset to the first fixed layout
                // before the query. A SelectionChanged raised by this assignment reaches
                // LoadTreeDataAsync while _isLoading is still true, so that method drops it.
                ExportTreeViewModel.Instance.TreeData.Clear();
                InitCustomTree();
                ExportTreeViewModel.Instance.SelectedComboBoxName = "FloorTree";
                // The repository query runs on a worker thread. The await then resumes on the UI
                // thread through WPF's dispatcher synchronization context, which makes the later
                // TreeData changes safe for binding.
                await Task.Run(() =>
                {
                    // Keeps models of the current project with Status 100, LightweightType 1 or 2,
                    // and a ModelType other than "gis" in any letter case, because ToLower is
                    // applied before the comparison.
                    projectModelList = projectModelRepository.GetList().Where(x =>
                        x.ProjectId == GlobalSettings.ProjectId && x.Status == 100 &&
                        (x.LightweightType == 1 || x.LightweightType == 2) && x.ModelType.ToLower() != "gis").ToList();
                });
                foreach (ProjectModel projectModel in projectModelList)
                {
                    // Builds the path to the model's database. For ModelOutputPath "out",
                    // ProjectId 7 and OriginalName "a.rvt" it gives out\7\a\a.db.
                    string dbPath = Path.Combine(
                        Path.Combine(GlobalSettings.ModelOutputPath, projectModel.ProjectId.ToString(),
                            Path.GetFileNameWithoutExtension(projectModel.OriginalName)),
                        Path.GetFileNameWithoutExtension(projectModel.OriginalName) + ".db");
                    // A root node is marked by Id "-1" and ParentId "0". The click handler relies
                    // on these values: it treats a root as a model rather than a group, and it
                    // colors the whole model when a root is clicked.
                    var treeData = new ExportTreeDto()
                    {
                        Id = "-1",
                        ParentId = "0",
                        Name = projectModel.ModelName,
                        DbPath = dbPath,
                        IsLoadChildren = false,
                        // The type chosen while the query ran is used, since that change was dropped.
                        TreeType = (ComboBoxType.SelectedItem as ExportComboBoxOption)?.Type ?? 1,
                        ModelId = projectModel.Id
                    };
                    // Scene and hide flags are set before the node is added, so the first render
                    // already shows them.
                    treeData.UpdateSceneLoadStatus();
                    treeData.UpdateHideStatus();
                    ExportTreeViewModel.Instance.TreeData.Add(treeData);
                }
                // A second pass over every root also sets the isolation status, which the loop
                // above does not set.
                foreach (ExportTreeDto exportTreeDto in ExportTreeViewModel.Instance.TreeData)
                {
                    exportTreeDto.UpdateSceneLoadStatus();
                    exportTreeDto.UpdateHideStatus();
                    exportTreeDto.UpdateIsolationStatus();
                }
            }
            catch (Exception ex)
            {
                // The error is only logged. TreeData keeps the roots that were added before the
                // failure.
                GlobalSettings.Logger.Exception(ex, "Load export tree failed");
            }
            finally
            {
                // Runs on success, on failure and after the dispatcher hand-off, so the guard
                // never stays set.
                _isLoading = false;
            }
        }

        /// <summary>
        /// 初始化自定义树
        /// </summary>
        public void InitCustomTree()
        {
            // ToList takes a snapshot first, because removing items from the ObservableCollection
            // while enumerating it directly would throw.
            foreach (var option in ExportTreeViewModel.Instance.ComboBoxOptions.Where(o => o.Type == 3)
                         .ToList())
            {
                ExportTreeViewModel.Instance.ComboBoxOptions.Remove(option);
            }

            // Each top-level custom tree of the project becomes a Type 3 option; Name holds the
            // tree Id as text and Display holds the tree's name.
            foreach (var customTree in customTreeRepository
                         .GetList().Where(p => p.ParentId == 0 && p.ProjectId == GlobalSettings.ProjectId)
                         .ToList())
            {
                ExportTreeViewModel.Instance.ComboBoxOptions.Add(new ExportComboBoxOption()
                {
                    Name = customTree.Id.ToString(),
                    Display = customTree.Name,
                    Type = 3
                });
            }
        }

        /// <summary>
        /// Handles the case where a whole collection property is reassigned: the subscription moves
        /// from the old instance to the new one before the roots are refreshed. When called from a
        /// worker thread, Dispatcher.Invoke runs the refresh synchronously on the UI thread, so the
        /// raising thread waits for it to finish.
        /// </summary>
        private void OnGlobalSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SceneModelTag")
            {
                if (Dispatcher.CheckAccess())
                {
                    UpdateAllTreeItemsSceneLoadStatus();
                }
                else
                {
                    Dispatcher.Invoke(UpdateAllTreeItemsSceneLoadStatus);
                }
            }
            else if (e.PropertyName == "HideFeature")
            {
                // Detaching first stops changes in the replaced HideFeature instance from still
                // refreshing this tree.
                if (_currentHideFeatureCollection != null)
                    _currentHideFeatureCollection.CollectionChanged -= OnCurrentHideFeatureCollectionChanged;
                _currentHideFeatureCollection = GlobalSettings.Instance.HideFeature;
                if (_currentHideFeatureCollection != null)
                    _currentHideFeatureCollection.CollectionChanged += OnCurrentHideFeatureCollectionChanged;

                if (Dispatcher.CheckAccess())
                {
                    UpdateAllTreeItemsHideStatus();
                }
                else
                {
                    Dispatcher.Invoke(UpdateAllTreeItemsHideStatus);
                }
            }
            else if (e.PropertyName == "IsolationFeature")
            {
                if (_currentIsolationFeatureCollection != null)
                    _currentIsolationFeatureCollection.CollectionChanged -=
                        OnCurrentIsolationFeatureCollectionChanged;
                _currentIsolationFeatureCollection = GlobalSettings.Instance.IsolationFeature;
                if (_currentIsolationFeatureCollection != null)
                    _currentIsolationFeatureCollection.CollectionChanged +=
                        OnCurrentIsolationFeatureCollectionChanged;

                if (Dispatcher.CheckAccess())
                {
                    UpdateAllTreeItemsIsolationStatus();
                }
                else
                {
                    Dispatcher.Invoke(UpdateAllTreeItemsIsolationStatus);
                }
            }
            else if (e.PropertyName == "AlphaIsolationFeature")
            {
                // A new AlphaIsolationFeature collection refreshes the isolation status, the same
                // as IsolationFeature does.
                if (_currentTransparencyIsolationFeatureCollection != null)
                    _currentTransparencyIsolationFeatureCollection.CollectionChanged -=
                        OnCurrentTransparencyIsolationFeatureCollectionChanged;
                _currentTransparencyIsolationFeatureCollection = GlobalSettings.Instance.AlphaIsolationFeature;
                if (_currentTransparencyIsolationFeatureCollection != null)
                {
                    _currentTransparencyIsolationFeatureCollection.CollectionChanged +=
                        OnCurrentTransparencyIsolationFeatureCollectionChanged;
                }

                if (Dispatcher.CheckAccess())
                {
                    UpdateAllTreeItemsIsolationStatus();
                }
                else
                {
                    Dispatcher.Invoke(UpdateAllTreeItemsIsolationStatus);
                }
            }
        }

        // SceneModelTag 集合变化处理
        private void OnSceneModelTagCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Adding or removing scene models changes both the scene-load flag and the hide flag
            // of each root; see UpdateAllTreeItemsSceneLoadStatus.
            if (Dispatcher.CheckAccess())
            {
                UpdateAllTreeItemsSceneLoadStatus();
            }
            else
            {
                Dispatcher.Invoke(UpdateAllTreeItemsSceneLoadStatus);
            }
        }

        // HideFeature 集合变化处理
        private void OnCurrentHideFeatureCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Collections may change on any thread, and TreeData is bound to the view, so the
            // refresh is forced onto the dispatcher thread.
            if (Dispatcher.CheckAccess())
            {
                UpdateAllTreeItemsHideStatus();
            }
            else
            {
                Dispatcher.Invoke(UpdateAllTreeItemsHideStatus);
            }
        }

        // IsolationFeature 集合变化处理
        private void OnCurrentIsolationFeatureCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change to the isolated feature set, including Clear, recomputes the isolation
            // status of each root.
            if (Dispatcher.CheckAccess())
            {
                UpdateAllTreeItemsIsolationStatus();
            }
            else
            {
                Dispatcher.Invoke(UpdateAllTreeItemsIsolationStatus);
            }
        }

        // AlphaIsolationFeature 集合变化处理
        private void OnCurrentTransparencyIsolationFeatureCollectionChanged(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            // The transparency-isolation set shares the isolation refresh, so both kinds of
            // isolation end up in the same root flags.
            if (Dispatcher.CheckAccess())
            {
                UpdateAllTreeItemsIsolationStatus();
            }
            else
            {
                Dispatcher.Invoke(UpdateAllTreeItemsIsolationStatus);
            }
        }

        /// <summary>
        /// Marshals the relabeling onto the UI thread, because the language event may be raised
        /// from another thread.
        /// </summary>
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                UpdateComboBoxOptionsDisplayText();
            }
            else
            {
                Dispatcher.Invoke(UpdateComboBoxOptionsDisplayText);
            }
        }

        /// <summary>
        /// Only the two fixed options are relabeled; Type 3 options keep the custom tree names from
        /// the database.
        /// </summary>
        private void UpdateComboBoxOptionsDisplayText()
        {
            foreach (var option in ExportTreeViewModel.Instance.ComboBoxOptions)
            {
                if (option.Name == "FloorTree")
                {
                    option.Display = Application.Current.TryFindResource("Language.FloorTree").ToString();
                }
                else if (option.Name == "ProfessionalTree")
                {
                    option.Display = Application.Current.TryFindResource("Language.ProfessionalTree").ToString();
                }
            }
        }

        /// <summary>
        /// Undoes what this control left in the scene: it clears top-render ids and sets the
        /// previous model and feature back to rgb(255, 255, 255). It then clears all state and
        /// every subscription, and nulls the stored collections so that the next InitData has
        /// nothing old to detach.
        /// </summary>
        private void ExportTree_Unloaded(object sender, RoutedEventArgs e)
        {
            ExportTreeViewModel.Instance.TreeData.Clear();
            ExportTreeViewModel.Instance.ComboBoxOptions.Clear();
            projectModelList.Clear();
            // ExecuteScriptAsync only queues the script in the browser and does not wait for it to
            // run.
            _mainWindow.browser.ExecuteScriptAsync(EngineCommand.ClearTopRenderFeatureIds());
            if (!lastModelId.IsNullOrEmpty())
            {
                _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(lastModelId, "rgb(255, 255, 255)"));
            }

            if (!lastFeatureId.IsNullOrEmpty())
            {
                _mainWindow.browser.ExecuteScriptAsync(
                    EngineCommand.FeatureSetColor(lastFeatureId, "rgb(255, 255, 255)", 0));
            }

            // Resetting _isLoading lets the next Loaded start its load even if an earlier load was
            // cut off by this unload.
            _isInitialized = false;
            _isLoading = false;
            lastFeatureId = string.Empty;
            lastModelId = string.Empty;
            ExportTreeViewModel.Instance.SelectTree = null;
            GlobalSettings.Instance.PropertyChanged -= OnGlobalSettingsPropertyChanged;
            GlobalSettings.Instance.SceneModelTag.CollectionChanged -= OnSceneModelTagCollectionChanged;
            var localizationService = LocalizationService.Instance;
            if (localizationService != null)
            {
                localizationService.LanguageChanged -= OnLanguageChanged;
            }
            if (_currentHideFeatureCollection != null)
            {
                _currentHideFeatureCollection.CollectionChanged -= OnCurrentHideFeatureCollectionChanged;
                _currentHideFeatureCollection = null;
            }

            if (_currentIsolationFeatureCollection != null)
            {
                _currentIsolationFeatureCollection.CollectionChanged -= OnCurrentIsolationFeatureCollectionChanged;
                _currentIsolationFeatureCollection = null;
            }

            if (_currentTransparencyIsolationFeatureCollection != null)
            {
                _currentTransparencyIsolationFeatureCollection.CollectionChanged -=
                    OnCurrentTransparencyIsolationFeatureCollectionChanged;
                _currentTransparencyIsolationFeatureCollection = null;
            }
        }

        /// <summary>
        /// Close button: clears selection and top-render ids, removes the view registered as
        /// "exportTree", and sets the toolbar export button's Tag to "false" with a transparent
        /// background to mark it inactive.
        /// </summary>
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ExportTreeViewModel.Instance.SelectTree = null;
            _mainWindow.browser.ExecuteScriptAsync(EngineCommand.ClearTopRenderFeatureIds());
            _mainWindow.RemoveView("exportTree", this);
            MainToolBar mainToolBar = _mainWindow.GetMainToolBar();
            if (mainToolBar != null)
            {
                mainToolBar.BtnPartExport.Tag = "false";
                mainToolBar.BtnPartExport.Background = new SolidColorBrush(Colors.Transparent);
                mainToolBar.InvalidateVisual();
            }
        }

        /// <summary>
        /// Public reload entry. It does nothing before Loaded or after Unloaded, is not awaited,
        /// and is dropped by LoadDataAsync's guard if a load is already running.
        /// </summary>
        public void RefreshTreeData()
        {
            if (!_isInitialized)
            {
                return;
            }

            LoadDataAsync();
        }

        /// <summary>
        /// 树节点点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Preview events tunnel from the outer TreeViewItem down to the inner ones, so every
            // ancestor item gets the click first. Walking up from the source and meeting another
            // TreeViewItem before reaching the sender shows the click belongs to a nested item,
            // and that item's own handler deals with it.
            if (sender is TreeViewItem treeViewItem)
            {
                // 检查事件源是否来自子 TreeViewItem
                if (e.OriginalSource is DependencyObject originalSource)
                {
                    DependencyObject current = originalSource;
                    bool isFromChildTreeViewItem = false;
                    // 向上遍历视觉树，检查是否有 TreeViewItem 在当前 treeViewItem 之前
                    while (current != null && current != treeViewItem)
                    {
                        if (current is TreeViewItem)
                        {
                            isFromChildTreeViewItem = true;
                            break;
                        }

                        current = VisualTreeHelper.GetParent(current);
                    }

                    if (isFromChildTreeViewItem)
                    {
                        // 如果事件来自子节点，不做处理
                        return;
                    }
                }


                // 检查事件源是否来自 Expander
                if (e.OriginalSource is DependencyObject dependencyObject)
                {
                    // A ToggleButton on the path is the expander arrow; clicks on it only expand
                    // or collapse and skip the selection and scene logic below.
                    DependencyObject current = dependencyObject;
                    while (current != null && current != treeViewItem)
                    {
                        if (current is ToggleButton)
                        {
                            return; // 如果事件来自 Expander，返回，不处理
                        }

                        current = VisualTreeHelper.GetParent(current);
                    }
                }


                // 获取事件源的数据项
                ExportTreeDto treeOption = treeViewItem.DataContext as ExportTreeDto;
                // The selection is set before the isolation check, so Export and Import act on the
                // clicked node even when the scene reaction below is skipped.
                ExportTreeViewModel.Instance.SelectTree = treeOption;
                // Awaiting EvaluateScriptAsync waits for the script's result, so the clear has
                // finished before any script below is queued.
                await _mainWindow.browser.EvaluateScriptAsync(EngineCommand.ClearTopRenderFeatureIds());
                // While any model is isolated, a click on a node of a model outside that set only
                // changes the selection.
                if (GlobalSettings.Instance.IsolationModel.Count > 0)
                {
                    if (!GlobalSettings.Instance.IsolationModel.Contains(treeOption.ModelId.ToString()))
                    {
                        return;
                    }
                }

                if (treeOption != null)
                {
                    // WPF reports ClickCount 1 for the first press of a double click and 2 for the
                    // second, so a double click runs the single-click branch first and this branch
                    // next.
                    if (e.ClickCount == 2)
                    {
                        // 双击
                        if (GlobalSettings.Instance.IsolationFeature.Count() == 0 && treeOption.ExternalId != "0")
                        {
                            // Double click on a feature node with no isolated features. The
                            // feature in CurrentFeatureObj is set back to the default color, the
                            // previous model and features are reset, and then the clicked feature
                            // is focused.
                            if (GlobalSettings.Instance.CurrentFeatureObj != null &&
                                GlobalSettings.Instance.CurrentFeatureObj.TryGetValue("id",
                                    StringComparison.OrdinalIgnoreCase, out JToken idToken))
                            {
                                GlobalSettings.Browser.ExecuteScriptAsync(
                                    EngineCommand.FeatureSetColor(
                                        idToken.ToString(),
                                        "rgb(255, 255, 255)", 0));
                            }

                            // The previous model and features are first set to visible, rgb(255,
                            // 255, 255) and alpha 1.0. The stored hide, color and alpha overrides
                            // from GlobalSettings are applied after that, so user settings survive
                            // the reset.
                            _mainWindow.browser.ExecuteScriptAsync(
                                EngineCommand.SetModelVisible(lastModelId, true));
                            _mainWindow.browser.ExecuteScriptAsync(
                                EngineCommand.SetModelColor(lastModelId, "rgb(255, 255, 255)"));
                            _mainWindow.browser.ExecuteScriptAsync(
                                EngineCommand.SetModelAlpha(lastModelId, 1.0));

                            _mainWindow.browser.ExecuteScriptAsync(
                                EngineCommand.FeatureSetVisible(lastFeatureId, true));
                            _mainWindow.browser.ExecuteScriptAsync(
                                EngineCommand.FeatureSetColor(lastFeatureId, "rgb(255, 255, 255)", 0));
                            _mainWindow.browser.ExecuteScriptAsync(
                                EngineCommand.FeatureSetAlpha(lastFeatureId, 1.0));

                            if (GlobalSettings.Instance.HideModel.Contains(lastModelId))
                            {
                                _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(lastModelId,
                                    false));
                            }

                            if (GlobalSettings.Instance.ModelColor.ContainsKey(lastModelId))
                            {
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.SetModelColor(lastModelId,
                                        GlobalSettings.Instance.ModelColor[lastModelId]));
                            }

                            if (GlobalSettings.Instance.ModelAlpha.ContainsKey(lastModelId))
                            {
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.SetModelAlpha(lastModelId,
                                        GlobalSettings.Instance.ModelAlpha[lastModelId]));
                            }

                            if (GlobalSettings.Instance.HideFeature.Contains(lastFeatureId))
                            {
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.FeatureSetVisible(lastFeatureId, false));
                            }

                            if (GlobalSettings.Instance.FeatureColor.ContainsKey(lastFeatureId))
                            {
                                _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(lastFeatureId,
                                    GlobalSettings.Instance.FeatureColor[lastFeatureId], 0));
                            }

                            if (GlobalSettings.Instance.FeatureAlpha.ContainsKey(lastFeatureId))
                            {
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.FeatureSetAlpha(lastFeatureId,
                                        GlobalSettings.Instance.FeatureAlpha[lastFeatureId]));
                            }

                            if (treeOption.ExternalId != "0")
                            {
                                // Feature ids combine model and external id with "^": ModelId 12
                                // and ExternalId "345" give "12^345".
                                lastFeatureId = treeOption.ModelId.ToString() + "^" + treeOption.ExternalId;
                                // Reuses the open attribute panel when one is registered.
                                // Otherwise it creates one and docks it 400 wide through the
                                // toolbar attribute button's activation, which only happens when
                                // the toolbar exists.
                                if (_mainWindow._viewToControl.ContainsKey("FeatureAttribute"))
                                {
                                    (_mainWindow._viewToControl["FeatureAttribute"] as ModelAttribute)
                                        .GetDataByExternalId(treeOption.DbPath,
                                            treeOption.ExternalId,
                                            treeOption.ModelId);
                                }
                                else
                                {
                                    var attributeView = new ModelAttribute(_mainWindow, treeOption.DbPath,
                                        treeOption.ExternalId, treeOption.ModelId);
                                    var toolBar = _mainWindow.GetMainToolBar();
                                    if (toolBar != null)
                                    {
                                        _mainWindow.SwitchButtonActiveStyle(toolBar.BtnAttribute,
                                            "FeatureAttribute", attributeView,
                                            false, _mainWindow.RightDockContainer, width: 400,dock:Dock.Left);
                                    }
                                }

                                // The feature is highlighted only when its model is loaded in the
                                // scene and the feature is neither hidden nor in either isolation
                                // set.
                                if (GlobalSettings.Instance.SceneModelTag.Contains(treeOption.ModelId.ToString()))
                                {
                                    if (!GlobalSettings.Instance.HideFeature.Contains(lastFeatureId) &&
                                        !GlobalSettings.Instance.IsolationFeature.Contains(lastFeatureId) &&
                                        !GlobalSettings.Instance.AlphaIsolationFeature.Contains(lastFeatureId))
                                    {
                                        // Newtonsoft's parser accepts the unquoted property name,
                                        // so for "12^345" this gives an object whose id is
                                        // "12^345".
                                        GlobalSettings.Instance.CurrentFeatureObj =
                                            JObject.Parse("{id:\"" + lastFeatureId + "\"}");
                                        // Top rendering is awaited before zoom and color are
                                        // queued, so those scripts act on the feature after it has
                                        // been raised.
                                        await _mainWindow.browser.EvaluateScriptAsync(
                                            EngineCommand.SetTopRenderFeatureIds(lastFeatureId));
                                        _mainWindow.browser.ExecuteScriptAsync(
                                            EngineCommand.FeatureZoomTo(lastFeatureId));
                                        _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(
                                            lastFeatureId, GlobalSettings.FeatureClickColor, 0));
                                    }
                                }
                            }
                        }
                        else if (GlobalSettings.Instance.IsolationFeature.Count() == 0)
                        {
                            // Reached on a double click of a node whose ExternalId is "0" while no
                            // features are isolated: the model is remembered and colored with
                            // ModelClickColor.
                            lastModelId = treeOption.ModelId.ToString();
                            _mainWindow.browser.ExecuteScriptAsync(
                                EngineCommand.SetModelColor(lastModelId, GlobalSettings.ModelClickColor));
                        }
                    }
                    else if (e.ClickCount == 1)
                    {
                        // Single clicks do nothing in the scene while any feature is isolated.
                        if (GlobalSettings.Instance.IsolationFeature.Count() == 0)
                        {
                            // 单击
                            if (!string.IsNullOrEmpty(lastModelId))
                            {
                                // Sets the previous model and features back to visible, the
                                // default color and full alpha before the stored overrides are
                                // replayed below.
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.SetModelVisible(lastModelId, true));
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.SetModelColor(lastModelId, "rgb(255, 255, 255)"));
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.SetModelAlpha(lastModelId, 1.0));
                            }

                            if (!string.IsNullOrEmpty(lastFeatureId))
                            {
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.FeatureSetVisible(lastFeatureId, true));
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.FeatureSetColor(lastFeatureId, "rgb(255, 255, 255)", 0));
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.FeatureSetAlpha(lastFeatureId, 1.0));
                            }

                            // 恢复单击前隐藏或变色的模型
                            if (GlobalSettings.Instance.HideModel.Count > 0)
                            {
                                // Only hidden models that are loaded in the scene are hidden
                                // again.
                                foreach (string model in GlobalSettings.Instance.HideModel)
                                {
                                    if (GlobalSettings.Instance.SceneModelTag.Contains(model))
                                    {
                                        _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(
                                            model,
                                            false));
                                    }
                                }
                            }

                            // Replays every stored model color for scene models. With no stored
                            // colors but a previous model highlight, the clicked node's model is
                            // set back to the default color instead.
                            if (GlobalSettings.Instance.ModelColor.Count > 0)
                            {
                                foreach (var pair in GlobalSettings.Instance.ModelColor)
                                {
                                    if (GlobalSettings.Instance.SceneModelTag.Contains(pair.Key))
                                    {
                                        _mainWindow.browser.ExecuteScriptAsync(
                                            EngineCommand.SetModelColor(pair.Key, pair.Value));
                                    }
                                }
                            }
                            else if (!string.IsNullOrEmpty(lastModelId))
                            {
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.SetModelColor(treeOption.ModelId.ToString(),
                                        "rgb(255, 255, 255)"));
                            }

                            // Stored model alphas are replayed for scene models only.
                            if (GlobalSettings.Instance.ModelAlpha.Count > 0)
                            {
                                foreach (var pair in GlobalSettings.Instance.ModelAlpha)
                                {
                                    if (GlobalSettings.Instance.SceneModelTag.Contains(pair.Key))
                                    {
                                        _mainWindow.browser.ExecuteScriptAsync(
                                            EngineCommand.SetModelAlpha(pair.Key, pair.Value));
                                    }
                                }
                            }

                            // 隐藏需多构件操作
                            if (GlobalSettings.Instance.HideFeature.Count > 0)
                            {
                                // For HideFeature ["1^a", "1^b"] the single call receives
                                // "1^a#1^b".
                                _mainWindow.browser.ExecuteScriptAsync(
                                    EngineCommand.FeatureSetVisible(
                                        string.Join("#",
                                            GlobalSettings.Instance.HideFeature.ToList()),
                                        false));
                            }

                            // Stored feature colors are replayed one script per feature, without
                            // the scene check that model colors use.
                            if (GlobalSettings.Instance.FeatureColor.Count > 0)
                            {
                                foreach (var pair in GlobalSettings.Instance.FeatureColor)
                                {
                                    _mainWindow.browser.ExecuteScriptAsync(
                                        EngineCommand.FeatureSetColor(pair.Key, pair.Value, 0));
                                }
                            }

                            // Stored feature alphas are replayed one script per feature.
                            if (GlobalSettings.Instance.FeatureAlpha.Count > 0)
                            {
                                foreach (var pair in GlobalSettings.Instance.FeatureAlpha)
                                {
                                    _mainWindow.browser.ExecuteScriptAsync(
                                        EngineCommand.FeatureSetAlpha(pair.Key, pair.Value));
                                }
                            }


                            // A group node (ExternalId "0" and not a root) selects all features
                            // below it. The ids are computed once and cached on the node in
                            // CachedFeatureIds, so later clicks skip the database.
                            if (treeOption.ExternalId == "0" && treeOption.Id != "-1")
                            {
                                // The indexer needs the model id to be in ModelOutputModelPathMap;
                                // the database file is named after the last folder of that path.
                                string dbPath = GlobalSettings.ModelOutputModelPathMap[treeOption.ModelId.ToString()];
                                // For a map entry "out\7\a" the query path is out\7\a\a.db.
                                string queryPath = Path.Combine(dbPath, Path.GetFileName(dbPath) + ".db");

                                // Types 1 and 2 use different repository queries, both keyed by
                                // the node Id, and the results are joined with "#". If the
                                // database file is not there, the cache stays empty.
                                if (treeOption.TreeType == 1)
                                {
                                    if (string.IsNullOrEmpty(treeOption.CachedFeatureIds) && File.Exists(queryPath))
                                    {
                                        var modelRepository = new ModelRepository(queryPath);
                                        var pglid = treeOption.Id;
                                        treeOption.CachedFeatureIds =
                                            string.Join("#",
                                                modelRepository.GetModelTreeAllExternalIdsByPglid(
                                                    pglid, treeOption.ModelId.ToString()));
                                    }
                                }
                                else if (treeOption.TreeType == 2)
                                {
                                    if (string.IsNullOrEmpty(treeOption.CachedFeatureIds) && File.Exists(queryPath))
                                    {
                                        var modelRepository = new ModelRepository(queryPath);
                                        var pglid = treeOption.Id;
                                        treeOption.CachedFeatureIds =
                                            string.Join("#",
                                                modelRepository.GetModelTypeAllExternalIdsByPglid(
                                                    pglid,
                                                    treeOption.ModelId.ToString()));
                                    }
                                }
                                else if (treeOption.TreeType == 3)
                                {
                                    // Type 3 nodes take their ids from one of two sources, chosen
                                    // by CustomTreeType. Type 1 matches the node's property name
                                    // and value in the model database. Type 2 reads stored parts
                                    // whose CustomTreeId equals the node Id.
                                    if (string.IsNullOrEmpty(treeOption.CachedFeatureIds))
                                    {
                                        if (treeOption.CustomTreeType == 1 && File.Exists(queryPath))
                                        {
                                            var featureIds = new ModelRepository(queryPath)
                                                .GetCustomizeTreeExtId(treeOption.PropertyName,
                                                    treeOption.PropertyValue, treeOption.ModelId);
                                            // Prefixes each external id with the model: ModelId 12
                                            // and ids ["a", "b"] become "12^a#12^b" after the join
                                            // below.
                                            featureIds = featureIds.Select(p => treeOption.ModelId + "^" + p).ToList();
                                            treeOption.CachedFeatureIds = string.Join("#", featureIds);
                                        }
                                        else if (treeOption.CustomTreeType == 2)
                                        {
                                            var featureIds = customTreePartRepository.GetList()
                                                .Where(p => p.CustomTreeId.ToString() == treeOption.Id)
                                                .Select(p => treeOption.ModelId + "^" + p.ExternalId)
                                                .ToList();
                                            treeOption.CachedFeatureIds = string.Join("#", featureIds);
                                        }
                                    }
                                }

                                // lastFeatureId may be a "#" list or empty; an empty value makes
                                // the next click skip the feature restore.
                                lastFeatureId = treeOption.CachedFeatureIds;
                            }
                            else
                            {
                                // Every node that fails the group test, a leaf feature for
                                // example, selects the single id "modelId^externalId".
                                lastFeatureId = treeOption.ModelId.ToString() + "^" + treeOption.ExternalId;
                            }

                            // Scene reactions happen only for models loaded in the scene; other
                            // clicks just update the selection state above.
                            if (GlobalSettings.Instance.SceneModelTag.Contains(treeOption.ModelId.ToString()))
                            {
                                // Type 1 and 2 nodes other than the root, and type 3 nodes whose
                                // ParentId is not "0", are treated as features or groups.
                                // Everything else is handled as a whole model in the else branch.
                                if ((treeOption.Id != "-1" && new int[] { 1, 2 }.Contains(treeOption.TreeType)) ||
                                    (treeOption.TreeType == 3 && treeOption.ParentId != "0"))
                                {
                                    // The selected ids are drawn in FeatureClickColor with full
                                    // alpha and forced visible, overriding any stored hide until
                                    // the next click replays the overrides.
                                    GlobalSettings.Instance.CurrentFeatureObj =
                                        JObject.Parse("{id:\"" + lastFeatureId + "\"}");

                                    _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(
                                        lastFeatureId, GlobalSettings.FeatureClickColor, 0));
                                    _mainWindow.browser.ExecuteScriptAsync(
                                        EngineCommand.FeatureSetAlpha(lastFeatureId, 1));
                                    _mainWindow.browser.ExecuteScriptAsync(
                                        EngineCommand.FeatureSetVisible(lastFeatureId, true));

                                    // An open attribute panel follows single features; for group
                                    // nodes it is closed, because one panel cannot show many
                                    // features.
                                    if (_mainWindow._viewToControl.ContainsKey("FeatureAttribute"))
                                    {
                                        if (treeOption.ExternalId != "0")
                                        {
                                            (_mainWindow._viewToControl["FeatureAttribute"] as ModelAttribute)
                                                .GetDataByExternalId(treeOption.DbPath, treeOption.ExternalId,
                                                    treeOption.ModelId);
                                        }
                                        else
                                        {
                                            RemoveAttributeView();
                                        }
                                    }

                                    // Clearing the model id keeps the next click from restoring a
                                    // model color that this click never applied.
                                    lastModelId = string.Empty;
                                }
                                else
                                {
                                    // A model is colored only when nothing is isolated, or when it
                                    // is among the isolated models and no feature is isolated.
                                    if (GlobalSettings.Instance.IsolationModel.Count() == 0 &&
                                        GlobalSettings.Instance.IsolationFeature.Count() == 0)
                                    {
                                        lastModelId = treeOption.ModelId.ToString();
                                        _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(
                                            lastModelId, GlobalSettings.ModelClickColor));
                                    }

                                    if (GlobalSettings.Instance.IsolationModel.Count() > 0)
                                    {
                                        if (GlobalSettings.Instance.IsolationModel.Contains(treeOption.ModelId
                                                .ToString()) &&
                                            GlobalSettings.Instance.IsolationFeature.Count() == 0)
                                        {
                                            lastModelId = treeOption.ModelId.ToString();
                                            _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(
                                                lastModelId, GlobalSettings.ModelClickColor));
                                        }
                                    }

                                    // 清空之前选择构件属性窗口
                                    if (_mainWindow._viewToControl.ContainsKey("FeatureAttribute"))
                                    {
                                        // A model-level click closes any open feature attribute
                                        // panel, because no single feature is selected any more.
                                        RemoveAttributeView();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs "FeatureAttribute" to be registered, because the indexer is used directly; the
        /// callers here check ContainsKey first. It also sets the toolbar attribute button's Tag to
        /// "false" with a transparent background.
        /// </summary>
        public void RemoveAttributeView()
        {
            _mainWindow.RemoveView("FeatureAttribute", _mainWindow._viewToControl["FeatureAttribute"]);
            MainToolBar mainToolBar = _mainWindow.GetMainToolBar();
            if (mainToolBar != null)
            {
                mainToolBar.BtnAttribute.Tag = "false";
                mainToolBar.BtnAttribute.Background = new SolidColorBrush(Colors.Transparent);
                mainToolBar.InvalidateVisual();
            }
        }

        /// <summary>
        /// 展开节点
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Expander_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Ignored before Loaded. Otherwise it clears the roots and starts a rebuild for the chosen
        /// option's Type without waiting for it.
        /// </summary>
        private void ComboBoxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized)
            {
                return;
            }

            if (ComboBoxType.SelectedItem is ExportComboBoxOption selectedOption)
            {
                ExportTreeViewModel.Instance.TreeData.Clear();
                LoadTreeDataAsync(selectedOption.Type);
            }
        }

        /// <summary>
        /// Rebuilds only the root nodes, from the cached projectModelList. No new query runs, so
        /// models added since the last LoadDataAsync appear only after a full reload.
        /// </summary>
        private async Task LoadTreeDataAsync(int treeType)
        {
            // A request made while another load is running is dropped; the initial load then builds
            // its roots for the type selected when its query finishes.
            if (_isLoading) return;
            _isLoading = true;
            try
            {
                // Runs on the dispatcher, so TreeData is only changed on the UI thread even if the
                // caller is elsewhere.
                await Dispatcher.InvokeAsync((() =>
                {
                    ExportTreeViewModel.Instance.TreeData.Clear();
                    foreach (ProjectModel projectModel in projectModelList)
                    {
                        string dbPath = Path.Combine(
                            Path.Combine(GlobalSettings.ModelOutputPath, projectModel.ProjectId.ToString(),
                                Path.GetFileNameWithoutExtension(projectModel.OriginalName)),
                            Path.GetFileNameWithoutExtension(projectModel.OriginalName) + ".db");
                        // Same root layout as in LoadDataAsync, with TreeType taken from the
                        // argument; only the scene and hide flags are set here.
                        var treeData = new ExportTreeDto()
                        {
                            Id = "-1",
                            ParentId = "0",
                            Name = projectModel.ModelName,
                            DbPath = dbPath,
                            IsLoadChildren = false,
                            TreeType = treeType,
                            ModelId = projectModel.Id
                        };
                        treeData.UpdateSceneLoadStatus();
                        treeData.UpdateHideStatus();
                        ExportTreeViewModel.Instance.TreeData.Add(treeData);
                    }
                }));
            }
            catch (Exception ex)
            {
                GlobalSettings.Logger.Exception(ex, "Load export tree failed");
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// 更新所有树节点的主场景加载状态（遍历根节点）
        /// </summary>
        public void UpdateAllTreeItemsSceneLoadStatus()
        {
            // A change in scene membership refreshes the hide flag of each root as well as its
            // scene-load flag.
            foreach (ExportTreeDto exportTreeDto in ExportTreeViewModel.Instance.TreeData)
            {
                exportTreeDto.UpdateSceneLoadStatus();
                exportTreeDto.UpdateHideStatus();
            }
        }

        /// <summary>
        /// 更新所有树节点的隐藏状态（遍历根节点）
        /// </summary>
        public void UpdateAllTreeItemsHideStatus()
        {
            foreach (ExportTreeDto exportTreeDto in ExportTreeViewModel.Instance.TreeData)
            {
                exportTreeDto.UpdateHideStatus();
            }
        }

        /// <summary>
        /// 更新所有树节点的隔离状态（遍历根节点）
        /// </summary>
        public void UpdateAllTreeItemsIsolationStatus()
        {
            foreach (ExportTreeDto exportTreeDto in ExportTreeViewModel.Instance.TreeData)
            {
                exportTreeDto.UpdateIsolationStatus();
            }
        }

        /// <summary>
        /// Needs a selected node with ModelId above 0. The popup gets the model id, the node Id and
        /// the TreeType, and is shown modeless and owned by the main window; otherwise a tip is
        /// shown for 5000 ms.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var item = ExportTreeViewModel.Instance.SelectTree;
            if (item != null && item.ModelId > 0)
            {
                var export = new Views.Popups.PartExport(_mainWindow, item.ModelId.ToString(), item.Id, item.TreeType);
                export.Owner = _mainWindow;
                export.ShowInTaskbar = false;
                export.Show();
            }
            else
            {
                var str = Application.Current.TryFindResource("Language.Tip22").ToString();
                _mainWindow.ShowToast(str, 5000);
            }
        }

        /// <summary>
        /// Import flow: a tip toast, then file choice, then header check, then reading, flattening
        /// and the database upsert. Any exception in the read or write steps is logged and reported
        /// by a failure toast, so the async void handler does not crash the dispatcher.
        /// </summary>
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            var item = ExportTreeViewModel.Instance.SelectTree;
            if (item != null && item.ModelId > 0)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
                openFileDialog.Title = "Select an Excel file";
                var str = Application.Current.TryFindResource("Language.ImportTip").ToString();
                _mainWindow.ShowToast(str, 5000);
                if (openFileDialog.ShowDialog() == true)
                {
                    string filePath = openFileDialog.FileName;
                    // ValidateImportDataFormat returns -1 when the headers are valid, 0 for a
                    // missing or wrong first header or an unreadable file, and otherwise the
                    // 1-based number of the first bad column.
                    var validate = ValidateImportDataFormat(filePath);
                    if (validate > -1)
                    {
                        string tip = "";
                        if (validate == 0)
                        {
                            tip = Application.Current.TryFindResource("Language.Tip86").ToString();
                        }
                        else
                        {
                            tip = Application.Current.TryFindResource("Language.Tip87").ToString();
                            // The bad column number fills the tip's format slot; a bad third
                            // header column gives 3.
                            tip = string.Format(tip, validate);
                        }

                        _mainWindow.ShowToast(tip, 5000);
                        return;
                    }

                    try
                    {
                        // The file is opened a second time here, after validation has closed its
                        // own stream.
                        var excelData = GetData(filePath);
                        // 将Excel数据转换为ImportedPropertyDto列表
                        var importedProperties = ConvertExcelDataToList(excelData);
                        // 将导入的属性数据添加到数据库中
                        await ProcessImportedData(importedProperties, item.ModelId);
                        var successDesc = Application.Current.TryFindResource("Language.ExcelImportSucess").ToString();
                        _mainWindow.ShowToast(successDesc, 5000);
                    }
                    catch (Exception exception)
                    {
                        GlobalSettings.Logger.Exception(exception, "Import operation failed");
                        var failedDesc = Application.Current.TryFindResource("Language.ImportFailed").ToString();
                        _mainWindow.ShowToast(failedDesc, 5000);
                    }
                }
            }
            else
            {
                var str = Application.Current.TryFindResource("Language.PublishWebSite_Tip2").ToString();
                _mainWindow.ShowToast(str, 3000);
            }
        }

        /// <summary>
        /// Reads the first sheet. Header cells from column 1 onward name the properties; in each
        /// later row, column 0 is the external id and the other cells are that row's values. A
        /// repeated external id keeps only its last row, because the dictionary entry is
        /// overwritten.
        /// </summary>
        private Dictionary<string, List<KeyValuePair<string, string>>> GetData(string filePath)
        {
            // 声明外部ID为键，属性值列表为值的字典
            var externalIdToPropertyValues = new Dictionary<string, List<KeyValuePair<string, string>>>();
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                IWorkbook workbook = new XSSFWorkbook(fs);
                ISheet worksheet = workbook.GetSheetAt(0);
                // 获取第一行头部属性名称，并存储为变量数组
                IRow headerRow = worksheet.GetRow(0);
                var propertyNames = new List<string>();
                // NPOI's LastCellNum is the last cell index plus one, so for header cells A to D
                // it is 4 and names are read from columns 1, 2 and 3.
                for (int col = 1; col < headerRow.LastCellNum; col++) // 从第二列开始获取属性名称
                {
                    ICell headerCell = headerRow.GetCell(col);
                    propertyNames.Add(GetCellValue(headerCell));
                }

                // 遍历第一列所有值，找到对应外部ID后开始遍历该行所有属性值
                for (int row = 1; row <= worksheet.LastRowNum; row++)
                {
                    // LastRowNum is the zero-based index of the last row, hence the inclusive
                    // loop; rows that were never created come back null and are skipped.
                    IRow currentRow = worksheet.GetRow(row);
                    if (currentRow != null)
                    {
                        string externalId = GetCellValue(currentRow.GetCell(0)); // 获取外部ID
                        // 声明属性值列表，遍历该行的属性值，并将属性名称和属性值匹配后添加到列表中
                        var propertyValues = new List<KeyValuePair<string, string>>();
                        // The second bound keeps col - 1 within propertyNames: cells beyond the
                        // last header are ignored, and a shorter row just yields fewer pairs.
                        for (int col = 1; col < currentRow.LastCellNum && col < propertyNames.Count + 1; col++)
                        {
                            ICell cell = currentRow.GetCell(col);
                            string propertyValue = GetCellValue(cell);
                            propertyValues.Add(new KeyValuePair<string, string>(propertyNames[col - 1],
                                propertyValue));
                        }

                        // 将外部ID和属性值列表存入字典
                        externalIdToPropertyValues[externalId] = propertyValues;
                    }
                }
            }

            return externalIdToPropertyValues;
        }

        /// <summary>
        /// A null cell gives an empty string. Date-formatted numbers and plain numbers use the
        /// current culture's ToString, and a formula cell returns its formula text, not its
        /// computed value.
        /// </summary>
        private string GetCellValue(ICell cell)
        {
            if (cell == null) return string.Empty;

            switch (cell.CellType)
            {
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Numeric:
                    // 根据实际需要判断是否为日期格式，并采取相应处理
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        return cell.DateCellValue.ToString();
                    }
                    else
                    {
                        return cell.NumericCellValue.ToString();
                    }
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                case CellType.Formula:
                    return cell.CellFormula;
                default:
                    return cell.ToString();
            }
        }

        /// <summary>
        /// 验证Excel文档中属性填写数据格式
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns></returns>
        private int ValidateImportDataFormat(string filePath)
        {
            // Any exception, such as a locked or non-xlsx file, or a first header cell that is not
            // text, ends in 0, the same result as a bad first header.
            try
            {
                int result = -1;
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    IWorkbook workbook = new XSSFWorkbook(fs);
                    ISheet worksheet = workbook.GetSheetAt(0);
                    // 获取第一行头部属性名称，并存储为变量数组
                    IRow headerRow = worksheet.GetRow(0);
                    // The first header cell must be exactly "externalId"; the comparison is
                    // case-sensitive.
                    if (headerRow == null || headerRow.GetCell(0)?.StringCellValue !=
                        "externalId")
                        return 0;
                    // j counts the enumerated cells and is compared with each cell's ColumnIndex
                    // to detect a gap in the headers.
                    int j = 0;
                    // Cells enumerates only the cells that exist, so a cell whose ColumnIndex is past
                    // j means column j has no header, and that column is reported.
                    foreach (var cell in headerRow.Cells)
                    {
                        if (j > 0 && cell != null)
                        {
                            // Every header after the first must contain "--", the set/name
                            // separator that ProcessImportedData splits on.
                            if (cell.ColumnIndex != j || !cell.ToString().Contains("--"))
                            {
                                result = j + 1;
                                break;
                            }
                        }

                        j++;
                    }

                    return result;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Flattens the sheet into one DTO per row and header pair: two rows under three property
        /// headers give six DTOs.
        /// </summary>
        private List<ImportedPropertyDto> ConvertExcelDataToList(
            Dictionary<string, List<KeyValuePair<string, string>>> excelData)
        {
            var importedProperties = new List<ImportedPropertyDto>();
            foreach (var pair in excelData)
            {
                string externalId = pair.Key;
                foreach (var propertyPair in pair.Value)
                {
                    var property = new ImportedPropertyDto
                    {
                        ExternalId = externalId,
                        PropertyType = propertyPair.Key,
                        PropertyValue = propertyPair.Value,
                    };
                    importedProperties.Add(property);
                }
            }

            return importedProperties;
        }

        /// <summary>
        /// Loads the model's existing custom properties once, then for each imported value either
        /// updates the matching row or queues a new one. Updates run one awaited statement at a
        /// time; all new rows are inserted together at the end.
        /// </summary>
        private async Task ProcessImportedData(List<ImportedPropertyDto> importedData, int modelId)
        {
            // 获取数据库中与此模型相关的所有记录
            var records = await modelCustomPropertyRepository.AsQueryable()
                .Where(x => x.ModelId == modelId)
                .Select<ModelCustomProperty>().ToListAsync();
            List<ModelCustomProperty> newProperties = new List<ModelCustomProperty>();
            foreach (var item in importedData)
            {
                // Splits at the first "--": "Set--Name" gives set "Set" and name "Name", and
                // "A--B--C" gives "A" and "B--C".
                var separatorIndex = item.PropertyType.IndexOf("--");
                var propertySetName = item.PropertyType.Substring(0, separatorIndex);
                var propertyName = item.PropertyType.Substring(separatorIndex + 2);
                // 创建一个新的ModelCustomProperty对象以用于比较或插入
                var newProperty = new ModelCustomProperty
                {
                    ModelId = modelId,
                    externalId = item.ExternalId,
                    propertyTypeName = "properties",
                    propertySetName = propertySetName,
                    propertyname = propertyName,
                    value = item.PropertyValue
                };
                // 查找现有的相同记录
                var existingRecord = records.Where(x =>
                    x.externalId == newProperty.externalId && x.propertySetName == newProperty.propertySetName &&
                    x.propertyname == newProperty.propertyname).FirstOrDefault();
                // 如果存在，则更新；否则，创建新记录
                if (existingRecord != null)
                {
                    // Only the value column is changed, and the row is addressed by its id.
                    await modelCustomPropertyRepository.Context.Updateable<ModelCustomProperty>()
                        .SetColumns(it => it.value == newProperty.value).Where(it => it.id == existingRecord.id)
                        .ExecuteCommandAsync();
                }
                else
                {
                    // 批量插入
                    newProperties.Add(newProperty);
                }
            }

            // Rows inserted here are not added to records, so matching during this same import
            // only sees the rows that existed before it.
            if (newProperties.Count > 0)
            {
                await modelCustomPropertyRepository.InsertRangeAsync(newProperties);
            }
        }
    }
}
