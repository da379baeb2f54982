/*
 * Holds the export tree's root items, the combo-box options shown with them and the current
 * selection, as one shared instance created on the first read of Instance. Setters raise
 * PropertyChanged only when the value changes: by reference for objects and by value for the name
 * string. The first read of ModelDataView creates WPF's default view over the tree items and
 * starts tracking them. After that, additions and removals hook or unhook each item's
 * PropertyChanged, and an item reporting "Selected" makes the view refresh. Items are not tracked
 * before that first read.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace ModularEngineer.ViewModel
{
    /// <summary>
    /// ExportTree组件的ViewModel，管理导出数据源
    /// </summary>
    public class ExportTreeViewModel : INotifyPropertyChanged
    {
        private string _selectedComboBoxName;
        private ExportComboBoxOption _selectedComboBoxItem;
        private ICollectionView _modelDataView;

        /// <summary>
        /// 单例实例
        /// </summary>
        public static ExportTreeViewModel Instance => _instance.Value;

        /// <summary>
        /// Root items of the tree. The field is readonly, so bindings to TreeData always see the
        /// same collection and callers change its contents instead of replacing it.
        /// </summary>
        private readonly ObservableCollection<ExportTreeDto> _treeData = new ObservableCollection<ExportTreeDto>();
        private readonly ObservableCollection<ExportComboBoxOption> _comboBoxOptions = new ObservableCollection<ExportComboBoxOption>();
        /// <summary>
        /// Starts as an empty item rather than null, so bindings to SelectTree have an object
        /// before anything is chosen.
        /// </summary>
        private ExportTreeDto _selectTree = new ExportTreeDto();

        /// <summary>
        /// 单例单例的实例，用于确保只有一个 ExportTreeViewModel 类的实例
        /// </summary>
        private static readonly Lazy<ExportTreeViewModel> _instance = new Lazy<ExportTreeViewModel>(() =>
        {
            // Lazy in its default thread-safe mode runs this factory once, on the first read of
            // Instance, even if several threads read it at the same time.
            return new ExportTreeViewModel();
        });
        private ExportTreeViewModel()
        {
        }

        /// <summary>
        /// 树形选项集合 - 用于ComboBox显示（如模型格式/格式模板）
        /// </summary>
        public ObservableCollection<ExportComboBoxOption> ComboBoxOptions => _comboBoxOptions;

        public ObservableCollection<ExportTreeDto> TreeData => _treeData;

        public ExportTreeDto SelectTree
        {
            get => _selectTree;
            set
            {
                // Reference comparison: assigning a different object with equal contents still
                // notifies, while reassigning the same object does not.
                if (!ReferenceEquals(_selectTree, value))
                {
                    _selectTree = value;
                    OnPropertyChanged(nameof(SelectTree));
                }
            }
        }

        /// <summary>
        /// 选中的ComboBox值（当前文本）
        /// </summary>
        public string SelectedComboBoxName
        {
            get => _selectedComboBoxName;
            set
            {
                if (_selectedComboBoxName != value)
                {
                    _selectedComboBoxName = value;
                    OnPropertyChanged(nameof(SelectedComboBoxName));
                }
            }
        }

        /// <summary>
        /// 选中的ComboBox选项对象
        /// </summary>
        public ExportComboBoxOption SelectedComboBoxItem
        {
            get => _selectedComboBoxItem;
            set
            {
                if (!ReferenceEquals(_selectedComboBoxItem, value))
                {
                    _selectedComboBoxItem = value;
                    OnPropertyChanged(nameof(SelectedComboBoxItem));
                }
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
                    // GetDefaultView returns the view WPF keeps for this collection, so controls
                    // bound straight to TreeData share its sorting, filtering and current item.
                    _modelDataView = CollectionViewSource.GetDefaultView(_treeData);

                    // 监听集合变化
                    ((INotifyCollectionChanged)_treeData).CollectionChanged += ModelData_CollectionChanged;
                    // Items already present when the view is first read are hooked here, because
                    // the collection event only reports later additions.
                    HookItemPropertyChanged(_treeData);
                }

                return _modelDataView;
            }
        }

        /// <summary>
        /// Keeps subscriptions in step with membership: added items are hooked and removed items
        /// unhooked, so an item that has left the tree no longer refreshes the view.
        /// </summary>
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
        /// Only the "Selected" property triggers a refresh. _modelDataView is non-null here because
        /// handlers are attached only after the view is created.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 当子项属性变化时刷新视图
            if (e.PropertyName == "Selected")
            {
                // 触发刷新视图（如排序、筛选等操作）
                _modelDataView.Refresh();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
