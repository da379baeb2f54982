/*
 * Lets the user build a custom classification tree for one project model and saves it to the
 * database. Choosing a model loads its property sets from that model's own .db file into the first
 * list. Checking a set adds its properties, as "set -- property" items, to the second list.
 * Checking a property appends it as the new deepest level under the single root, so the tree is a
 * chain of at most five property levels. On OK the chain is flattened in order, and
 * CreateCustomizeTree reads the model's property rows and groups elements level by level by value
 * into CustomTreeEntity rows. Shared state is the selected model, the loaded property rows and the
 * ItemsSource collections of the three lists.
 */
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using ModularEngineer.Common;
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.Models;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.ViewModel;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;

namespace ModularEngineer.Views.Popups
{
    public partial class CustomTree : Window
    {
        /// <summary>
        /// Owner window, used for toasts and to refresh its object tree after saving.
        /// </summary>
        private MainWindow _mainWindow;
        /// <summary>
        /// Models offered in ModelComboBox, bound through DataContext = this.
        /// </summary>
        public List<ProjectModelDto> modelList { get; set; }
        /// <summary>
        /// Currently selected model, set on each selection change and read by InitOptions to detect
        /// stale loads and by the save.
        /// </summary>
        ProjectModelDto model;
        /// <summary>
        /// Writes the generated tree rows; InsertReturnIdentityAsync supplies each new Id, which
        /// the children need as their ParentId.
        /// </summary>
        private readonly SqlSugarRepository<CustomTreeEntity> Repository = new SqlSugarRepository<CustomTreeEntity>();

        List<string> propertySetNames = new List<string>();
        /// <summary>
        /// Raw property rows (set, property, data type) of the selected model, filled by
        /// InitOptions and read by InitOptions2 when a set is checked.
        /// </summary>
        List<PropertySetNameDto> PropertySetNameList = new List<PropertySetNameDto>();

        /// <summary>
        /// Win32 calls used to gray out and re-enable the title bar's Close command while a save
        /// runs.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// Win32 menu flags: MF_BYCOMMAND identifies the item by command id, SC_CLOSE is the system
        /// Close command, and MF_GRAYED / MF_ENABLED set its state.
        /// </summary>
        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;
        private const uint MF_ENABLED = 0x00000000;
        private const uint SC_CLOSE = 0xF060;

        public CustomTree(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            // Both handlers run in subscription order on Loaded, and the model query inside
            // LoadModelData runs synchronously on the UI thread before its first await.
            Loaded += async (sender, e) =>
            {
                await LoadModelData();
            };
            Loaded += async (sender, e) =>
            {
                await LoadTreeData();
            };
        }

        /// <summary>
        /// Loads the project's selectable models and preselects the model whose id is first in
        /// GlobalSettings.ProjectLoadModel for this project, if that model is in the list; any
        /// further remembered ids are ignored.
        /// </summary>
        private async Task LoadModelData()
        {
            SqlSugarRepository<ProjectModel> repository = new SqlSugarRepository<ProjectModel>();

            // Lists only models of the current project with Status 100, LightweightType 1 or 2,
            // and a ModelType other than "gis" in any letter case.
            modelList = repository.AsQueryable().Where(x => x.ProjectId == GlobalSettings.ProjectId
            && x.Status == 100
            &&
            (x.LightweightType == 1 ||
             x.LightweightType == 2) &&
             x.ModelType.ToLower() != "gis"
            ).Select<ProjectModelDto>().ToList();

            // 放在DataContext中进行数据绑定
            this.DataContext = this;

            // 先选中模型
            List<int> selectedIds = GlobalSettings.ProjectLoadModel.ContainsKey(GlobalSettings.ProjectId) ? GlobalSettings.ProjectLoadModel[GlobalSettings.ProjectId] : null;
            if (modelList != null && modelList.Count > 0 && selectedIds != null && selectedIds.Count > 0)
            {
                ProjectModelDto selectedModel = modelList.FirstOrDefault(p => p.Id == selectedIds[0]);
                if (selectedModel != null)
                {
                    // Queued at Background priority so the ComboBox has processed the ItemsSource
                    // binding created by the DataContext assignment first; setting the selection
                    // raises ModelComboBox_SelectionChanged, which starts the property load.
                    await Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ModelComboBox.SelectedItem = selectedModel;
                    }, DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Shows a single root node named from the localized resource, and property levels are
        /// later appended beneath it.
        /// </summary>
        private async Task LoadTreeData()
        {
            string rootName = Application.Current.TryFindResource("Language.CustomTreeName").ToString();
            var data = new CustomTreeModel()
            {
                Name = rootName,
                Level = 0
            };
            var root = new ObservableCollection<CustomTreeModel>();
            root.Add(data);
            LeftTree.ItemsSource = root;

            // LanguageChanged
            if (LocalizationService.Instance != null)
            {
                // Removing before adding keeps a single subscription if this runs more than once;
                // Window_Closing removes it again.
                LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
                LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread started by ModelComboBox_SelectionChanged, so every UI
        /// change goes through the dispatcher. It copies this.model into a local first so the
        /// result can be matched against the selection when the load finishes. If the model's .db
        /// file does not exist, nothing is loaded and the first list stays empty.
        /// </summary>
        private async Task InitOptions()
        {
            var model = this.model;
            // The model database lives at ModelOutputPath/ProjectId/name/name.db, where name is
            // the original file name without its extension; CreateCustomizeTree builds the same
            // path.
            string modelName = System.IO.Path.GetFileNameWithoutExtension(model.OriginalName);
            var dbPath = System.IO.Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(), modelName, modelName + ".db");
            if (System.IO.File.Exists(dbPath))
            {
                Application.Current.Dispatcher.BeginInvoke(async () =>
                {
                    DataLoadingPanel.Visibility = Visibility.Visible;

                    await Task.Delay(1);
                });

                ModelRepository modelRepository = new ModelRepository(dbPath);
                var propertySetNameList = modelRepository.GetPropertySetNameList(model.Id);
                // Distinct property set names, one checkbox each in the first list; for example,
                // rows (SetA, Width), (SetA, Height) and (SetB, Mark) give two entries.
                var list = propertySetNameList.GroupBy(p => p.propertySetName).Select(x => x.Key).ToList();

                var nodeList = new ObservableCollection<CustomClassifyModel>();
                foreach (var item in list)
                {
                    nodeList.Add(new CustomClassifyModel
                    {
                        Content = item,
                        IsChecked = false,
                    });
                }

                Application.Current.Dispatcher.BeginInvoke(async () =>
                {
                    DataLoadingPanel.Visibility = Visibility.Collapsed;
                    // A later model switch has started its own load, so this older result is dropped.
                    if (this.model != model) return;
                    // The raw rows are published together with the list they belong to, so
                    // InitOptions2 reads rows that match the shown sets.
                    PropertySetNameList = propertySetNameList;
                    RightMultiSelectList.ItemsSource = nodeList;
                    await Task.Delay(1);
                });
            }
        }

        /// <summary>
        /// Adds (isAdd) or removes the properties of one property set in the second list. Items are
        /// keyed by their Content "set -- property". A new collection is built from a copy of the
        /// current one and then assigned as ItemsSource.
        /// </summary>
        private void InitOptions2(string setName, bool isAdd)
        {
            var nodeList = RightMultiSelectList2.ItemsSource as ObservableCollection<CustomClassifyModel> ?? new ObservableCollection<CustomClassifyModel>();
            var modifiedNodeList = new ObservableCollection<CustomClassifyModel>(nodeList); // 创建副本

            var list = PropertySetNameList.Where(x => x.propertySetName == setName).ToList();

            var nodeList2 = new ObservableCollection<CustomClassifyModel>();

            foreach (var item in list)
            {
                var content = item.propertySetName + " -- " + item.propertyname;
                if (isAdd)
                {
                    // Several rows may share one Content, such as the same property with different
                    // data types. Only the first is added, and its DataType is the one
                    // InsertTreeAsync later matches on.
                    if (!modifiedNodeList.Any(x => x.Content == content))
                    {
                        modifiedNodeList.Add(new CustomClassifyModel
                        {
                            Content = item.propertySetName + " -- " + item.propertyname,
                            Name = item.propertyname,
                            PName = item.propertySetName,
                            DataType = item.DataType,
                            IsChecked = false,
                        });
                    }
                }
                else
                {
                    // Rows differing only in data type share one Content, so a later row may find
                    // it already removed.
                    var vm = modifiedNodeList.FirstOrDefault(x => x.Content == content);
                    if (vm == null) continue;
                    if (vm.IsChecked)
                    {
                        // Checked properties are also in the tree, so they are collected here and
                        // removed from it after the list is replaced.
                        nodeList2.Add(vm);
                    }
                    modifiedNodeList.Remove(vm);
                }
            }

            RightMultiSelectList2.ItemsSource = modifiedNodeList;

            // Tree removal runs after the new list is assigned, so UpdateCheckBoxState only finds
            // and unchecks deeper levels that are still listed, not the items just dropped.
            if (nodeList2.Count > 0)
            {
                foreach (var item in nodeList2)
                {
                    RemoveItemFromTreeView(item);
                }
            }

        }

        /// <summary>
        /// Switching models resets everything: the first list is emptied and its property sets
        /// reloaded in the background, the second list is emptied, and every level under the root
        /// is removed.
        /// </summary>
        private void ModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = (sender as ComboBox).SelectedItem as ProjectModelDto;
            if (item != null)
            {
                model = item;
                // Dispatcher.Invoke runs the clear synchronously, because this handler is already
                // on the UI thread.
                base.Dispatcher.Invoke(() =>
                {
                    var nodeList = RightMultiSelectList.ItemsSource as ObservableCollection<CustomClassifyModel>;
                    if (nodeList != null)
                    {
                        nodeList.Clear();
                    }
                });
                // Not awaited: InitOptions finishes later and drops its result if model has
                // changed again in the meantime.
                Task.Run(() =>
                {
                    InitOptions();
                });

                var nodeList2 = RightMultiSelectList2.ItemsSource as ObservableCollection<CustomClassifyModel>;
                if (nodeList2 != null)
                {
                    nodeList2.Clear();
                }
                var nodeList3 = LeftTree.ItemsSource as ObservableCollection<CustomTreeModel>;
                if (nodeList3 != null && nodeList3.Count > 0)
                {
                    nodeList3[0].Children.Clear();
                }
            }
        }
        /// <summary>
        /// The icon sits in a Grid whose DataContext is the tree node. On the root it switches the
        /// name into edit mode; on any other node it removes that level and every level below it,
        /// unchecking them in the second list.
        /// </summary>
        private void EditIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var icon = sender as Image;
            if (icon == null) return;
            var grid = icon.Parent as Grid;
            if (grid == null) return;
            var treeNode = grid.DataContext as CustomTreeModel;
            if (treeNode == null) return;

            if (treeNode.Level == 0)
            {
                treeNode.IsEditingName = true;
            }
            else
            {
                // The node's list item is found by the same "set -- property" Content used when it
                // was added.
                var vm = (RightMultiSelectList2.ItemsSource as ObservableCollection<CustomClassifyModel>).FirstOrDefault(x => x.Content == treeNode.PName + " -- " + treeNode.Name);
                RemoveItemFromTreeView(vm);
            }
        }

        /// <summary>
        /// Validates the tree, then saves it on a background task while the window is disabled and
        /// its Close command is grayed. On success the owner's object tree is refreshed and the
        /// window closes. On failure the error is logged, Close is re-enabled and a toast is shown.
        /// The finally block restores the buttons on every path, including the validation returns.
        /// </summary>
        private async void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.IsEnabled = false;
                var trees = LeftTree.ItemsSource as ObservableCollection<CustomTreeModel>;
                // Three checks, in order: the root needs a name, that name must differ from the
                // localized default so the user has to rename it, and at least one property level
                // must exist.
                if (trees.FirstOrDefault().Name.IsNullOrEmpty())
                {
                    var tipmsg = Application.Current.TryFindResource("Language.Tip78").ToString();
                    _mainWindow.ShowToast(tipmsg, 5000);
                    return;
                }
                var rootName = Application.Current.TryFindResource("Language.CustomTreeName").ToString();

                if (trees.FirstOrDefault().Name.Trim() == rootName)
                {
                    var tipmsg = Application.Current.TryFindResource("Language.Tip30").ToString();
                    _mainWindow.ShowToast(tipmsg, 5000);
                    return;
                }
                if (trees.FirstOrDefault().Children.Count == 0)
                {
                    var tipmsg = Application.Current.TryFindResource("Language.Tip77").ToString();
                    _mainWindow.ShowToast(tipmsg, 5000);
                    return;
                }

                IntPtr windowHandle = new WindowInteropHelper(this).Handle;
                IntPtr systemMenu = GetSystemMenu(windowHandle, false);
                // Grays the title-bar Close so the window is not closed during the database write;
                // the catch block re-enables it.
                EnableMenuItem(systemMenu, SC_CLOSE, MF_GRAYED);

                LoadingPanel.Visibility = Visibility.Visible;
                ButtonPanel.Visibility = Visibility.Collapsed;
                // Yields once so the dispatcher can render the loading panel before the work
                // starts.
                await Task.Delay(1);

                // Flattens the tree in pre-order. Because each level has one child, index 0 is the
                // root and index i is level i, which InsertTreeAsync relies on.
                var propertyNames = GetTreeName(trees);
                // Task.Run unwraps the returned Task, so the await waits for the full insert and
                // rethrows its exceptions into the catch.
                await Task.Run(() =>
                {
                    return CreateCustomizeTree(model, propertyNames);
                });

                var tipmsg2 = Application.Current.TryFindResource("Language.Tip31").ToString();
                _mainWindow.ShowToast(tipmsg2, 5000);
                // The object tree view is refreshed only if it has been created and registered
                // under "objectTree".
                if (_mainWindow._viewToControl.ContainsKey("objectTree"))
                {
                    (_mainWindow._viewToControl["objectTree"] as ProfessionalStructure).InitCustomTree();
                }
                this.Close();
            }
            catch (Exception ex)
            {
                GlobalSettings.Logger.Exception(ex, "CustomTree save failed");
                EnableMenuItem(GetSystemMenu(new WindowInteropHelper(this).Handle, false), SC_CLOSE, MF_BYCOMMAND | MF_ENABLED);
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.Tip81").ToString(), 5000);
            }
            finally
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                ButtonPanel.Visibility = Visibility.Visible;
                this.IsEnabled = true;
            }
        }

        /// <summary>
        /// Copies the name, set name and data type of each node in pre-order: a node, then each
        /// child's subtree. For a root R with the chain Width → Height it returns [R, Width,
        /// Height].
        /// </summary>
        private List<CustomTreeModel> GetTreeName(ObservableCollection<CustomTreeModel> list)
        {
            var nodes = new List<CustomTreeModel>();
            foreach (var item in list)
            {
                nodes.Add(new CustomTreeModel()
                {
                    Name = item.Name,
                    PName = item.PName,
                    DataType = item.DataType
                });
                if (item.Children != null && item.Children.Count > 0)
                {
                    nodes.AddRange(GetTreeName(item.Children));
                }
            }
            return nodes;
        }

        /// <summary>
        /// Builds and stores the whole tree for one model. The root row takes the user's name and,
        /// as ExtCount, the number of distinct externalIds among the model's property rows. Its
        /// database Id is assigned before InsertTreeAsync builds level 1 below it.
        /// </summary>
        public async Task CreateCustomizeTree(ProjectModelDto model, List<CustomTreeModel> propertyNames)
        {
            string modelName = Path.GetFileNameWithoutExtension(model.OriginalName);
            ModelRepository modelRepository = new ModelRepository(System.IO.Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(), modelName, modelName + ".db"));
            var allProperties = modelRepository.GetOtherModelProperty(model.Id);

            var root = new CustomTreeEntity();
            root.ParentId = 0;
            root.Level = 0;
            root.ProjectModelId = model.Id;
            root.ProjectId = model.ProjectId;
            // propertyNames has at least two entries here, because the save requires one property
            // level under the root.
            root.Name = propertyNames[0]?.Name;
            root.ExtCount = allProperties.GroupBy(x => x.externalId).Count();
            root.Type = 1;
            root.Id = await this.Repository.InsertReturnIdentityAsync(root);
            // A null ids list means no element filter at the first level.
            await InsertTreeAsync(root, null, propertyNames, allProperties, model.ProjectId);
        }

        /// <summary>
        /// Inserts one level below parent using property propertyNames[parent.Level + 1], limited
        /// to the elements in ids, where null or empty means all. Rows with the same property name,
        /// data type and set name are grouped by value, and each value becomes a child, recursing
        /// on its elements while deeper levels remain. Elements in scope that lack the property go
        /// under one Type 2 "Untitled" child. Example: scope {A,B,C}, where A and B have Floor = 1
        /// and C has no Floor, gives child "1" with ExtCount 2 and "Untitled" with ExtCount 1 and
        /// one CustomTreePart for C.
        /// </summary>
        private async Task InsertTreeAsync(CustomTreeEntity parent, List<string> ids, List<CustomTreeModel> propertyNames, List<ModelPropertyListDto> allProperties, int projectId)
        {
            var level = parent.Level + 1;
            var entity = propertyNames[level];
            var propName = entity.Name;
            // PropCount counts matching rows, so an element listed twice with the same value
            // counts twice.
            List<PropDto> valueList = allProperties.WhereIF(ids != null && ids.Count > 0, x => ids.Contains(x.externalId))
                .Where(x => x.propertyname == propName && x.DataType == entity.DataType && x.propertySetName == entity.PName)
                .GroupBy(x => x.value)
                .Select(s => new PropDto
                {
                    PropValue = s.Key,
                    PropCount = s.Count()
                }).ToList();
            // If no element in scope has this property, nothing is inserted at this level, not
            // even an Untitled node, and deeper levels are skipped for this branch.
            if (valueList.Count > 0)
            {
                foreach (var v in valueList)
                {
                    var child = new CustomTreeEntity();
                    child.ParentId = parent.Id;
                    child.Level = level;
                    child.ProjectModelId = parent.ProjectModelId;
                    // A blank value is shown under the property name instead, while PropertyValue
                    // keeps the raw value.
                    child.Name = !string.IsNullOrWhiteSpace(v.PropValue) ? v.PropValue : propName ?? "";
                    child.ExtCount = v.PropCount;
                    child.PropertyName = propName;
                    child.ProjectId = projectId;
                    child.PropertyValue = v.PropValue;
                    child.Type = 1;
                    child.Id = await Repository.InsertReturnIdentityAsync(child);
                    // Recursion stops at the last chosen property, so leaf value nodes hold only
                    // their count.
                    if (level + 1 < propertyNames.Count)
                    {
                        // The distinct externalIds having this value become the scope of the next
                        // level. Each group has at least one row, so this list is never empty and
                        // never falls back to all elements.
                        var valueIds = allProperties.WhereIF(ids != null && ids.Count > 0, x => ids.Contains(x.externalId)).Where(x => x.propertyname == propName && x.DataType == entity.DataType && x.propertySetName == entity.PName && x.value == v.PropValue).GroupBy(x => x.externalId).Select(s => s.Key).ToList();
                        await InsertTreeAsync(child, valueIds, propertyNames, allProperties, projectId);
                    }
                }
                var existIds = allProperties.WhereIF(ids != null && ids.Count > 0, x => ids.Contains(x.externalId)).Where(x => x.propertyname == propName
                && x.DataType == entity.DataType && x.propertySetName == entity.PName)
                .GroupBy(x => x.externalId).Select(s => s.Key).ToArray();
                // Elements in the current scope with no matching row for this property; they are
                // not split further.
                var otherIds = allProperties.WhereIF(ids != null && ids.Count > 0, x => ids.Contains(x.externalId)).Where(x => !existIds.Contains(x.externalId)).GroupBy(x => x.externalId).Select(s => s.Key).ToArray();

                if (otherIds.Length > 0)
                {
                    var child = new CustomTreeEntity();
                    child.ParentId = parent.Id;
                    child.Level = level;
                    child.ProjectModelId = parent.ProjectModelId;
                    child.Name = "Untitled";
                    child.ExtCount = otherIds.Length;
                    child.PropertyName = "";
                    child.ProjectId = projectId;
                    child.PropertyValue = "";
                    child.Type = 2;
                    child.Id = await Repository.InsertReturnIdentityAsync(child);
                    // Only Untitled nodes get CustomTreePart rows linking them to their elements'
                    // externalIds.
                    var parts = new List<CustomTreePart>();
                    foreach (var id in otherIds)
                    {
                        parts.Add(new CustomTreePart
                        {
                            CustomTreeId = child.Id,
                            ExternalId = id
                        });
                    }
                    SqlSugarRepository<CustomTreePart> partRepository = new SqlSugarRepository<CustomTreePart>();
                    await partRepository.InsertRangeAsync(parts);
                }
            }
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Checking a set in the first list adds its properties to the second list. Unchecking
        /// removes them and drops any of them already placed in the tree.
        /// </summary>
        private void CheckBox_Click1(object sender, RoutedEventArgs e)
        {
            var check = (sender as CheckBox);
            if (check != null)
            {
                var item = check.DataContext as CustomClassifyModel;
                if (item != null)
                {
                    if (item.IsChecked)
                    {
                        propertySetNames.Add(item.Content);
                    }
                    else
                    {
                        propertySetNames.Remove(item.Content);
                    }
                    InitOptions2(item.Content, item.IsChecked);
                }
            }
        }
        /// <summary>
        /// Checking a property appends it as the next tree level. Unchecking removes its level and
        /// every level below it.
        /// </summary>
        private void CheckBox_Click2(object sender, RoutedEventArgs e)
        {
            var check = (sender as CheckBox);
            if (check != null)
            {
                var item = check.DataContext as CustomClassifyModel;
                if (item != null)
                {
                    if (item.IsChecked)
                    {
                        AddItemToTreeView(item);
                    }
                    else
                    {
                        RemoveItemFromTreeView(item);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the property under the deepest node, which GetLastLevelNode finds by following
        /// last children, so the levels form a single chain. A new level number of 6 or more is
        /// refused and the checkbox is unchecked again: with the root at 0 and levels 1–5 present,
        /// the next level would be 6. The node keeps the list item in Data so removal can match it.
        /// </summary>
        private void AddItemToTreeView(CustomClassifyModel dataItem)
        {
            var treeView = LeftTree.ItemsSource as ObservableCollection<CustomTreeModel>;
            if (treeView != null && treeView.Count > 0)
            {
                var rootNode = treeView[0];
                var lastLevelNode = GetLastLevelNode(rootNode);
                if ((lastLevelNode?.Level ?? -1) + 1 >= 6)
                {
                    var tipmsg2 = Application.Current.TryFindResource("Language.Tip29").ToString();
                    _mainWindow.ShowToast(tipmsg2, 5000);
                    dataItem.IsChecked = false;
                    return;
                }
                var pnode = lastLevelNode ?? rootNode;
                if (pnode.Children.Count >= 6)
                {
                    var tipmsg2 = Application.Current.TryFindResource("Language.Tip28").ToString();
                    _mainWindow.ShowToast(tipmsg2, 5000);
                    dataItem.IsChecked = false;
                    return;
                }
                var newNode = new CustomTreeModel
                {
                    Name = dataItem.Name,
                    PName = dataItem.PName,
                    DataType = dataItem.DataType,
                    Data = dataItem,
                    Level = (lastLevelNode?.Level ?? -1) + 1,
                    Parent = pnode
                };
                // 直接将新节点添加到最后一级节点的 Children 中
                pnode.Children.Add(newNode);

                // 展开父节点
                ExpandParentNodes(newNode);
            }
        }

        // 展开父节点
        private void ExpandParentNodes(CustomTreeModel node)
        {
            // Expands the new node and each ancestor up to the root, following Parent.
            var siblingNode = node;
            while (siblingNode != null)
            {
                // 调用通用方法展开节点
                ExpandNodeInUI(siblingNode);
                siblingNode = siblingNode.Parent as CustomTreeModel;
            }
        }

        // 通用方法展开节点
        private void ExpandNodeInUI(CustomTreeModel node)
        {
            // Queued at Background priority so the TreeViewItem containers for newly added nodes
            // have been generated before the lookup.
            this.Dispatcher.BeginInvoke(() =>
            {
                var treeViewItem = GetTreeViewItem(LeftTree, node);
                if (treeViewItem != null)
                {
                    treeViewItem.IsExpanded = true;
                }
            }, DispatcherPriority.Background);
        }

        // 通过容器和节点对象获取 TreeViewItem
        private TreeViewItem GetTreeViewItem(ItemsControl container, object item)
        {
            // Depth-first search through realized containers only. ContainerFromIndex returns null
            // for items whose container is not generated, such as those under a collapsed node, so
            // such items are not found.
            if (container != null)
            {
                if (container.DataContext == item)
                    return container as TreeViewItem;

                for (int i = 0; i < container.Items.Count; i++)
                {
                    var child = container.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                    if (child != null)
                    {
                        if (child.DataContext == item)
                            return child;
                        var found = GetTreeViewItem(child, item);
                        if (found != null)
                            return found;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Follows the last child at each level until it reaches a node without children. It
        /// returns the root itself when the tree has no levels, and null only for a null input.
        /// </summary>
        private CustomTreeModel GetLastLevelNode(CustomTreeModel rootNode)
        {
            if (rootNode == null || rootNode.Children.Count == 0)
            {
                return rootNode;
            }
            var lastChild = rootNode.Children.LastOrDefault();
            return GetLastLevelNode(lastChild);
        }

        private bool CanAddNodeToTree(CustomTreeModel parentNode, CustomTreeModel newNode)
        {
            return newNode.Level < 5;
        }

        private void AddNodeToAppropriateLevel(CustomTreeModel rootNode, CustomTreeModel newNode)
        {
            rootNode.Children.Add(newNode);
        }

        /// <summary>
        /// Removes the node whose Data is this list item, together with its whole subtree,
        /// unchecking the list items of those nodes.
        /// </summary>
        private void RemoveItemFromTreeView(CustomClassifyModel dataItem)
        {
            var treeView = LeftTree.ItemsSource as ObservableCollection<CustomTreeModel>;
            if (treeView != null)
            {
                RemoveItemFromTreeViewRecursive(treeView, dataItem);
            }
        }

        private bool RemoveItemFromTreeViewRecursive(ObservableCollection<CustomTreeModel> nodes, CustomClassifyModel dataItem)
        {
            // Stops at the first match. A removed node takes its descendants with it, which is why
            // UpdateCheckBoxState runs before RemoveAt.
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                var node = nodes[i];
                if (node.Data == dataItem)
                {
                    var list = RightMultiSelectList2.ItemsSource as ObservableCollection<CustomClassifyModel>;
                    UpdateCheckBoxState(node, list);
                    nodes.RemoveAt(i);
                    return true;
                }
                else if (RemoveItemFromTreeViewRecursive(node.Children, dataItem))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unchecks the second-list item of the node and, recursively, of each descendant, matched
        /// by "set -- property" Content.
        /// </summary>
        private void UpdateCheckBoxState(CustomTreeModel node, ObservableCollection<CustomClassifyModel> list)
        {
            var vm = list.FirstOrDefault(x => x.Content == node.PName + " -- " + node.Name);
            if (vm != null)
            {
                vm.IsChecked = false;
            }
            if (node.Children != null && node.Children.Count > 0)
            {
                foreach (var item in node.Children)
                {
                    UpdateCheckBoxState(item, list);
                }
            }
        }

        /// <summary>
        /// Unsubscribes so the shared localization service no longer holds this window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // LanguageChanged
            if (LocalizationService.Instance != null)
            {
                LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            }
        }

        /// <summary>
        /// Replaces the root with a new node named in the new language that keeps the same Children
        /// collection, then restores its expanded state. Any name the user typed for the root is
        /// replaced by the localized default.
        /// </summary>
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            var treeView = LeftTree.ItemsSource as ObservableCollection<CustomTreeModel>;
            if (treeView != null && treeView.Count > 0)
            {
                var rootName = Application.Current.TryFindResource("Language.CustomTreeName").ToString();

                // 获取根节点
                var rootNode = treeView[0];
                var children = rootNode.Children;
                // Read before the swap, because removing the root discards its TreeViewItem.
                bool wasExpanded = IsNodeExpanded(LeftTree, rootNode);
                // 创建一个新的根节点副本
                var newRootNode = new CustomTreeModel
                {
                    Name = rootName,
                    Level = 0,
                    Children = children
                };
                treeView.RemoveAt(0);
                treeView.Insert(0, newRootNode);
                // Render priority lets the new root's container be generated before it is looked
                // up.
                this.Dispatcher.BeginInvoke(() =>
                {
                    var treeViewItem = FindTreeViewItem(LeftTree, newRootNode);
                    if (treeViewItem != null && wasExpanded)
                    {
                        treeViewItem.IsExpanded = true;
                    }
                }, System.Windows.Threading.DispatcherPriority.Render);
            }
        }
        private bool IsNodeExpanded(ItemsControl container, CustomTreeModel node)
        {
            var treeViewItem = FindTreeViewItem(container, node);
            return treeViewItem != null && treeViewItem.IsExpanded;
        }

        /// <summary>
        /// Works like GetTreeViewItem but never checks the container itself, and only descends into
        /// items that have children.
        /// </summary>
        private TreeViewItem FindTreeViewItem(ItemsControl container, object item)
        {
            for (int i = 0; i < container.Items.Count; i++)
            {
                var child = container.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem;
                if (child != null && child.DataContext == item)
                {
                    return child;
                }
                if (child != null && child.Items.Count > 0)
                {
                    var found = FindTreeViewItem(child, item);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive substring filter on the first list's Content; empty text shows every
        /// item.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchText = SearchBox.Text.ToLower();

            if (string.IsNullOrEmpty(searchText))
            {
                RightMultiSelectList.Items.Filter = null;
                return;
            }

            RightMultiSelectList.Items.Filter = item =>
            {
                if (item is CustomClassifyModel option)
                {
                    return option.Content.ToLower().Contains(searchText);
                }
                return false;
            };
        }
        /// <summary>
        /// The same filter, applied to the second list.
        /// </summary>
        private void SearchBox_TextChanged2(object sender, TextChangedEventArgs e)
        {
            string searchText = SearchBox2.Text.ToLower();

            if (string.IsNullOrEmpty(searchText))
            {
                RightMultiSelectList2.Items.Filter = null;
                return;
            }

            RightMultiSelectList2.Items.Filter = item =>
            {
                if (item is CustomClassifyModel option)
                {
                    return option.Content.ToLower().Contains(searchText);
                }
                return false;
            };
        }
    }
}
