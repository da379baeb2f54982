/*
 * Lets the user pick properties of one model from a two-level tree and writes their values to an
 * .xlsx workbook, with one row per element. On load, the project's models are queried and the
 * chosen model is stored. A background task then reads that model's grouped properties from its
 * per-model .db file into the tree and into externalIds. Checkbox clicks keep three things in
 * step: leaf check states, group check states, and the right-hand SelectedList, whose items are
 * copies matched to tree nodes by property set and property name. Export asks for a save path,
 * then on a worker thread queries values for the listed properties and stored element ids and
 * writes the sheet, sending every UI change back through the dispatcher.
 */
using Dm;
using ModularEngineer.Data;
using ModularEngineer.Data.Models;
using ModularEngineer.Data.SqlSugar;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Path = System.IO.Path;
using Window = System.Windows.Window;

namespace ModularEngineer.Views.Popups
{
    /// <summary>
    /// 部分数据导出
    /// </summary>
    public partial class PartExport : Window
    {
        /// <summary>
        /// Host for toast messages and owner of the completion dialog shown after a successful
        /// export.
        /// </summary>
        MainWindow _mainWindow;
        /// <summary>
        /// Chosen model, set in LoadModelData; GetList and ProcessData read its OriginalName and
        /// ProjectId to locate the .db file and pass its Id to the repository queries.
        /// </summary>
        private ProjectModelDto model;
        private int dataType;

        /// <summary>
        /// Target workbook path, assigned by ProcessData just before writing; ExportDataToExcel
        /// writes to it and NavigationTextBlock_MouseLeftButtonUp reveals it in Explorer.
        /// </summary>
        private string filePath;

        public List<ProjectModelDto> modelList { get; set; }

        /// <summary>
        /// Element ids returned with the grouped properties in GetList; ProcessData hands them back
        /// to GetPropertyList, so exports stay limited to the elements the tree was built from.
        /// Empty until GetList succeeds.
        /// </summary>
        private List<String> externalIds = new List<string>();

        public PartExport(MainWindow mainWindow, string modelId, string childId, int type)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            dataType = type;
            // Loading starts when the window is shown, not in the constructor; the async lambda
            // lets the constructor return at once.
            Loaded += async (sender, e) => await LoadModelData(modelId, childId, type);
        }

        /// <summary>
        /// 窗口加载时，将汇出窗口设置窗口居中显示
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 自动计算窗口位置
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;

            // 对话框尺寸
            this.Width = 900;
            this.Height = 600;

            // 计算居中位置
            this.Left = (screenWidth - this.Width) / 2;
            this.Top = (screenHeight - this.Height) / 2;
        }

        private async Task LoadModelData(string modelId, string childId, int type)
        {
            var modelDb = new SqlSugarRepository<ProjectModel>();
            // modelList is filled before DataContext is set, so bindings evaluate against the
            // complete list; List raises no change events to refresh them later.
            modelList = modelDb.AsQueryable().Where(x => x.ProjectId == GlobalSettings.ProjectId).Select<ProjectModelDto>().ToList();

            DataContext = this;

            // The tree is only loaded for a positive type and a project with at least one model;
            // otherwise GetList is never started.
            if (modelList.Count > 0 && type > 0)
            {
                model = modelList.FirstOrDefault(p => p.Id.ToString() == modelId);
                // The tree query runs on a thread-pool thread and is not awaited, so LoadModelData
                // returns while the database work continues; GetList therefore touches controls
                // only through the dispatcher.
                _ = Task.Run(async () =>
                {
                    await GetList(childId, type);
                });
            }
        }

        /// <summary>
        /// 树节点数据处理并赋值
        /// </summary>
        public async Task GetList(string childId, int type)
        {
            List<PropertyTreeDto> treeDataSource;

            string modelBimName = Path.GetFileNameWithoutExtension(model.OriginalName);
            // Each model has its own database beside its output, e.g. OriginalName "tower.bim"
            // resolves to ModelOutputPath/<ProjectId>/tower/tower.db.
            string dbFilePath = Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(),
                modelBimName, $"{modelBimName}.db");

            // 如果存在db文件
            if (File.Exists(dbFilePath))
            {
                // GetGroupProperty returns both the property list and the element ids for childId
                // and type; a null result falls through to the no-data branch below.
                var groupPropertyResult = new ModelRepository(dbFilePath).GetGroupProperty(childId, type, model.Id);
                if (groupPropertyResult != null)
                {
                    List<GroupPropertyDto> data = groupPropertyResult.propertys;
                    externalIds = groupPropertyResult.externalIds;
                    treeDataSource = GetPropertyTreeData(data);

                    // 在UI线程上更新控件
                    Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        // Runs via BeginInvoke because GetList executes off the UI thread; the
                        // call is queued, and the worker does not wait for it.
                        PropertyTreeView.ItemsSource = treeDataSource;
                        DataLoadingPanel.Visibility = Visibility.Collapsed;

                        await Task.Delay(1);
                    }));
                    // Returning here keeps the no-data toast below from also appearing after a
                    // successful load.
                    return;
                }
            }
            // No model database yet, or no group result: the overlay comes down and the user is told.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                DataLoadingPanel.Visibility = Visibility.Collapsed;
                // Reached when the .db file is missing or the group query returns null; the
                // overlay is hidden so the window does not stay in its loading state.
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.NoData").ToString(), 5000);
            }));
        }

        /// <summary>
        /// 树节点数据转换
        /// </summary>
        /// <param name="groupProperties"></param>
        /// <returns></returns>
        public List<PropertyTreeDto> GetPropertyTreeData(List<GroupPropertyDto> groupProperties)
        {
            // Builds one group node per propertySetName with its properties as leaves, e.g. rows
            // (Dims, Width), (Dims, Height), (Info, Name) become Dims{Width, Height} and
            // Info{Name}.
            var groupedResult = groupProperties.GroupBy(p => p.propertySetName).ToList();
            var treeData = new List<PropertyTreeDto>();

            foreach (var classGroup in groupedResult)
            {
                // Group nodes leave propertyname null; PropertyCheckBox_Click relies on that to
                // tell a group from a leaf.
                var classNode = new PropertyTreeDto
                {
                    DisplayName = classGroup.Key,
                    propertySetName = classGroup.Key,
                    IsSelected = false,  // 默认选中状态
                    IsChecked = false,
                    Children = new List<PropertyTreeDto>()
                };

                foreach (var groupPropertyDto in classGroup)
                {
                    // Leaves get an empty, non-null Children list, so a leaf never enters the
                    // click handler's group branches, which require Count > 0.
                    var groupPropertyNode = new PropertyTreeDto
                    {
                        DisplayName = groupPropertyDto.propertyname,
                        propertySetName = groupPropertyDto.propertySetName,
                        propertyname = groupPropertyDto.propertyname,
                        IsSelected = false,  // 默认选中状态
                        IsChecked = false,
                        Children = new List<PropertyTreeDto>()
                    };

                    classNode.Children.Add(groupPropertyNode);
                }

                treeData.Add(classNode);
            }

            return treeData;
        }

        /// <summary>
        /// 鼠标点击节点使对应复选框选中
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                // Toggling instead of setting lets a second click on the same row clear the
                // selection.
                item.IsSelected = !item.IsSelected;
                e.Handled = true;  // 阻止事件继续冒泡
            }
        }

        /// <summary>
        /// 属性复选框的先中事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PropertyCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkbox)
            {
                if (checkbox.DataContext is PropertyTreeDto node)
                {
                    // A null (indeterminate) checkbox state is treated as unchecked.
                    bool isChecked = checkbox.IsChecked ?? false;
                    node.IsChecked = isChecked;
                    // 当组和class选中后对应的属性中的值全部选中或取消复选框
                    if (isChecked && node.Children != null && node.Children.Count > 0)
                    {
                        // Checking a group checks all its leaves and adds each to the right-hand
                        // list, e.g. checking Dims adds "Dims -- Width" and "Dims -- Height"
                        // unless already listed.
                        SetChildrenChecked(node.Children, isChecked);

                        loadList(node.Children, isChecked);
                    }
                    // 当组和class不选中后对应的属性中的值全部选中或取消复选框
                    if (!isChecked && node.propertyname == null && node.Children.Count > 0)
                    {
                        // propertyname == null marks a group node; an unchecked leaf skips this
                        // branch and reaches only the leaf branch below.
                        UnChildrenChecked(node.Children, isChecked);

                        loadList(node.Children, isChecked);
                    }
                    // 当属性中的值的复选框选中或取消后调用更改父节点方法
                    if (node.propertyname != null)
                    {
                        // For a leaf, the parent's state is recomputed first, then only this node
                        // is added to or removed from the right-hand list.
                        UpdateParentCheckState(node);
                        List<PropertyTreeDto> listdata = new List<PropertyTreeDto>();
                        listdata.Add(node);
                        loadList(listdata, isChecked);
                    }
                }
            }
        }

        /// <summary>
        /// 加载右侧列表
        /// </summary>
        /// <param name="children"></param>
        /// <param name="isChecked"></param>
        private void loadList(List<PropertyTreeDto> children, bool isChecked)
        {
            // A new list is built on every call and assigned to ItemsSource; because List raises
            // no change events, mutating the bound list in place would not refresh the view.
            List<PropertyTreeDto> items = new List<PropertyTreeDto>();
            var existingItems = SelectedList.ItemsSource as List<PropertyTreeDto>
                   ?? new List<PropertyTreeDto>();

            //从树节点的子节点中选中真实属性即选中父节点向右侧列表添加
            if (isChecked)
            {
                items.AddRange(existingItems);
                foreach (var item in children)
                {
                    // Entries are unique by set and name, e.g. existing [Dims/Width] plus children
                    // [Dims/Width, Dims/Height] adds only Dims/Height.
                    if (!items.Any(x => x.propertySetName == item.propertySetName && x.propertyname == item.propertyname))
                    {
                        // The list holds copies rather than tree nodes, so removals and
                        // UncheckTreeItem match back by set and name; the " -- " display text is
                        // not used as the export key.
                        items.Add(new PropertyTreeDto()
                        {
                            DisplayName = item.propertySetName + " -- " + item.propertyname,
                            propertyname = item.propertyname,
                            propertySetName = item.propertySetName,
                        });
                    }
                }
            }
            else
            {
                items.AddRange(existingItems);
                foreach (var item in children)
                {
                    // 精准移除匹配的配置项
                    var itemToRemove = items.FirstOrDefault(x =>
                        x.propertySetName == item.propertySetName &&
                        x.propertyname == item.propertyname);
                    // Only the first match is removed; adds are deduplicated, so at most one entry
                    // per set and name exists.
                    if (itemToRemove != null)
                    {
                        items.Remove(itemToRemove);
                    }
                }
            }

            SelectedList.ItemsSource = items;
        }

        /// <summary>
        /// 树节点中真实属性被选中时被删除时调用
        /// </summary>
        /// <param name="children"></param>
        /// <param name="isChecked"></param>
        private void SetChildrenChecked(List<PropertyTreeDto> children, bool isChecked)
        {
            // Sets only the direct children, which in this tree are the leaves of a group.
            foreach (var child in children)
            {
                child.IsChecked = isChecked;
            }
        }
        private void UnChildrenChecked(List<PropertyTreeDto> children, bool isChecked)
        {
            foreach (var child in children)
            {
                child.IsChecked = isChecked;
            }
        }

        /// <summary>
        /// 通过真实属性被选中时设置父节点选中状态
        /// </summary>
        /// <param name="node"></param>
        private void UpdateParentCheckState(PropertyTreeDto node)
        {
            // The tree is read back from ItemsSource, so this does nothing before GetList has
            // populated it.
            var nodes = PropertyTreeView.ItemsSource as List<PropertyTreeDto>;
            if (nodes != null)
            {
                var parent = FindParentNode(nodes, node);
                if (parent != null)
                {
                    // A group is checked only when every leaf is checked, e.g. 3 leaves with 2
                    // checked leaves the group unchecked, and all 3 checked marks it checked.
                    int checkedCount = parent.Children.Count(child => child.IsChecked);
                    if (checkedCount == 0)
                    {
                        parent.IsChecked = false;
                    }
                    else if (checkedCount == parent.Children.Count)
                    {
                        parent.IsChecked = true;
                    }
                    else
                    {
                        parent.IsChecked = false;
                    }
                }
            }
        }
        private PropertyTreeDto FindParentNode(List<PropertyTreeDto> nodes, PropertyTreeDto targetNode)
        {
            foreach (var node in nodes)
            {
                // Depth-first search returning the first node whose Children contains the target;
                // Contains compares with PropertyTreeDto's Equals.
                if (node.Children.Contains(targetNode))
                {
                    return node;
                }
                // Recursion stops at leaves, whose Children lists are empty.
                var parent = FindParentNode(node.Children, targetNode);
                if (parent != null)
                {
                    return parent;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects checked leaves of each group; group nodes are never included, even when
        /// checked.
        /// </summary>
        private List<PropertyTreeDto> GetSelectedItems()
        {
            var selectedItems = new List<PropertyTreeDto>();
            var nodes = PropertyTreeView.ItemsSource as List<PropertyTreeDto>;
            if (nodes != null)
            {
                foreach (var classNode in nodes)
                {
                    if (classNode.Children != null)
                    {
                        foreach (var node in classNode.Children)
                        {
                            if (node.IsChecked)
                            {
                                selectedItems.Add(node);
                            }
                        }
                    }
                }
            }
            return selectedItems;
        }

        /// <summary>
        /// 取消按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 删除右侧列表点击触发
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the list copy made in loadList, not the tree node
            // itself.
            var item = (sender as Button)?.DataContext as PropertyTreeDto;
            if (item != null)
            {
                var items = SelectedList.ItemsSource as List<PropertyTreeDto>;
                if (items != null)
                {
                    items.Remove(item);
                    // The same list instance was mutated, so assigning it again without clearing
                    // first would not be treated as a new source.
                    SelectedList.ItemsSource = null; // 先设置null重置绑定
                    SelectedList.ItemsSource = items;

                    // 同步树节点状态
                    UncheckTreeItem(item);
                }
            }
        }

        private void UncheckTreeItem(PropertyTreeDto itemToRemove)
        {
            var nodes = PropertyTreeView.ItemsSource as List<PropertyTreeDto>;
            if (nodes != null)
            {
                foreach (var parent in nodes)
                {
                    // Because list items are copies, the tree node is found by set and name; the
                    // search stops at the first group holding a match.
                    var treeNode = parent.Children?.FirstOrDefault(c =>
                        c.propertySetName == itemToRemove.propertySetName &&
                        c.propertyname == itemToRemove.propertyname);

                    if (treeNode != null)
                    {
                        treeNode.IsChecked = false;
                        // Recomputes the group state so a fully checked group becomes unchecked
                        // once one of its leaves is removed.
                        UpdateParentCheckState(treeNode);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 导出到Excel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            // Export follows the right-hand list, not the tree's check states; its order becomes
            // the column order of the sheet.
            var selectedItems = SelectedList.ItemsSource as List<PropertyTreeDto> ?? new List<PropertyTreeDto>();
            if (selectedItems.Count == 0)
            {
                string tip26 = Application.Current.TryFindResource("Language.Tip26").ToString();
                _mainWindow.ShowToast(tip26, 5000);
                return;
            }

            var saveDialog = new Microsoft.Win32.SaveFileDialog()
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "ExportData.xlsx"
            };

            if (saveDialog.ShowDialog() == true)
            {
                LoadingPanel.Visibility = Visibility.Visible;
                ButtonPanel.Visibility = Visibility.Collapsed;
                // The short delay and an empty Render-priority dispatch let the loading overlay
                // paint before the export work starts.
                await Task.Delay(10);

                // 等待UI更新完成
                await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

                try
                {
                    // ProcessData runs on a worker thread so the UI stays responsive; the finally
                    // block restores the panels even if it throws.
                    await Task.Run(() =>
                    {
                        ProcessData(selectedItems, saveDialog.FileName);
                    });
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LoadingPanel.Visibility = Visibility.Collapsed;
                        ButtonPanel.Visibility = Visibility.Visible;
                    });
                }
            }
        }

        private void ProcessData(List<PropertyTreeDto> selectedItems, string fileName)
        {
            //获取model.bim下数据库中数据
            string modelBimName = Path.GetFileNameWithoutExtension(model.OriginalName);
            string dbFilePath = Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(),
                modelBimName, $"{modelBimName}.db");

            if (File.Exists(dbFilePath))
            {
                // Value rows are regrouped by externalId into "set--name"/value pairs; this key
                // format must match the headers built in ExportDataToExcel, or cells stay empty.
                var data = new ModelRepository(dbFilePath).GetPropertyList(selectedItems, model.Id, externalIds);
                // 处理数据库数据
                Dictionary<string, List<KeyValuePair<string, string>>> propertyList =
                    new Dictionary<string, List<KeyValuePair<string, string>>>();
                foreach (var item in data)
                {
                    if (!propertyList.ContainsKey(item.externalId))
                    {
                        propertyList[item.externalId] = new List<KeyValuePair<string, string>>();
                    }
                    propertyList[item.externalId]
                        .Add(new KeyValuePair<string, string>(item.propertySetName + "--" + item.propertyname, item.value));
                }
                // Stored before writing so ExportDataToExcel and the Explorer link both use the
                // path chosen in the save dialog.
                filePath = fileName;
                try
                {
                    // Only an IOException whose message mentions another process, or an access
                    // denial, becomes a toast; other exceptions pass up through the awaited task
                    // to Export_Click.
                    ExportDataToExcel(propertyList, selectedItems);
                }
                catch (IOException ex) when (ex.Message.Contains("being used by another process"))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        string tip79 = Application.Current.TryFindResource("Language.Tip79").ToString();
                        _mainWindow.ShowToast(tip79, 5000);
                        return;
                    });
                    // Returning skips the success dialog after a failed write.
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        string tip80 = Application.Current.TryFindResource("Language.Tip80").ToString();
                        _mainWindow.ShowToast(tip80, 5000);
                        return;
                    });
                    return;
                }

                // 完成后开启提示框
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadingPanel.Visibility = Visibility.Collapsed;
                    ButtonPanel.Visibility = Visibility.Visible;
                    // Dispatcher.Invoke blocks the worker until this modal dialog closes, so
                    // Export_Click's finally block runs only after the user dismisses it.
                    var dialog = new PartExportDialog(filePath);
                    dialog.Owner = _mainWindow;
                    dialog.ShowDialog();
                });
            }
        }

        private void NavigationTextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string path = filePath;
            if (File.Exists(path))
            {
                // The /select switch opens Explorer with the file highlighted; File.Exists is
                // false for a null path, so nothing opens before the first export.
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
        }

        public void ExportDataToExcel(
        Dictionary<string, List<KeyValuePair<string, string>>> data, List<PropertyTreeDto> selectedItems)
        {
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("sheet1");

            // 表头
            IRow headerRow = sheet.CreateRow(0);

            headerRow.CreateCell(0).SetCellValue("externalId");

            // Column 0 holds externalId and column i+1 the i-th selected property, e.g. two
            // selections give headers externalId, Dims--Width, Dims--Height.
            for (int i = 0; i < selectedItems.Count; i++)
            {
                headerRow.CreateCell(i + 1).SetCellValue(
                    selectedItems[i].propertySetName + "--" + selectedItems[i].propertyname);
            }

            // 数据行
            int rowIndex = 1;
            // One row per element in the dictionary's enumeration order; elements with no returned
            // values do not appear.
            foreach (var outerItem in data)
            {
                IRow dataRow = sheet.CreateRow(rowIndex++);
                dataRow.CreateCell(0).SetCellValue(outerItem.Key);
                var innerDict = new Dictionary<string, string>();
                foreach (var kv in outerItem.Value)
                {
                    // Repeated values for the same property on one element are joined, e.g. "10"
                    // then "20" becomes "10;20".
                    if (!innerDict.ContainsKey(kv.Key))
                    {
                        innerDict[kv.Key] = kv.Value;
                    }
                    else
                    {
                        innerDict[kv.Key] = innerDict[kv.Key] + ";" + kv.Value;
                    }
                }

                // 根据列头匹配对应键值
                for (int colIndex = 0; colIndex < selectedItems.Count; colIndex++)
                {
                    string headerKey = selectedItems[colIndex].propertySetName + "--" +
                                       selectedItems[colIndex].propertyname;
                    // A property with no value for this element produces an empty cell, so every
                    // row has the same column count.
                    string cellValue = innerDict.ContainsKey(headerKey) ? innerDict[headerKey] : "";
                    dataRow.CreateCell(colIndex + 1).SetCellValue(cellValue);
                }
            }

            // 调整列宽
            for (int i = 0; i < selectedItems.Count + 1; i++)
            {
                // Count + 1 covers the externalId column plus one column per selected property.
                sheet.AutoSizeColumn(i);
            }

            // FileMode.Create overwrites an existing file; if the file is held open elsewhere, the
            // resulting IOException is handled in ProcessData.
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fs, false);
            }
            // Closing the workbook happens after the stream is disposed, once the data is already
            // written.
            workbook.Close();
        }
    }
}
