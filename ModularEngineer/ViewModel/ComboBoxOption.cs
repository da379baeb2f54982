using System.ComponentModel;

namespace ModularEngineer.ViewModel
{
    /// <summary>
    /// One entry of a tree screen's combo box: Name is "FloorTree", "ProfessionalTree" or a custom
    /// tree id; Type is 1 floor, 2 professional, 3 custom. Display is re-set when the language
    /// changes, so it raises a change notice.
    /// </summary>
    public class ComboBoxOption : INotifyPropertyChanged
    {
        private string _display;

        public string Name { get; set; }

        public string Display
        {
            get => _display;
            set
            {
                if (_display != value)
                {
                    _display = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Display)));
                }
            }
        }

        public int Type { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// The same entry on the export tree screen.
    /// </summary>
    public class ExportComboBoxOption : ComboBoxOption
    {
    }
}
