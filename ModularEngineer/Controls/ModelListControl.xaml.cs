/*
 * Shows and manages the current project's model list. It reads the project's models from the
 * repository, filters them by the search box text and hands the result to the shared
 * ModelManagementViewModel singleton, which is also this control's DataContext. The list is
 * reloaded by a five-second DispatcherTimer, by the global ModelStatusUpdated event for the
 * current project, on Loaded, on search edits, and after dialogs or deletes. Row handlers select,
 * locate, re-process, convert or delete models and mostly act only on Status 100. They reach the
 * browser, toasts and model loading through the window given to SetParentWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using ModularEngineer.Command;
using ModularEngineer.Data;
using ModularEngineer.Data.Models;
using ModularEngineer.ViewModel;
using ModularEngineer.Views;
using Newtonsoft.Json;
using ModularEngineer.Common;
using Microsoft.Win32;

namespace ModularEngineer.Controls
{
    /// <summary>
    /// ModelListControl.xaml 的交互逻辑
    /// </summary>
    public partial class ModelListControl : UserControl
    {
        /// <summary>
        /// Owner for every dialog opened here and, cast to MainWindow, the route to the browser,
        /// toasts and model loading. It is null until SetParentWindow is called; then the
        /// MainWindow-dependent steps are skipped or receive null.
        /// </summary>
        private Window _parentWindow;
        private ProjectModelRepository _projectModelRepository;
        private ModelExportRepository _modelExportRepository;
        /// <summary>
        /// Polling refresh every five seconds. It is set to null on Unloaded, which is how
        /// ModelListControl_Loaded knows it must rebuild it and re-subscribe.
        /// </summary>
        private DispatcherTimer _timer;

        /// <summary>
        /// Raised after a delete attempt, both on success and after an exception, carrying the
        /// affected row in Models.
        /// </summary>
        public event EventHandler<ModelActionEventArgs> ModelDeleted;
        /// <summary>
        /// Raised after a row click has made that completed row the only selected one; this control
        /// loads nothing itself at that point.
        /// </summary>
        public event EventHandler LoadModelRequested;

        public ModelListControl()
        {
            // The timer and the status subscription are already created here, so the first Loaded
            // finds _timer non-null and does not subscribe a second time.
            InitializeComponent();
            _projectModelRepository = new ProjectModelRepository();
            _modelExportRepository = new ModelExportRepository();
            // 设置DataContext
            DataContext = ModelManagementViewModel.Instance;
            Loaded += ModelListControl_Loaded;
            Unloaded += ModelListControl_Unloaded;

            // 初始化定时器
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(5);
            _timer.Tick += Timer_Tick;
            _timer.Start();

            // 订阅转换状态更新事件
            GlobalSettings.Instance.ModelStatusUpdated += OnModelStatusUpdated;
        }

        // 处理转换状态更新事件
        private void OnModelStatusUpdated(object sender, ModelStatusUpdatedEventArgs e)
        {
            // Status events for other projects are ignored. Dispatcher.Invoke runs the refresh on
            // the UI thread whichever thread raises the event, because SearchData reads txtSearch
            // and updates the bound view model.
            if (e.ProjectId == GlobalSettings.ProjectId)
            {
                Dispatcher.Invoke(() =>
                {
                    SearchData();
                });
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            SearchData();
        }

        // 添加Unloaded事件处理
        private void ModelListControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // 清理定时器
            if (_timer != null)
            {
                // The timer and the global event subscription are released on Unload and
                // restored by ModelListControl_Loaded when the same control is loaded again.
                _timer.Stop();
                _timer.Tick -= Timer_Tick;
                _timer = null;
            }

            // 取消事件订阅
            GlobalSettings.Instance.ModelStatusUpdated -= OnModelStatusUpdated;
        }

        private void ModelListControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A null timer means Unloaded ran earlier. Rebuilding the timer and the subscription
            // together keeps one of each per load cycle. The data is refreshed on every load
            // either way.
            if (_timer == null)
            {
                _timer = new DispatcherTimer();
                _timer.Interval = TimeSpan.FromSeconds(5);
                _timer.Tick += Timer_Tick;
                _timer.Start();
                GlobalSettings.Instance.ModelStatusUpdated += OnModelStatusUpdated;
            }
            SearchData();
        }

        public void SetParentWindow(Window window)
        {
            _parentWindow = window;
        }

        // 刷新数据
        public void RefreshData()
        {
            SearchData();
        }


        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchData();
        }

        /// <summary>
        /// Always reloads from the repository for GlobalSettings.ProjectId rather than filtering
        /// the list already shown. With an empty search box, every model of the project is passed
        /// on.
        /// </summary>
        public void SearchData()
        {
            // 获取项目模型
            var models = _projectModelRepository.GetByProjectId(GlobalSettings.ProjectId);

            // 根据搜索文本过滤
            if (!string.IsNullOrEmpty(txtSearch.Text))
            {
                // The match is a case-insensitive substring test on either ModelName or
                // OriginalName. For example, "pump" keeps a model whose OriginalName is
                // "Main_PUMP.rvt" even when its ModelName does not contain it.
                models = models.Where(m => m.ModelName.Contains(txtSearch.Text, StringComparison.OrdinalIgnoreCase) || m.OriginalName.Contains(txtSearch.Text, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // 更新数据
            ModelManagementViewModel.Instance.UpdateModelData(models);
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // The import dialog is modal, so the list reloads only after it closes. 0 is passed
            // here, whereas ReLightweight_Click passes an existing ProjectModel.
            var importModel = new ImportModel(_parentWindow as MainWindow, 0);
            importModel.Owner = _parentWindow;
            importModel.ShowInTaskbar = false;
            importModel.ShowDialog();
            SearchData();
        }


        /// <summary>
        /// async void, so callers cannot await it. The show-count write completes before the
        /// selection is saved and MainWindow is asked to load.
        /// </summary>
        public async void LoadModel()
        {
            // Only selected rows with Status 100 count; selected rows that are still converting or
            // have failed are left out of the load.
            var selectModel = ModelManagementViewModel.Instance.ModelData.Where(p => p.Selected && p.Status == 100).ToList();
            // 选中的轻量化模型展示次数+1
            var model = selectModel.FirstOrDefault(p => !p.IsPay && p.LightweightType == 2);
            // Only the first selected model with IsPay false and LightweightType 2 is counted. For
            // example, ShowCount 4 becomes 5 in memory and is then persisted; further matching
            // selections are not counted.
            if (model != null)
            {
                var showCount = model.ShowCount + 1;
                model.ShowCount = showCount;
                await _projectModelRepository.UpdateShowCountAsync(model);
            }

            // 保存选中的模型ID列表
            var selectedModelIds = selectModel.Select(p => p.Id).ToList();
            // Overwrites any earlier selection stored for this project; an empty list is stored
            // when nothing qualifies.
            GlobalSettings.ProjectLoadModel[GlobalSettings.ProjectId] = selectedModelIds;

            // 通知主窗口加载模型
            var mainWindow = _parentWindow as MainWindow;
            if (mainWindow != null)
            {
                // Favourite views and frame navigation are cleared before the project is loaded.
                // CurrentFeatureObj is reset afterwards, so no component from the previous scene
                // stays selected.
                mainWindow._viewToWindow.Clear(); // 清空收藏视图
                mainWindow.ClearMainFrameNavigation(true);
                mainWindow.LoadModel(GlobalSettings.ProjectId);

                // 清除之前选择的构件
                GlobalSettings.Instance.CurrentFeatureObj = null;
            }
        }

        /// <summary>
        /// Sequence: confirm, unload the model from the scene if it is loaded, stop a running
        /// conversion, delete the export records and then the model row, then remove the output and
        /// conversion-input folders. An exception skips the remaining steps, but the list is still
        /// refreshed and ModelDeleted still raised.
        /// </summary>
        private async void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is ProjectModelDto model)
            {
                // 获取该模型的所有转换记录条数
                var modelExports = _modelExportRepository.GetByModelId(model.Id);
                // 确认删除 (显示模型数量)
                string message;
                if (modelExports.Count > 0)
                {
                    // 存在转换记录时提示用户转换记录会同步删除
                    var deleteModelWithExportTip = Application.Current.TryFindResource("Language.DeleteModelWithExportTip")?.ToString();
                    // The export count is wrapped in braces before formatting, so with 3 records
                    // the resource's {0} becomes "{3}". The fallback text produces the same braced
                    // style through escaped {{ }}.
                    message = !string.IsNullOrEmpty(deleteModelWithExportTip)
                        ? string.Format(deleteModelWithExportTip, "{" + modelExports.Count.ToString() + "}")
                        : $"选中的模型有 {{{modelExports.Count}}} 条转换记录，{{删除模型将同步删除这些转换记录}}，是否继续？";
                }
                else
                {
                    // 没有转换记录时显示简单的删除模型提示
                    message = String.Format(Application.Current.TryFindResource("Language.DeleteModelTip")?.ToString() ?? "确定要删除选中的 {0} 个模型吗？此操作不可恢复。", 1);
                }
                var confirmResult = MessageDialog.ShowQuestion(_parentWindow, Application.Current.TryFindResource("Language.ConfirmDeletion").ToString(), message, true);
                if (confirmResult != MessageDialogResult.Confirm)
                {
                    return;
                }
                try
                {
                    // 如果模型在加载列表中，现在卸载
                    var mainWindow = _parentWindow as MainWindow;
                    if (mainWindow?.browser != null)
                    {
                        try
                        {
                            // The engine's loaded list is parsed as a JSON array of id strings,
                            // and the removal command is sent only when this model's id is in it.
                            // Any failure here is logged as a warning and the delete carries on.
                            var loadedListResult = await mainWindow.browser.EvaluateScriptAsync(EngineCommand.GetLoadedList());
                            if (loadedListResult.Success && loadedListResult.Result != null)
                            {
                                var loadedList = JsonConvert.DeserializeObject<List<string>>(loadedListResult.Result.ToString());
                                string cmdModelId = model.Id.ToString();
                                if (loadedList != null && loadedList.Contains(cmdModelId))
                                {
                                    // Not awaited, so the delete continues without waiting for the
                                    // engine to finish removing the model.
                                    mainWindow.browser.ExecuteScriptAsync(EngineCommand.RemoveModel(cmdModelId));
                                    GlobalSettings.Logger.Info($"模型 {model.ModelName}({cmdModelId}) 已从场景中卸载");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            GlobalSettings.Logger.Warning($"检查已加载模型列表失败: {ex.Message}");
                        }
                    }

                    // 如果模型正在转换，终止转换任务
                    if (model.Status > 0 && model.Status < 100 && model.LightweightProgress >= 0)
                    {
                        // A conversion counts as running when Status is strictly between 0 and 100
                        // and LightweightProgress is non-negative. It is identified by the
                        // original file name without extension; for example, C:\m\Plant.ifc gives
                        // "Plant".
                        Transcoding.StopConvert(Path.GetFileNameWithoutExtension(model.OriginalFilePath));
                    }

                    // 删除相关的转换记录
                    foreach (var modelExport in modelExports)
                    {
                        // Export records are removed one at a time, each awaited, before the model
                        // row itself is deleted.
                        await _modelExportRepository.DeleteAsync(modelExport.Id);
                    }

                    // 从数据库删除
                    await _projectModelRepository.DeleteAsync(model.Id);

                    // 删除发布结果
                    string modelOutputPath = Path.Combine(GlobalSettings.ModelOutputPath, GlobalSettings.ProjectId.ToString(), Path.GetFileNameWithoutExtension(model.OriginalName));
                    // Both the output and the input folders are keyed by project id plus
                    // OriginalName without extension, not by OriginalFilePath. The output folder
                    // is deleted recursively here, while the input folder goes through
                    // Tools.RemoveDir.
                    if (Directory.Exists(modelOutputPath))
                    {
                        Directory.Delete(modelOutputPath, true);
                    }

                    // 删除创建的转换文件夹
                    var modelPath = Path.Combine(GlobalSettings.ConvertPath, "input", GlobalSettings.ProjectId.ToString(), Path.GetFileNameWithoutExtension(model.OriginalName));
                    if (Directory.Exists(modelPath))
                    {
                        Tools.RemoveDir(modelPath);
                    }

                    SearchData();

                    // The event carries a one-element list holding just this row.
                    ModelDeleted?.Invoke(this, new ModelActionEventArgs { Models = [model] });
                }
                catch (Exception ex)
                {
                    // Steps before the failure, such as the database delete, may already have
                    // taken effect. The list is therefore reloaded and listeners are notified
                    // anyway, and the error toast stays for 5000 ms.
                    GlobalSettings.Logger.Error($"删除模型失败: {ex.Message}");
                    SearchData();
                    ModelDeleted?.Invoke(this, new ModelActionEventArgs { Models = [model] });
                    ShowToast((Application.Current.TryFindResource("Language.Failed")?.ToString() ?? "失败") + ": " + ex.Message, 5000);
                }
            }
        }

        private void StatusColumn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only failed rows (Status below 0) open details. The full record is fetched again by
            // id, blocking on .Result. The window is owned by the parent, or centred on screen
            // when no parent was set.
            if (sender is FrameworkElement clickedCell && clickedCell.DataContext is ProjectModelDto model)
            {
                // 检查是否点击的是失败状态的单元格
                if (model.Status < 0)
                {
                    // 获取该模型的详细错误信息
                    var modelDetail = _projectModelRepository.GetByIdAsync(model.Id).Result;
                    if (modelDetail != null)
                    {
                        // 打开新窗口显示错误信息
                        ErrorDetailsWindow errorWindow = new ErrorDetailsWindow(modelDetail);
                        if (_parentWindow != null)
                            errorWindow.Owner = _parentWindow;
                        else
                            errorWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        errorWindow.ShowDialog();
                    }
                }
            }
        }

        private void ModelItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查点击源是否是按钮或按钮内的子元素，如果是则忽略此事件
            DependencyObject parent = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the clicked element. Any Button ancestor means the
            // click belongs to a row button, such as delete, so row selection is skipped.
            while (parent != null)
            {
                if (parent is Button)
                    return; // 如果点击的是按钮，直接返回不处理
                parent = VisualTreeHelper.GetParent(parent);
            }

            // 获取点击的列表项
            var grid = sender as Grid;
            if (grid != null)
            {
                var model = grid.DataContext as ProjectModelDto;
                // Rows whose Status is not 100 are ignored. Otherwise every row in ModelData is
                // deselected first, so the clicked row is the single selection that LoadModel
                // picks up.
                if (model != null)
                {
                    // 判断状态不为完成状态时直接返回
                    if (model.Status != 100)
                        return;

                    // 取消列表中的所有选择
                    foreach (var item in ModelManagementViewModel.Instance.ModelData)
                    {
                        item.Selected = false;
                    }

                    // 设置被点击的元素为选中状态
                    model.Selected = true;
                    LoadModelRequested?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void ModelNameColumn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the name text of a completed row sends a locate command for its id. Nothing
            // is sent when the main window's browser is null.
            if (sender is TextBlock element && element.DataContext is ProjectModelDto model)
            {
                if (model.Status != 100)
                    return;
                // 定位到模型
                GlobalSettings.Instance.MainWindow.browser?.ExecuteScriptAsync(EngineCommand.LocationModel(model.Id.ToString()));
            }
        }

        private void ModelListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Acts on the view model's SelectModel rather than on the clicked element. An
            // incomplete model gets a toast instead of the locate command.
            if (ModelManagementViewModel.Instance.SelectModel != null)
            {
                var model = ModelManagementViewModel.Instance.SelectModel;
                if (model.Status != 100)
                {
                    ShowToast(Application.Current.TryFindResource("Language.LightweightCompletion")?.ToString() ?? "轻量化完成后才可查看模型");
                    return;
                }
                GlobalSettings.Instance.MainWindow.browser?.ExecuteScriptAsync(EngineCommand.LocationModel(model.Id.ToString()));
            }
        }

        private async void ReLightweight_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is ProjectModelDto model)
            {
                // 显示确认对话框
                var result = MessageDialog.ShowQuestion(_parentWindow, Application.Current.TryFindResource("Language.Tip").ToString(), Application.Current.TryFindResource("Language.ReLightweightConfirm").ToString(), true);
                if (result != MessageDialogResult.Confirm)
                    return;

                // 检查是否是轻量化文件，如果是原始模型文件且不存在，则显示"源文件丢失"消息
                if (model.LightweightType != 2)
                {
                    // Rows with LightweightType other than 2 need their source on disk. For
                    // ConvertType "eosgb" (compared lower-cased), OriginalFilePath must be an
                    // existing folder; otherwise it must be an existing file. A missing source
                    // shows the Tip76 toast and stops.
                    if (model.ConvertType.ToLower() == "eosgb")
                    {
                        if (!Directory.Exists(model.OriginalFilePath))
                        {
                            ShowToast(Application.Current.TryFindResource("Language.Tip76").ToString());
                            return;
                        }
                    }
                    else
                    {
                        if (!File.Exists(model.OriginalFilePath))
                        {
                            ShowToast(Application.Current.TryFindResource("Language.Tip76").ToString());
                            return;
                        }
                    }
                }

                // The dialog gets the full ProjectModel loaded by id rather than the list row, and
                // the list reloads after the modal dialog closes.
                ProjectModel projectModel = _projectModelRepository.GetById(model.Id);

                var importModel = new ImportModel(_parentWindow as MainWindow, projectModel);
                importModel.Owner = _parentWindow;
                importModel.ShowInTaskbar = false;
                importModel.ShowDialog();
                SearchData();
            }
        }

        private void FormatConvert_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is ProjectModelDto model)
            {
                // 判断状态是否是转换失败状态
                if (model.Status < 0)
                {
                    ShowToast(Application.Current.TryFindResource("Language.ModelConvertFailed")?.ToString());
                    return;
                }
                // 检查是否是轻量化文件，如果是原始模型文件且不存在，则显示"源文件丢失"消息
                if (model.LightweightType != 2)
                {
                    if (model.ConvertType.ToLower() != "eosgb")
                    {
                        if (!File.Exists(model.OriginalFilePath))
                        {
                            ShowToast(Application.Current.TryFindResource("Language.Tip76").ToString());
                            return;
                        }
                    }
                    else
                    {
                        if (!Directory.Exists(model.OriginalFilePath))
                        {
                            ShowToast(Application.Current.TryFindResource("Language.Tip76").ToString());
                            return;
                        }

                    }
                }
                var optCapacityMultiplier = Tools.GetOptCapacityMultiplier(model.Suffix);
                // The size is scaled by a suffix-specific multiplier. Below 100, the modal
                // FormatConvertDialog opens; otherwise the non-modal ConversionExportTipDialog is
                // shown. For example, size 40 with multiplier 2 gives 80 and opens the conversion
                // dialog, while size 60 gives 120 and shows the tip.
                if (model.ModelSize * optCapacityMultiplier < 100)
                {
                    var messageBox = new Views.Popups.FormatConvertDialog(_parentWindow as MainWindow, model);
                    messageBox.Owner = _parentWindow;
                    messageBox.ShowDialog();
                }
                else
                {
                    var messageBox = new Views.Popups.ConversionExportTipDialog(_parentWindow as MainWindow);
                    messageBox.Owner = _parentWindow;
                    messageBox.Show();
                }
            }
        }

        /// <summary>
        /// 显示轻提示信息
        /// </summary>
        /// <param name="message">提示消息</param>
        /// <param name="duration">显示持续时间(毫秒)</param>
        private void ShowToast(string message, int duration = 3000)
        {
            // Toasts go through MainWindow; when no MainWindow parent was set, the message is
            // dropped.
            var mainWindow = _parentWindow as MainWindow;
            mainWindow?.ShowToast(message, duration);
        }

        /// <summary>
        /// 关联模型删除事件的事件参数
        /// </summary>
        public class ModelActionEventArgs : EventArgs
        {
            /// <summary>
            /// The delete handler always puts exactly one model here.
            /// </summary>
            public List<ProjectModelDto> Models { get; set; }
        }
    }
}
