/*
 * Models one node of a lazily loaded model tree that is bound to the UI and raises change
 * notifications. When a node is expanded while its model is loaded in the scene, its children are
 * read on a worker thread, either from a per-model database or, for tree type 3, from the custom
 * tree table. The results are then added on the dispatcher thread. The hide, isolation and
 * scene-load flags are recomputed from the shared GlobalSettings instance and pushed down
 * recursively through Children, so calling an Update method on a node refreshes that node and its
 * whole loaded subtree.
 */
using ModularEngineer.Common;
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.Models;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.ViewModel;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ModularEngineer.Views
{
    public class TreeOption : INotifyPropertyChanged
    {
        /// <summary>
        /// For a node whose ExternalId is "0", this value serves as its feature key in
        /// UpdateHideStatus. It is only consulted on the root (Id "-1") path that checks the hide
        /// feature set.
        /// </summary>
        private string _cachedFeatureIds;
        private bool _isSceneLoad = false;

        public string CachedFeatureIds
        {
            get => _cachedFeatureIds;
            set
            {
                _cachedFeatureIds = value;
                OnPropertyChanged();
            }
        }

        public bool IsSceneLoad
        {
            get => _isSceneLoad;
            set
            {
                _isSceneLoad = value;
                OnPropertyChanged(nameof(IsSceneLoad));
            }
        }

        public string Id { get; set; } = string.Empty;
        public string ParentId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The default "0" marks a group or root node. Feature nodes carry their element id here,
        /// and LoadChildren uses that id as their display name.
        /// </summary>
        public string ExternalId { get; set; } = "0";
        public string DbPath { get; set; } = string.Empty;
        public int ModelId { get; set; }
        public int TreeType { get; set; }
        public int CustomTreeType { get; set; }
        public string? PropertyName { get; set; }
        public string? PropertyValue { get; set; }
        /// <summary>
        /// A placeholder is the temporary "Loading..." child. It skips the status checks and is
        /// removed once the real children arrive.
        /// </summary>
        public bool IsPlaceholder { get; set; } = false;
        private bool _isExpanded = false;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                // Lazy loading runs only for models currently loaded in the scene. Expanding or
                // collapsing a node of an unloaded model only records the flag and raises the
                // change.
                if (_isExpanded && IsSceneLoad)
                {
                    // Before the first load, a single placeholder child is put in so the view
                    // shows an expander and a loading row. Once the children are loaded, they are
                    // kept and LoadChildren returns at once.
                    if (!IsLoadChildren)
                    {
                        Children.Clear();
                        Children.Add(new TreeOption
                        {
                            Name = "Loading...",
                            IsPlaceholder = true,
                            TreeType = TreeType,
                        });
                    }
                    // LoadChildren returns at its first await, so the change notification below
                    // fires before the children arrive.
                    LoadChildren();
                }
                OnPropertyChanged(nameof(IsExpanded));
            }
        }
        private bool _isLoadChildren = false;

        /// <summary>
        /// LoadChildren sets this to true when a load starts, not when it ends, so a second expand
        /// during a pending load does not start another query. UpdateSceneLoadStatus resets it when
        /// the model leaves the scene, which allows a fresh load later.
        /// </summary>
        public bool IsLoadChildren
        {
            get => _isLoadChildren;
            set
            {
                _isLoadChildren = value;
                OnPropertyChanged(nameof(IsLoadChildren));
            }
        }

        private bool _isLoading = false;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }
        private ObservableCollection<TreeOption> _children = new ObservableCollection<TreeOption>();
        public ObservableCollection<TreeOption> Children
        {
            get => _children;
            set
            {
                _children = value;
                OnPropertyChanged(nameof(Children));
            }
        }
        private bool _isHidden;
        private bool _isIsolated;
        private bool _hideStatusInitialized = false;
        private bool _isolationStatusInitialized = false;
        public bool IsHidden
        {
            get => _isHidden;
            // The setters are private and notify only on a real change. The values are set only by
            // UpdateHideStatus and UpdateIsolationStatus.
            private set
            {
                if (_isHidden != value)
                {
                    _isHidden = value;
                    OnPropertyChanged(nameof(IsHidden));
                }
            }
        }
        public bool IsIsolated
        {
            get => _isIsolated;
            private set
            {
                if (_isIsolated != value)
                {
                    _isIsolated = value;
                    OnPropertyChanged(nameof(IsIsolated));
                }
            }
        }
        /// <summary>
        /// True for group nodes below the root, that is, ExternalId "0" with any Id other than the
        /// root Id "-1".
        /// </summary>
        public bool IsNonRootNode => ExternalId == "0" && Id != "-1";
        private bool _isLoadingFeatureIds = false;
        public bool IsLoadingFeatureIds
        {
            get => _isLoadingFeatureIds;
            set
            {
                if (_isLoadingFeatureIds != value)
                {
                    _isLoadingFeatureIds = value;
                    OnPropertyChanged(nameof(IsLoadingFeatureIds));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Recomputes IsHidden from GlobalSettings and then recurses into every child, so one call
        /// on a root node refreshes its whole loaded subtree. Placeholder nodes always end up not
        /// hidden.
        /// </summary>
        public async void UpdateHideStatus()
        {
            bool newValue = false;
            var hide = GlobalSettings.Instance.HideFeature;
            if (!IsPlaceholder)
            {
                // 关键优化：用预缓存数据替代实时查询
                string featurekey = string.Empty;
                if (ExternalId == "0")
                {
                    // When there are no hidden features, a group node clears IsHidden and
                    // refreshes its children here. Unlike UpdateIsolationStatus, it does not
                    // return, so the checks below still run and can set IsHidden again through
                    // HideNode.
                    if (hide == null || hide.Count == 0)
                    {
                        IsHidden = false;
                        foreach (var child in Children)
                        {
                            child.UpdateHideStatus();
                        }
                    }
                    featurekey = CachedFeatureIds;
                }
                else
                {
                    featurekey = $"{ModelId}^{ExternalId}";
                }
                // 使用内存缓存直接判断
                if ((ExternalId == "0" && Id != "-1") || (TreeType == 3 && ParentId == "0" && Id != "-1"))
                {
                    newValue = GlobalSettings.Instance.HideNode != null && GlobalSettings.Instance.HideNode.Contains(Id);
                }
                else
                {
                    // 其他节点继续使用原来的方式检查
                    if (Id == "-1" && GlobalSettings.Instance.IsolationFeature.Count == 0 && GlobalSettings.Instance.IsolationModel.Count == 0 && GlobalSettings.Instance.IsolationNode.Count == 0 && !IsIsolated)
                    {

                        newValue = GlobalSettings.Instance.HideModel.Contains(ModelId.ToString());

                    }
                    else
                    {
                        // Otherwise the lookup uses the hide feature set: feature nodes use their
                        // "ModelId^ExternalId" key (e.g. model 7 and element 1001 give "7^1001"),
                        // and the root uses CachedFeatureIds.
                        newValue = hide != null && hide.Contains(featurekey);
                    }
                }
            }
            IsHidden = newValue;
            foreach (var child in Children)
            {
                child.UpdateHideStatus();
            }
        }

        /// <summary>
        /// Syncs IsSceneLoad with whether the model id is among the scene's model tags. When a
        /// model leaves the scene, its node collapses and drops its children, so they are loaded
        /// fresh on the next expand while the model is in the scene.
        /// </summary>
        public void UpdateSceneLoadStatus()
        {
            bool newValue = GlobalSettings.Instance.SceneModelTag.Contains(ModelId.ToString());
            if (IsSceneLoad != newValue)
            {
                IsSceneLoad = newValue;
                if (!IsSceneLoad)
                {
                    IsExpanded = false;
                    Children.Clear();
                    IsLoadChildren = false;
                }
            }
            // This runs after any clearing above, so it only reaches children that are still
            // present.
            foreach (var child in Children)
            {
                child.UpdateSceneLoadStatus();
            }
        }

        /// <summary>
        /// Follows the same recursive pattern as UpdateHideStatus, but for IsIsolated. A feature
        /// node is isolated when its key is in either the isolation feature set or the
        /// alpha-isolation feature set.
        /// </summary>
        public async void UpdateIsolationStatus()
        {
            bool newValue = false;
            var isolation = GlobalSettings.Instance.IsolationFeature;
            var alphaIsolation = GlobalSettings.Instance.AlphaIsolationFeature;
            if (!IsPlaceholder)
            {
                // 关键优化：用预缓存数据替代实时查询
                string featurekey = string.Empty;
                if (ExternalId == "0")
                {
                    // When both feature sets are empty, the node and its subtree are marked not
                    // isolated and the method returns early, skipping the checks below.
                    if ((isolation == null && alphaIsolation == null) || (isolation.Count == 0 && alphaIsolation.Count == 0))
                    {
                        IsIsolated = false;
                        foreach (var child in Children)
                        {
                            child.UpdateIsolationStatus();
                        }
                        return;
                    }
                    featurekey = CachedFeatureIds;
                }
                else
                {
                    featurekey = $"{ModelId}^{ExternalId}";
                }

                // 使用内存缓存直接判断
                if (ExternalId == "0")
                {

                    // Group and root nodes are matched by node id through IsolationNode, never by
                    // feature key.
                    newValue = GlobalSettings.Instance.IsolationNode != null && GlobalSettings.Instance.IsolationNode.Contains(Id);
                }
                else
                {
                    // 其他节点继续使用原来的方式检查
                    newValue = (isolation != null && isolation.Contains(featurekey)) || (alphaIsolation != null && alphaIsolation.Contains(featurekey));

                }
            }
            IsIsolated = newValue;
            foreach (var child in Children)
            {
                child.UpdateIsolationStatus();
            }
        }

        /// <summary>
        /// Runs the queries on a worker thread and applies the results on the UI dispatcher,
        /// because Children is bound to the view and must change on the UI thread.
        /// </summary>
        public async void LoadChildren()
        {
            // This guard, together with setting IsLoadChildren before the await, makes repeated
            // calls no-ops while a load is pending or already done.
            if (IsLoadChildren)
                return;
            IsLoading = true;
            IsLoadChildren = true;
            // The expansion state is captured here so it can be raised again once the children
            // have been replaced.
            bool wasExpanded = _isExpanded;
            await Task.Run(() =>
            {
                List<ModelTree> treeChildList = new List<ModelTree>();
                List<ModelType> typeChildList = new List<ModelType>();
                List<CustomTreeEntity> customTreeList = new List<CustomTreeEntity>();
                SqlSugarRepository<CustomTreeEntity> customTreeRepository = new SqlSugarRepository<CustomTreeEntity>();
                // The root node (Id "-1") queries the top-level entries whose parent is "0". For
                // tree type 3, it instead loads the custom tree whose id is the name of the item
                // selected in the structure view's combo box. All tree types, including the custom
                // tree, are queried only when the model database file exists.
                if (Id == "-1")
                {
                    if (System.IO.File.Exists(DbPath))
                    {
                        ModelRepository repo = new ModelRepository(DbPath!);
                        if (TreeType == 1)
                        {
                            treeChildList = repo.GetModelTree("0").ToList();
                        }
                        else if (TreeType == 2)
                        {
                            typeChildList = repo.GetModelType("0").ToList();
                        }
                        else if (TreeType == 3)
                        {
                            customTreeList = customTreeRepository.GetList().Where(p => p.ProjectModelId == ModelId && p.Id == int.Parse(ProfessionalStructureViewModel.Instance.SelectedComboBoxItem.Name)).ToList();
                        }
                    }
                }
                else
                {
                    // 按需加载子节点
                    if (System.IO.File.Exists(DbPath))
                    {
                        ModelRepository repo = new ModelRepository(DbPath!);
                        if (TreeType == 1)
                        {
                            treeChildList = repo.GetModelTree(Id).ToList();
                        }
                        else if (TreeType == 2)
                        {
                            typeChildList = repo.GetModelType(Id).ToList();
                        }
                        else if (TreeType == 3)
                        {
                            // Below the root, custom tree children are found by comparing their
                            // ParentId as text with this node's Id.
                            customTreeList = customTreeRepository.GetList().Where(p => p.ProjectModelId == ModelId && p.ParentId.ToString() == Id).ToList();
                        }
                    }
                }

                // 主线程更新 UI
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // 移除所有占位节点
                    var removeList = Children.Where(x => x.IsPlaceholder).ToList();
                    foreach (var item in removeList)
                        Children.Remove(item);
                    if (TreeType == 1)
                    {
                        foreach (var node in treeChildList)
                        {
                            // Each child inherits DbPath, the model id, the tree type and the
                            // scene-load flag from this node, and computes its own status flags
                            // before it is added. Feature children are named by their external id,
                            // and group children by their stored name.
                            var treeOption = new TreeOption
                            {
                                Id = node.glid,
                                ParentId = node.pGlid,
                                Name = node.externalId == "0" ? node.name : node.externalId,
                                ExternalId = node.externalId,
                                DbPath = DbPath,
                                TreeType = TreeType,
                                ModelId = ModelId,
                                IsLoadChildren = false,
                                IsSceneLoad = this.IsSceneLoad,
                            };
                            treeOption.UpdateSceneLoadStatus();
                            treeOption.UpdateHideStatus();
                            treeOption.UpdateIsolationStatus();
                            Children.Add(treeOption);
                        }
                    }
                    else if (TreeType == 2)
                    {
                        foreach (var node in typeChildList)
                        {
                            var treeOption = new TreeOption
                            {
                                Id = node.glid,
                                ParentId = node.pGlid,
                                Name = node.externalId == "0" ? node.name : node.externalId,
                                ExternalId = node.externalId,
                                DbPath = DbPath,
                                ModelId = ModelId,
                                TreeType = TreeType,
                                IsLoadChildren = false,
                                IsSceneLoad = this.IsSceneLoad
                            };
                            treeOption.UpdateSceneLoadStatus();
                            treeOption.UpdateHideStatus();
                            treeOption.UpdateIsolationStatus();
                            Children.Add(treeOption);
                        }
                    }
                    else if (TreeType == 3)
                    {
                        foreach (var node in customTreeList)
                        {
                            // Custom tree nodes are always created as groups with ExternalId "0".
                            // Their property name, property value and type are copied from the
                            // entity.
                            var treeOption = new TreeOption
                            {
                                Id = node.Id.ToString(),
                                ParentId = node.ParentId.ToString(),
                                Name = node.Name,
                                ExternalId = "0",
                                DbPath = DbPath,
                                ModelId = ModelId,
                                TreeType = TreeType,
                                IsLoadChildren = false,
                                IsSceneLoad = this.IsSceneLoad,
                                PropertyName = node.PropertyName,
                                PropertyValue = node.PropertyValue,
                                CustomTreeType = node.Type.Value,
                            };
                            treeOption.UpdateSceneLoadStatus();
                            treeOption.UpdateHideStatus();
                            treeOption.UpdateIsolationStatus();
                            Children.Add(treeOption);
                        }
                    }
                    IsLoading = false;
                    // 恢复展开状态（重新赋值，触发 UI 展开）
                    if (wasExpanded)
                    {
                        // The backing field is set directly so that the IsExpanded setter and its
                        // load logic do not run again; raising the change alone makes the view
                        // reopen the node.
                        _isExpanded = true;
                        OnPropertyChanged(nameof(IsExpanded));
                    }
                });
            });
        }
    }
}
