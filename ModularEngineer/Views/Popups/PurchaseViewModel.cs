using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ModularEngineer.Views.Popups
{
    /// <summary>
    /// Purchase screen state: the plans (type 0) and modules (type 1) from the price list, and the
    /// chosen one of each. Purchase.xaml binds Plans/SelectedPlan and Modules/SelectedModule.
    /// </summary>
    public class PurchaseViewModel : INotifyPropertyChanged
    {
        private MembershipPlan _selectedPlan;
        private MembershipPlan _selectedModule;

        public ObservableCollection<MembershipPlan> Plans { get; } = new ObservableCollection<MembershipPlan>();

        public ObservableCollection<MembershipPlan> Modules { get; } = new ObservableCollection<MembershipPlan>();

        public MembershipPlan SelectedPlan
        {
            get => _selectedPlan;
            set { _selectedPlan = value; OnPropertyChanged(nameof(SelectedPlan)); }
        }

        public MembershipPlan SelectedModule
        {
            get => _selectedModule;
            set { _selectedModule = value; OnPropertyChanged(nameof(SelectedModule)); }
        }

        /// <summary>
        /// A bought plan with unlimited model and GIS capacity; no other plan can then be bought.
        /// </summary>
        public bool HasUnlimitedCapacity { get; set; }

        public bool HasAllModules { get; set; }

        public bool IsPaymentProcessing { get; set; }

        /// <summary>
        /// Accumulative (true) or restart (false) pricing, chosen by the radio buttons.
        /// </summary>
        public bool IsAccumulative { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// One entry of the price list the server returns. type 0 is a plan, 1 a module; a capacity
    /// of -1 or less than 1 is unlimited; timeType 0 is 12 months, 1 three months, 2 one month,
    /// 3 seven days, anything else one day; name is "zh:…|en:…"; modules is a comma list.
    /// </summary>
    public class Membership
    {
        public string id { get; set; }
        public bool isBuy { get; set; }
        public int type { get; set; }
        public double modelCapacity { get; set; }
        public double gisCapacity { get; set; }
        public double cadCapacity { get; set; }
        public int timeType { get; set; }
        public decimal price { get; set; }
        public string currencyCode { get; set; }
        public string currencySymbol { get; set; }
        public string name { get; set; }
        public string modules { get; set; }
    }
}
