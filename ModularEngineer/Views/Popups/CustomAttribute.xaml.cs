/*
 * Lets the user attach a custom property (group, name and value) to one model component, or to
 * every component under a model-tree node, and saves it through a SqlSugar repository. Each of the
 * three text boxes has a popup of suggestions. They come from the distinct group, name and value
 * triples already stored, plus a few localized built-in groups. Property suggestions are narrowed
 * to the typed group, and value suggestions to the typed group and name. Suggestions load when the
 * window loads, and again after a kept-open submit or a language change. Submitting updates by
 * model, component, group and name: it inserts a new row or overwrites the value of the existing
 * one.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.Common;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.ComponentModel;
using ModularEngineer.Data.Models;

namespace ModularEngineer.Views.Popups
{
    public partial class CustomAttribute : Window
    {
        /// <summary>
        /// Used for the toasts after a save or a failed load, and for nothing else here.
        /// </summary>
        MainWindow _mainWindow;
        readonly SqlSugarRepository<ModelCustomProperty> Repository = new SqlSugarRepository<ModelCustomProperty>();
        /// <summary>
        /// Together with _externalId, this identifies the component that a single-mode save writes
        /// to. In batch mode _externalId and _dbPath stay null, and externalIds takes the place of
        /// _externalId.
        /// </summary>
        int _modelId;
        string _externalId;
        string _dbPath;
        // 用于存储类型选项的集合
        public ObservableCollection<string> typeItems { get; set; } = new ObservableCollection<string>();

        // 用于存储属性选项的集合
        public ObservableCollection<string> propertyItems { get; set; } = new ObservableCollection<string>();

        // 用于存储值选项的集合
        public ObservableCollection<string> valueItems { get; set; } = new ObservableCollection<string>();

        // 用于存储经过筛选后的类型选项的可变集合
        private ObservableCollection<string> filteredTypeItems = new ObservableCollection<string>();

        // 用于存储经过筛选后的属性选项的可变集合
        private ObservableCollection<string> filteredPropertyItems = new ObservableCollection<string>();

        // 用于存储经过筛选后的值选项的可变集合
        private ObservableCollection<string> filteredValueItems = new ObservableCollection<string>();

        /// <summary>
        /// Set while code writes a text box itself. The TextChanged, GotFocus and LostFocus
        /// handlers then return at once, so a chosen suggestion does not refilter and reopen its
        /// own popup.
        /// </summary>
        private bool _isUpdatingText = false;

        public CustomAttribute(MainWindow mainWindow, int modelId, string externalId, string dbPath)
        {
            InitializeComponent();

            _mainWindow = mainWindow;
            _modelId = modelId;
            _externalId = externalId;
            _dbPath = dbPath;

            DataContext = this;
            // Suggestion lists are loaded after the window is shown, not in the constructor. Until
            // initData finishes, allList is empty and the property and value boxes suggest nothing.
            Loaded += async (sender, e) => await initData();
            // Closing removes the language handler that initData adds, so this hookup is needed in
            // every constructor.
            Closing += Window_Closing;
        }
        public CustomAttribute(MainWindow mainWindow, int modelId, string externalId, string dbPath,string groupName)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _modelId = modelId;
            _externalId = externalId;
            _dbPath = dbPath;
            // Prefills the group box, so a new property starts in that group. The property
            // suggestions then narrow to it.
            TxtType.Text = groupName;
            DataContext = this;
            Loaded += async (sender, e) => await initData();
            Closing += Window_Closing;
        }
        /// <summary>
        /// Set only by the tree-node constructor. Submit_Click uses it to pick ProcessBatchAdd over
        /// ProcessSingleAdd.
        /// </summary>
        private bool isBatch = false;
        public CustomAttribute(MainWindow mainWindow, int modelId, string treeId, int TreeType)
        {
            InitializeComponent();

            _mainWindow = mainWindow;
            _modelId = modelId;
            isBatch = true;
            DataContext = this;
            // The component list needs the suggestion data first. LoadModelData therefore awaits
            // initData before it resolves the tree node.
            Loaded += async (sender, e) => await LoadModelData(treeId, TreeType);
            Closing += Window_Closing;
        }
        private async Task LoadModelData(string childId, int type)
        {
            await initData();
            // Loads every model of the current project, so the model matching _modelId can be
            // found and its database located.
            var models = new SqlSugarRepository<ProjectModel>().AsQueryable().Where(x => x.ProjectId == GlobalSettings.ProjectId).Select<ProjectModelDto>().ToList();
            DataContext = this;
            // A type of 0 or less, or a project with no models, leaves externalIds null.
            // ProcessBatchAdd then throws, and Submit_Click reports the error.
            if (models.Count > 0 && type > 0)
            {
                ProjectModelDto model = models.FirstOrDefault(p => p.Id == _modelId);
                await GetList(childId, type, model);
            }
        }
        /// <summary>
        /// Ids of all components under the chosen tree node, filled by GetList. It stays null until
        /// GetList finds the model's database file.
        /// </summary>
        private List<string> externalIds;
        public async Task GetList(string childId, int type, ProjectModelDto model)
        {
            // 处理模型节点点击，获取构件信息列表
            string projectFileName = Path.GetFileNameWithoutExtension(model.OriginalName);
            // The model database sits under the output folder in a per-project, per-file folder.
            // For example, ProjectId 7 and OriginalName "Tower.rvt" give
            // ModelOutputPath/7/Tower/Tower.db.
            string dbPath = Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(), projectFileName, projectFileName + ".db");
            // If the database file is absent, externalIds keeps its previous value, which is null
            // on first load.
            if (File.Exists(dbPath))
            {
                ModelRepository modelRepository = new ModelRepository(dbPath);
                // 获取选中节点和子节点下的全部构件
                externalIds = modelRepository.GetExternalIds(childId, type, model.Id);

            }
        }
        /// <summary>
        /// Rebuilds the three suggestion sources from every distinct (group, name, value) row in
        /// the table. It runs on load, after each kept-open submit and on each language change. A
        /// failure is reported and leaves the previous lists in place.
        /// </summary>
        private async Task initData()
        {
            try
            {
                // Grouping on all three columns makes each stored (group, name, value) triple
                // appear once, however many components share it.
                var allList = await Repository.AsQueryable()
                    .GroupBy(p => new { p.propertySetName, p.propertyname, p.value })
                    .Select<CustomPropertyValueDto>()
                    .ToListAsync();

                // The field points at the same list object, so the built-in placeholders added
                // below become part of allList too.
                this.allList = allList;
                // A built-in group is added only when no stored row already uses that name. Its
                // placeholder has an empty name and value. If the stored rows contain "Inspection
                // Record", no extra entry is added for it.
                foreach (var item in initBasicData())
                {
                    //下拉框显示项
                    if (!allList.Any(p => p.propertySetName == item.propertySetName))
                    {
                        allList.Add(item);
                    }
                }
                // The group list takes one entry per distinct group name, stored and built-in
                // together.
                typeItems = new ObservableCollection<string>(allList.GroupBy(p => p.propertySetName).Select(p => p.Key));
                // The property and value handlers rebuild these two lists from allList each time,
                // filtered by the current group (and name). So these unfiltered versions last only
                // until the next such event.
                propertyItems = new ObservableCollection<string>(allList.GroupBy(p => p.propertyname).Select(p => p.Key));
                valueItems = new ObservableCollection<string>(allList.GroupBy(p => p.value).Select(p => p.Key));

                ValidateSubmitButton();

                // 注册语言切换事件
                if (LocalizationService.Instance != null)
                {
                    // initData runs many times. Removing the handler before adding it keeps
                    // exactly one subscription, so one language change does not reload more than
                    // once.
                    LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
                    LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
                }
            }
            catch (Exception ex)
            {
                GlobalSettings.Logger.Exception(ex, "CustomAttribute suggestion load failed");
                // Any failure in the query or the list building lands here. The earlier suggestion
                // lists stay as they were.
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.Tip81").ToString(), 5000);
            }
        }
        /// <summary>
        /// Builds four placeholder rows whose group names come from the current language's
        /// resources. Reloading after a language change therefore renames the built-in groups.
        /// </summary>
        private List<CustomPropertyValueDto> initBasicData()
        {
            List<CustomPropertyValueDto> builtInGroups = new List<CustomPropertyValueDto>();
            var installSet = System.Windows.Application.Current.TryFindResource("Language.InstallationRecord").ToString();
            var ExamSet = System.Windows.Application.Current.TryFindResource("Language.InspectionRecord").ToString();
            var HistorySet = System.Windows.Application.Current.TryFindResource("Language.MaintenanceHistory").ToString();
            var MaterialSet = System.Windows.Application.Current.TryFindResource("Language.MaterialAgingCoefficient").ToString();

            builtInGroups.Add(new CustomPropertyValueDto { propertySetName = installSet, propertyname = "", value = "" });
            builtInGroups.Add(new CustomPropertyValueDto { propertySetName = ExamSet, propertyname = "", value = "" });
            builtInGroups.Add(new CustomPropertyValueDto { propertySetName = HistorySet, propertyname = "", value = "" });
            builtInGroups.Add(new CustomPropertyValueDto { propertySetName = MaterialSet, propertyname = "", value = "" });

            return builtInGroups;
        }
        #region 类型下拉框
        /// <summary>
        /// Filters the group suggestions by the typed text. Empty text shows every group.
        /// </summary>
        private void TxtType_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingText) return;

            var textBox = sender as TextBox;
            string filterText = textBox.Text;

            filteredTypeItems.Clear();

            if (string.IsNullOrEmpty(filterText))
            {
                foreach (var item in typeItems)
                {
                    filteredTypeItems.Add(item);
                }
            }
            else
            {
                foreach (var item in typeItems)
                {
                    // string.Contains is an ordinal, case-sensitive substring test. "Record"
                    // matches "Inspection Record" but "record" does not.
                    if (item.Contains(filterText))
                    {
                        filteredTypeItems.Add(item);
                    }
                }
            }

            TypeListBox.ItemsSource = filteredTypeItems;
            // The popup closes when nothing matches, so typing a new group name that matches
            // nothing hides the list.
            TypePopup.IsOpen = filteredTypeItems.Count > 0;
            ValidateSubmitButton();
        }

        private void TxtType_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingText) return;

            filteredTypeItems.Clear();
            foreach (var item in typeItems)
            {
                filteredTypeItems.Add(item);
            }
            TypeListBox.ItemsSource = filteredTypeItems;

            // The popup is opened later, at Render priority, so that it opens after the focus
            // event has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TypePopup.IsOpen = filteredTypeItems.Count > 0;
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        private void TxtType_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingText) return;

            // The 100 ms delay lets a click on a popup item land before the popup can close. The
            // popup closes only if the mouse is not over it by then.
            Task.Delay(100).ContinueWith(_ =>
            {
                // The continuation of Task.Delay runs on a thread-pool thread. The popup must be
                // touched on the UI thread, hence Dispatcher.Invoke.
                Dispatcher.Invoke(() =>
                {
                    if (!TypePopup.IsMouseOver && TypePopup.IsOpen)
                    {
                        TypePopup.IsOpen = false;
                    }
                });
            });
        }

        /// <summary>
        /// Shows every group regardless of the typed text. It opens the popup even when the list is
        /// empty.
        /// </summary>
        private void DropdownTypeButton_Click(object sender, RoutedEventArgs e)
        {
            filteredTypeItems.Clear();
            foreach (var item in typeItems)
            {
                filteredTypeItems.Add(item);
            }
            TypeListBox.ItemsSource = filteredTypeItems;
            TypePopup.IsOpen = true;
            TxtType.Focus();
        }

        private void TypeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox.SelectedItem != null)
            {
                // Setting Text fires TextChanged right away, and Focus may fire GotFocus. The flag
                // makes both return early, so the popup just closed stays closed.
                _isUpdatingText = true;
                TxtType.Text = listBox.SelectedItem.ToString();
                TxtType.CaretIndex = TxtType.Text.Length;
                TypePopup.IsOpen = false;
                TxtType.Focus();
                _isUpdatingText = false;
            }
            ValidateSubmitButton();
        }
        #endregion

        #region 属性下拉框
        private void TxtProperty_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingText) return;

            var textBox = sender as TextBox;
            string filterText = textBox.Text;

            // Only rows whose group equals the group box text exactly count. For a built-in group
            // with no stored rows, the only match is its placeholder, so the list holds a single
            // empty string.
            propertyItems = new ObservableCollection<string>(allList.Where(p => p.propertySetName == TxtType.Text).GroupBy(p => p.propertyname, p => p.propertyname).Select(p => p.Key));
            filteredPropertyItems.Clear();

            if (string.IsNullOrEmpty(filterText))
            {
                foreach (var item in propertyItems)
                {
                    filteredPropertyItems.Add(item);
                }
            }
            else
            {
                foreach (var item in propertyItems)
                {
                    if (item.Contains(filterText))
                    {
                        filteredPropertyItems.Add(item);
                    }
                }
            }

            PropertyListBox.ItemsSource = filteredPropertyItems;
            PropertyPopup.IsOpen = filteredPropertyItems.Count > 0;
            ValidateSubmitButton();
        }

        private void TxtProperty_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingText) return;

            filteredPropertyItems.Clear();
            // Recomputed on each focus, so a group changed since the last time is reflected.
            propertyItems = new ObservableCollection<string>(allList.Where(p => p.propertySetName == TxtType.Text).GroupBy(p => p.propertyname, p => p.propertyname).Select(p => p.Key));

            foreach (var item in propertyItems)
            {
                filteredPropertyItems.Add(item);
            }
            PropertyListBox.ItemsSource = filteredPropertyItems;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                PropertyPopup.IsOpen = filteredPropertyItems.Count > 0;
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        private void TxtProperty_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingText) return;

            Task.Delay(100).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (!PropertyPopup.IsMouseOver && PropertyPopup.IsOpen)
                    {
                        PropertyPopup.IsOpen = false;
                    }
                });
            });
        }

        private void DropdownPropertyButton_Click(object sender, RoutedEventArgs e)
        {
            filteredPropertyItems.Clear();
            propertyItems = new ObservableCollection<string>(allList.Where(p => p.propertySetName == TxtType.Text).GroupBy(p => p.propertyname, p => p.propertyname).Select(p => p.Key));
            foreach (var item in propertyItems)
            {
                filteredPropertyItems.Add(item);
            }
            PropertyListBox.ItemsSource = filteredPropertyItems;
            PropertyPopup.IsOpen = true;
            TxtProperty.Focus();
        }

        private void PropertyListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox.SelectedItem != null)
            {
                _isUpdatingText = true;
                TxtProperty.Text = listBox.SelectedItem.ToString();
                TxtProperty.CaretIndex = TxtProperty.Text.Length;
                PropertyPopup.IsOpen = false;
                TxtProperty.Focus();
                _isUpdatingText = false;
            }
            ValidateSubmitButton();
        }
        #endregion

        #region 值下拉框
        private void TxtValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingText) return;

            var textBox = sender as TextBox;
            string filterText = textBox.Text;
            filteredValueItems.Clear();
            // Values are narrowed by both the exact group and the exact name. A value stored under
            // another name in the same group is not suggested.
            valueItems = new ObservableCollection<string>(allList.Where(p => p.propertySetName == TxtType.Text && p.propertyname == TxtProperty.Text).GroupBy(p => p.value, p => p.value).Select(p => p.Key));
            if (string.IsNullOrEmpty(filterText))
            {
                foreach (var item in valueItems)
                {
                    filteredValueItems.Add(item);
                }
            }
            else
            {
                foreach (var item in valueItems)
                {
                    if (item.Contains(filterText))
                    {
                        filteredValueItems.Add(item);
                    }
                }
            }

            ValueListBox.ItemsSource = filteredValueItems;
            ValuePopup.IsOpen = filteredValueItems.Count > 0;
            ValidateSubmitButton();
        }

        private void TxtValue_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingText) return;

            filteredValueItems.Clear();
            valueItems = new ObservableCollection<string>(allList.Where(p => p.propertySetName == TxtType.Text && p.propertyname == TxtProperty.Text).GroupBy(p => p.value, p => p.value).Select(p => p.Key));

            foreach (var item in valueItems)
            {
                filteredValueItems.Add(item);
            }
            ValueListBox.ItemsSource = filteredValueItems;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                ValuePopup.IsOpen = filteredValueItems.Count > 0;
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        private void TxtValue_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingText) return;

            Task.Delay(100).ContinueWith(_ =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (!ValuePopup.IsMouseOver && ValuePopup.IsOpen)
                    {
                        ValuePopup.IsOpen = false;
                    }
                });
            });
        }

        /// <summary>
        /// Like the group dropdown, it shows the full list for the current group and name, ignoring
        /// the typed value.
        /// </summary>
        private void DropdownValueButton_Click(object sender, RoutedEventArgs e)
        {
            filteredValueItems.Clear();
            valueItems = new ObservableCollection<string>(allList.Where(p => p.propertySetName == TxtType.Text && p.propertyname == TxtProperty.Text).GroupBy(p => p.value, p => p.value).Select(p => p.Key));
            foreach (var item in valueItems)
            {
                filteredValueItems.Add(item);
            }
            ValueListBox.ItemsSource = filteredValueItems;
            ValuePopup.IsOpen = true;
            TxtValue.Focus();
        }

        private void ValueListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox.SelectedItem != null)
            {
                _isUpdatingText = true;
                TxtValue.Text = listBox.SelectedItem.ToString();
                TxtValue.CaretIndex = TxtValue.Text.Length;
                ValuePopup.IsOpen = false;
                TxtValue.Focus();
                _isUpdatingText = false;
            }
            ValidateSubmitButton();
        }
        #endregion

        /// <summary>
        /// 校验类型、属性、值是否都已填写，同步提交按钮状态
        /// </summary>
        private void ValidateSubmitButton()
        {
            // IsNullOrEmpty lets whitespace through, so a single space in each box enables the
            // button.
            bool isValid = !string.IsNullOrEmpty(TxtType.Text)
                && !string.IsNullOrEmpty(TxtProperty.Text)
                && !string.IsNullOrEmpty(TxtValue.Text);
            SubmitButton.IsEnabled = isValid;
        }

        /// <summary>
        /// Raised only after a single-component save. It carries the model, the component and the
        /// database path.
        /// </summary>
        public event EventHandler<DataSubmittedEventArgs> DataSubmitted;
        /// <summary>
        /// Saves, shows a five-second toast, then closes or stays open depending on AddCheckBox.
        /// Any exception is reported, and the window stays open.
        /// </summary>
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (isBatch)
                {
                    await ProcessBatchAdd();
                }
                else {
                    await ProcessSingleAdd();
                }
                string tip = Application.Current.TryFindResource("Language.Tip58").ToString();
                _mainWindow.ShowToast(tip, 5000);
                // When kept open, the group text stays and the property and value are cleared for
                // the next entry in the same group. The flag keeps the clearing from reopening
                // popups. initData then reloads the suggestions so the values just saved appear,
                // and leaves the button disabled until both boxes are filled again.
                if (AddCheckBox.IsChecked == true)
                {
                    _isUpdatingText = true;
                    TxtProperty.Text = "";
                    TxtValue.Text = "";
                    _isUpdatingText = false;
                    await initData();
                }
                else
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                GlobalSettings.Logger.Exception(ex, "CustomAttribute save failed");
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.Tip81").ToString(), 5000);
            }
        }


        private async Task ProcessSingleAdd()
        {

            // The match key is model, component, group and name; the value is not part of it.
            // Saving the same group and name again overwrites the value instead of adding a row. A
            // null result means no such row exists yet.
            var customProperty = await Repository.AsQueryable().FirstAsync(x => x.ModelId == _modelId && x.externalId == _externalId && x.propertySetName == TxtType.Text && x.propertyname == TxtProperty.Text);
            var result = customProperty;
            if (result == null)
            {
                result = new ModelCustomProperty
                {
                    ModelId = _modelId,
                    externalId = _externalId,
                    propertyTypeName = "properties",
                    propertySetName = TxtType.Text,
                    propertyname = TxtProperty.Text,
                    value = TxtValue.Text
                };
                await Repository.InsertAsync(result);
            }
            else
            {
                // Only the value column of the one matched row changes. Its other columns are left
                // as they were.
                await Repository.Context.Updateable<ModelCustomProperty>()
               .SetColumns(it => it.value == TxtValue.Text)
               .Where(it => it.id == result.id).ExecuteCommandAsync();
            }
            DataSubmitted?.Invoke(this, new DataSubmittedEventArgs
            {
                ModelId = _modelId,
                ExternalId = _externalId,
                dbPath = _dbPath
            });
        }

        private async Task ProcessBatchAdd()
        {
            // Loads, in one query, every stored property of this model on the listed components.
            // Each component is then matched in memory, with no query per component.
            var customProperties = await Repository.AsQueryable().Where(x => x.ModelId == _modelId && externalIds.Contains(x.externalId)).ToListAsync();
            List<ModelCustomProperty> addList = new List<ModelCustomProperty>();
            List<int> updateList = new List<int>();
            foreach (var externalId in externalIds)
            {
                // 查询是否已添加属性
                var customProperty = customProperties.Where(x => x.externalId == externalId && x.propertySetName == TxtType.Text && x.propertyname == TxtProperty.Text).FirstOrDefault();
                var result = customProperty;
                if (result == null)
                {
                    result = new ModelCustomProperty
                    {
                        ModelId = _modelId,
                        externalId = externalId,
                        propertyTypeName = "properties",
                        propertySetName = TxtType.Text,
                        propertyname = TxtProperty.Text,
                        value = TxtValue.Text
                    };
                    // addList is not checked for the same id, so a component id listed twice with
                    // no stored row gets two new rows.
                    addList.Add(result);
                }
                else
                {
                    updateList.Add(result.id);
                }
            }
            if (addList.Count > 0) await Repository.InsertRangeAsync(addList);
            // All matched rows get the new value in one update keyed by their ids. Batch mode
            // raises no DataSubmitted event.
            if (updateList.Count > 0) await Repository.Context.Updateable<ModelCustomProperty>()
              .SetColumns(it => it.value == TxtValue.Text)
              .Where(it => updateList.Contains(it.id)).ExecuteCommandAsync();

        }

        private async void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises Window_Closing, which removes the language handler.
            this.Close();
        }
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Runs initData on this window's UI thread at Send priority, whatever thread raised
            // the event. The call returns once initData reaches its first await, and the reload
            // finishes later.
            Dispatcher.Invoke(async () => await initData(), System.Windows.Threading.DispatcherPriority.Send);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // 取消订阅语言切换事件
            if (LocalizationService.Instance != null)
            {
                // Without this, the long-lived localization service would keep referring to the
                // closed window and keep reloading its data on language changes.
                LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            }
        }

        /// <summary>
        ///     事件数据提交后返回
        /// </summary>
        public class DataSubmittedEventArgs : EventArgs
        {
            /// <summary>
            /// The model whose component was saved, copied from _modelId.
            /// </summary>
            public int ModelId { get; set; }
            public string ExternalId { get; set; }
            /// <summary>
            /// The model database path given to the single-component constructor.
            /// </summary>
            public string dbPath { get; set; }
        }
        /// <summary>
        /// Distinct stored (group, name, value) rows plus built-in group placeholders. It is empty
        /// until initData first completes, so until then no property or value suggestions appear.
        /// </summary>
        private List<CustomPropertyValueDto> allList = new List<CustomPropertyValueDto>();
    }
}
