/*
 * Holds the list of project models shown for loading and unloading, shared as one instance created
 * on the first read of Instance. UpdateModelData replaces the whole list, marshaling to the UI
 * thread when needed, and carries check marks over by Id. The first read of ModelDataView builds
 * WPF's default view over the list and subscribes to each item. When an item's "Selected" changes,
 * a PropertyChanged for ModelDataView is raised, so bindings to the view re-read it.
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
using ModularEngineer.Data.Models;
namespace ModularEngineer.ViewModel
{
    public class LoadingUnloadingModelViewModel : INotifyPropertyChanged
    {
        private readonly Dispatcher _uiDispatcher;

        /// <summary>
        /// 提供一个视图给托管模型数据的托管对象
        /// 用于处理UI中模型数据的显示和操作
        /// </summary>
        private ICollectionView _modelDataView;

        public static LoadingUnloadingModelViewModel Instance => _instance.Value;

        // 添加数据源列表
        private readonly ObservableCollection<ProjectModelDto> _modelData = new ObservableCollection<ProjectModelDto>();
        private ProjectModelDto _selectModel = new ProjectModelDto();
        /// <summary>
        /// 单例单例的实例，用于确保只有一个 LoadingUnloadingModelViewModel 类的实例
        /// </summary>
        private static readonly Lazy<LoadingUnloadingModelViewModel> _instance = new Lazy<LoadingUnloadingModelViewModel>(() =>
        {
            return new LoadingUnloadingModelViewModel();
        });
        private LoadingUnloadingModelViewModel()
        {
            // Captures the dispatcher of whichever thread first reads Instance. UpdateModelData
            // marshals to it, so that first read must happen on the UI thread for updates from
            // worker threads to land there.
            _uiDispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// 模型数据 - 开放只读集合以保护内部集合的封装性
        /// </summary>
        public ObservableCollection<ProjectModelDto> ModelData => _modelData;

        /// <summary>
        /// 更新模型数据列表，会自动保持被勾选的项
        /// </summary>
        /// <param name="newData">新的模型数据列表</param>
        public void UpdateModelData(IEnumerable<ProjectModelDto> newData)
        {
            // Invoke is synchronous: a background caller blocks until the list has been rebuilt on
            // the UI thread.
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
        /// 实际执行数据更新的内部方法
        /// </summary>
        private void UpdateModelDataInternal(IEnumerable<ProjectModelDto> newData)
        {
            // Ids are gathered before Clear, because clearing drops the only record of which rows
            // were checked.
            var checkedIds = _modelData
                .Where(x => x.Selected)
                .Select(x => x.Id)
                .ToHashSet();

            _modelData.Clear();

            foreach (var item in newData)
            {
                // This only sets the flag, so an incoming item whose Id was not checked keeps the
                // Selected value it arrived with. Example: with rows 1 and 2 checked, incoming
                // items 2 and 3 end up with 2 checked and 3 as supplied.
                if (checkedIds.Contains(item.Id))
                {
                    item.Selected = true;
                }
                // The incoming objects become the rows and the previous row objects are discarded.
                // SelectModel is not touched here.
                _modelData.Add(item);
            }
        }

        public ProjectModelDto SelectModel
        {
            get => _selectModel;
            set
            {
                // Raises PropertyChanged on every assignment, even when the same model is set
                // again.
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
                    // Hooks rows already present, because the collection event only reports later
                    // changes.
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
        /// Raises a change for ModelDataView instead of calling Refresh, leaving bindings on that
        /// property to react.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 当子项属性变化时刷新视图
            if (e.PropertyName == "Selected")
            {
                // 触发刷新视图（如排序、筛选等操作）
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
