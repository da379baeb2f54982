/*
 * Holds the professional structure tree's items, the combo-box options beside it and the current
 * selection, as one shared instance created on the first read of Instance. Object setters notify
 * only when a different instance is assigned, and the name setter only when the text differs. The
 * first read of ModelDataView builds WPF's default view over the tree items and subscribes to each
 * item. A "Selected" change on any tracked item raises a change notice for ModelDataView.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using ModularEngineer.Views;

namespace ModularEngineer.ViewModel
{
    public class ProfessionalStructureViewModel : INotifyPropertyChanged
    {
        private string _selectedComboBoxName;
        private ComboBoxOption _selectedComboBoxItem;
        /// <summary>
        /// 提供一个视图给托管模型数据的托管对象
        /// 用于处理UI中模型数据的显示和操作
        /// </summary>
        private ICollectionView _modelDataView; 

        /// <summary>
        /// 单例实例
        /// </summary>
        public static ProfessionalStructureViewModel Instance => _instance.Value;


        // 添加数据源列表
        private readonly ObservableCollection<TreeOption> _treeData = new ObservableCollection<TreeOption>();
        /// <summary>
        /// The same collection instance lasts for the object's lifetime, so bindings to
        /// ComboBoxOptions stay valid. Fill or clear it in place.
        /// </summary>
        private readonly ObservableCollection<ComboBoxOption> _comboBoxOptions = new ObservableCollection<ComboBoxOption>();
        /// <summary>
        /// Starts as an empty TreeOption, so SelectTree is non-null before anything is chosen.
        /// </summary>
        private TreeOption _selectTree = new TreeOption();
        /// <summary>
        /// 单例单例的实例，用于确保只有一个 ProfessionalStructureViewModel 类的实例
        /// </summary>
        private static readonly Lazy<ProfessionalStructureViewModel> _instance = new Lazy<ProfessionalStructureViewModel>(() =>
        {
            // Lazy's default thread-safe mode runs this factory exactly once, on the first read of
            // Instance.
            return new ProfessionalStructureViewModel();
        });
        private ProfessionalStructureViewModel()
        {
        }

        /// <summary>
        /// 树形选项集合 - 开放只读集合以保护内部集合的封装性
        /// </summary>
        public ObservableCollection<ComboBoxOption> ComboBoxOptions => _comboBoxOptions;

        public ObservableCollection<TreeOption> TreeData => _treeData;

        public TreeOption SelectTree
        {
            get => _selectTree;
            set
            {
                // Reference check: a different object with the same contents still notifies, and
                // assigning the same object again does nothing.
                if (!ReferenceEquals(_selectTree, value))
                {
                    _selectTree = value;
                    OnPropertyChanged(nameof(SelectTree));
                }
            }
        }
        public string SelectedComboBoxName
        {
            get => _selectedComboBoxName;
            set
            {
                // Strings compare by value, so setting the same text again raises no notice.
                if (_selectedComboBoxName != value)
                {
                    _selectedComboBoxName = value;
                    OnPropertyChanged(nameof(SelectedComboBoxName));
                }
            }
        } // 保留字符串用于存储绑定值
        
        public ComboBoxOption SelectedComboBoxItem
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
                    // Every binding to this collection shares its default view, so sorting or
                    // filtering applied here affects them all.
                    _modelDataView = CollectionViewSource.GetDefaultView(_treeData);

                    // 监听集合变化
                    ((INotifyCollectionChanged)_treeData).CollectionChanged += ModelData_CollectionChanged;
                    // Items added before the first read of ModelDataView are hooked here, because
                    // the collection event reports only later changes.
                    HookItemPropertyChanged(_treeData);
                }

                return _modelDataView;
            }
        }
        /// <summary>
        /// Additions and removals keep subscriptions in step with the collection, so removed items
        /// stop raising notices through this object.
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
        /// Only "Selected" is acted on. The notice is raised for ModelDataView instead of
        /// refreshing the view directly.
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

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
