/*
 * Represents one node of a lazily loaded model tree used for export, built as a structure tree
 * (TreeType 1), a type tree (2) or a custom tree (3). Expanding a node whose model is loaded in
 * the scene shows a placeholder and calls LoadChildren. LoadChildren reads the next level from the
 * node's database file or from the custom-tree repository on a worker thread, then builds child
 * nodes on the application dispatcher. Hidden, isolated and scene-loaded flags are computed from
 * the shared GlobalSettings collections and pushed down through Children recursively, and each new
 * child evaluates them as it is created.
 */
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.SqlSugar;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;


namespace ModularEngineer.ViewModel
{
    /// <summary>
    /// 导出时的树形结构
    /// </summary>
    public class ExportTreeDto : INotifyPropertyChanged
    {

        /// <summary>
        /// Serves as the hide and isolation lookup key whenever ExternalId is "0"; LoadChildren
        /// does not set it.
        /// </summary>
        private string _cachedFeatureIds;

        /// <summary>
        /// 缓存的FeatureIds属性，用于存储实例ID集合
        /// </summary>
        public string CachedFeatureIds
        {
            get { return _cachedFeatureIds; }
            set
            {
                // This setter and the other plain setters below raise a notice on every
                // assignment, even when the value is unchanged.
                _cachedFeatureIds = value;
                OnPropertyChanged(nameof(CachedFeatureIds));
            }
        }



        private bool _isSceneLoad;

        /// <summary>
        /// 对应模型是否已加载到场景
        /// </summary>
        public bool IsSceneLoad
        {
            get { return _isSceneLoad; }
            set
            {
                _isSceneLoad = value;
                OnPropertyChanged(nameof(IsSceneLoad));
            }
        }

        /// <summary>
        /// An Id of "-1" marks a root node, which LoadChildren answers with the top level of the
        /// selected tree.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string ParentId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// When this is not "0", the hide and isolation key is ModelId and ExternalId joined by
        /// "^"; for example, ModelId 7 and ExternalId "abc" give "7^abc".
        /// </summary>
        public string ExternalId { get; set; } = "0"; // Revit外部ID fileName文件名

        /// <summary>
        /// 数据库地址
        /// </summary>
        public string DbPath { get; set; } = string.Empty;


        /// <summary>
        /// 对应的模型ID
        /// </summary>
        public int ModelId { get; set; }


        /// <summary>
        /// 对应的树结构类型
        /// </summary>
        public int TreeType { get; set; }


        /// <summary>
        /// 自定义树类型
        /// </summary>
        public int CustomTreeType { get; set; }


        /// <summary>
        /// 属性名
        /// </summary>
        public string PropertyName { get; set; }


        /// <summary>
        /// 属性值
        /// </summary>
        public string PropertyValue { get; set; }

        /// <summary>
        /// 占位符
        /// </summary>
        public bool IsPlaceholder { get; set; }


        //懒加载属性都有要定义到ExpanderView的IsExpanded
        private bool _isExpanded;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;

                // Expanding while the model is not in the scene only stores the flag, and
                // collapsing never clears the children.
                if (_isExpanded && IsSceneLoad)//节点选中且已加载模型才开始加载树节点
                {
                    if (!IsLoadChildren)
                    {
                        // This runs only before the first load, so children from an earlier load
                        // are never wiped by re-expanding.
                        Children.Clear();
                        // The placeholder is flagged so that the hide and isolation checks skip it
                        // and LoadChildren can remove it by that flag.
                        Children.Add(new ExportTreeDto { Name = "Loading...", IsPlaceholder = true, TreeType = TreeType });
                    }
                    // LoadChildren returns at once once IsLoadChildren is set. Because it is async
                    // void, it also returns to this setter at its first await.
                    LoadChildren();
                }
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        /// <summary>
        /// 是否已加载子节点
        /// </summary>
        private bool _isLoadChildren;
        public bool IsLoadChildren
        {
            get { return _isLoadChildren; }
            set
            {
                _isLoadChildren = value;
                OnPropertyChanged(nameof(IsLoadChildren));
            }
        }

        /// <summary>
        /// 节点树的加载中状态
        /// </summary>
        private bool _isLoading = false;

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }


        private ObservableCollection<ExportTreeDto> _children = new ObservableCollection<ExportTreeDto>();

        public ObservableCollection<ExportTreeDto> Children
        {
            get { return _children; }
            set
            {
                _children = value;
                OnPropertyChanged(nameof(Children));
            }

        }

        // 显示隐藏状态
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        private bool _isHidden = false;
        public bool IsHidden
        {
            get => _isHidden;
            // The private setter means only the Update methods below change this flag.
            private set
            {
                if (_isHidden != value)
                {
                    _isHidden = value; OnPropertyChanged(nameof(IsHidden));
                }
            }
        }

        private bool _isIsolated = false;
        public bool IsIsolated
        {
            get => _isIsolated;
            private set
            {
                if (_isIsolated != value)
                {
                    _isIsolated = value; OnPropertyChanged(nameof(IsIsolated));
                }
            }
        }

        public void UpdateHideStatus()
        {
            bool shouldHide = false;

            // A null HideFeature collection means no node is hidden.
            var hideFeatures = GlobalSettings.Instance.HideFeature;
            if (!IsPlaceholder)
            {
                string key = string.Empty;
                if (ExternalId == "0")
                {
                    // Custom-tree and other nodes with ExternalId "0" use the cached feature
                    // string as their key.
                    key = CachedFeatureIds;
                }
                else
                {
                    key = $"{ModelId}^{ExternalId}";
                }

                shouldHide = hideFeatures != null && hideFeatures.Contains(key);
            }

            IsHidden = shouldHide;

            // 向下传播
            foreach (var child in Children)
            {
                // This recursion covers every child already loaded under this node.
                child.UpdateHideStatus();
            }
        }

        /// <summary>
        /// 更新树对应的模型加载状态
        /// </summary>
        public void UpdateSceneLoadStatus()
        {
            // Scene tags are compared against ModelId as a string, e.g. ModelId 12 is matched by
            // the tag "12".
            bool newValue = GlobalSettings.Instance.SceneModelTag.Contains(ModelId.ToString());
            if (IsSceneLoad != newValue)
            {
                IsSceneLoad = newValue;
                // Unloading collapses the node, drops its children and resets the loaded flag, so
                // the next expand after a reload queries the database again.
                if (!IsSceneLoad)
                {
                    // Setting the flag to false does not trigger a load, because the load branch
                    // requires true.
                    IsExpanded = false;
                    Children.Clear();
                    IsLoadChildren = false;
                }
            }

            foreach (var child in Children)
            {
                child.UpdateSceneLoadStatus();
            }
        }

        public void UpdateIsolationStatus()
        {
            bool shouldIsolate = false;

            var isolationFeatures = GlobalSettings.Instance.IsolationFeature;
            var alphaIsolationFeatures = GlobalSettings.Instance.AlphaIsolationFeature;
            if (!IsPlaceholder)
            {
                string key = string.Empty;
                if (ExternalId == "0")
                {
                    key = CachedFeatureIds;
                }
                else
                {
                    key = $"{ModelId}^{ExternalId}";
                }

                // A node counts as isolated if its key appears in either the plain isolation
                // collection or the alpha isolation collection.
                shouldIsolate = (isolationFeatures != null && isolationFeatures.Contains(key)) || (alphaIsolationFeatures != null && alphaIsolationFeatures.Contains(key));
            }

            IsIsolated = shouldIsolate;

            // 向下传播  
            foreach (var child in Children)
            {
                child.UpdateIsolationStatus();
            }
        }

        /// <summary>
        /// 加载当前节点的下一层子节点
        /// </summary>
        public async void LoadChildren()
        {
            if (IsLoadChildren == true)
            {
                return;
            }

            IsLoading = true;  // 开始加载，显示占位符
            // Both flags are set before the first await, so a second call made on the UI thread
            // meanwhile returns at the guard above.
            IsLoadChildren = true;

            // 保存当前展开状态
            bool wasExpanded = _isExpanded;


            // The state captured above is the expansion state at call time. Task.Run moves the
            // repository reads off the UI thread.
            await Task.Run(() =>
            {
                List<ModelTree> treeChildList = new List<ModelTree>();
                List<ModelType> typeChildList = new List<ModelType>();
                List<CustomTreeEntity> cTreeList = new List<CustomTreeEntity>();

                SqlSugarRepository<CustomTreeEntity> cTreeRepo = new SqlSugarRepository<CustomTreeEntity>();
                if (Id == "-1")//根节点
                {
                    // If the database file does not exist, all three lists stay empty, so the node
                    // ends up with no children while still marked as loaded.
                    if (File.Exists(DbPath))
                    {
                        ModelRepository repo = new ModelRepository(DbPath);
                        if (TreeType == 1) //结构树
                        {
                            treeChildList = repo.GetModelTree("0").ToList();//获取树结构根节点
                        }
                        else if (TreeType == 2) //类型树
                        {
                            typeChildList = repo.GetModelType("0").ToList();//获取树结构根节点
                        }
                        else if (TreeType == 3)//自定义树
                        {
                            // The selected custom tree's Id is taken from the Name of
                            // ExportTreeViewModel's selected combo box item and parsed as an int.
                            // All custom tree rows are fetched and then filtered in memory.
                            cTreeList = cTreeRepo.GetList().Where(p => p.ProjectModelId == ModelId && p.Id == int.Parse(ExportTreeViewModel.Instance.SelectedComboBoxItem.Name)).ToList();//根据主数据表进行筛选
                        }
                    }
                }
                else
                {
                    if (File.Exists(DbPath))
                    {
                        ModelRepository repo = new ModelRepository(DbPath);
                        if (TreeType == 1)
                        {
                            treeChildList = repo.GetModelTree(Id).ToList();//获取当前树节点的子树节点
                        }
                        else if (TreeType == 2)
                        {
                            typeChildList = repo.GetModelType(Id).ToList();//获取当前树节点的子树节点
                        }
                        else if (TreeType == 3)
                        {
                            // Children are matched by comparing each row's ParentId, as a string,
                            // with this node's Id.
                            cTreeList = cTreeRepo.GetList().Where(p => p.ProjectModelId == ModelId && p.ParentId.ToString() == Id).ToList();
                        }
                    }
                }

                // WPF requires a bound collection to be changed on the thread that owns its view.
                // Invoke also keeps the worker waiting until the children are built.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 移除占位符
                    var placeholder = Children.Where(x => x.IsPlaceholder).ToList();
                    // Only placeholder rows are removed, not the whole collection.
                    foreach (var item in placeholder)
                        Children.Remove(item);

                    if (TreeType == 1)
                    {
                        foreach (var child in treeChildList)
                        {
                            // The display name is the record's name when externalId is "0", and
                            // the externalId otherwise.
                            ExportTreeDto dto = new ExportTreeDto
                            {
                                Id = child.glid,
                                ParentId = child.pGlid,
                                Name = child.externalId == "0" ? child.name : child.externalId,
                                ExternalId = child.externalId,
                                DbPath = DbPath,
                                TreeType = this.TreeType,
                                ModelId = this.ModelId,
                                IsLoadChildren = false,
                                IsSceneLoad = this.IsSceneLoad, //继承当前树结构的节点状态
                            };
                            // The child shares this node's ModelId, so this normally confirms the
                            // copied flag. The child has no children yet, so the recursion stops
                            // at it.
                            dto.UpdateSceneLoadStatus(); // 关键！新建时同步当前模型的加载状态
                            dto.UpdateHideStatus();
                            dto.UpdateIsolationStatus();

                            Children.Add(dto);
                        }
                    }
                    else if (TreeType == 2)
                    {
                        foreach (var child in typeChildList)
                        {
                            ExportTreeDto dto = new ExportTreeDto
                            {
                                Id = child.glid,
                                ParentId = child.pGlid,
                                Name = child.externalId == "0" ? child.name : child.externalId,
                                ExternalId = child.externalId,
                                DbPath = DbPath,
                                ModelId = this.ModelId,
                                TreeType = this.TreeType,
                                IsLoadChildren = false,
                                IsSceneLoad = this.IsSceneLoad, //继承当前树结构的节点状态
                            };
                            dto.UpdateSceneLoadStatus(); // 关键！新建时同步当前模型的加载状态
                            dto.UpdateHideStatus();
                            dto.UpdateIsolationStatus();

                            Children.Add(dto);
                        }
                    }
                    else if (TreeType == 3)
                    {
                        foreach (var child in cTreeList)
                        {
                            // Custom nodes always get ExternalId "0", so their hide and isolation
                            // keys come from CachedFeatureIds.
                            ExportTreeDto dto = new ExportTreeDto
                            {
                                Id = child.Id.ToString(),
                                ParentId = child.ParentId.ToString(),
                                Name = child.Name,
                                ExternalId = "0",
                                DbPath = DbPath,
                                ModelId = this.ModelId,
                                TreeType = this.TreeType,
                                IsLoadChildren = false,
                                IsSceneLoad = this.IsSceneLoad, //继承当前树结构的节点状态
                                PropertyName = child.PropertyName,
                                PropertyValue = child.PropertyValue,
                                CustomTreeType = child.Type.Value
                            };
                            dto.UpdateSceneLoadStatus(); // 关键！新建时同步当前模型的加载状态
                            dto.UpdateHideStatus();
                            dto.UpdateIsolationStatus();

                            Children.Add(dto);
                        }
                    }

                    // This clears the loading state that was set before the worker started.
                    IsLoading = false;

                    // 强制恢复展开状态
                    if (wasExpanded)
                    {
                        // Writing the field directly skips the setter's load logic. The notice
                        // makes bindings read true again, restoring the state from call time even
                        // if the node was collapsed during the load.
                        _isExpanded = true;
                        OnPropertyChanged(nameof(IsExpanded));
                    }
                });
            });

        }


    }
}
