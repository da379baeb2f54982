/*
 * Loads the standard and custom properties of one model feature into two grouped grids, and lets
 * the user add, edit, delete and regroup custom properties or import them from an Excel sheet.
 * Either constructor attaches a Loaded handler that passes a database path, an external feature id
 * and a numeric model id to GetDataByExternalId. That method stores the three values in fields
 * that every later edit, delete, rename and import reads, and each write ends by calling it again
 * to reload both grids. The highlight toggle and the close path query custom-property rows for the
 * models in the scene and send color commands to the engine running in the main window's browser.
 * A language subscription is made on load and removed on close; it relabels the grid headers and
 * rebinds both grids.
 */
using ModularEngineer.Command;
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.Models;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.Views.Popups;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Application = System.Windows.Application;
using TabControl = System.Windows.Controls.TabControl;
using Button = System.Windows.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using System.Windows.Controls.Primitives;
using NPOI.SS.Formula.Functions;
using Operator = SqlSugar.Operator;
using Model = ModularEngineer.Data.Entity.Model;
using ModularEngineer.Common;
using SqlSugar;
using CefSharp;
using Microsoft.IdentityModel.Tokens;

namespace ModularEngineer.Controls
{
    public partial class ModelAttribute : UserControl
    {
        /// <summary>
        /// Host window, used for toasts, removing this view, reaching the toolbar and sending
        /// script commands to the engine browser.
        /// </summary>
        private readonly MainWindow _mainWindow;
       
        private ListCollectionView _collectionView;
        /// <summary>
        /// Set only by GetDataByExternalId, so it stays 0 until the first load. The add and import
        /// handlers check this to refuse work before a feature is shown.
        /// </summary>
        private int _modelId;
        /// <summary>
        /// External id and database path of the feature now shown. They are reused to reload the
        /// grids after every write and are handed to the custom-attribute window.
        /// </summary>
        private string _externalId;
        private string _dbPath;
        /// <summary>
        /// All writes, deletes, imports and highlight queries on custom properties go through this
        /// repository. The grids are read instead through a ModelRepository built from the stored
        /// database path.
        /// </summary>
        private SqlSugarRepository<ModelCustomProperty> Repository;
        /// <summary>
        /// Holds at most one custom-attribute window at a time. Its Closed handler sets this back
        /// to null, so the next request builds a new window.
        /// </summary>
        private CustomAttribute _customAttributeWindow;

        /// <summary>
        /// Builds the view for the feature recorded in GlobalSettings.CurrentFeatureObj, when one
        /// is recorded.
        /// </summary>
        public ModelAttribute(MainWindow mainWindow)
        {
            InitializeComponent();
            Repository = new SqlSugarRepository<ModelCustomProperty>();
            _mainWindow = mainWindow;
            Loaded += ModelAttribute_Loaded;

            // The feature id must exist (key matched case-insensitively) and be non-empty.
            // Otherwise no load handler is attached, and the grids stay empty until
            // GetDataByExternalId is called.
            if (GlobalSettings.Instance.CurrentFeatureObj != null && 
                GlobalSettings.Instance.CurrentFeatureObj.TryGetValue("id", StringComparison.OrdinalIgnoreCase, out var id) &&
                !(id.ToString()?.IsNullOrEmpty() ?? true))
            {
                // The id has the form "modelId^externalId". For example, "12^abc" looks up output
                // folder 12 and loads external id "abc" for model 12. A missing map key throws
                // here in the constructor, while a missing "^" part or a non-numeric model part
                // throws later inside the Loaded handler.
                string[] idParts = id.ToString()?.Split("^");
                var modelOutputPath = GlobalSettings.ModelOutputModelPathMap[idParts[0]];
                // Subscribed after ModelAttribute_Loaded, so the language subscription is made
                // before the data load starts.
                Loaded += async (sender, e) =>
                {
                    // The database file sits inside the output folder and takes that folder's
                    // name. For a folder …\Out\House, the file is …\Out\House\House.db.
                    await loadData(
                        Path.Combine(modelOutputPath, Path.GetFileName(modelOutputPath) + ".db"),
                        idParts[1], int.Parse(idParts[0]));
                };
            }
        }

        /// <summary>
        /// Used when the caller already knows the database path, external id and model id; the load
        /// handler is always attached.
        /// </summary>
        public ModelAttribute(MainWindow mainWindow, string dbPath, string externalId, int modelId)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            Repository = new SqlSugarRepository<ModelCustomProperty>();
            Loaded += ModelAttribute_Loaded;
            Loaded += async (sender, e) =>
            {
                await loadData(dbPath, externalId, modelId);
            };
        }

        /// <summary>
        /// Contains no await, so the returned task completes as soon as GetDataByExternalId has
        /// queued its background work, before the grids are filled.
        /// </summary>
        private async Task loadData(string dbPath, string externalId, int modelId)
        {
            GetDataByExternalId(dbPath, externalId, modelId);
        }

        /// <summary>
        /// Removes the view registered as "FeatureAttribute", puts the toolbar's attribute button
        /// back in its off look, and then unsubscribes and clears highlight colors through Closed.
        /// </summary>
        private void Close_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 隐藏视图控件
            _mainWindow.RemoveView("FeatureAttribute", _mainWindow._viewToControl["FeatureAttribute"]);

            // 更新按钮状态
            MainToolBar mainToolBar = _mainWindow.GetMainToolBar();
            if (mainToolBar != null)
            {
                // Tag is set to the string "false" and the background is cleared, matching the
                // button's unpressed state.
                mainToolBar.BtnAttribute.Tag = "false";
                mainToolBar.BtnAttribute.Background = new SolidColorBrush(Colors.Transparent);
                mainToolBar.InvalidateVisual();
            }
            Closed();
        }

        /// <summary>
        /// The fields are assigned before the background query starts, so handlers that read them
        /// see the new feature even while the grids still show the old data.
        /// </summary>
        public void GetDataByExternalId(string dbPath,string externalId,int modelId)
        {
            _externalId = externalId;
            _modelId = modelId;
            _dbPath = dbPath;
            // The repository queries run on a thread-pool thread. The grouped views and the
            // ItemsSource assignment are made on the UI thread, which owns the grids. On failure
            // the exception is only logged, and both grids keep whatever source they had.
            Task.Run(() =>
            {
                try
                {
                    ModelRepository modelChildRepository = new ModelRepository(dbPath);
                    var dbData = modelChildRepository.GetModelProperty(externalId).ToList();
                    // A row is inserted at index 0 that shows the external id itself under the
                    // localized basic-information group. Grouping uses this localized text as the
                    // group name.
                    dbData.Insert(0, new ModelPropertyListDto
                    {
                        propertySetName = Application.Current.TryFindResource("Language.BasicInformation").ToString(),
                        propertyname = Application.Current.TryFindResource("Language.FeatureID").ToString(),
                        value = externalId
                    });
                    // Custom properties are filtered by both external id and model id, while
                    // standard properties are filtered by external id only.
                    var dbCustomData = modelChildRepository.GetCustomModelProperty(externalId, modelId).ToList();

                    // Invoke blocks the worker thread until the views are built and bound on the
                    // UI thread.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // Each load builds new lists, so GetDefaultView returns a new view each
                        // time, and the group description added here does not pile up across
                        // reloads.
                        var groupedData = CollectionViewSource.GetDefaultView(dbData);
                        groupedData.GroupDescriptions.Add(new PropertyGroupDescription("propertySetName"));
                        var customGroupedData = CollectionViewSource.GetDefaultView(dbCustomData);
                        customGroupedData.GroupDescriptions.Add(new PropertyGroupDescription("propertySetName"));
                        dataGrid.ItemsSource = groupedData;
                        CustomAttributes.ItemsSource = customGroupedData;
                    }));
                }
                catch (Exception ex)
                {
                    GlobalSettings.Logger.Exception(ex, $"GetDataByExternalId执行失败");
                }
            });
        }

        /// <summary>
        /// The add, update, delete and import-related handlers close this popup again as their
        /// first step.
        /// </summary>
        private void BtnMore_Click(object sender, RoutedEventArgs e)
        {
            SetMoreButtonPopup.IsOpen = true;
        }

        private async void AddCustomAttribute_Click(object sender, RoutedEventArgs e)
        {
            SetMoreButtonPopup.IsOpen = false;
            // A feature must have been loaded first, because _modelId is 0 and _externalId is null
            // until GetDataByExternalId runs.
            if (_modelId <= 0 || string.IsNullOrEmpty(_externalId))
            {
                string tip = Application.Current.TryFindResource("Language.Tip59").ToString();
                _mainWindow.ShowToast(tip, 5000);
                return;
            }

            // 确保使用正确的构造函数，创建新的自定义属性窗口
            if (_customAttributeWindow != null && !_customAttributeWindow.IsLoaded)
            {
                // A reference to a window that is no longer loaded is dropped, so a new window is
                // built below.
                _customAttributeWindow = null;
            }

            // If a window is still open, it is brought to the front instead of a second one being
            // opened.
            if (_customAttributeWindow != null)
            {
                _customAttributeWindow.Activate();
                _customAttributeWindow.Focus();
                return;
            }
            _customAttributeWindow = new CustomAttribute(_mainWindow, _modelId, _externalId, _dbPath);

            // When the window submits, both grids reload with the ids the window reports.
            _customAttributeWindow.DataSubmitted += OnCustomAttributeDataSubmitted;

            // Being owned by the main window, the dialog stays above it and is minimized with it,
            // and it gets no taskbar entry of its own.
            _customAttributeWindow.Owner = _mainWindow;
            _customAttributeWindow.ShowInTaskbar = false;
            _customAttributeWindow.Show();
            _customAttributeWindow.Closed += (s, args) => _customAttributeWindow = null;
        }

        /// <summary>
        /// Reloads with the ids carried by the event, and GetDataByExternalId then writes them into
        /// the fields.
        /// </summary>
        private void OnCustomAttributeDataSubmitted(object? sender, CustomAttribute.DataSubmittedEventArgs e)
        {
            GetDataByExternalId(e.dbPath, e.ExternalId, e.ModelId);
        }

        private void AttributeTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabControl = AttributeTabControl; // a row selection in CustomAttributes runs this too

            // Tab 0 shows the read-only standard properties and disables update and delete. Tab 1
            // enables both only while a custom row is selected. Any other index changes nothing.
            switch (tabControl.SelectedIndex)
            {
                case 0: // 属性
                    dataGrid.Visibility = Visibility.Visible;
                    CustomAttributes.Visibility = Visibility.Collapsed;
                    UpdateMenuItem.IsEnabled = false;
                    DeleteMenuItem.IsEnabled = false;
                    break;
                case 1: // 自定义属性
                    CustomAttributes.Visibility = Visibility.Visible;
                    dataGrid.Visibility = Visibility.Collapsed;
                    UpdateMenuItem.IsEnabled = CustomAttributes.SelectedItem != null;
                    DeleteMenuItem.IsEnabled= CustomAttributes.SelectedItem != null;
                    break;    
            }
        }

        /// <summary>
        /// On/off state of the custom-property highlight, flipped on each click of the highlight
        /// button.
        /// </summary>
        private bool isHighlighted = false;

        /// <summary>
        /// 高亮模型部件
        /// </summary>
        private void HighlightPart_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled while the query and commands run, and the finally block
            // enables it again even if the query throws.
            var button = sender as Button;
            button.IsEnabled=false;
            // The state flips first, and the background then shows it: white means highlighting is
            // on, transparent means off.
            isHighlighted = !isHighlighted;
            if (isHighlighted)
            {
                button.Background =
                    new SolidColorBrush(Colors.White);
            }
            else
            {
                button.Background =
                    new SolidColorBrush(Colors.Transparent);
            }

            try
            {
                // Scene model ids are strings, so the query compares each row's ModelId.ToString()
                // against them.
                var modelIds = GlobalSettings.Instance.SceneModelTag;
                var modelIdStrings = modelIds.ToList();
                // Grouping on (ModelId, externalId) gives one row per feature that has at least
                // one custom property.
                var data = Repository.AsQueryable()
                    .Where(x => modelIdStrings.Contains(x.ModelId.ToString()))
                    .GroupBy(x => new { x.ModelId, x.externalId })
                    .Select<ModelCustomProperty>()
                    .ToList();
                if (data.Count > 0)
                {
                    foreach (var modelId in modelIds)
                    {
                        // Engine feature ids take the form "modelId^externalId" and are joined
                        // with "#". For example, model 3 with features a and b sends "3^a#3^b".
                        // One command is sent per scene model.
                        var featureIds = data.Where(x => x.ModelId.ToString() == modelId)
                            .Select(x => modelId + "^" + x.externalId).ToList();
                        if (isHighlighted)
                        {
                            _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(String.Join("#", featureIds),
                                GlobalSettings.HighlightCustomColor));
                        }
                        else
                        {
                            // Turning the highlight off paints the same features with rgb(255,
                            // 255, 255) rather than restoring a stored color.
                            _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(String.Join("#", featureIds),
                                "rgb(255, 255, 255)"));
                        }
                    }
                }
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs when the view is closed: it removes the language subscription and repaints the
        /// highlight set in the neutral color.
        /// </summary>
        private void Closed()
        {
            // 取消订阅语言变更事件
            if (LocalizationService.Instance != null)
            {
                LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            }
            
            // 取消增强模型属性颜色显示
            var modelIds = GlobalSettings.Instance.SceneModelTag;
            var modelIdStrings = modelIds.ToList();
            // This is the same query as the highlight toggle, so exactly the features that could
            // have been highlighted are reset, whether or not highlighting is on.
            var data = Repository.AsQueryable()
                .Where(x => modelIdStrings.Contains(x.ModelId.ToString()))
                .GroupBy(x => new { x.ModelId, x.externalId })
                .Select<ModelCustomProperty>()
                .ToList();
            if (data.Count > 0)
            {
                foreach (var modelId in modelIds)
                {
                    var featureIds = data.Where(x => x.ModelId.ToString() == modelId)
                        .Select(x => modelId + "^" + x.externalId).ToList();
                    _mainWindow.browser.ExecuteScriptAsync(EngineCommand.FeatureSetColor(String.Join("#", featureIds),
                        "rgb(255, 255, 255)"));
                }
            }
        }

        /// <summary>
        /// Only opens the edit popup with the selected row's value. The write happens in
        /// UpdateTextBox_LostFocus, using the row kept in selectedProperty.
        /// </summary>
        private async void UpdateCustomAttribute_Click(object sender, RoutedEventArgs e)
        {
            SetMoreButtonPopup.IsOpen = false;
            var selectedItem = CustomAttributes.SelectedItem;
            if (selectedItem != null)
            {
                // The selected item is cast with "as", so a row of another type leaves
                // selectedProperty null, and the LostFocus handler then writes nothing.
                this.selectedProperty = selectedItem as ModelPropertyListDto;
                UpdateTextBox.Text = this.selectedProperty.value;
                UpdatePopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Deletes the selected custom row by its id without asking for confirmation, shows a toast
        /// and reloads both grids.
        /// </summary>
        private async void DeleteCustomAttribute_Click(object sender, RoutedEventArgs e)
        {
            SetMoreButtonPopup.IsOpen = false;
            var selectedItem = CustomAttributes.SelectedItem;
            if (selectedItem != null)
            {
                var customModelProperty = selectedItem as ModelPropertyListDto;
                // The DTO's id is the primary key of the ModelCustomProperty row it came from.
                await Repository.DeleteByIdAsync(customModelProperty.id);
                string tip = Application.Current.TryFindResource("Language.DeleteSuccess").ToString();

                _mainWindow.ShowToast(tip, 5000);
                GetDataByExternalId(_dbPath, _externalId, _modelId);
            }
        }

        /// <summary>
        /// The custom row being edited. UpdateCustomAttribute_Click sets it, and it is cleared
        /// after the write, so a second LostFocus finds nothing to write.
        /// </summary>
        private ModelPropertyListDto selectedProperty;

        private async void UpdateTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdatePopup.IsOpen = false;
            // Empty text, unchanged text and an already written update all close the popup
            // without writing anything.
            if (UpdateTextBox.Text.IsNullOrEmpty())
                return;
            if (this.selectedProperty == null || UpdateTextBox.Text == this.selectedProperty.value)
                return;
            // The write is queued on the dispatcher at Background priority. Awaiting the operation
            // only waits until the async lambda reaches its first await, not until the update has
            // finished.
            await this.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Checked again because the field can be cleared by an earlier queued write before
                // this delegate runs.
                if (selectedProperty != null)
                {
                    // Only the value column of the single row matching the id changes.
                    // UpdateTextBox.Text is read when the command runs, not when the write was
                    // queued.
                    await Repository.Context.Updateable<ModelCustomProperty>()
                        .SetColumns(it => it.value == UpdateTextBox.Text)
                        .Where(it => it.id == selectedProperty.id)
                        .ExecuteCommandAsync();

                    string tip = Application.Current.TryFindResource("Language.UpdateSuccess").ToString();

                    _mainWindow.ShowToast(tip, 5000);
                    selectedProperty = null;
                    // After a short pause the grids are reloaded to show the new value.
                    await Task.Delay(100);
                    GetDataByExternalId(_dbPath, _externalId, _modelId);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// 设置小按钮
        /// </summary>
        private void SettingButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button.ContextMenu != null)
            {
                // Setting PlacementTarget is what lets CreateNew_Click, Delete_Click and
                // Rename_Click walk back from the menu item to this button and its group.
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// 新增自定义属性
        /// </summary>
        private void CreateNew_Click(object sender, RoutedEventArgs e)
        {
            // The group-header button's DataContext is the CollectionViewGroup, whose Name is the
            // propertySetName value shared by the rows in that group.
            var menuItem = sender as MenuItem;
            // 向上查找ContextMenu
            var contextMenu = menuItem.Parent as ContextMenu;
            // 获取触发菜单的按钮
            var button = contextMenu.PlacementTarget as Button;
            
            var currentGroup = button.DataContext as CollectionViewGroup;
            // If the menu was not opened from a group header, nothing happens.
            if (currentGroup != null)
            {
                var groupName = currentGroup.Name?.ToString();
                // 确保使用正确的构造函数，创建新的自定义属性窗口
                if (_customAttributeWindow != null && !_customAttributeWindow.IsLoaded)
                {
                    _customAttributeWindow = null;
                }

                if (_customAttributeWindow != null)
                {
                    _customAttributeWindow.Activate();
                    _customAttributeWindow.Focus();
                    return;
                }
                // This overload passes the group name, so the new property is created under the
                // group whose menu was used.
                _customAttributeWindow = new CustomAttribute(_mainWindow, _modelId, _externalId, _dbPath, groupName);

                _customAttributeWindow.DataSubmitted += OnCustomAttributeDataSubmitted;

                _customAttributeWindow.Owner = _mainWindow;
                _customAttributeWindow.ShowInTaskbar = false;
                _customAttributeWindow.Show();
                _customAttributeWindow.Closed += (s, args) => _customAttributeWindow = null;
            }
        }

        /// <summary>
        /// 删除属性
        /// </summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            SetMoreButtonPopup.IsOpen = false;
            var selectItem = CustomAttributes.SelectedItem;

            if (selectItem != null)
            {
                var menuItem = sender as MenuItem;
                // 向上查找ContextMenu
                var contextMenu = menuItem.Parent as ContextMenu;
                // 获取触发菜单的按钮
                var button = contextMenu.PlacementTarget as Button;
                var currentGroup = button.DataContext as CollectionViewGroup;
                if (currentGroup != null)
                {
                    var customModelProperty = selectItem as ModelPropertyListDto;
                    // Group names and row set names are compared as exact, case-sensitive strings.
                    if (currentGroup.Name.ToString() != customModelProperty.propertySetName.ToString())
                    {
                        string tip = Application.Current.TryFindResource("Language.Tip61").ToString();
                        _mainWindow.ShowToast(tip, 3000);
                        return;
                    }

                    await Repository.DeleteByIdAsync(customModelProperty.id);
                    string successTip = Application.Current.TryFindResource("Language.DeleteSuccess").ToString();
                    _mainWindow.ShowToast(successTip, 3000);
                    GetDataByExternalId(_dbPath, _externalId, _modelId);
                }
            }
            else
            {
                string tip = Application.Current.TryFindResource("Language.Tip61").ToString();
                _mainWindow.ShowToast(tip, 3000);
            }
        }

        /// <summary>
        /// Old name of the group being renamed. Rename_Click sets it, RenameTextBox_LostFocus uses
        /// it as a filter, and it is set to null after the write.
        /// </summary>
        private string currentGroupName = "";

        /// <summary>
        /// 重命名
        /// </summary>
        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            // Opens the rename popup at the group button, pre-filled with the current group name.
            var menuItem = sender as MenuItem;
            var contextMenu = menuItem.Parent as ContextMenu;
            var button = contextMenu.PlacementTarget as Button;

            var currentGroup = button.DataContext as CollectionViewGroup;
            if (currentGroup != null)
            {
                currentGroupName = currentGroup.Name?.ToString();
                RenameTextBox.Text = currentGroupName;
                RenamePopup.PlacementTarget = button;
                RenamePopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Follows the same flow as the value edit. Empty text or the unchanged name closes the
        /// popup without writing.
        /// </summary>
        private async void RenameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            RenamePopup.IsOpen = false;
            if (RenameTextBox.Text.IsNullOrEmpty())
                return;
            if (RenameTextBox.Text == this.currentGroupName)
                return;
            await this.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Renames every custom row of the current model and feature whose set name equals
                // the old name. Rows of other features that use the same set name keep it.
                await Repository.Context.Updateable<ModelCustomProperty>()
                    .SetColumns(it => it.propertySetName == RenameTextBox.Text)
                    .Where(p => p.ModelId == _modelId && p.externalId == _externalId && p.propertySetName == currentGroupName)
                    .ExecuteCommandAsync();

                string tip = Application.Current.TryFindResource("Language.UpdateSuccess").ToString();

                _mainWindow.ShowToast(tip, 5000);
                // After the write the old name is cleared, so a later LostFocus cannot compare
                // against it or rename by it.
                currentGroupName = null;

                await Task.Delay(100);
                GetDataByExternalId(_dbPath, _externalId, _modelId);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        #region Excel导入
        /// <summary>
        /// Imports custom properties for the current model from an .xlsx file. Only a model id is
        /// needed, because every sheet row carries its own external id. The steps are: check the
        /// header, read the sheet, flatten it into entries, update or insert each entry, then
        /// reload the shown feature.
        /// </summary>
        private async void ImportCustomAttribute_Click(object sender, RoutedEventArgs e)
        {
            if (_modelId == 0)
            {
                string noModelTip = Application.Current.TryFindResource("Language.PublishWebSite_Tip2").ToString();
                _mainWindow.ShowToast(noModelTip, 3000);
                return;
            }

            var fileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                Title = "Select an Excel file"
            };
            // The format hint toast appears before the file dialog opens, so it is visible while
            // the user picks a file.
            string tip = Application.Current.TryFindResource("Language.ImportTip").ToString();
            _mainWindow.ShowToast(tip, 5000);
            if (fileDialog.ShowDialog() == true)
            {
                var filePath = fileDialog.FileName;
                
                // Validation opens the file on its own, before GetData opens it a second time to
                // read it.
                if (!ValidateImportDataFormat(filePath))
                {
                    string invalidFormatTip = Application.Current.TryFindResource("Language.InvalidFileFormat").ToString();

                    _mainWindow.ShowToast(invalidFormatTip, 5000);
                    return;
                }

                // An exception in reading, converting or writing is logged and reported by toast.
                // Updates that already ran before the exception are not undone by this handler.
                try
                {
                    // 读取 Excel 数据
                    var excelData = GetData(filePath);
                        
                    // 转换为数据模型
                    var importedData = ConvertExcelDataToList(excelData);
                        
                    // 处理导入的数据
                    await ProcessImportedData(importedData);

                    string successTip = Application.Current.TryFindResource("Language.ExcelImportSucess").ToString();

                    _mainWindow.ShowToast(successTip, 5000);
                    GetDataByExternalId(_dbPath, _externalId, _modelId);
                }
                catch (Exception ex)
                {
                    GlobalSettings.Logger.Exception(ex, "Import operation failed");
                    string failedTip = Application.Current.TryFindResource("Language.ImportFailed").ToString();

                    _mainWindow.ShowToast(failedTip, 5000);
                }
            }
        }

        /// <summary>
        /// Reads the first sheet. Column A holds the external id, and row 0 holds the property
        /// headers from column B onward. The result maps each external id to its (header, cell
        /// text) pairs. If an external id appears on two rows, the later row replaces the earlier
        /// one.
        /// </summary>
        private Dictionary<string, List<KeyValuePair<string, string>>> GetData(string filePath)
        {
            var data = new Dictionary<string, List<KeyValuePair<string, string>>>();

            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                IWorkbook workbook = new XSSFWorkbook(fs);
                ISheet sheet = workbook.GetSheetAt(0);
                
                // 获取列标题
                IRow headerRow = sheet.GetRow(0);
                List<string> columnHeaders = new List<string>();
                // LastCellNum is one past the last cell index, so j runs from column B to the last
                // header cell. A null cell here gives an empty header.
                for (int j = 1; j < headerRow.LastCellNum; j++) // 从第二列开始
                {
                    ICell cell = headerRow.GetCell(j);
                    columnHeaders.Add(GetCellValue(cell));
                }
                
                // 读取数据行
                for (int i = 1; i <= sheet.LastRowNum; i++)
                {
                    IRow row = sheet.GetRow(i);
                    if (row == null) continue;
                    
                    string externalId = GetCellValue(row.GetCell(0));
                    var properties = new List<KeyValuePair<string, string>>();
                    
                    // Cells beyond the header count are ignored. With 3 headers and a row reaching
                    // column E (LastCellNum 5), j runs 1 to 3 because Math.Min(5, 4) is 4. A
                    // shorter row just yields fewer pairs.
                    for (int j = 1; j < Math.Min(row.LastCellNum, columnHeaders.Count + 1); j++)
                    {
                        ICell cell = row.GetCell(j);
                        string cellValue = GetCellValue(cell);
                        properties.Add(new KeyValuePair<string, string>(columnHeaders[j - 1], cellValue));
                    }
                    
                    // Rows with an empty column A are stored under the empty-string key like any
                    // other id.
                    data[externalId] = properties;
                }
            }

            return data;
        }

        /// <summary>
        /// Turns a cell into text. Null gives an empty string, and date-formatted numbers use
        /// DateTime.ToString in the current culture. A formula cell returns its formula text, not
        /// its computed result.
        /// </summary>
        private string GetCellValue(ICell cell)
        {
            if (cell == null) return string.Empty;
            
            switch (cell.CellType)
            {
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Numeric:
                    // 考虑日期类型
                    if (DateUtil.IsCellDateFormatted(cell))
                        return cell.DateCellValue.ToString();
                    return cell.NumericCellValue.ToString();
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                case CellType.Formula:
                    return cell.CellFormula;
                default:
                    return cell.ToString();
            }
        }

        /// <summary>
        /// 验证导入的数据格式是否符合预期
        /// </summary>
        /// <param name="filePath">Excel文件路径</param>
        /// <returns>验证是否通过</returns>
        private bool ValidateImportDataFormat(string filePath)
        {
            // Any exception while opening or reading the file, such as a non-xlsx file or a locked
            // file, counts as invalid.
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    IWorkbook workbook = new XSSFWorkbook(fs);
                    ISheet sheet = workbook.GetSheetAt(0);
                    IRow headerRow = sheet.GetRow(0);
                    
                    // 检查是否至少有externalId列
                    if (headerRow == null || headerRow.GetCell(0)?.StringCellValue != "externalId")
                        return false;
                    
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flattens the map into one DTO per (external id, column). The full header text stays in
        /// PropertyType, and ProcessImportedData splits it later.
        /// </summary>
        private List<ImportedPropertyDto> ConvertExcelDataToList(Dictionary<string, List<KeyValuePair<string, string>>> excelData)
        {
            var importedData = new List<ImportedPropertyDto>();
            
            foreach (var entry in excelData)
            {
                string externalId = entry.Key;
                // 遍历每个列标题和对应的值
                foreach (var property in entry.Value)
                {
                    // 假设列标题格式为 "PropertySetName--PropertyName"
                    var importedProperty = new ImportedPropertyDto
                    {
                        ExternalId = externalId,
                        PropertyType = property.Key,
                        PropertyValue = property.Value
                    };
                    
                    importedData.Add(importedProperty);
                }
            }
            
            return importedData;
        }

        /// <summary>
        /// 处理导入的数据
        /// </summary>
        /// <param name="importedData">导入的数据列表</param>
        /// <returns>处理任务</returns>
        private async Task ProcessImportedData(List<ImportedPropertyDto> importedData)
        {
            // 查询现有记录
            var records = await Repository.AsQueryable()
                .Where(x=>x.ModelId == _modelId)
                .Select<ModelCustomProperty>()
                .ToListAsync();

            // 准备批量插入的数据
            var newProperties = new List<ModelCustomProperty>();
            
            // The list of existing rows is not refreshed during the loop, so matching always uses
            // the rows as they were before the import.
            foreach (var record in importedData)
            {
                // 解析属性集名称和属性名称
                int separatorIndex = record.PropertyType.IndexOf("--");
                // Headers without "--" are skipped. The split happens at the first "--":
                // "Basic--Color" gives set "Basic" and name "Color", while "A--B--C" gives set "A"
                // and name "B--C".
                if (separatorIndex < 0)
                    continue;
                string propertySetName = record.PropertyType.Substring(0, separatorIndex);
                string propertyName = record.PropertyType.Substring(separatorIndex + 2);
                
                var newProperty = new ModelCustomProperty
                {
                    ModelId = _modelId,
                    externalId = record.ExternalId,
                    propertyTypeName = "properties",
                    propertySetName = propertySetName,
                    propertyname = propertyName,
                    value = record.PropertyValue
                };
                
                // 检查是否已存在相同记录
                var existingRecord = records.Where(x => x.externalId == newProperty.externalId
                    && x.propertySetName == newProperty.propertySetName
                    && x.propertyname == newProperty.propertyname).FirstOrDefault();

                // A row counts as a match when external id, set name and property name are all
                // equal. Only its value is overwritten, found by id.
                if (existingRecord != null)
                {
                    // 存在则更新（根据属性集名称、属性名称和externalId匹配）
                    await Repository.Context.Updateable<ModelCustomProperty>()
                        .SetColumns(it => it.value == newProperty.value)
                        .Where(it => it.id == existingRecord.id)
                        .ExecuteCommandAsync();
                }
                else
                {
                    // 不存在则添加到新增列表
                    newProperties.Add(newProperty);
                }
            }
            
            // 批量插入新记录
            if (newProperties.Count > 0)
            {
                // Entries that are new are inserted together, after all updates have run.
                await Repository.InsertRangeAsync(newProperties);
            }
        }
        #endregion
        #region 语言变更支持

        /// <summary>
        /// Subscribes on every Loaded event. Closed is the only place the handler is removed.
        /// </summary>
        private void ModelAttribute_Loaded(object? sender, RoutedEventArgs e)
        {
            // 订阅语言变更事件
            if (LocalizationService.Instance != null)
            {
                LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
            }
        }

        /// <summary>
        /// 语言变更时的处理方法
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            // 在UI线程上更新界面
            this.Dispatcher.Invoke(() =>
            {
                // 强制刷新数据绑定
                RefreshDataGridHeaders();
                // 强制更新数据
                ForceRefreshDataGrids();
            }, System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// 刷新DataGrid表头
        /// </summary>
        private void RefreshDataGridHeaders()
        {
            // Relabels the first two columns of each grid by position, with the attribute text for
            // the first and the value text for the second. Further columns are left alone, and a
            // resource that is not found keeps the old header.
            if (dataGrid == null) return;

            // 定义需要更新的表头资源键
            var headerKeys = new[] {
                "Language.Attribute",   // 属性
                "Language.Value"        // 值
            };
            
            // BeginInit and EndInit bracket the header changes, so they are applied as one batch.
            dataGrid.BeginInit();
            
            // 更新所有动态列的表头
            for (int i = 0; i < Math.Min(dataGrid.Columns.Count, headerKeys.Length); i++)
            {
                var headerKey = headerKeys[i];
                if (!string.IsNullOrEmpty(headerKey))
                {
                    var headerResource = Application.Current.TryFindResource(headerKey);
                    if (headerResource != null)
                    {
                        dataGrid.Columns[i].Header = headerResource;
                    }
                }
            }
            
            dataGrid.EndInit();
            
            // 刷新第二个DataGrid
            if (CustomAttributes == null) return;
            
            CustomAttributes.BeginInit();
            
            for (int i = 0; i < Math.Min(CustomAttributes.Columns.Count, headerKeys.Length); i++)
            {
                var headerKey = headerKeys[i];
                if (!string.IsNullOrEmpty(headerKey))
                {
                    var headerResource = Application.Current.TryFindResource(headerKey);
                    if (headerResource != null)
                    {
                        CustomAttributes.Columns[i].Header = headerResource;
                    }
                }
            }
            
            CustomAttributes.EndInit();
        }
        
        /// <summary>
        /// Setting ItemsSource to null and back, with a layout pass in between, makes each grid
        /// rebuild its rows and group containers against the current resources. The same view
        /// object is bound again, so its grouping is kept.
        /// </summary>
        private void ForceRefreshDataGrids()
        {
            // 强制刷新主DataGrid
            if (dataGrid != null && dataGrid.ItemsSource != null)
            {
                var originalSource = dataGrid.ItemsSource;
                dataGrid.ItemsSource = null;
                dataGrid.UpdateLayout(); // 强制立即更新布局
                dataGrid.ItemsSource = originalSource;
                dataGrid.UpdateLayout();
            }
            
            // 强制刷新CustomAttributes DataGrid
            if (CustomAttributes != null && CustomAttributes.ItemsSource != null)
            {
                var originalSource = CustomAttributes.ItemsSource;
                CustomAttributes.ItemsSource = null;
                CustomAttributes.UpdateLayout(); // 强制立即更新布局
                CustomAttributes.ItemsSource = originalSource;
                CustomAttributes.UpdateLayout();
            }
        }

        #endregion
    }
}
