/*
 * Code-behind for a WPF panel that lists the project's models as tree roots and lets the user
 * select, hide, show, isolate, recolour, make transparent, load and unload models and their parts
 * in a 3D scene hosted in a CefSharp browser. The tree and the drop-down of tree kinds live in the
 * shared ProfessionalStructureViewModel singleton, which the constructor and Unloaded empty and
 * which Loaded refills. Loaded then hooks GlobalSettings and localization events and builds one
 * root node per qualifying model. Most scene changes are sent as EngineCommand script strings to
 * the main window's browser and also recorded in GlobalSettings collections, so that ClickTreeItem
 * can undo the previous highlight and then replay the stored hide, colour and alpha state. A
 * single part is addressed as modelId^externalId, and a grouping node caches its parts' ids joined
 * by '#'; when those collections change, the handlers here refresh each root node's styling on the
 * UI thread.
 */
using CefSharp;
using CefSharp.Web;
using CefSharp.Wpf;
using ModularEngineer.Command;
using ModularEngineer.Common;
using ModularEngineer.Controls;
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.ViewModel;
using ModularEngineer.Views.Popups;
using NPOI.SS.Formula.Functions;
using Dm.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;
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
using System.Windows.Media.Animation;
using Color = System.Windows.Media.Color;


namespace ModularEngineer.Views;

public partial class ProfessionalStructure : UserControl
{
    /// <summary>
    /// Owner window: most engine scripts go through its browser, and its view registry, toolbar and
    /// right dock container are used to open and close both the attribute panel and this panel.
    /// </summary>
    private readonly MainWindow _mainWindow;

    /// <summary>
    /// Reads the project's custom tree definitions; only root rows (ParentId 0) become drop-down
    /// entries.
    /// </summary>
    private readonly SqlSugarRepository<CustomTreeEntity> customTreeRepository;

    /// <summary>
    /// Holds the explicit part lists of custom tree nodes with CustomTreeType 2, looked up by
    /// CustomTreeId.
    /// </summary>
    private readonly SqlSugarRepository<CustomTreePart> customTreePartRepository;

    /// <summary>
    /// Source of the model rows that become tree roots, and of ConfigJson, ConvertType and
    /// ModelType for the unload and custom attribute actions.
    /// </summary>
    private readonly SqlSugarRepository<ProjectModel> projectModelRepository;

    /// <summary>
    /// The exact GlobalSettings collection instances the CollectionChanged handlers are attached
    /// to. They are kept so each handler can be detached from the same instance, even after
    /// GlobalSettings has swapped in a new collection and raised PropertyChanged for it.
    /// </summary>
    private ObservableCollection<string> _currentHideFeatureCollection;
    private ObservableCollection<string> _currentIsolationFeatureCollection;
    private ObservableCollection<string> _currentTransparencyIsolationFeatureCollection;
    
    private List<string> treeTypeList = new List<string>();

    /// <summary>
    /// Set by Loaded and cleared by Unloaded; until it is set, ComboBoxType_SelectionChanged and
    /// RefreshTreeData do nothing.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// Re-entry guard for LoadDataAsync; cleared in its finally block and again on Unloaded.
    /// </summary>
    private bool _isLoading = false;

    private const int DoubleClickTime = 500;

    private DateTime _lastClickTime = DateTime.MinValue;

    private object _lastClickedItem = null;

    /// <summary>
    /// Id of the part, or the '#'-joined id group, that the previous click highlighted. The next
    /// click sets it back to visible, white and alpha 1 before the stored state is replayed. An
    /// empty value means there is nothing to restore.
    /// </summary>
    private string lastFeatureId = string.Empty;
    /// <summary>
    /// Id of the model that the previous click coloured as a whole; an empty value means no
    /// model-level highlight has to be undone.
    /// </summary>
    private string lastModelId = string.Empty;

    /// <summary>
    /// Scene mode shows only models already tagged as loaded in the scene, skips the custom tree
    /// entries and collapses most menu items.
    /// </summary>
    private bool _isScene = false;

    public ProfessionalStructure(MainWindow mainWindow, bool isScene = false)
    {
        InitializeComponent();

        _mainWindow = mainWindow;
        _isScene = isScene;

        // Each panel instance creates its own repositories, while the tree data itself is held in
        // the singleton view model.
        projectModelRepository = new SqlSugarRepository<ProjectModel>();
        customTreeRepository = new SqlSugarRepository<CustomTreeEntity>();
        customTreePartRepository = new SqlSugarRepository<CustomTreePart>();

        // 确保TreeData是干净的，因为它是单例，可能会保留前一个实例的数据
        ProfessionalStructureViewModel.Instance.TreeData.Clear();
        // The options are emptied too, because Loaded appends the floor and professional entries
        // each time it runs.
        ProfessionalStructureViewModel.Instance.ComboBoxOptions.Clear();

        // All instances bind to the same singleton, so a second panel would share and clear the
        // same tree.
        this.DataContext = ProfessionalStructureViewModel.Instance;

        // 添加事件处理，在窗口加载后初始化数据
        this.Loaded += ProfessionalStructure_Loaded;
       
        // 添加卸载事件处理，用于清理资源
        this.Unloaded += ProfessionalStructure_Unloaded;

        // Must run after InitializeComponent, which creates the named menu items, and after
        // _isScene has been set, because it reads that flag.
        HideRelatedFunctions();
    }

    // 订阅事件
    private async Task SubscriptionEvent()
    {
        // Every handler is detached before it is attached again, so a Loaded event that fires more
        // than once leaves one subscription per event rather than several.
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
        }
        if (_currentIsolationFeatureCollection != null)
        {
            _currentIsolationFeatureCollection.CollectionChanged -= OnCurrentIsolationFeatureCollectionChanged;
        }
        if (_currentTransparencyIsolationFeatureCollection != null)
        {
            _currentTransparencyIsolationFeatureCollection.CollectionChanged -= OnCurrentTransparencyIsolationFeatureCollectionChanged;
        }

        // Re-attached in the same order the handlers were detached above.
        GlobalSettings.Instance.PropertyChanged += OnGlobalSettingsPropertyChanged;
        GlobalSettings.Instance.SceneModelTag.CollectionChanged += OnSceneModelTagCollectionChanged;

        if (localizationService != null)
        {
            localizationService.LanguageChanged += OnLanguageChanged;
        }

        // The current collection instances are captured here; OnGlobalSettingsPropertyChanged
        // replaces them later when GlobalSettings swaps a collection.
        _currentHideFeatureCollection = GlobalSettings.Instance.HideFeature;
        if (_currentHideFeatureCollection != null)
        {
            _currentHideFeatureCollection.CollectionChanged += OnCurrentHideFeatureCollectionChanged;
        }

        _currentIsolationFeatureCollection = GlobalSettings.Instance.IsolationFeature;
        if (_currentIsolationFeatureCollection != null)
        {
            _currentIsolationFeatureCollection.CollectionChanged += OnCurrentIsolationFeatureCollectionChanged;
        }
        _currentTransparencyIsolationFeatureCollection = GlobalSettings.Instance.AlphaIsolationFeature;
        if (_currentTransparencyIsolationFeatureCollection != null)
        {
            _currentTransparencyIsolationFeatureCollection.CollectionChanged += OnCurrentTransparencyIsolationFeatureCollectionChanged;
        }

        // 确保UI已经准备好后再更新样式
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Queued at Loaded priority, so it runs after the pending layout work has been handled
            // and the tree has had a chance to bind.
            UpdateAllTreeItemsSceneLoadStatus();
            UpdateAllTreeItemsHideStatus();
            UpdateAllTreeItemsIsolationStatus();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // 窗口加载完成后的初始化处理
    private void ProfessionalStructure_Loaded(object sender, RoutedEventArgs e)
    {
        // 标记为已初始化
        _isInitialized = true;

        // Type 1 and Type 2 are the values InitTreeData copies into each root's TreeType, which
        // then selects the floor or professional lookup in ClickTreeItem.
        ProfessionalStructureViewModel.Instance.ComboBoxOptions.Add(new ComboBoxOption()
        {
            Name = "FloorTree",
            Display = Application.Current.TryFindResource("Language.FloorTree")?.ToString(),
            Type = 1
        });

        ProfessionalStructureViewModel.Instance.ComboBoxOptions.Add(new ComboBoxOption()
        {
            Name = "ProfessionalTree",
            Display = Application.Current.TryFindResource("Language.ProfessionalTree")?.ToString(),
            Type = 2
        });

        // Not awaited; the method contains no await, so the subscriptions are complete when the
        // call returns.
        SubscriptionEvent();

        // Not awaited; on the UI thread LoadDataAsync reaches no await, so the tree is filled
        // before this handler returns.
        LoadDataAsync();
    }
    // 异步加载数据并正确处理UI线程冲突
    private async Task LoadDataAsync()
    {
        // A call made while a load is already running is dropped rather than queued.
        if (_isLoading) return;

        _isLoading = true;
        try
        {
            // 确保在UI线程上执行
            if (!Dispatcher.CheckAccess())
            {
                // When called off the UI thread, the load re-dispatches itself and returns.
                // _isLoading is cleared first, so the re-dispatched call passes the guard and loads.
                _isLoading = false;
                await Dispatcher.InvokeAsync(LoadDataAsync);
                return;
            }

            // 清除之前的树状图
            ProfessionalStructureViewModel.Instance.TreeData.Clear();

            // 加载数据（在UI线程上）
            if (!_isScene)
            {
                InitCustomTree();
            }

            // InitTreeData reads SelectedComboBoxItem.Type for the root nodes, so the floor tree
            // choice is set before it runs.
            ProfessionalStructureViewModel.Instance.SelectedComboBoxName = "FloorTree";

            // Builds the root nodes; the custom tree entries added just above only change the
            // drop-down, not the tree.
            InitTreeData();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the panel stays open with whatever tree state
            // the load reached.
            GlobalSettings.Logger.Error("加载树状图数据失败: " + ex.Message, ex);
        }
        finally
        {
            _isLoading = false;
        }
    }

    public void InitCustomTree()
    {           
        // Removes the Type 3 entries of an earlier call first, so a repeat call does not list the
        // same custom tree twice; the fixed Type 1 and 2 entries are kept.
        var removeTrees = ProfessionalStructureViewModel.Instance.ComboBoxOptions.Where(x => x.Type == 3).ToList();
        foreach (var tree in removeTrees)
        {
            ProfessionalStructureViewModel.Instance.ComboBoxOptions.Remove(tree);
        }

        // 添加当前项目已有的树状图
        var customTrees = customTreeRepository.GetList().Where(p => p.ParentId == 0 && p.ProjectId == GlobalSettings.ProjectId).ToList();
        // All rows are fetched with GetList and filtered in memory to root trees of the current
        // project. Each entry's Name holds the tree's numeric Id as text, and its Display holds
        // the stored name.
        foreach (var customTree in customTrees)
        {
            ProfessionalStructureViewModel.Instance.ComboBoxOptions.Add(new ComboBoxOption()
            {
                Name = customTree.Id.ToString(),
                Display = customTree.Name,
                Type = 3
            });
        }
    }

    /// <summary>
    /// Reacts to whole-property replacements in GlobalSettings. For the three feature collections
    /// it moves the CollectionChanged subscription to the new instance before it refreshes the
    /// styling; for SceneModelTag it only refreshes.
    /// </summary>
    private void OnGlobalSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GlobalSettings.SceneModelTag))
        {
            if (Dispatcher.CheckAccess())
            {
                // 已经在UI线程上，直接执行
                UpdateAllTreeItemsSceneLoadStatus();
            }
            else
            {
                // Dispatcher.Invoke blocks the raising thread until the UI thread has run the
                // update.
                Dispatcher.Invoke(UpdateAllTreeItemsSceneLoadStatus);
            }
        }
        else if (e.PropertyName == nameof(GlobalSettings.HideFeature))
        {
            // 先取消旧事件的订阅，避免重复触发
            if (_currentHideFeatureCollection != null)
            {
                // Detaching from the old instance stops changes in a collection that has been
                // replaced from still restyling the tree.
                _currentHideFeatureCollection.CollectionChanged -= OnCurrentHideFeatureCollectionChanged;
            }

            // 重新订阅新的HideFeature集合
            _currentHideFeatureCollection = GlobalSettings.Instance.HideFeature;
            if (_currentHideFeatureCollection != null)
            {
                _currentHideFeatureCollection.CollectionChanged += OnCurrentHideFeatureCollectionChanged;
            }

            // 更新UI
            if (Dispatcher.CheckAccess())
            {
                UpdateAllTreeItemsHideStatus();
            }
            else
            {
                Dispatcher.Invoke(UpdateAllTreeItemsHideStatus);
            }
        }

        else if (e.PropertyName == nameof(GlobalSettings.IsolationFeature))
        {
            // 先取消旧事件的订阅
            if (_currentIsolationFeatureCollection != null)
            {
                _currentIsolationFeatureCollection.CollectionChanged -= OnCurrentIsolationFeatureCollectionChanged;
            }

            // 重新订阅新的IsolationFeature集合
            _currentIsolationFeatureCollection = GlobalSettings.Instance.IsolationFeature;
            if (_currentIsolationFeatureCollection != null)
            {
                _currentIsolationFeatureCollection.CollectionChanged += OnCurrentIsolationFeatureCollectionChanged;
            }

            // 更新UI
            if (Dispatcher.CheckAccess())
            {
                UpdateAllTreeItemsIsolationStatus();
            }
            else
            {
                Dispatcher.Invoke(UpdateAllTreeItemsIsolationStatus);
            }
        }

        else if (e.PropertyName == nameof(GlobalSettings.AlphaIsolationFeature))
        {
            // Same swap as for IsolationFeature; a change to transparency isolation refreshes the
            // same isolation styling.
            if (_currentTransparencyIsolationFeatureCollection != null)
            {
                _currentTransparencyIsolationFeatureCollection.CollectionChanged -= OnCurrentTransparencyIsolationFeatureCollectionChanged;
            }

            _currentTransparencyIsolationFeatureCollection = GlobalSettings.Instance.AlphaIsolationFeature;
            if (_currentTransparencyIsolationFeatureCollection != null)
            {
                _currentTransparencyIsolationFeatureCollection.CollectionChanged += OnCurrentTransparencyIsolationFeatureCollectionChanged;
            }

            // 更新UI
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

    /// <summary>
    /// 处理场景模型标记集合变化事件
    /// </summary>
    private void OnSceneModelTagCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Raised when models are added to or removed from the scene; the load status and the hide
        // status of each root are refreshed together.
        if (Dispatcher.CheckAccess())
        {
            // 已经在UI线程上，直接执行
            UpdateAllTreeItemsSceneLoadStatus();
        }
        else
        {
            Dispatcher.Invoke(UpdateAllTreeItemsSceneLoadStatus);
        }
    }

    /// <summary>
    /// 处理当前隐藏特征集合变化事件
    /// </summary>
    private void OnCurrentHideFeatureCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (Dispatcher.CheckAccess())
        {
            // 已经在UI线程上，直接执行
            UpdateAllTreeItemsHideStatus();
        }
        else
        {
            Dispatcher.Invoke(UpdateAllTreeItemsHideStatus);
        }
    }

    /// <summary>
    /// 处理当前隔离特征集合变化事件
    /// </summary>
    private void OnCurrentIsolationFeatureCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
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
    /// A change to transparency isolation uses the same isolation refresh as a change to ordinary
    /// isolation.
    /// </summary>
    private void OnCurrentTransparencyIsolationFeatureCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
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
    /// On a language switch, the texts of the fixed drop-down entries are looked up again from the
    /// application resources.
    /// </summary>
    private void OnLanguageChanged(object sender, EventArgs e)
    {
        // 确保在UI线程上更新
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
    /// 更新ComboBoxOptions中的显示文本
    /// </summary>
    private void UpdateComboBoxOptionsDisplayText()
    {
        // 更新ComboBoxOptions中的显示文本
        foreach (var option in ProfessionalStructureViewModel.Instance.ComboBoxOptions)
        {
            // Entries are matched by Name; if a resource key is missing, TryFindResource yields
            // null and Display becomes null.
            if (option.Name == "FloorTree")
            {
                option.Display = Application.Current.TryFindResource("Language.FloorTree")?.ToString();
            }
            else if (option.Name == "ProfessionalTree")
            {
                option.Display = Application.Current.TryFindResource("Language.ProfessionalTree")?.ToString();
            }
            // 对于Type为3的自定义树，显示名称来自数据库，不需要更新
        }
    }
    /// <summary>
    /// 处理窗口卸载事件，清理资源
    /// </summary>
    private void ProfessionalStructure_Unloaded(object sender, RoutedEventArgs e)
    {
        // 清理树状数据
        ProfessionalStructureViewModel.Instance.TreeData.Clear();
        // Clearing the singleton here keeps a later panel instance from showing this instance's
        // roots or duplicated options.
        ProfessionalStructureViewModel.Instance.ComboBoxOptions.Clear();
    
        // Clears the engine's list of features drawn on top, so a highlighted part does not stay
        // drawn in front after the panel has gone.
        _mainWindow.browser.ExecuteScriptAsync(EngineCommand.ClearTopRenderFeatureIds());

        // 重置状态
        _isInitialized = false;
        // Resetting both flags lets the next Loaded rebuild the panel from scratch.
        _isLoading = false;
        lastFeatureId = string.Empty;
        lastModelId = string.Empty;

        _mainWindow.browser.ExecuteScriptAsync(EngineCommand.ClearTopRenderFeatureIds());

        // Detaches the same handlers SubscriptionEvent attached, so the unloaded panel no longer
        // reacts to changes in GlobalSettings or the language.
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
        }
        if (_currentIsolationFeatureCollection != null)
        {
            _currentIsolationFeatureCollection.CollectionChanged -= OnCurrentIsolationFeatureCollectionChanged;
        }
        if (_currentTransparencyIsolationFeatureCollection != null)
        {
            _currentTransparencyIsolationFeatureCollection.CollectionChanged -= OnCurrentTransparencyIsolationFeatureCollectionChanged;
        }
    }

    /// <summary>
    /// Closes the panel from its own close control: the selection is cleared, the view is removed
    /// from the main window, the top-render list is cleared and the toolbar's object tree button is
    /// set back to its inactive look.
    /// </summary>
    private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared before removal so that SelectTree is null afterwards and the menu actions have
        // no node to act on.
        ClearAllTreeViewSelection();

        _mainWindow.RemoveView("objectTree", this);

        _mainWindow.browser.ExecuteScriptAsync(EngineCommand.ClearTopRenderFeatureIds());

        var mainToolBar = _mainWindow.GetMainToolBar();
        if (mainToolBar != null)
        {
            // The button's Tag holds its active state as the text "false" or another value, and it
            // is reset together with its background.
            mainToolBar.BtnObjectTree.Tag = "false";
            mainToolBar.BtnObjectTree.Background = new SolidColorBrush(Colors.Transparent);
            mainToolBar.InvalidateVisual();
        }
    }


    private void BtnMore_Click(object sender, RoutedEventArgs e)
    {
        // Opens the More menu just below the button that was clicked.
        OpenSetMorePopupBelowElement(BtnMore);
    }

    /// <summary>在指定控件下方定位 SetMoreButtonPopup（与属性详情「更多」菜单方式一致，使用容器根）。</summary>
    private void OpenSetMorePopupBelowElement(FrameworkElement targetElement)
    {
        if (targetElement == null || LayoutRoot == null) return;
        // Converts the element's bottom-left corner into LayoutRoot coordinates, so the menu's top
        // edge lines up with the element's bottom edge.
        var relativePoint = targetElement.TranslatePoint(new Point(0, targetElement.ActualHeight), LayoutRoot);
        OpenSetMorePopupAtLayoutPoint(relativePoint);
    }

    /// <summary>在布局根坐标下弹出 Set More 菜单，并关闭同级的「模型透明度」子菜单。</summary>
    private void OpenSetMorePopupAtLayoutPoint(Point relativePoint)
    {
        if (LayoutRoot == null || SetMoreButtonPopup == null) return;
        if (SetTransparencyPopup != null)
            SetTransparencyPopup.IsOpen = false;
        // Closing the menu first makes the new offsets take effect even when it is already open.
        SetMoreButtonPopup.IsOpen = false;
        SetMoreButtonPopup.HorizontalOffset = relativePoint.X;
        SetMoreButtonPopup.VerticalOffset = relativePoint.Y;
        SetMoreButtonPopup.IsOpen = true;
    }

    // 处理TreeViewItem的预览鼠标左键按下事件
    private async void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 直接捕获事件，不允许子控件处理
        if (sender is TreeViewItem treeViewItem)
        {
            // 严格检查原始事件源，一旦自定义树的菜单项被点击(含子树、子项)，立即返回
            DependencyObject source = e.OriginalSource as DependencyObject;
            // PreviewMouseLeftButtonDown tunnels from the outer items down to the clicked one, so
            // each ancestor TreeViewItem sees a click meant for a child. The walk up the visual
            // tree stops at this item, and if it meets a nested TreeViewItem first, the click is
            // left for that child.
            if (source != null)
            {
                DependencyObject parent = source;
                bool hasTreeViewItem = false;
                
                // 先检查是否是子树节点的点击
                while (parent != null && parent != treeViewItem)
                {
                    // 如果找到另一个TreeViewItem，说明是子树节点
                    if (parent is TreeViewItem)
                    {
                        hasTreeViewItem = true;
                        break;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
                
                // 如果找到子树节点，让子树节点自己处理
                if (hasTreeViewItem)
                {
                    return;
                }
            }
            
            // 检查是否是展开/折叠按钮的点击
            if (source != null)
            {
                // Clicks on the expand or collapse toggle inside this item only open or close the
                // branch and change no selection.
                DependencyObject parent = source;
                while (parent != null && parent != treeViewItem)
                {
                    if (parent is ToggleButton)
                    {
                        // 如果是点击了展开/折叠按钮，不做任何处理
                        return;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
            }

            // 处理正常的节点选择
            if (treeViewItem != null)
            {
                // 获取并设置当前选中的树形选项
                TreeOption selectedTreeOption = treeViewItem.DataContext as TreeOption;
                // The selection is stored before any of the early returns below, so the More menu
                // actions still apply to this node even when the scene highlight is skipped.
                ProfessionalStructureViewModel.Instance.SelectTree = selectedTreeOption;

                // Awaited, so the engine has cleared its top-render list before the backgrounds
                // are reset and a new highlight is sent.
                await _mainWindow.browser.EvaluateScriptAsync(EngineCommand.ClearTopRenderFeatureIds());

                ResetAllNodeBackgroundHighlights();

                // While any model is isolated, a click on a node of a model outside that set only
                // selects it.
                if (GlobalSettings.Instance.IsolationModel.Count > 0)
                {
                    if (!GlobalSettings.Instance.IsolationModel.Contains(selectedTreeOption.ModelId.ToString()))
                    {
                        return;
                    }
                }

                // A click on a node of a hidden model also only selects it.
                if (GlobalSettings.Instance.HideModel.Count > 0)
                {
                    if (GlobalSettings.Instance.HideModel.Contains(selectedTreeOption.ModelId.ToString()))
                    {
                        return;
                    }
                }

                if (selectedTreeOption != null)
                {
                    // A double click on a part first undoes the previous highlight, then replays
                    // the stored state, then opens the attribute panel for the part and focuses
                    // the camera on it. All of this happens only while no feature is isolated.
                    if (e.ClickCount == 2 && selectedTreeOption.ExternalId != "0")
                    {
                        if (GlobalSettings.Instance.IsolationFeature.Count() == 0)
                        {
                            // The feature held in CurrentFeatureObj, when it has an id, is painted
                            // white through the global browser reference.
                            if (GlobalSettings.Instance.CurrentFeatureObj != null && GlobalSettings.Instance.CurrentFeatureObj.TryGetValue("id", StringComparison.OrdinalIgnoreCase, out var featureId))
                                _ = GlobalSettings.Browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(featureId.ToString(), "rgb(255, 255, 255)", 0));

                            // Defaults are sent first (visible, white, alpha 1) for the last model
                            // and the last feature, and the checks below then re-apply whatever
                            // stored state applies to them.
                            _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(lastModelId, true));
                            _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(lastModelId, "rgb(255, 255, 255)"));
                            _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(lastModelId, 1));

                            _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(lastFeatureId, true));
                            _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(lastFeatureId, "rgb(255, 255, 255)", 0));
                            _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(lastFeatureId, 1));

                            // Re-applies the stored hide, colour and alpha of the last model and
                            // the last feature, so these user settings survive the reset just
                            // above.
                            if (GlobalSettings.Instance.HideModel.Contains(lastModelId))
                            {
                                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(lastModelId, false));
                            }

                            if (GlobalSettings.Instance.ModelColor.ContainsKey(lastModelId))
                            {
                                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(lastModelId, GlobalSettings.Instance.ModelColor[lastModelId]));
                            }

                            if (GlobalSettings.Instance.ModelAlpha.ContainsKey(lastModelId))
                            {
                                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(lastModelId, GlobalSettings.Instance.ModelAlpha[lastModelId]));
                            }

                            if (GlobalSettings.Instance.HideFeature.Contains(lastFeatureId))
                            {
                                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(lastFeatureId, false));
                            }

                            if (GlobalSettings.Instance.FeatureColor.ContainsKey(lastFeatureId))
                            {
                                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(lastFeatureId, GlobalSettings.Instance.FeatureColor[lastFeatureId], 0));
                            }

                            if (GlobalSettings.Instance.FeatureAlpha.ContainsKey(lastFeatureId))
                            {
                                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(lastFeatureId, GlobalSettings.Instance.FeatureAlpha[lastFeatureId]));
                            }

                            if (selectedTreeOption.ExternalId != "0")
                            {
                                // For example, ModelId 7 and ExternalId "A1" give "7^A1".
                                lastFeatureId = selectedTreeOption.ModelId + "^" + selectedTreeOption.ExternalId;

                                // An attribute panel that is already open is reused and refilled;
                                // otherwise a new one is created and docked through the toolbar's
                                // attribute button.
                                if (_mainWindow._viewToControl.ContainsKey("FeatureAttribute"))
                                {
                                   ((ModelAttribute)_mainWindow._viewToControl["FeatureAttribute"]).GetDataByExternalId(selectedTreeOption.DbPath, selectedTreeOption.ExternalId, selectedTreeOption.ModelId);
                                }
                                else
                                {
                                    ModelAttribute modelAttribute = new ModelAttribute(_mainWindow, selectedTreeOption.DbPath, selectedTreeOption.ExternalId, selectedTreeOption.ModelId);
                                    var mainToolBar = _mainWindow.GetMainToolBar();
                                    if (mainToolBar != null)
                                    {
                                        _mainWindow.SwitchButtonActiveStyle(mainToolBar.BtnAttribute, "FeatureAttribute", modelAttribute, false, _mainWindow.RightDockContainer);
                                    }
                                }

                                // The zoom and highlight are sent only when the model is loaded in
                                // the scene and the part is not hidden, isolated or isolated with
                                // transparency.
                                if (GlobalSettings.Instance.SceneModelTag.Contains(selectedTreeOption.ModelId.ToString()) && GlobalSettings.Instance.HideFeature.Contains(lastFeatureId) == false && GlobalSettings.Instance.IsolationFeature.Contains(lastFeatureId) == false && GlobalSettings.Instance.AlphaIsolationFeature.Contains(lastFeatureId) == false)
                                {
                                    // Awaited, so the part is on the top-render list before the
                                    // camera moves and the click colour is applied.
                                    await _mainWindow.browser.EvaluateScriptAsync(EngineCommand.SetTopRenderFeatureIds(lastFeatureId));
                                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureZoomTo(lastFeatureId));
                                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(lastFeatureId, GlobalSettings.FeatureClickColor, 0));
                                }
                            }
                        }
                        else
                        {
                            if (GlobalSettings.Instance.IsolationFeature.Count() == 0)
                            {
                                lastModelId = selectedTreeOption.ModelId.ToString();
                                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(lastModelId, GlobalSettings.ModelClickColor));
                            }
                        }
                    }
                    else if (e.ClickCount == 2 && selectedTreeOption.Id == "-1")
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.LocationModel(ExtensionUtil.toString(selectedTreeOption.ModelId)));
                    }
                    else if (e.ClickCount == 1)
                    {
                        // A single click goes through ClickTreeItem, which applies the selection
                        // highlight without focusing the camera.
                        ClickTreeItem(selectedTreeOption);
                    }
                }
            }
        }
    }

    public void ClickTreeItem(TreeOption selectedTreeOption)
    {
        // A grouping node (ExternalId "0", not a model root) fills CachedFeatureIds once from its
        // lookup. An empty result is not cached, so the lookup runs again on the next click.
        if (selectedTreeOption.ExternalId == "0" && selectedTreeOption.Id != "-1")
        {
            // The model's output folder is looked up by model id; the database is the file in it
            // named after the folder, for example .../Plant/Plant.db.
            string modelPath = GlobalSettings.ModelOutputModelPathMap[selectedTreeOption.ModelId.ToString()];
            string dbFilePath = Path.Combine(modelPath, Path.GetFileName(modelPath) + ".db");

            // TreeType follows the drop-down Type: 1 selects the floor lookup, 2 the professional
            // lookup and 3 a custom tree.
            if (selectedTreeOption.TreeType == 1)
            {
                if (string.IsNullOrEmpty(selectedTreeOption.CachedFeatureIds) && File.Exists(dbFilePath))
                {
                    var repository = new ModelRepository(dbFilePath);
                    string nodeId = selectedTreeOption.Id;
                    selectedTreeOption.CachedFeatureIds = String.Join("#", repository.GetModelTreeAllExternalIdsByPglid(nodeId, selectedTreeOption.ModelId.ToString()));
                }
            }
            else if (selectedTreeOption.TreeType == 2)
            {
                if (string.IsNullOrEmpty(selectedTreeOption.CachedFeatureIds) && File.Exists(dbFilePath))
                {
                    var repository = new ModelRepository(dbFilePath);
                    string nodeId = selectedTreeOption.Id;
                    selectedTreeOption.CachedFeatureIds = String.Join("#", repository.GetModelTypeAllExternalIdsByPglid(nodeId, selectedTreeOption.ModelId.ToString()));
                }
            }
            else if (selectedTreeOption.TreeType == 3)
            {
                if (string.IsNullOrEmpty(selectedTreeOption.CachedFeatureIds))
                {
                    // CustomTreeType 1 finds parts by a property name and value in the model
                    // database, and each result is prefixed with "modelId^".
                    if (selectedTreeOption.CustomTreeType == 1)
                    {
                        if (File.Exists(dbFilePath))
                        {
                            var repository = new ModelRepository(dbFilePath);
                            List<string> featureIds = repository.GetCustomizeTreeExtId(selectedTreeOption.PropertyName, selectedTreeOption.PropertyValue, selectedTreeOption.ModelId);
                            featureIds = featureIds.Select(p => selectedTreeOption.ModelId + "^" + p).ToList();
                            selectedTreeOption.CachedFeatureIds = string.Join("#", featureIds);
                        }
                    }
                    else if (selectedTreeOption.CustomTreeType == 2)
                    {
                        // CustomTreeType 2 reads the explicit part list stored for this custom
                        // tree node. Every CustomTreePart row is loaded and filtered in memory by
                        // CustomTreeId, and the results are prefixed the same way.
                        List<string> featureIds = customTreePartRepository.GetList().Where(p => p.CustomTreeId.ToString() == selectedTreeOption.Id).Select(p => selectedTreeOption.ModelId + "^" + p.ExternalId).ToList();
                        selectedTreeOption.CachedFeatureIds = string.Join("#", featureIds);
                    }
                }
            }
        }
        // The reset-and-replay below runs only while no feature is isolated; under isolation, a
        // single click changes only the cached ids.
        if (GlobalSettings.Instance.IsolationFeature.Count() == 0)
        {
            if (GlobalSettings.Instance.CurrentFeatureObj != null && GlobalSettings.Instance.CurrentFeatureObj.TryGetValue("id", StringComparison.OrdinalIgnoreCase, out var featureId))
                _ = GlobalSettings.Browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(featureId.ToString(), "rgb(255, 255, 255)", 0));

            // Shows the previously coloured model again and sets it to white and alpha 1 before
            // its stored state is replayed.
            if (!string.IsNullOrEmpty(lastModelId))
            {
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(lastModelId, true));
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(lastModelId, "rgb(255, 255, 255)"));
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(lastModelId, 1));
            }


            if (!string.IsNullOrEmpty(lastFeatureId))
            {
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(lastFeatureId, true));
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(lastFeatureId, "rgb(255, 255, 255)", 0));
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(lastFeatureId, 1));
            }

            // Re-hides the hidden models that are loaded in the scene; hidden models that are not
            // loaded are skipped.
            if (GlobalSettings.Instance.HideModel.Count() > 0)
            {
                foreach (string modelId in GlobalSettings.Instance.HideModel)
                {
                    if (GlobalSettings.Instance.SceneModelTag.Contains(modelId))
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(modelId, false));
                    }
                }
            }

            if (GlobalSettings.Instance.ModelColor.Count > 0)
            {
                foreach (var modelColor in GlobalSettings.Instance.ModelColor)
                {
                    if (GlobalSettings.Instance.SceneModelTag.Contains(modelColor.Key))
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(modelColor.Key, modelColor.Value));
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(lastModelId))
                {
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(selectedTreeOption.ModelId.ToString(), "rgb(255, 255, 255)"));
                }
            }

            if (GlobalSettings.Instance.ModelAlpha.Count > 0)
            {
                foreach (var modelAlpha in GlobalSettings.Instance.ModelAlpha)
                {
                    if (GlobalSettings.Instance.SceneModelTag.Contains(modelAlpha.Key))
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(modelAlpha.Key, modelAlpha.Value));
                    }
                }
            }

            // All hidden ids are sent in one command, joined with '#'; an entry that is itself a
            // '#'-joined group simply adds its members to the joined string.
            if (GlobalSettings.Instance.HideFeature.Count > 0)
            {
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(String.Join("#", GlobalSettings.Instance.HideFeature.ToList()), false));
            }

            if (GlobalSettings.Instance.FeatureColor.Count > 0)
            {

                // Every stored part colour and, below, every stored part alpha is sent again,
                // whether or not its model is loaded.
                foreach (var feature in GlobalSettings.Instance.FeatureColor)
                {
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(feature.Key, feature.Value, 0));
                }
            }

            if (GlobalSettings.Instance.FeatureAlpha.Count > 0)
            {
                foreach (var feature in GlobalSettings.Instance.FeatureAlpha)
                {
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(feature.Key, feature.Value));
                }
            }

            // The new highlight target is the node's cached group, or for a single part its
            // modelId^externalId.
            if (selectedTreeOption.ExternalId == "0" && selectedTreeOption.Id != "-1")
            {
                lastFeatureId = selectedTreeOption.CachedFeatureIds;
            }
            else
            {
                lastFeatureId = selectedTreeOption.ModelId + "^" + selectedTreeOption.ExternalId;
            }

            if (GlobalSettings.Instance.SceneModelTag.Contains(selectedTreeOption.ModelId.ToString()))
            {
                // && binds tighter than ||, so this reads (not a root and TreeType 1 or 2) or
                // (TreeType 3 and not a custom root). Model roots and custom tree roots fall
                // through to the model-level highlight below.
                if (selectedTreeOption.Id != "-1" && new int[] { 1, 2 }.Contains(selectedTreeOption.TreeType) ||
                (selectedTreeOption.TreeType == 3 && selectedTreeOption.ParentId != "0"))
                {
                    // The highlighted parts are coloured, made fully opaque and made visible, so
                    // the click shows even on parts that were transparent or hidden before.
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(lastFeatureId, GlobalSettings.FeatureClickColor, 0));
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(lastFeatureId, 1));
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(lastFeatureId, true));

                    // An open attribute panel shows the clicked part; for a group it is closed,
                    // because it has no single part to show.
                    if (_mainWindow._viewToControl.ContainsKey("FeatureAttribute"))
                    {
                        if (selectedTreeOption.ExternalId != "0")
                        {
                            ((ModelAttribute)_mainWindow._viewToControl["FeatureAttribute"]).GetDataByExternalId(selectedTreeOption.DbPath, selectedTreeOption.ExternalId, selectedTreeOption.ModelId);
                        }
                        else
                        {
                            RemoveAttributeView();
                        }
                    }

                    // Clearing lastModelId means the next click will not undo a model colour that
                    // this click never set; the return skips the model-level steps below.
                    lastModelId = string.Empty;
                    return;
                }
                else if (GlobalSettings.Instance.IsolationModel.Count() == 0 && GlobalSettings.Instance.IsolationFeature.Count() == 0)
                {
                    lastModelId = selectedTreeOption.ModelId.ToString();
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(lastModelId, GlobalSettings.ModelClickColor));
                }

                // With models isolated, the whole-model highlight applies only to an isolated
                // model, and only while no feature is isolated.
                if (GlobalSettings.Instance.IsolationModel.Count() > 0)
                {
                    if (GlobalSettings.Instance.IsolationModel.Contains(selectedTreeOption.ModelId.ToString()))
                    {
                        if (GlobalSettings.Instance.IsolationFeature.Count() == 0)
                        {
                            lastModelId = selectedTreeOption.ModelId.ToString();
                            _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelColor(lastModelId, GlobalSettings.ModelClickColor));
                        }
                    }
                }

                // A model-level selection closes any open attribute panel.
                if (_mainWindow._viewToControl.ContainsKey("FeatureAttribute"))
                {
                    RemoveAttributeView();
                }
            }
        }
    }

    public void RemoveAttributeView()
    {
        // Indexes the view registry directly, so "FeatureAttribute" has to be present; both
        // callers check for it first.
        _mainWindow.RemoveView("FeatureAttribute", _mainWindow._viewToControl["FeatureAttribute"]);
        var mainToolBar = _mainWindow.GetMainToolBar();
        if (mainToolBar != null)
        {
            // Sets the attribute toolbar button back to its inactive state, the same way the close
            // handler resets the object tree button.
            mainToolBar.BtnAttribute.Tag = "false";
            mainToolBar.BtnAttribute.Background = new SolidColorBrush(Colors.Transparent);
            mainToolBar.InvalidateVisual();
        }
    }

    private void TreeViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
    }

    private void TreeViewItem_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
    }

    private void Expander_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
    }

    private void ComboBoxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the options are still being filled; before Loaded has
        // finished, it is ignored.
        if (!_isInitialized) return;

        if (ComboBoxType.SelectedItem is ComboBoxOption selectedOption)
        {
            // 确保切换下拉选项时立即重新初始化树结构
            InitTreeData();
        }
    }

    public void InitTreeData()
    {
        // The roots are rebuilt for the chosen tree kind; child nodes hold the TreeType of the
        // current selection.
        ProfessionalStructureViewModel.Instance.TreeData.Clear();

        // 添加各模型的根节点
        List<ProjectModel> projectModels = new List<ProjectModel>();
        
        if (_isScene)
        {            
            // In scene mode only models tagged as loaded in the scene are listed. Both modes
            // require Status 100 and LightweightType 1 or 2.
            projectModels = projectModelRepository.GetList().Where(x => x.ProjectId == GlobalSettings.ProjectId&&x.Status==100&&GlobalSettings.Instance.SceneModelTag.Contains(x.Id.ToString()) && (x.LightweightType == 1 || x.LightweightType == 2)).ToList();
        }
        else
        {
            projectModels = projectModelRepository.GetList().Where(x => x.ProjectId == GlobalSettings.ProjectId && x.Status == 100 && (x.LightweightType == 1 || x.LightweightType == 2)).ToList();
        }

        foreach (var projectModel in projectModels)
        {
            // For example, project 5 and OriginalName "Plant.rvt" give
            // <ModelOutputPath>/5/Plant/Plant.db.
            string rootPath = Path.Combine(GlobalSettings.ModelOutputPath, projectModel.ProjectId.ToString(), Path.GetFileNameWithoutExtension(projectModel.OriginalName));
            string dbFilePath = Path.Combine(rootPath, Path.GetFileNameWithoutExtension(projectModel.OriginalName) + ".db");

            // Id "-1" and ParentId "0" mark a model root throughout this class. TreeType is copied
            // from the selected drop-down entry, so the grouping nodes under it use the same
            // lookup.
            var model = new TreeOption
            {
                Id = "-1",
                ParentId = "0",
                Name = projectModel.ModelName,
                DbPath = dbFilePath,
                IsLoadChildren = false,
                TreeType = ProfessionalStructureViewModel.Instance.SelectedComboBoxItem.Type,
                ModelId = projectModel.Id
            };

            // 显式调用隔离和隐藏状态更新，确保模型加载完成和数据恢复后状态正确
            model.UpdateSceneLoadStatus();
            // Each node's status is set when it is created, and the deferred pass below sets it
            // again after layout.
            model.UpdateHideStatus();
            model.UpdateIsolationStatus();
            ProfessionalStructureViewModel.Instance.TreeData.Add(model);
        }

        // 在数据初始化后强制更新样式，确保显示正确的隔离和隐藏状态
        Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateAllTreeItemsSceneLoadStatus();
            UpdateAllTreeItemsHideStatus();
            UpdateAllTreeItemsIsolationStatus();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 更新所有树形节点的样式
    /// </summary>
    public void UpdateAllTreeItemsSceneLoadStatus()
    {
        // 强制更新所有节点的状态，确保场景加载和隐藏状态都被正确同步
        foreach (var tree in ProfessionalStructureViewModel.Instance.TreeData)
        {
            // Only the root items of the collection are visited here; the hide status is refreshed
            // together with the scene load status.
            tree.UpdateSceneLoadStatus();
            // 确保同时更新隐藏状态，因为场景加载状态改变可能会影响隐藏状态的显示
            tree.UpdateHideStatus();
        }
    }

    /// <summary>
    /// 更新所有树形节点的隐藏样式
    /// </summary>
    public void UpdateAllTreeItemsHideStatus()
    {
        foreach (var tree in ProfessionalStructureViewModel.Instance.TreeData)
        {
            tree.UpdateHideStatus();
        }
    }

    public void UpdateAllTreeItemsIsolationStatus()
    {
        foreach (var tree in ProfessionalStructureViewModel.Instance.TreeData)
        {
            tree.UpdateIsolationStatus();
        }
    }

    // 刷新树形视图数据的方法，供外部调用
    public void RefreshTreeData()
    {
        // Ignored before Loaded, because the drop-down options and the subscriptions do not exist
        // yet.
        if (!_isInitialized) return;
        // 刷新数据
        _ = LoadDataAsync();
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        // Three cases. A custom tree root hides its whole model and records both the model and the
        // node. Any other non-root node hides its part or cached group while no feature is
        // isolated. A model root hides the model.
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        if (tree != null)
        {
            if (tree.Id != "-1")
            {
                if (tree.TreeType == 3 && tree.ParentId == "0")
                {
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(tree.ModelId.ToString(), false));
                    if (!GlobalSettings.Instance.HideModel.Contains(tree.ModelId.ToString()))
                    {
                        GlobalSettings.Instance.HideModel.Add(tree.ModelId.ToString());
                    }
                    if (!GlobalSettings.Instance.HideNode.Contains(tree.Id))
                    {
                        GlobalSettings.Instance.HideNode.Add(tree.Id);
                    }
                    tree.UpdateHideStatus();
                }
                else
                {
                    if (GlobalSettings.Instance.IsolationFeature.Count() == 0)
                    {
                        string featureId = string.Empty;
                        if (tree.ExternalId == "0")
                        {
                            // A group is hidden as its whole '#'-joined string, and that string is
                            // the HideFeature key Display_Click later removes.
                            featureId = tree.CachedFeatureIds;
                        }
                        else
                        {
                            featureId = tree.ModelId + "^" + tree.ExternalId;
                        }

                        if (tree.ExternalId == "0")
                        {
                            if (!GlobalSettings.Instance.HideNode.Contains(tree.Id))
                            {
                                GlobalSettings.Instance.HideNode.Add(tree.Id);
                            }
                            tree.UpdateHideStatus();
                        }

                        // The current feature is forgotten so that a later click does not repaint
                        // the part that has just been hidden.
                        GlobalSettings.Instance.CurrentFeatureObj = null;

                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(featureId, false));
                        // Adding to HideFeature raises CollectionChanged, which refreshes the hide
                        // styling of the tree.
                        if (!GlobalSettings.Instance.HideFeature.Contains(featureId))
                        {
                            GlobalSettings.Instance.HideFeature.Add(featureId);
                        }
                    }
                }
            }
            else
            {
                // 直接更新HideModel集合
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(tree.ModelId.ToString(), false));
                if (!GlobalSettings.Instance.HideModel.Contains(tree.ModelId.ToString()))
                {
                    GlobalSettings.Instance.HideModel.Add(tree.ModelId.ToString());
                }
                tree.UpdateHideStatus();
            }
        }

        SetMoreButtonPopup.IsOpen = false;
    }

    /// <summary>
    /// Reverses Hide_Click case for case. Because the id string is rebuilt the same way, a group is
    /// shown again only when its cached ids still match the stored key.
    /// </summary>
    private void Display_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        if (tree != null)
        {
            if (tree.Id != "-1")
            {
                if (tree.TreeType == 3 && tree.ParentId == "0")
                {
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(tree.ModelId.ToString(), true));
                    GlobalSettings.Instance.HideModel.Remove(tree.ModelId.ToString());
                    GlobalSettings.Instance.HideNode.Remove(tree.Id);
                    tree.UpdateHideStatus();
                }
                else
                {
                    string featureId = string.Empty;
                    if (tree.ExternalId == "0")
                    {
                        featureId = tree.CachedFeatureIds;
                    }
                    else
                    {
                        featureId = tree.ModelId + "^" + tree.ExternalId;
                    }

                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(featureId, true));
                    // Collection removal does nothing when the key is absent.
                    GlobalSettings.Instance.HideFeature.Remove(featureId);

                    if (tree.ExternalId == "0")
                    {
                        GlobalSettings.Instance.HideNode.Remove(tree.Id);
                        tree.UpdateHideStatus();
                    }
                }
            }
            else
            {
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(tree.ModelId.ToString(), true));
                GlobalSettings.Instance.HideModel.Remove(tree.ModelId.ToString());
                tree.UpdateHideStatus();
            }
        }
        SetMoreButtonPopup.IsOpen = false;
    }


    private void Isolation_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        // A node for which IsNonRootNode is true and whose group has not been cached yet (by a
        // single click) has no ids to isolate, so it is ignored.
        if (tree != null && !(tree.IsNonRootNode && tree.CachedFeatureIds == null))
        {
            if (tree.Id != "-1")
            {
                string featureId = string.Empty;
                if (tree.ExternalId == "0")
                {
                    featureId = tree.CachedFeatureIds;
                }
                else
                {
                    featureId = tree.ModelId + "^" + tree.ExternalId;
                }

                // Every other loaded model is hidden and recorded in HideModel.
                foreach (string modelId in GlobalSettings.Instance.SceneModelTag)
                {
                    if (tree.ModelId.ToString() != modelId)
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(modelId, false));

                        if (!GlobalSettings.Instance.HideModel.Contains(modelId))
                        {
                            GlobalSettings.Instance.HideModel.Add(modelId);
                        }
                    }
                }

                // The selected model is hidden as a whole too; only the chosen ids are then made
                // visible and given the click colour.
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(tree.ModelId.ToString(), false));

                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetVisible(featureId, true));
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(featureId, GlobalSettings.FeatureClickColor, 0));
                // Earlier hide and colour state is dropped, leaving this selection as the only
                // coloured entry and as the single IsolationFeature entry.
                GlobalSettings.Instance.HideFeature.Clear();
                GlobalSettings.Instance.HideNode.Clear();
                GlobalSettings.Instance.FeatureColor.Clear();
                GlobalSettings.Instance.FeatureColor.Add(featureId, GlobalSettings.FeatureClickColor);

                GlobalSettings.Instance.IsolationNode.Clear();
                GlobalSettings.Instance.IsolationFeature.Clear();
                GlobalSettings.Instance.IsolationFeature.Add(featureId);
                if (!GlobalSettings.Instance.HideModel.Contains(tree.ModelId.ToString()))
                {
                    GlobalSettings.Instance.HideModel.Add(tree.ModelId.ToString());
                }

                // For a group, the node id is also recorded, so its isolation styling can be shown
                // in the tree.
                if (tree.ExternalId == "0")
                {
                    GlobalSettings.Instance.IsolationNode.Add(tree.Id);
                    UpdateAllTreeItemsIsolationStatus();
                }
            }
            else
            {
                // For a model root, every other loaded model is hidden, and the selected one
                // becomes the only IsolationModel entry, with feature and node isolation cleared.
                // If the model is not loaded, IsolationModel is left unchanged.
                foreach (var modelId in GlobalSettings.Instance.SceneModelTag)
                {
                    if (tree.ModelId.ToString() != modelId)
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelVisible(modelId, false));

                        if (!GlobalSettings.Instance.HideModel.Contains(modelId))
                        {
                            GlobalSettings.Instance.HideModel.Add(modelId);
                        }
                    }
                    else
                    {
                        if (tree.ModelId.ToString() == modelId)
                        {
                            GlobalSettings.Instance.IsolationModel.Clear();
                            GlobalSettings.Instance.IsolationFeature.Clear();
                            GlobalSettings.Instance.IsolationNode.Clear();
                            GlobalSettings.Instance.IsolationModel.Add(modelId);
                        }
                    }
                }
            }
        }
        SetMoreButtonPopup.IsOpen = false;
    }

    private void IsolateWithTransparency_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;

        if (tree != null && !(tree.IsNonRootNode && tree.CachedFeatureIds == null))
        {
            if (tree.Id != "-1")
            {
                string featureId = string.Empty;

                // Every other root's model in the tree, loaded or not, is set to alpha 0.5 and
                // stored in ModelAlpha.
                foreach (var item in ProfessionalStructureViewModel.Instance.TreeData)
                {
                    if (tree.ModelId != item.ModelId)
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(item.ModelId.ToString(), 0.5));

                        if (GlobalSettings.Instance.ModelAlpha.ContainsKey(item.ModelId.ToString()))
                        {
                            GlobalSettings.Instance.ModelAlpha[item.ModelId.ToString()] = 0.5;
                        }
                        else
                        {
                            GlobalSettings.Instance.ModelAlpha.Add(item.ModelId.ToString(), 0.5);
                        }
                    }
                }

                if (tree.ExternalId == "0")
                {
                    featureId = tree.CachedFeatureIds;
                }
                else
                {
                    featureId = tree.ModelId + "^" + tree.ExternalId;
                }

                // The selected model is dimmed to 0.5 as well; its chosen parts are set back to
                // alpha 1 and given the click colour, so they stand out against it.
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(tree.ModelId.ToString(), 0.5));
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(featureId, 1));
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(featureId, GlobalSettings.FeatureClickColor, 0));

                if (GlobalSettings.Instance.ModelAlpha.ContainsKey(tree.ModelId.ToString()))
                {
                    GlobalSettings.Instance.ModelAlpha[tree.ModelId.ToString()] = 0.5;
                }
                else
                {
                    GlobalSettings.Instance.ModelAlpha.Add(tree.ModelId.ToString(), 0.5);
                }

                // The part alpha entry is stored so ClickTreeItem replays alpha 1 for it;
                // AlphaIsolationFeature records the selection for the tree styling and for the
                // zoom check on double click.
                if (GlobalSettings.Instance.FeatureAlpha.ContainsKey(featureId))
                {
                    GlobalSettings.Instance.FeatureAlpha[featureId] = 1;
                }
                else
                {
                    GlobalSettings.Instance.FeatureAlpha.Add(featureId, 1);
                }
                if (!GlobalSettings.Instance.AlphaIsolationFeature.Contains(featureId))
                {
                    GlobalSettings.Instance.AlphaIsolationFeature.Add(featureId);
                }

                if (tree.ExternalId == "0")
                {
                    tree.UpdateIsolationStatus();
                }
            }
            else
            {
                // For a model root, only the other models are dimmed; the selected model keeps its
                // alpha, and no transparency isolation entry is recorded.
                foreach (var item in ProfessionalStructureViewModel.Instance.TreeData)
                {
                    if (tree.ModelId != item.ModelId)
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(item.ModelId.ToString(), 0.5));

                        if (GlobalSettings.Instance.ModelAlpha.ContainsKey(item.ModelId.ToString()))
                        {
                            GlobalSettings.Instance.ModelAlpha[item.ModelId.ToString()] = 0.5;
                        }
                        else
                        {
                            GlobalSettings.Instance.ModelAlpha.Add(item.ModelId.ToString(), 0.5);
                        }
                    }
                }
            }
        }

        SetMoreButtonPopup.IsOpen = false;
    }

    private void displayAll_Click(object sender, RoutedEventArgs e)
    {
        // The whole scene reset is left to the main window.
        _mainWindow.ResetScene();
    }


    private void LoadModel_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        if (tree != null)
        {
            // Only nodes with ExternalId "0" can trigger a load, and only for a model that is not
            // in the scene yet.
            if (tree.ExternalId == "0")
            {
                if (!GlobalSettings.Instance.SceneModelTag.Contains(tree.ModelId.ToString()))
                {
                    // While models are isolated, only an isolated model may be loaded.
                    if (GlobalSettings.Instance.IsolationModel.Count() > 0)
                    {
                        if (!GlobalSettings.Instance.IsolationModel.Contains(tree.ModelId.ToString()))
                        {
                            return;
                        }
                    }

                    if (GlobalSettings.Instance.IsolationFeature.Count() > 0)
                    {
                        // While features are isolated, the model must own one of them. For
                        // example, an entry "7^A1" allows model 7 and blocks model 8.
                        if (GlobalSettings.Instance.IsolationFeature.Where(p => p.StartsWith(tree.ModelId.ToString() + "^")).ToList().Count() == 0)
                        {
                            return;
                        }
                    }

                    _mainWindow.LoadModel(GlobalSettings.ProjectId, tree.ModelId);
                }
            }
        }

        SetMoreButtonPopup.IsOpen = false;
    }

    private void UninstallModel_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        if (tree != null)
        {
            // The model row's ConfigJson is parsed to tell terrain from map layers.
            ProjectModel projectModel = projectModelRepository.GetById(tree.ModelId);
            var json = JsonConvert.DeserializeObject<JObject>(projectModel.ConfigJson);
            string cmd = string.Empty;

            // eTif models are removed as a terrain source when their format is "dem" and otherwise
            // as a custom map source; all other models are removed with RemoveModel.
            if (projectModel.ConvertType == "eTif")
            {
                if (json.ContainsKey("format") && json["format"].ToString() == "dem")
                {
                    cmd = EngineCommand.SetTerrainSource("");
                }
                else
                {
                    cmd = EngineCommand.RemoveCustomMapSource(projectModel.Id.ToString());
                }
            }
            else
            {
                cmd = EngineCommand.RemoveModel(tree.ModelId.ToString());
            }

            _mainWindow.browser.ExecuteScriptAsync(cmd);
            
            // Removing the tag raises CollectionChanged on SceneModelTag, which refreshes the load
            // status styling of the roots.
            if (GlobalSettings.Instance.SceneModelTag.Contains(tree.ModelId.ToString()))
            {
                GlobalSettings.Instance.SceneModelTag.Remove(tree.ModelId.ToString());
            }
        }

        SetMoreButtonPopup.IsOpen = false;
    }

    private void UninstallOtherModels_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        if (tree != null)
        {
            // Every root whose model differs from the selected node's is removed from the engine
            // and untagged; the tree itself keeps all roots.
            foreach (var treeData in ProfessionalStructureViewModel.Instance.TreeData)
            {
                if (tree.ModelId != treeData.ModelId)
                {
                    _mainWindow.browser.ExecuteScriptAsync(EngineCommand.RemoveModel(treeData.ModelId.ToString()));

                    GlobalSettings.Instance.SceneModelTag.Remove(treeData.ModelId.ToString());
                }
            }
        }

        SetMoreButtonPopup.IsOpen = false;
    }

    private void ModelTransparency_Click(object sender, RoutedEventArgs e)
    {
        OpenSubmenuPopup(sender, SetTransparencyPopup);
    }

    private void OpenSubmenuPopup(object sender, Popup popup)
    {
        // If the sender is not a FrameworkElement or LayoutRoot is missing, the submenu opens at
        // the offsets it had before.
        Point popupPosition = new Point(0, 0);
        bool hasValidPosition = false;

        if (sender is FrameworkElement menuItem && LayoutRoot != null)
        {
            // The submenu is placed under the clicked menu item, in LayoutRoot coordinates, and
            // raised by 5 units.
            popupPosition = menuItem.TranslatePoint(new Point(0, menuItem.ActualHeight), LayoutRoot);
            hasValidPosition = true;
        }
        
        // 使用BeginInvoke确保在UI线程上设置SetMoreButtonPopup属性
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (hasValidPosition)
            {
                // 在当前菜单项位置弹出子菜单
                popup.HorizontalOffset = popupPosition.X;
                popup.VerticalOffset = popupPosition.Y - 5;                
            }

            // Queued at Input priority: the More menu is closed before the submenu opens, so only
            // one menu is open at a time.
            SetMoreButtonPopup.IsOpen = false;
            popup.IsOpen = true;
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Transparency25_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        // The alpha values are the fraction of full opacity handed to the engine: 0.25, 0.5 or
        // 0.75.
        SetTreeAlpha(tree, 0.25);
        SetTransparencyPopup.IsOpen = false;
    }

    private void Transparency50_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        SetTreeAlpha(tree, 0.5);
        SetTransparencyPopup.IsOpen = false;
    }

    private void Transparency75_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        SetTreeAlpha(tree, 0.75);
        SetTransparencyPopup.IsOpen = false;
    }

    private void SetTreeAlpha(TreeOption tree, double alpha)
    {
        if (tree != null)
        {
            // While models are isolated, the alpha of a node in any other model is left unchanged.
            if (GlobalSettings.Instance.IsolationModel.Count() > 0)
            {
                if (!GlobalSettings.Instance.IsolationModel.Contains(tree.ModelId.ToString()))
                {
                    return;
                }
            }

            // For a model root, the alpha is applied only when the model is loaded. It is stored
            // in ModelAlpha, and every part alpha stored under "modelId^" is dropped, so that
            // ClickTreeItem's replay does not override the new model alpha.
            if (tree.Id == "-1")
            {
                if (GlobalSettings.Instance.IsolationModel.Count() > 0)
                {
                    if (!GlobalSettings.Instance.IsolationModel.Contains(tree.ModelId.ToString()))
                    {
                        return;
                    }

                    if (GlobalSettings.Instance.SceneModelTag.Contains(tree.ModelId.ToString()))
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(tree.ModelId.ToString(), alpha));

                        if (GlobalSettings.Instance.ModelAlpha.ContainsKey(tree.ModelId.ToString()))
                        {
                            GlobalSettings.Instance.ModelAlpha[tree.ModelId.ToString()] = alpha;
                        }
                        else
                        {
                            GlobalSettings.Instance.ModelAlpha.Add(tree.ModelId.ToString(), alpha);
                        }

                        GlobalSettings.Instance.FeatureAlpha.Where(kvp => kvp.Key.StartsWith(tree.ModelId.ToString() + "^", StringComparison.OrdinalIgnoreCase))
                            .Select(kvp => kvp.Key).ToList().ForEach(key => GlobalSettings.Instance.FeatureAlpha.Remove(key));
                    }
                }
                else
                {
                    if (GlobalSettings.Instance.SceneModelTag.Contains(tree.ModelId.ToString()))
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(tree.ModelId.ToString(), alpha));

                        if (GlobalSettings.Instance.ModelAlpha.ContainsKey(tree.ModelId.ToString()))
                        {
                            GlobalSettings.Instance.ModelAlpha[tree.ModelId.ToString()] = alpha;
                        }
                        else
                        {
                            GlobalSettings.Instance.ModelAlpha.Add(tree.ModelId.ToString(), alpha);
                        }

                        GlobalSettings.Instance.FeatureAlpha.Where(kvp => kvp.Key.StartsWith(tree.ModelId.ToString() + "^", StringComparison.OrdinalIgnoreCase))
                            .Select(kvp => kvp.Key).ToList().ForEach(key => GlobalSettings.Instance.FeatureAlpha.Remove(key));
                    }
                }
            }
            else
            {
                // For a group, the alpha is sent for the whole joined string and again for each
                // member, and each member gets its own FeatureAlpha entry.
                if (tree.ExternalId == "0" && !string.IsNullOrEmpty(tree.CachedFeatureIds))
                {
                    if (GlobalSettings.Instance.IsolationFeature.Count() > 0)
                    {
                        // With features isolated, a group is changed only if one isolated id
                        // appears as a substring of its cached id string.
                        if (GlobalSettings.Instance.IsolationFeature.Where(p => tree.CachedFeatureIds.Contains(p)).ToList().Count() == 0)
                        {
                            return;
                        }
                    }

                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(tree.CachedFeatureIds, alpha));

                    string[] featureIds = tree.CachedFeatureIds.Split("#");
                    foreach (string featureId in featureIds)
                    {
                        _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(featureId, alpha));

                        if (GlobalSettings.Instance.FeatureAlpha.ContainsKey(featureId))
                        {
                            GlobalSettings.Instance.FeatureAlpha[featureId] = alpha;
                        }
                        else
                        {
                            GlobalSettings.Instance.FeatureAlpha.Add(featureId, alpha);
                        }
                    }
                }
                else if (tree.ExternalId != "0")
                {
                    // For a single part, the alpha is sent for modelId^externalId, which is also
                    // stored as its FeatureAlpha entry.
                    string featureId = tree.ModelId.ToString() + "^" + tree.ExternalId;
                    _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(featureId, alpha));
                    if (GlobalSettings.Instance.FeatureAlpha.ContainsKey(featureId))
                    {
                        GlobalSettings.Instance.FeatureAlpha[featureId] = alpha;
                    }
                    else
                    {
                        GlobalSettings.Instance.FeatureAlpha.Add(featureId, alpha);
                    }
                }
            }
        }
    }

    private void ResetTransparency_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        // Transparency is reset only when neither a model nor a feature is isolated.
        if (tree != null && GlobalSettings.Instance.IsolationFeature.Count == 0 && GlobalSettings.Instance.IsolationModel.Count == 0)
        {
            // For a model root, alpha 1 is sent, the model's ModelAlpha entry is removed and every
            // FeatureAlpha key starting with "modelId^" (compared without case) is removed.
            if (tree.Id == "-1")
            {
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.SetModelAlpha(tree.ModelId.ToString(), 1));

                if (GlobalSettings.Instance.ModelAlpha.ContainsKey(tree.ModelId.ToString()))
                {
                    GlobalSettings.Instance.ModelAlpha.Remove(tree.ModelId.ToString());
                }

                GlobalSettings.Instance.FeatureAlpha.Where(kvp => kvp.Key.StartsWith(tree.ModelId.ToString() + "^", StringComparison.OrdinalIgnoreCase))
                    .Select(kvp => kvp.Key).ToList().ForEach(key => GlobalSettings.Instance.FeatureAlpha.Remove(key));
            }
            else
            {
                string featureId = string.Empty;

                if (tree.ExternalId != "0")
                {
                    featureId = tree.ModelId.ToString() + "^" + tree.ExternalId;
                }
                else
                {
                    featureId = tree.CachedFeatureIds;
                }

                // For example, with the group "7^a#7^b" the search text is "#7^a#7^b#"; the keys
                // "7^a" and "7^b" match and are removed, while "7^ab" does not match.
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetAlpha(featureId, 1));
                // Stored alpha entries whose key appears as whole "#"-separated ids inside the id
                // string are removed, which covers every part of a cached group.
                GlobalSettings.Instance.FeatureAlpha.Where(kvp => ("#" + featureId + "#").Contains("#" + kvp.Key + "#"))
                    .Select(kvp => kvp.Key).ToList().ForEach(key => GlobalSettings.Instance.FeatureAlpha.Remove(key));
            }
        }
        SetTransparencyPopup.IsOpen = false;
    }

    /// <summary>
    /// 开始加载动画
    /// </summary>
    private void StartLoadingAnimation(object sender, RoutedEventArgs e)
    {
        // The animation runs only when the Viewbox's RenderTransform is a RotateTransform; other
        // transforms are left alone.
        if (sender is Viewbox viewbox)
        {
            var rotateTransform = viewbox.RenderTransform as RotateTransform;
            if (rotateTransform != null)
            {
                // One full turn every 1.5 seconds, repeated until the animation is replaced or
                // removed.
                var animation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = TimeSpan.FromSeconds(1.5),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
            }
        }
    }

    private void ExportAttribute_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        // Needs a selected node with a positive ModelId; otherwise the Tip22 message is shown as a
        // toast for 5000 ms.
        if (tree != null && tree.ModelId > 0)
        {
            // The export window gets the model id, the node id and the tree kind, so it can
            // resolve the same group the tree shows.
            var partExportWindow = new Popups.PartExport(_mainWindow, tree.ModelId.ToString(), tree.Id, tree.TreeType);
            partExportWindow.Show();
        }
        else
        {
            var tips= Application.Current.TryFindResource("Language.Tip22")?.ToString();
            _mainWindow.ShowToast(tips, 5000);
        }
        SetMoreButtonPopup.IsOpen = false;
    }

    private void BtnCustomTree_Click(object sender, RoutedEventArgs e)
    {
        // The window is owned by the main window and kept out of the taskbar; Show does not block
        // this panel.
        var window = new CustomTree(_mainWindow);
        window.Owner = _mainWindow;
        window.ShowInTaskbar = false;
        window.Show();
    }

    /// <summary>
    /// 设置TreeViewItem的背景色高亮（使用鼠标滑过的背景颜色）
    /// </summary>
    /// <param name="item">要设置的TreeViewItem</param>
    /// <param name="highlight">是否高亮</param>
    private void SetNodeBackgroundHighlight(TreeViewItem item, bool highlight)
    {
        // A highlight sets the fixed background brush, and clearing it sets Background to null so
        // the style's own brush applies again.
        if (item == null) return;

        if (highlight)
        {
            // 设置背景为鼠标滑过时的颜色
            item.Background = new SolidColorBrush(Color.FromRgb(173, 216, 230)); // 浅蓝色背景
        }
        else
        {
            item.Background = null;
        }
        item.InvalidateVisual();
    }

    /// <summary>
    /// 重置所有TreeViewItem的背景色高亮
    /// </summary>
    public void ResetAllNodeBackgroundHighlights()
    {
        // TreeData here is the named TreeView control, not the view model collection of the same
        // name. ContainerFromIndex gives null for items without a generated container, so nodes
        // that have not been realised are skipped.
        if (TreeData != null)
        {
            for (int i = 0; i < TreeData.Items.Count; i++)
            {
                var containerItem = TreeData.ItemContainerGenerator.ContainerFromIndex(i);
                if (containerItem is TreeViewItem item)
                {
                    SetNodeBackgroundHighlight(item, false);
                    ResetTreeViewItemBackgrounds(item);
                }
            }
        }
    }

    /// <summary>
    /// 重置TreeViewItem的背景色高亮（递归重置子节点）
    /// </summary>
    /// <param name="parent">要重置的父节点</param>
    private void ResetTreeViewItemBackgrounds(TreeViewItem parent)
    {
        if (parent == null) return;

        // 重置当前节点背景
        SetNodeBackgroundHighlight(parent, false);

        // 递归重置所有子节点背景
        if (parent.HasItems)
        {
            // Recurses only into children whose containers exist, which in practice means expanded
            // branches.
            for (int i = 0; i < parent.Items.Count; i++)
            {
                var containerItem = parent.ItemContainerGenerator.ContainerFromIndex(i);
                if (containerItem is TreeViewItem childItem)
                {
                    ResetTreeViewItemBackgrounds(childItem);
                }
            }
        }
    }

    /// <summary>
    /// 重置所有TreeViewItem的选择状态（使用IsSelected='False'重置）
    /// </summary>
    public void ClearAllTreeViewSelection()
    {
        // Unselects every realised container and clears their backgrounds, then sets SelectTree to
        // null so the menu actions have no target.
        if (TreeData != null)
        {
            // 清除所有节点的选择状态
            for (int i = 0; i < TreeData.Items.Count; i++)
            {
                var containerItem = TreeData.ItemContainerGenerator.ContainerFromIndex(i);
                if (containerItem is TreeViewItem item)
                {
                    ClearTreeViewItemSelection(item);
                }
            }

            ProfessionalStructureViewModel.Instance.SelectTree = null;
        }
    }

    /// <summary>
    /// 重置TreeViewItem的选择状态（递归重置子节点）
    /// </summary>
    /// <param name="parent">要重置的父节点</param>
    private void ClearTreeViewItemSelection(TreeViewItem parent)
    {
        if (parent == null) return;

        // 重置当前节点的选择状态
        parent.IsSelected = false;
        SetNodeBackgroundHighlight(parent, false);

        // 递归重置所有子节点的选择状态
        if (parent.HasItems)
        {
            // Walks the children the same way as ResetTreeViewItemBackgrounds, also setting
            // IsSelected to false on each.
            for (int i = 0; i < parent.Items.Count; i++)
            {
                var containerItem = parent.ItemContainerGenerator.ContainerFromIndex(i);
                if (containerItem is TreeViewItem childItem)
                {
                    ClearTreeViewItemSelection(childItem);
                }
            }
        }
    }
    
    private async void AddCustomAttribute_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        if (tree != null && tree.ModelId > 0)
        {
            // The model row is fetched again to read ModelType; only "bim", compared without case,
            // gets the custom attribute window.
            var modelType = projectModelRepository.GetById(tree.ModelId).ModelType;

            if (modelType.ToLower() == "bim")
            {
                var customAttributeWindow = new Popups.CustomAttribute(_mainWindow, tree.ModelId, tree.Id, tree.TreeType);
                customAttributeWindow.Owner = _mainWindow;
                customAttributeWindow.ShowInTaskbar = false;
                customAttributeWindow.Show();

                // The handler drops the local reference once the window has closed.
                customAttributeWindow.Closed += (s, args) =>
                {
                    customAttributeWindow = null;
                };
            }
            else
            {
                // Other model types get a message saying they are not supported.
                var tips = Application.Current.TryFindResource("Language.GISNotSupportCustomAttribute")?.ToString();
                _mainWindow.ShowToast(tips, 5000);
            }
        }
        else
        {
            var tips = Application.Current.TryFindResource("Language.Tip22")?.ToString();
            _mainWindow.ShowToast(tips, 5000);
        }
    }

    /// <summary>
    /// 隐藏相关功能菜单项
    /// </summary>
    public void HideRelatedFunctions()
    {
        // In scene mode the panel is only for browsing, so the menu items that isolate, change
        // transparency, load or unload models, export or edit are collapsed, together with their
        // separators.
        if (_isScene)
        {
            displayAll.Visibility = Visibility.Collapsed;
            AddCustomAttribute.Visibility = Visibility.Collapsed;
            BtnCustomTree.Visibility = Visibility.Collapsed;
            Isolation.Visibility = Visibility.Collapsed;
            IsolateWithTransparency.Visibility = Visibility.Collapsed;
            ModelTransparency.Visibility = Visibility.Collapsed;
            LoadModel.Visibility = Visibility.Collapsed;
            UninstallModel.Visibility = Visibility.Collapsed;
            UninstallOtherModels.Visibility = Visibility.Collapsed;
            ExportAttribute.Visibility = Visibility.Collapsed;

            // 同时隐藏对应的分割线
            Separator1.Visibility = Visibility.Collapsed;
            Separator2.Visibility = Visibility.Collapsed;
            Separator3.Visibility = Visibility.Collapsed;
        }
    }

    private void SetColor_Click(object sender, RoutedEventArgs e)
    {
        // Opens the colour choices as a submenu under the clicked item, after the More menu has
        // closed.
        OpenSubmenuPopup(sender, SetColorPopup);
    }

    /// <summary>
    /// The chosen colour, the item's Tag, is sent for the node's parts and kept in FeatureColor,
    /// which ClickTreeItem replays after its reset.
    /// </summary>
    private void Color_Click(object sender, RoutedEventArgs e)
    {
        var tree = ProfessionalStructureViewModel.Instance.SelectTree;
        // Model roots are excluded, and so are nodes for which IsNonRootNode is true while no
        // cached ids exist. Colours are changed only while no feature is isolated.
        if (tree != null && tree.Id != "-1" && !(tree.IsNonRootNode && tree.CachedFeatureIds == null))
        {
            if(GlobalSettings.Instance.IsolationFeature.Count() == 0)
            {
                string featureId = string.Empty;

                if (tree.ExternalId == "0")
                {
                    featureId = tree.CachedFeatureIds;
                }
                else
                {
                    featureId = tree.ModelId + "^" + tree.ExternalId;
                }

                // The sender must be a MenuItem whose Tag holds the colour string.
                string color = ((MenuItem)sender).Tag.ToString();
                _ = _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(featureId, color, 0));
                // The indexer adds the entry or overwrites it; a group's entry is keyed by its
                // whole '#'-joined string.
                GlobalSettings.Instance.FeatureColor[featureId] = color;

                // lastFeatureId and lastModelId are cleared so the next click does not reset this
                // node.
                lastFeatureId = string.Empty;
                lastModelId = string.Empty;
                // Forgetting the current feature keeps the next click from painting this feature
                // white.
                GlobalSettings.Instance.CurrentFeatureObj = null;

            }
        }

        SetColorPopup.IsOpen = false;
    }

    private void CancelIsolation_Click(object sender, RoutedEventArgs e)
    {
        // Same scene reset as displayAll, after which the More menu is closed.
        _mainWindow.ResetScene();
        SetMoreButtonPopup.IsOpen = false;
    }
}
