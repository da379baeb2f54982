/*
 * Lists the current project's models that have status 100, lightweight type 1 or 2 and a model
 * type other than "gis", and shows the schedule entries of the chosen model. On load,
 * LoadModelData fills modelList and can preselect a saved model. Choosing a model, by hand or by
 * that preselection, stores it in `model` and calls GetList, which reads the entries from a `.db`
 * file under the model's output folder into scheduleItems and the grid. The search box filters
 * copies of scheduleItems by name. Download and Show both need a selected grid row and an already
 * set `model`, and both use the same path to that row's schedule CSV.
 */
using Microsoft.IdentityModel.Tokens;
using ModularEngineer.Data.Models;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.Services;
using ModularEngineer.ViewModel;
using Newtonsoft.Json;
using Tools = ModularEngineer.Common.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ModularEngineer.Data;
using Newtonsoft.Json.Linq;

namespace ModularEngineer.Controls
{
    public partial class ModelSchedule : UserControl
    {
        /// <summary>
        /// Used for toasts, for removing this view and for reaching the main toolbar.
        /// </summary>
        private readonly MainWindow _mainWindow;
        public List<ProjectModelDto> modelList { get; set; }
        /// <summary>
        /// Set only by ModelComboBox_SelectionChanged; GetList, Download_Click and Show_Click read
        /// it to build file paths.
        /// </summary>
        ProjectModelDto model = null;
        private ViewpointTree _currentlyEditingNode;

        public ModelSchedule(MainWindow mainWindow)
        {

            InitializeComponent();
            _mainWindow = mainWindow;

            // WPF raises Loaded each time the control joins the visual tree, so the model list is
            // queried again every time the view is shown.
            this.Loaded += async (sender, e) =>
            {

                await LoadModelData();
            };

        }

        private async Task LoadModelData()
        {
            var repository = new SqlSugarRepository<ProjectModel>();
            // ToLower makes the "gis" exclusion case-insensitive, so "GIS" and "Gis" models are
            // left out as well.
            modelList = repository.AsQueryable().Where(x => x.ProjectId == GlobalSettings.ProjectId && x.Status == 100 && (x.LightweightType == 1 || x.LightweightType == 2) && x.ModelType.ToLower() != "gis").Select<ProjectModelDto>().ToList();

            // modelList is a plain property that raises no change notification, so DataContext is
            // set only after the list is filled; bindings then read the loaded list.
            DataContext = this;
            // No saved selection for the current ProjectId yields null and skips the preselection.
            var selectedIds = GlobalSettings.ProjectLoadModel.ContainsKey(GlobalSettings.ProjectId)? GlobalSettings.ProjectLoadModel[GlobalSettings.ProjectId]:null;
            // Only the first saved id is used: a saved list [7, 12] preselects model 7, if that
            // model passed the query.
            if (modelList != null && modelList.Count > 0&& selectedIds!=null&&selectedIds.Count>0)
            {
                var selectedModel = modelList.FirstOrDefault(p => p.Id == selectedIds[0]);
                if (selectedModel != null)
                {
                    // Setting SelectedItem raises ModelComboBox_SelectionChanged, which calls
                    // GetList, so the grid fills without any user action.
                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ModelComboBox.SelectedItem = selectedModel;
                    }),
                        System.Windows.Threading.DispatcherPriority.Background); // 在UI渲染完成后触发选择事件
                }
            }

        }

        
        /// <summary>
        /// Holds the most recent result of GetList and is reset to an empty list when the `.db`
        /// file is missing; PerformSearch always filters copies of it.
        /// </summary>
        List<ModelScheduleDto> scheduleItems = new List<ModelScheduleDto>();
        /// <summary>
        /// Builds the database path from the model; for example, OriginalName "Tower.rvt" with
        /// ProjectId 5 gives ModelOutputPath\5\Tower\Tower.db.
        /// </summary>
        public void  GetList()
        {
            var name = Path.GetFileNameWithoutExtension(model.OriginalName); 
            var dbPath = (Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(),name,$"{name}.db"));
            
            // ItemsSource is set to null first because WPF rejects Items.Clear while ItemsSource
            // is in use.
            ScheduleDataGrid.ItemsSource = null;
            ScheduleDataGrid.Items.Clear();
            // With no database the grid stays empty, and a later search has nothing to show.
            if (!File.Exists(dbPath))
            {
                scheduleItems = new List<ModelScheduleDto>();
                return;
            }

            ModelRepository modelRepository = new ModelRepository(dbPath);
             scheduleItems = modelRepository.GetSchedule();
            ScheduleDataGrid.ItemsSource = scheduleItems;
        }
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Removes the view registered under "objectModelSchedule", then sets the toolbar's
            // schedule button back to its off look: Tag "false" and a transparent background.
            _mainWindow.RemoveView("objectModelSchedule", this);
            var toolBar = _mainWindow.GetMainToolBar();
            if (toolBar != null)
            {
                toolBar.BtnSchedule.Tag = "false";
                toolBar.BtnSchedule.Background = new SolidColorBrush(Colors.Transparent);
                toolBar.InvalidateVisual();
            }
        }
        private void ScheduleDataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Row headers count from one, so the row at index 0 is labelled "1".
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
        }

        private void ModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            // If the selection is cleared, SelectedItem is null, so `model` and the grid keep
            // their previous values.
            if (comboBox.SelectedItem is ProjectModelDto item)
            {
                model = item;
                GetList();
            }
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            // With no selected row, toast Tip22 is shown and nothing is copied.
            if (!(ScheduleDataGrid.SelectedItem is ModelScheduleDto item))
            {
                string notFound = Application.Current.TryFindResource("Language.Tip22").ToString();
                _mainWindow.ShowToast(notFound, 5000);
                return;
            }
            var name = Path.GetFileNameWithoutExtension(model.OriginalName);
            // For example, fileName "walls.csv" resolves to
            // ModelOutputPath\5\Tower\schedule\walls.csv.
            var sourceFilePath = (Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(), name,"schedule", $"{item.fileName}"));

            if (String.IsNullOrEmpty(sourceFilePath))
            {
                string notFound = Application.Current.TryFindResource("Language.Tip22").ToString();
                _mainWindow.ShowToast(notFound, 5000);
                return;
            }
            else
            {
                // The entry's name becomes the file name suggested in the save dialog.
                SelectDownloadPathAndCopyFile(sourceFilePath, item.name);
            }
        }
        private void SelectDownloadPathAndCopyFile(string sourceFilePath, string fileName)
        {
            try
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                    DefaultExt = ".csv",
                    FileName = $"{fileName}"
                };

                // If the dialog is cancelled, nothing is copied and no toast is shown.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Passing true overwrites an existing file at the chosen target.
                    File.Copy(sourceFilePath, saveFileDialog.FileName, true);

                    string succeeded = Application.Current.TryFindResource("Language.Tip23").ToString();
                    _mainWindow.ShowToast(succeeded, 5000);
                }
            }
            catch (Exception)
            {
                // Any exception raised in the try block, such as a missing source file or a denied
                // target, ends here and shows toast Tip24.
                string failed = Application.Current.TryFindResource("Language.Tip24").ToString();
                _mainWindow.ShowToast(failed, 5000);
            }
        }

        private void RoundedTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The grid is filtered again on every text change.
            PerformSearch(RoundedTextBox.Text);
        }

        /// <summary>
        /// Every call deep-clones scheduleItems, so the grid always gets a new list. Matching is a
        /// case-insensitive substring test on `name`, so "wall" matches "Wall Schedule". Entries
        /// whose name is null or empty never match a non-empty search.
        /// </summary>
        private void PerformSearch(string searchText)
        {
            // 获取所有数据
            if (scheduleItems != null)
            {var items = Tools.DeepClone(scheduleItems);
                // 如果搜索文本为空，直接显示所有数据
                if (string.IsNullOrWhiteSpace(searchText))
                {
                    ScheduleDataGrid.ItemsSource = items;
                    return;
                }

                var filteredItems = items.Where(item =>
                {
                    // 使用反射检查是否存在 name 属性
                    var nameProperty = item.GetType().GetProperty("name");

                    // 如果不存在 name 属性，则返回 false
                    if (nameProperty == null)
                        return false;

                    // 获取 name 属性值
                    var nameValue = nameProperty.GetValue(item)?.ToString();

                    // 检查是否包含搜索文本
                    return !string.IsNullOrEmpty(nameValue) &&
                           nameValue.Contains(searchText, StringComparison.OrdinalIgnoreCase);
                }).ToList();

                    // 更新数据源
                   ScheduleDataGrid.ItemsSource = filteredItems;
                
            }
        }

      

        /// <summary>
        /// Uses the same selection check and the same CSV path as Download_Click, but opens the
        /// file in a viewer window instead of copying it.
        /// </summary>
        private async void  Show_Click(object sender, RoutedEventArgs e)
        {
            if (!(ScheduleDataGrid.SelectedItem is ModelScheduleDto item))
            {
                string notFound = Application.Current.TryFindResource("Language.Tip22").ToString();
                _mainWindow.ShowToast(notFound, 5000);
                return;
            }
            var name = Path.GetFileNameWithoutExtension(model.OriginalName);
            var sourceFilePath = (Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(), name, "schedule", $"{item.fileName}"));
            // ScheduleView reads the CSV in its constructor, so a missing file gives an empty
            // window and an error toast. It is modeless and owned by the main window, so it stays
            // above it and has no taskbar entry of its own.
            ScheduleView scheduleView = new ScheduleView(sourceFilePath);
            scheduleView.Owner = _mainWindow;
            scheduleView.ShowInTaskbar = false;
            scheduleView.Show();
        }
    }
}
