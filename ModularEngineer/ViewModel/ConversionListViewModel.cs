/*
 * Keeps one UI-thread list of export records and refreshes it by merging in new data instead of
 * replacing it, so existing objects and bindings stay in place. UpdateExportData marshals onto the
 * dispatcher captured when the singleton was created. It then removes records whose Id is no
 * longer present, inserts new ones at their sorted position, and copies status fields onto
 * existing ones, moving them when their order changes. The order is newest ExportDate first, then
 * Id. The first read of ExportDataView subscribes to collection and item changes, so toggling
 * Selected on a record raises a change notice for the view.
 */
using CommunityToolkit.Mvvm.Messaging;
using ModularEngineer.Data.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace ModularEngineer.ViewModel
{
    public class ConversionListViewModel : INotifyPropertyChanged
    {
        #region 单例实现
        /// <summary>
        /// Lazy builds the instance on the first read of Instance, so the dispatcher stored by the
        /// constructor belongs to whichever thread reads Instance first.
        /// </summary>
        private static readonly Lazy<ConversionListViewModel> _instance =
            new Lazy<ConversionListViewModel>(() => new ConversionListViewModel());

        public static ConversionListViewModel Instance => _instance.Value;

        private readonly Dispatcher _uiDispatcher;

        private ConversionListViewModel()
        {
            _uiDispatcher = Dispatcher.CurrentDispatcher;
        }
        #endregion

        private readonly ObservableCollection<ModelExportDto> _exportData = new ObservableCollection<ModelExportDto>();

        public ObservableCollection<ModelExportDto> ExportData => _exportData;

        /// <summary>
        /// 使用差异更新策略的数据刷新方法
        /// </summary>
        public void UpdateExportData(IEnumerable<ModelExportDto> newData)
        {
            if (_uiDispatcher.CheckAccess())
            {
                UpdateExportDataInternal(newData);
            }
            else
            {
                // Invoke blocks the calling thread until the merge has finished on the UI thread.
                _uiDispatcher.Invoke(() => UpdateExportDataInternal(newData));
            }
        }

        private void UpdateExportDataInternal(IEnumerable<ModelExportDto> newData)
        {
            // The input is enumerated twice, once to build the Id set and once by the merge loop,
            // so it is copied to a list first.
            var newDataList = newData.ToList();

            // 保存当前选中状态的ID集合
            var selectedIds = _exportData.Where(x => x.Selected).Select(x => x.Id).ToHashSet();
            var oldIds = _exportData.Select(x => x.Id).ToHashSet();
            var newIds = newDataList.Select(x => x.Id).ToHashSet();

            // 移除不存在的项（单独循环）
            for (int i = _exportData.Count - 1; i >= 0; i--)
            {
                // Walking from the end keeps the indexes of items not yet visited valid after
                // RemoveAt.
                if (!newIds.Contains(_exportData[i].Id))
                {
                    _exportData.RemoveAt(i);
                }
            }

            // 添加或更新项
            foreach (var newItem in newDataList)
            {
                // This is a linear search for each incoming item, so the merge takes time
                // proportional to the product of the two list sizes.
                var existingItem = _exportData.FirstOrDefault(x => x.Id == newItem.Id);
                if (existingItem == null)
                {
                    // 新增项：恢复选中状态
                    if (selectedIds.Contains(newItem.Id))
                    {
                        newItem.Selected = true;
                    }

                    // The item goes before the first record that sorts after it, so records with
                    // equal keys keep their arrival order.
                    var insertIndex = FindInsertIndex(newItem);
                    _exportData.Insert(insertIndex, newItem);
                }
                else
                {
                    // 更新现有项
                    existingItem.Status = newItem.Status;
                    existingItem.ExportDate = newItem.ExportDate;
                    existingItem.ErrMsg = newItem.ErrMsg;
                    existingItem.ExportFilePath = newItem.ExportFilePath;
                    existingItem.LastModificationTime = newItem.LastModificationTime;

                    // 导出时间变化后移动到新的排序位置，保持列表有序
                    var oldIndex = _exportData.IndexOf(existingItem);
                    // The item is still in the list during this scan, so a later target index
                    // counts its own slot. For example, in [A,B,C], if B becomes the oldest the
                    // scan returns 3, the decrement gives 2, and Move(1,2) yields [A,C,B].
                    var newIndex = FindInsertIndex(existingItem);
                    if (newIndex > oldIndex) newIndex--;
                    if (newIndex != oldIndex) _exportData.Move(oldIndex, newIndex);

                    if (selectedIds.Contains(existingItem.Id))
                    {
                        // Selection is only ever set to true here and is never cleared by the
                        // merge.
                        existingItem.Selected = true;
                    }
                }
            }
        }

        // 排序逻辑
        private int FindInsertIndex(ModelExportDto item)
        {
            for (int i = 0; i < _exportData.Count; i++)
            {
                if (CompareItems(item, _exportData[i]) < 0)
                    return i;
            }
            // When no record sorts after the item, it is appended.
            return _exportData.Count;
        }

        /// <summary>
        /// Comparing y with x reverses the date order, so later ExportDate values come first, and a
        /// null date counts as DateTime.MinValue and sorts last. Ties fall back to an ordinal
        /// comparison of the Ids as strings, so Id 10 sorts before Id 9 because "10" is less than
        /// "9".
        /// </summary>
        private int CompareItems(ModelExportDto x, ModelExportDto y)
        {
            // 第1排序键：ExportDate
            var dateCompare = (y.ExportDate ?? DateTime.MinValue).CompareTo(x.ExportDate ?? DateTime.MinValue);
            if (dateCompare != 0) return dateCompare;

            // 第2排序键：Id
            return string.CompareOrdinal(x.Id.ToString(), y.Id.ToString());
        }
        

        /// <summary>
        /// 3DMax.进行数据导出-选中的对象
        /// </summary>
        private ModelExportDto _selectExport = new ModelExportDto();

        public ModelExportDto SelectExport
        {
            get { return _selectExport; }
            set
            {
                // No equality check is made, so every assignment raises a notice.
                _selectExport = value;
                OnPropertyChanged(nameof(SelectExport));
            }
        }

        /// <summary>
        /// 创建可排序视图并挂载事件
        /// </summary>
        private ICollectionView _exportDataView;
        public ICollectionView ExportDataView
        {
            get
            {
                if (_exportDataView == null)
                {
                    // This is the default view, which is shared with any other binding to the same
                    // collection.
                    _exportDataView = CollectionViewSource.GetDefaultView(_exportData);

                    // 监听集合变化
                    _exportData.CollectionChanged += ExportData_CollectionChanged;

                    // 监听每个项的属性变化
                    HookItemPropertyChanged(_exportData);
                }
                return _exportDataView;
            }
        }

        private void ExportData_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                // Records added after the view exists get hooked here, and records removed by the
                // merge are unhooked below, so records dropped from the list stop raising the view
                // notice.
                HookItemPropertyChanged(e.NewItems);
            }

            if (e.OldItems != null)
            {
                UnhookItemPropertyChanged(e.OldItems);
            }
        }

        private void HookItemPropertyChanged(IEnumerable items)
        {
            foreach (ModelExportDto item in items)
            {
                item.PropertyChanged += Item_PropertyChanged;
            }
        }

        private void UnhookItemPropertyChanged(IEnumerable items)
        {
            foreach (ModelExportDto item in items)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }
        }

        /// <summary>
        /// 只监听 Selected 属性变化
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other property, such as Status, are ignored here.
            if (e.PropertyName == nameof(ModelExportDto.Selected))
            {
                // 刷新 ExportDataView 触发重新绑定
                OnPropertyChanged(nameof(ExportDataView));
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
