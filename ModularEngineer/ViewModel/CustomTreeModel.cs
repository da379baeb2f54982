using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ModularEngineer.ViewModel
{

    /// <summary>
    /// Node of the user-defined tree; Parent and Children hold the links in both directions, and
    /// Level controls how deep nesting can go.
    /// </summary>
    public class CustomTreeModel : INotifyPropertyChanged
    {
        private bool _isEditingName;

        /// <summary>
        /// Only IsEditingName raises change notifications; changing other properties does not
        /// update bound views.
        /// </summary>
        public bool IsEditingName
        {
            get { return _isEditingName; }
            set
            {
                if (_isEditingName != value)
                {
                    _isEditingName = value;
                    OnPropertyChanged(nameof(IsEditingName));
                }
            }
        }


        public string Name { get; set; }

        public string PName { get; set; }

        public int DataType { get; set; }

        public int Level { get; set; }

        public ObservableCollection<CustomTreeModel> Children { get; set; }

        /// <summary>
        /// Untyped, so callers must cast it back to the entity type they stored there.
        /// </summary>
        public object Data { get; set; } // 用于存储实体对象 如ModelTree ModelType

        public CustomTreeModel Parent { get; set; }

        public CustomTreeModel()
        {
            Children = new ObservableCollection<CustomTreeModel>();
        }


        /// <summary>
        /// 判断是否能创建子节点。当level小于4，就可以创建子节点
        /// </summary>
        public bool CanAddChild => Level < 4;

        #region 属性变化的通知

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion


    }

    /// <summary>
    /// A property set or a "set -- property" entry in the custom tree dialog's check lists; a
    /// checked property becomes a tree node with the same Name, PName and DataType. IsChecked is
    /// bound two-way and also reset from code, so it raises a change notice.
    /// </summary>
    public class CustomClassifyModel : CustomTreeModel
    {
        private bool _isChecked;

        public string Content { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }
    }

    /// <summary>
    /// Children starts as null, so code walking this tree must check for null before iterating.
    /// </summary>
    public class DrawingFolderTree
    {
        public string Name { get; set; } = "";

        public List<DrawingFolderTree> Children { get; set; } 
    }

    public class TableRowItem
    {
        public string 名称 { get; set; } = "";
        public string 类型 { get; set; } = "";
        public string 大小 { get; set; } = "";
        public string 修改日期 { get; set; } = "";
    }
}
