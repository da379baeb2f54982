/*
 * Holds the project model list for model management, shared as one instance created on the first
 * read of Instance. UpdateModelData merges a new snapshot into the existing collection instead of
 * rebuilding it. Rows whose Id is gone are removed, known rows have their changing fields copied
 * in place, and unknown rows are inserted where they keep newest uploads first. Reusing row
 * objects keeps bindings to existing rows attached. The first read of ModelDataView builds the
 * default view and subscribes to each row's "Selected" changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using ModularEngineer.Common;
using ModularEngineer.Data.Models;
namespace ModularEngineer.ViewModel
{
    public class ModelManagementViewModel : INotifyPropertyChanged
    {
        private readonly Dispatcher _uiDispatcher;
        /// <summary>
        /// 提供一个视图给托管模型数据的托管对象
        /// 用于处理UI中模型数据的显示和操作
        /// </summary>
        private ICollectionView _modelDataView;

        public static ModelManagementViewModel Instance => _instance.Value;

        // 添加数据源列表
        private readonly ObservableCollection<ProjectModelDto> _modelData = new ObservableCollection<ProjectModelDto>();
        private ProjectModelDto _selectModel = new ProjectModelDto();
        /// <summary>
        /// 单例单例的实例，用于确保只有一个 ModelManagementViewModel 类的实例
        /// </summary>
        private static readonly Lazy<ModelManagementViewModel> _instance = new Lazy<ModelManagementViewModel>(() =>
        {
            return new ModelManagementViewModel();
        });
        private ModelManagementViewModel()
        {
            // Application.Current must exist when Instance is first read. The dispatcher captured
            // here is the one UpdateModelData marshals to, so that read should happen on the UI
            // thread.
            _uiDispatcher = Dispatcher.CurrentDispatcher;
            // TryFindResource returns null when no resource has this key, and then no language
            // handler is attached.
            var localizationService = Application.Current.TryFindResource("LocalizationService") as LocalizationService;
            if (localizationService != null)
            {
                localizationService.LanguageChanged += OnLanguageChanged;
            }
        }

        /// <summary>
        /// 模型数据 - 开放只读集合以保护内部集合的封装性
        /// </summary>
        public ObservableCollection<ProjectModelDto> ModelData => _modelData;

        /// <summary>
        /// 根目录名称（根据语言设置动态获取）
        /// </summary>
        private string GetRootDirectoryName()
        {
            // FindResource throws when the key is missing, so the fallback text applies only when
            // the resource exists but is not a string.
            return Application.Current.FindResource("Language.RootDirectory") as string ?? "根目录";
        }

        private void OnLanguageChanged(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// 更新模型数据列表，会自动保持被勾选的项
        /// </summary>
        /// <param name="newData">新的模型数据列表</param>
        public void UpdateModelData(IEnumerable<ProjectModelDto> newData)
        {
            if (_uiDispatcher.CheckAccess())
            {
                UpdateModelDataInternal(newData);
            }
            else
            {
                _uiDispatcher.Invoke(() => UpdateModelDataInternal(newData));
            }
        }

        /// <summary>
        /// 局部更新模型数据 - 按ID对比，原地修改，不清空集合
        /// 支持懒加载：新项目插入时保持列表排序（上传时间倒序）
        /// </summary>
        private void UpdateModelDataInternal(IEnumerable<ProjectModelDto> newData)
        {
            // Materialized once because the data is walked twice: once for the Id set and once for
            // the merge loop.
            var newDataList = newData.ToList();
            var checkedIds = _modelData
                .Where(x => x.Selected)
                .Select(x => x.Id)
                .ToHashSet();

            // 快速查找：建立当前集合的索引
            var currentIdSet = _modelData.Select(x => x.Id).ToHashSet();
            var newIdSet = newDataList.Select(x => x.Id).ToHashSet();

            // 1. 删除不再存在的项（从后往前删除，避免索引错乱）
            for (int i = _modelData.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps indices valid, because removing index i only shifts
                // items that were already checked.
                if (!newIdSet.Contains(_modelData[i].Id))
                {
                    _modelData.RemoveAt(i);
                }
            }

            // 2. 遍历新数据：更新已存在的项，插入新项（保持排序）
            foreach (var newItem in newDataList)
            {
                // Linear search per item, so the merge takes about n×m comparisons. Rows inserted
                // earlier in this loop are found too, so a repeated Id in newData updates the row
                // added for its first occurrence.
                var existingItem = _modelData.FirstOrDefault(x => x.Id == newItem.Id);

                if (existingItem == null)
                {
                    // 新项目 - 按排序位置插入
                    if (checkedIds.Contains(newItem.Id))
                    {
                        newItem.Selected = true;
                    }

                    // 找到正确的插入位置（保持上传时间倒序）
                    int insertIndex = FindInsertIndex(newItem);
                    // Only new rows are placed by sort order. Existing rows are never moved.
                    _modelData.Insert(insertIndex, newItem);
                }
                else
                {
                    // 已存在项目 - 原地更新，保留UI状态
                    existingItem.Status = newItem.Status;
                    // Only these fields and Status are refreshed. Every other property of the
                    // existing row keeps its old value.
                    existingItem.LightweightProgress = newItem.LightweightProgress;
                    existingItem.LightweightType = newItem.LightweightType;
                    existingItem.ErrMsg = newItem.ErrMsg;
                    existingItem.IsPay = newItem.IsPay;
                    existingItem.LastModificationTime = newItem.LastModificationTime;
                    existingItem.ShowCount = newItem.ShowCount;

                    // Re-marks checked rows. A row that was checked stays checked, because
                    // Selected is never cleared here.
                    if (checkedIds.Contains(existingItem.Id))
                    {
                        existingItem.Selected = true;
                    }
                }
            }
        }

        /// <summary>
        /// 找到新项目在列表中的正确位置（保持排序：上传时间倒序）
        /// </summary>
        private int FindInsertIndex(ProjectModelDto item)
        {
            // 固定排序：上传时间倒序
            for (int i = 0; i < _modelData.Count; i++)
            {
                // 上传时间越新的排在越前面
                if (CompareItems(item, _modelData[i]) < 0)
                {
                    // The first row the new item sorts before decides the slot, which yields a
                    // sorted list only if the list was already sorted. Example: rows A then B,
                    // newest first, and a new item uploaded between them returns index 1.
                    return i;
                }
            }
            // The new item is older than every row, or the list is empty, so it is appended.
            return _modelData.Count;
        }

        private int CompareItems(ProjectModelDto x, ProjectModelDto y)
        {
            // A missing upload time counts as the earliest possible, so undated items sort after
            // all dated ones.
            DateTime xTime = x.UploadTime ?? DateTime.MinValue;
            DateTime yTime = y.UploadTime ?? DateTime.MinValue;
            // The arguments are swapped to get descending order: a newer x gives a negative result
            // and goes first.
            int result = yTime.CompareTo(xTime);
            if (result != 0) return result;
            // Ties compare the Id text ordinally in ascending order, so Ids 10 and 9 order as "10"
            // then "9".
            return string.CompareOrdinal(x.Id.ToString(), y.Id.ToString());
        }

        public ProjectModelDto SelectModel
        {
            get => _selectModel;
            set
            {
                // Notifies on every assignment, including reassigning the same model.
                _selectModel = value;
                OnPropertyChanged(nameof(SelectModel));
            }
        }

        /// <summary>
        /// 提供一个视图给托管模型数据的托管对象
        /// 用于处理UI中模型数据的显示和操作
        /// </summary>
        public ICollectionView ModelDataView
        {
            get
            {
                if (_modelDataView == null)
                {
                    _modelDataView = CollectionViewSource.GetDefaultView(_modelData);

                    // 监听集合变化
                    ((INotifyCollectionChanged)_modelData).CollectionChanged += ModelData_CollectionChanged;
                    // Rows present before the first read are hooked here. The collection event
                    // covers later inserts and removals.
                    HookItemPropertyChanged(_modelData);
                }

                return _modelDataView;
            }
        }

        private void ModelData_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                HookItemPropertyChanged(e.NewItems);
            }
            if (e.OldItems != null)
            {
                UnhookItemPropertyChanged(e.OldItems);
            }
        }

        private void HookItemPropertyChanged(System.Collections.IEnumerable items)
        {
            foreach (var item in items)
            {
                ((INotifyPropertyChanged)item).PropertyChanged += Item_PropertyChanged;
            }
        }

        private void UnhookItemPropertyChanged(System.Collections.IEnumerable items)
        {
            foreach (var item in items)
            {
                ((INotifyPropertyChanged)item).PropertyChanged -= Item_PropertyChanged;
            }
        }

        /// <summary>
        /// A "Selected" change raises a notice for ModelDataView itself, leaving bindings on that
        /// property to re-read it. Other property changes are ignored.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Selected")
            {
                OnPropertyChanged(nameof(ModelDataView));
            }
        }
        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
