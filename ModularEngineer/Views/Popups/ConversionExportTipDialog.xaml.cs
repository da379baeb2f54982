/*
 * Records an offline purchase request. The dialog checks the entered email, then builds a license
 * that holds only this machine's hardware code and encrypts it. It posts that license with the
 * email and a timestamp through RequestHelper.SyncAuth, and a result code of 200 shows a toast on
 * the MainWindow and closes the dialog. The constructor subscribes to
 * LocalizationService.LanguageChanged; Window_Unloaded detaches that handler and stops the tracked
 * timers.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using ModularEngineer.Common;
using ModularEngineer.Common.Auth;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.SqlSugar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;
using System;
using System.Text.RegularExpressions;

namespace ModularEngineer.Views.Popups
{
    /// <summary>
    /// Interaction logic for ConversionExportTipDialog.xaml
    /// </summary>
    public partial class ConversionExportTipDialog : Window
    {
        /// <summary>
        /// Set as the DataContext, so the XAML bindings read selected plan, selected module and
        /// payment state from this instance.
        /// </summary>
        public PurchaseViewModel _purchaseViewModel;
        private RequestHelper _request = null;
        private SqlSugarRepository<SystemConfiguration> _configurationRepository;
        private Dictionary<string, JObject> priceObjectMap = new Dictionary<string, JObject>(); // 存储购买金额
        private Dictionary<string, JObject> moduleObjectMap = new Dictionary<string, JObject>(); // 存储返回模块
        /// <summary>
        /// Timers in this list are stopped on unload. A timer's Tick handler is detached only if
        /// that same handler was stored in the timer's Tag.
        /// </summary>
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();
        private MainWindow _mainWindow;

        public ConversionExportTipDialog(MainWindow mainWindow)
        {
            InitializeComponent();
            // 初始化购买视图模型
            _purchaseViewModel = new PurchaseViewModel();
            this.DataContext = _purchaseViewModel;

            _request = new RequestHelper(GlobalSettings.Configuration["InterfaceAddress"]);

            // 数据库操作
            _configurationRepository = new SqlSugarRepository<SystemConfiguration>();

            _mainWindow = mainWindow;

            // 订阅语言变更事件
            if (LocalizationService.Instance != null)
            {
                // Through this handler, the singleton keeps a reference to the dialog until
                // Window_Unloaded removes it.
                LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
            }
        }

        /// <summary>
        /// 语言变更处理
        /// </summary>
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            string oldPlanId = _purchaseViewModel.SelectedPlan?.Id;
            string oldModuleId = _purchaseViewModel.SelectedModule?.Id;
        }

        /// <summary>
        /// 窗口卸载时处理
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // 取消清理还在进行中的支付状态
            _purchaseViewModel.IsPaymentProcessing = false;

            // 取消订阅语言变更事件
            if (LocalizationService.Instance != null)
            {
                LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            }

            foreach (var timer in _timers)
            {
                if (timer.Tag is EventHandler handler)
                {
                    timer.Tick -= handler;
                }
                timer.Stop();
            }
            _timers.Clear();
        }

        /// <summary>
        /// 线下购买点击事件
        /// </summary>
        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace input is rejected before the format check. Each case shows its
            // own localized toast, with the Chinese text used as fallback when the resource is
            // missing.
            if(string.IsNullOrWhiteSpace(txtEmail.Text))
            {
                string emailRequiredMessage = Application.Current.TryFindResource("Language.Tip1")?.ToString() ?? "请先输入邮箱";
                _mainWindow.ShowToast(emailRequiredMessage, 5000);
                return;
            }
            //使用正则表达式验证电子邮箱
            var emailRegex = @"^[\w-]+(\.[\w-]+)*@([\w-]+\.)+[a-zA-Z]{2,7}$";
            // The pattern needs dot-separated pieces of word characters or hyphens, then an @, at
            // least one label ending in a dot, and a final run of 2 to 7 letters. A host part with
            // no dot therefore fails.
            if(!Regex.IsMatch(txtEmail.Text, emailRegex))
            {
                string invalidEmailMessage = Application.Current.TryFindResource("Language.Tip63")?.ToString() ?? "邮箱格式不正确";
                _mainWindow.ShowToast(invalidEmailMessage, 5000);
                return;
            }

            //生成仅提供硬件识别码的授权码
            var licenseModel = new LicenseModel();
            var hardwareCode = Tools.GetHardwareCode();
            // Every other LicenseModel property stays at its default, so the hardware code is the
            // only machine data in the encrypted auth value.
            licenseModel.HardwareCode = hardwareCode;
            var licenseJson = JsonConvert.SerializeObject(licenseModel);
            licenseJson = DES.LisenceEncrypt_A(licenseJson);
            // The email is sent as the username with an empty password, alongside the encrypted
            // license and the value from Tools.GetTimestamp10.
            var postDataObj = new { username = txtEmail.Text, password = string.Empty, auth = licenseJson, timestamp10 = Tools.GetTimestamp10() };
            var postData = JsonConvert.SerializeObject(postDataObj);
            //记录用户邮箱等信息
            var _request = new RequestHelper(GlobalSettings.Configuration["InterfaceAddress"]);
            var httpResponse = await _request.SyncAuth(postData);
            if (httpResponse.Success)
            {
                var result = JsonConvert.DeserializeObject<ResultModel>(httpResponse.RawText);
                // Only a successful response whose parsed code is 200 shows the toast and closes
                // the dialog; any other outcome leaves the dialog open.
                if (result.code == 200)
                {
                    //告知用户，销售人员稍后会带着兑换码通过邮箱联系用户
                    string recordSuccessMessage = Application.Current.TryFindResource("Language.RecordSuccess")?.ToString() ?? "记录成功，销售人员稍后通过邮箱联系您。";
                    _mainWindow.ShowToast(recordSuccessMessage, 5000);
                    this.Close();
                }
                return;
            }
        }
    }
}
