using System.Collections.Generic;
using System.ComponentModel;

namespace ModularEngineer.Data.Models
{
    /// <summary>
    /// Node of the part-export property tree: a property set with its properties as Children
    /// (propertyname is null on a set node). Also the list of chosen properties handed to
    /// ModelRepository.GetPropertyList. IsChecked is bound two-way and set from code on other
    /// nodes, so it raises a change notice.
    /// </summary>
    public class PropertyTreeDto : GroupPropertyDto, INotifyPropertyChanged
    {
        private bool _isChecked;

        public string DisplayName { get; set; }
        public bool IsSelected { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
        }

        public List<PropertyTreeDto> Children { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
