/*
 * Drives a purchase window that lists membership plans and add-on modules from the server, creates
 * payment orders for the chosen item and watches those orders until the server reports an outcome.
 * GetPriceList fills the view model's Plans (type 0) and Modules (type 1) and picks a default
 * selection. Choosing a plan or pressing a buy button calls PlaceOrder, which caches the order in
 * priceObjectMap or moduleObjectMap by item Id and starts a ten-second DispatcherTimer that polls
 * the order status. A returned license is written to the SystemConfiguration table and to
 * GlobalSettings, and the list is reloaded. Window_Unloaded detaches the language event and stops
 * every tracked timer.
 */
using Microsoft.Win32;
using ModularEngineer.Common;
using ModularEngineer.Common.Auth;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.SqlSugar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.Record;
using SqlSugar;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ModularEngineer.Views.Popups
{
    /// <summary>
    /// Purchase.xaml 的交互逻辑
    /// </summary>
    public partial class Purchase : Window
    {
        /// <summary>
        /// View model bound as DataContext. It holds Plans, Modules, the two selections, and flags
        /// such as HasUnlimitedCapacity and IsPaymentProcessing that the handlers below read and
        /// set.
        /// </summary>
        public PurchaseViewModel _purchaseViewModel;
        /// <summary>
        /// Client for the price list, order creation and order status calls. It is built from the
        /// InterfaceAddress setting in the constructor.
        /// </summary>
        private RequestHelper? _request;
        /// <summary>
        /// Repository used only inside the order polling handler, where it writes the updated
        /// license row.
        /// </summary>
        private readonly SqlSugarRepository<SystemConfiguration>? _configurationRepository = null;
        /// <summary>
        /// Owner window, used for toasts and as the Owner of agreement windows.
        /// </summary>
        private MainWindow? _mainWindow;
        // 新增：缓存支付信息的map
        private Dictionary<string, JObject> priceObjectMap = new Dictionary<string, JObject>();
        // 新增：缓存支付信息的map
        private Dictionary<string, JObject> moduleObjectMap = new Dictionary<string, JObject>();
        
        // 新增：用于跟踪活动的支付定时器
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();
        /// <summary>
        /// The view model and DataContext are set before GetPriceList, because the fetch clears and
        /// fills the bound collections. GetPriceList is async void, so the constructor does not
        /// wait for the list: it runs up to its first await, and the rest continues later on the UI
        /// thread. The LanguageChanged subscription made here is undone in Window_Unloaded.
        /// </summary>
        public Purchase(MainWindow mainWindow)
        {
            InitializeComponent();
            _purchaseViewModel = new PurchaseViewModel();
            DataContext = _purchaseViewModel;
            _request = new RequestHelper(GlobalSettings.Configuration["InterfaceAddress"]);
            _configurationRepository = new SqlSugarRepository<SystemConfiguration>();
            GetPriceList();
            _mainWindow = mainWindow;
            // When the LocalizationService singleton is absent, no handler is attached, and
            // language changes do not refresh this window.
            if (LocalizationService.Instance != null)
            {
                LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
            }
        }

        /// <summary>
        /// 获取价格列表
        /// </summary>
        public async void GetPriceList()
        {
            // Selections are captured before the collections are cleared. This lets the same plan
            // and module be selected again once the new list is built, for example after a
            // language or mode switch.
            var currentPlanId = _purchaseViewModel.SelectedPlan?.Id;
            var currentModuleId = _purchaseViewModel.SelectedModule?.Id;

            // Request body: a 10-digit timestamp from Tools.GetTimestamp10 and the OemCode
            // setting, serialized to JSON.
            var obj = new
            {
                timestamp = Tools.GetTimestamp10(),
                OemCode = GlobalSettings.Configuration["OemCode"]
            };

            // On a transport failure (Success false), the lists are left as they were and only the
            // Tip7 toast below is shown.
            var priceListResponse = await _request.GetPriceList(JsonConvert.SerializeObject(obj));

            if (priceListResponse.Success)
            {
                // Both lists are cleared only after a successful response, so the old entries stay
                // visible while the request is in flight.
                _purchaseViewModel.Plans.Clear();
                _purchaseViewModel.Modules.Clear();

                // A successful HTTP call can still carry a non-200 result code. In that case the
                // lists stay empty after the clear above, and no message is shown.
                var resultModel = JsonConvert.DeserializeObject<ResultModel>(priceListResponse.RawText);
                if (resultModel.code == 200)
                {
                    // data is serialized and parsed again to turn the loosely typed payload into a
                    // list of Membership objects.
                    var membershipRights = JsonConvert.DeserializeObject<List<Membership>>
                        (JsonConvert.SerializeObject(resultModel.data));

                    // 检查是否有已购买的永久会员，如果有则将所有会员设置为不可购买
                    bool hasUnlimitedCapacity = membershipRights.Any(p => p.isBuy && p.type == 0 && p.modelCapacity == -1 && p.gisCapacity == -1);
                    // True when any bought type-0 item has both modelCapacity and gisCapacity at
                    // -1. Such a purchase marks every unbought plan as not purchasable further
                    // down.
                    _purchaseViewModel.HasUnlimitedCapacity = hasUnlimitedCapacity;

                    // 获取可用模块列表（type==1的项）
                    var moduleRights = membershipRights.Where(p => p.type == 1).ToList();

                    // HasAllModules is only written when at least one type-1 item exists; with
                    // none, the flag keeps its previous value. On a non-empty list it is true only
                    // if every module is bought.
                    if (moduleRights.Count > 0)
                    {
                        bool hasAllModules = moduleRights.All(p => p.isBuy);
                        _purchaseViewModel.HasAllModules = hasAllModules;
                    }

                    // Each entry becomes one MembershipPlan. Type 0 goes to Plans and type 1 to
                    // Modules; an entry of any other type is built but added to neither.
                    foreach (var membership in membershipRights)
                    {
                        // Period maps timeType 0, 1 and 2 to 12, 3 and 1 months, and 3 to 7 days;
                        // any other value gives 1 day. Price puts the symbol after the amount for
                        // JPY and before it otherwise. For example, price 500 with symbol $ gives
                        // $ followed by FormatAmount(500).
                        var plan = new MembershipPlan
                        {
                            Id = membership.id,
                            IsBuy = membership.isBuy,
                            Period = membership.timeType == 0 ? string.Format(Application.Current.TryFindResource("Language.ValidityPeriodMonth").ToString(), "12") :
                            membership.timeType == 1 ? string.Format(Application.Current.TryFindResource("Language.ValidityPeriodMonth").ToString(), "3") : 
                            membership.timeType == 2 ? string.Format(Application.Current.TryFindResource("Language.ValidityPeriodMonth").ToString(), "1") :
                            membership.timeType == 3 ? string.Format(Application.Current.TryFindResource("Language.ValidityPeriodDay").ToString(), "7") :
                            string.Format(Application.Current.TryFindResource("Language.ValidityPeriodDay").ToString(), "1"),
                            Price = membership.currencyCode == "JPY" 
                            ? Tools.FormatAmount((long)membership.price) + membership.currencySymbol
                            : membership.currencySymbol + Tools.FormatAmount((long)membership.price),
                            CurrencySymbol = membership.currencySymbol,
                            CurrencyCode = membership.currencyCode
                        };
                        // 如果已经购买过永久会员，则所有会员都不可再购买
                        if (hasUnlimitedCapacity && membership.type == 0 && !membership.isBuy)
                        {
                            // Only unbought type-0 items are blocked. Bought plans keep whatever
                            // IsPurchasable MembershipPlan gives them, and modules are not
                            // affected.
                            plan.IsPurchasable = false;
                        }
                        if (membership.type == 0)
                        {
                            // name is read as parts separated by '|', each starting with a
                            // language code and a colon. For a name like zh:A|en:B with Language
                            // en, the parts are zh:A and en:B, and Name becomes B. If no part has
                            // the prefix, Name is null. A Language value outside the ten codes
                            // below leaves Name unset.
                            var tempNames = membership.name.Split('|').ToList();
                            if (GlobalSettings.Configuration["Language"] == "zh")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("zh:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                            else if (GlobalSettings.Configuration["Language"] == "tw")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("tw:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                            else if (GlobalSettings.Configuration["Language"] == "en")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("en:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                            else if (GlobalSettings.Configuration["Language"] == "ja")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("ja:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                            else if (GlobalSettings.Configuration["Language"] == "ar")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("ar:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                            else if (GlobalSettings.Configuration["Language"] == "fr")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("fr:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                            else if (GlobalSettings.Configuration["Language"] == "pt")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("pt:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                            else if (GlobalSettings.Configuration["Language"] == "es")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("es:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                            else if (GlobalSettings.Configuration["Language"] == "ru")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("ru:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                            else if (GlobalSettings.Configuration["Language"] == "de")
                            {
                                plan.Name = tempNames
                                .Where(s => s.StartsWith("de:"))
                                .Select(s => s.Substring(3))
                                .FirstOrDefault();
                            }
                        }
                        else if (membership.type == 1)
                        {
                            // A module's name comes from the first comma-separated code in
                            // modules, looked up as a Language.<code> resource. If that resource
                            // is missing, Name stays unset.
                            var tempNames = membership.modules.Split(",").ToList();
                            if (tempNames.Count > 0)
                            {
                                var pram = Application.Current.TryFindResource($"Language.{tempNames[0]}");
                                if (pram != null)
                                    plan.Name = pram.ToString();
                            }
                        }

                        // A zero price marks the item as free and already owned. This shows
                        // Unlimited as its period and keeps it out of the default-selection
                        // candidates below.
                        if (membership.price == 0L)
                        {
                            plan.Period = Application.Current.TryFindResource("Language.Unlimited").ToString();
                            plan.IsBuy = true;
                            plan.IsFree = true;
                        }

                        // A positive capacity is shown as a limit; for example, modelCapacity 50
                        // gives the ModelCapacity text followed by <= 50GB. Zero or negative
                        // values, including -1, show the Unlimited text instead. The GIS and CAD
                        // blocks below follow the same rule.
                        if (membership.modelCapacity > 0)
                            plan.ModelCapacity = Application.Current.TryFindResource("Language.ModelCapacity").ToString() + $" <= {membership.modelCapacity}GB";
                        else
                            plan.ModelCapacity = Application.Current.TryFindResource("Language.ModelCapacity").ToString() + " " + Application.Current.TryFindResource("Language.Unlimited").ToString();

                        if (membership.gisCapacity > 0)
                            plan.GisCapacity = Application.Current.TryFindResource("Language.GisCapacity").ToString() + $" <= {membership.gisCapacity}GB";
                        else
                            plan.GisCapacity = Application.Current.TryFindResource("Language.GisCapacity").ToString() + " " + Application.Current.TryFindResource("Language.Unlimited").ToString();

                        if (membership.cadCapacity > 0)
                            plan.CADCapacity = Application.Current.TryFindResource("Language.CADCapacity").ToString() + $" <= {membership.cadCapacity}GB";
                        else
                            plan.CADCapacity = Application.Current.TryFindResource("Language.CADCapacity").ToString() + " " + Application.Current.TryFindResource("Language.Unlimited").ToString();


                        // Only plans list features. Each comma-separated code in modules that has
                        // a Language.<code> resource adds one feature line, and unknown codes are
                        // skipped. An empty modules value falls back to the single MXCK resource.
                        if (membership.type == 0)
                        {
                            if (!string.IsNullOrEmpty(membership.modules))
                            {
                                foreach (var module in membership.modules.Split(",").ToList())
                                {
                                    var keyValue = Application.Current.TryFindResource($"Language.{module}");
                                    if (keyValue != null)
                                        plan.Features.Add(keyValue.ToString());
                                }
                            }
                            else
                            {
                                var keyValue = Application.Current.TryFindResource($"Language.MXCK");
                                if (keyValue != null)
                                    plan.Features.Add(keyValue.ToString());
                            }
                        }

                        if (membership.type == 0)
                        {
                            _purchaseViewModel.Plans.Add(plan);
                        }
                        else if (membership.type == 1)
                        {
                            _purchaseViewModel.Modules.Add(plan);
                        }
                    }

                    // 设置 SelectedItem 为第一个可购买的计划
                    if (_purchaseViewModel.Plans.Count > 0)
                    {
                        // Only unbought items are candidates, so bought or free items are never
                        // auto-selected. If every plan is bought, SelectedPlan is not reassigned
                        // here.
                        var purchasablePlans = _purchaseViewModel.Plans.Where(p => !p.IsBuy).ToList();
                        if (purchasablePlans.Count > 0)
                        {
                            // 如果之前选择了某个计划且该计划仍然存在于新列表中，则保持选择
                            if (!string.IsNullOrEmpty(currentPlanId) && purchasablePlans.Any(p => p.Id == currentPlanId))
                            {
                                // The plan is selected again by Id, which yields the newly built
                                // MembershipPlan instance, since Clear removed the old object.
                                _purchaseViewModel.SelectedPlan = purchasablePlans.FirstOrDefault(p => p.Id == currentPlanId);
                            }
                            else
                            {
                                _purchaseViewModel.SelectedPlan = purchasablePlans[0];
                            }
                        }
                    }
                    if (_purchaseViewModel.Modules.Count > 0)
                    {
                        // Modules follow the same rule as plans: keep the previous module if it is
                        // still unbought, otherwise take the first unbought one.
                        var purchasableModules = _purchaseViewModel.Modules.Where(p => !p.IsBuy).ToList();
                        if (purchasableModules.Count > 0)
                        {
                            if (!string.IsNullOrEmpty(currentModuleId) && purchasableModules.Any(m => m.Id == currentModuleId))
                            {
                                _purchaseViewModel.SelectedModule = purchasableModules.FirstOrDefault(m => m.Id == currentModuleId);
                            }
                            else
                            {
                                _purchaseViewModel.SelectedModule = purchasableModules[0];
                            }
                        }
                    }
                }
            }
            else
            {
                // Shown only when the HTTP call itself fails.
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.Tip7").ToString(), 5000);
            }
        }
        /// <summary>
        /// 当选择的套餐改变时
        /// </summary>
        private async void ListPrice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every selection change refreshes the price text and may create an order, because
            // UpdateSelectedPlanUI calls PlaceOrder for any plan that has no cached order.
            UpdateSelectedPlanUI();
        }
        /// <summary>
        /// 更新UI中与所选套餐相关的显示内容
        /// </summary>
        private async void UpdateSelectedPlanUI()
        {
            // Only an unbought, purchasable plan gets a price and a tip decision. Every other case
            // collapses PriceDifferenceTip and leaves txt_ActualPrice unchanged.
            if (_purchaseViewModel.SelectedPlan != null)
            {
                if (!_purchaseViewModel.SelectedPlan.IsBuy && _purchaseViewModel.SelectedPlan.IsPurchasable)
                {
                    // A cached order supplies the server's payment amount. Switching back to a
                    // plan therefore shows the same price without a new order, formatted with the
                    // same JPY suffix rule as the list prices.
                    if (priceObjectMap.ContainsKey(_purchaseViewModel.SelectedPlan.Id))
                    {
                        var price = Tools.FormatAmount((long)priceObjectMap[_purchaseViewModel.SelectedPlan.Id]["payment"]);
                        txt_ActualPrice.Text = _purchaseViewModel.SelectedPlan.CurrencyCode == "JPY"
                        ? price + _purchaseViewModel.SelectedPlan.CurrencySymbol
                        : _purchaseViewModel.SelectedPlan.CurrencySymbol + price;
                    }
                    else
                    {
                        // No cached order yet: PlaceOrder creates one, fills txt_ActualPrice,
                        // caches the reply and also starts a status-polling timer for that order.
                        await PlaceOrder();
                    }

                    // 判断是否存在未满足的容量限制
                    bool isUnlimitedSelected = _purchaseViewModel.SelectedPlan.ModelCapacity == Application.Current.TryFindResource("Language.Unlimited").ToString()
                    && _purchaseViewModel.SelectedPlan.GisCapacity == Application.Current.TryFindResource("Language.Unlimited").ToString();
                    // Both flags compare capacity texts directly with the Unlimited resource text.
                    // The tip is shown only when the selected plan's model and GIS texts both
                    // equal that text and some bought plan has either text differing from it.
                    var hasOwnedLimitedPlan = _purchaseViewModel.Plans.Any(p => p.IsBuy
                        && (p.ModelCapacity != Application.Current.TryFindResource("Language.Unlimited").ToString()
                        || p.GisCapacity != Application.Current.TryFindResource("Language.Unlimited").ToString()));

                    if (isUnlimitedSelected && hasOwnedLimitedPlan)
                    {
                        PriceDifferenceTip.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        PriceDifferenceTip.Visibility = Visibility.Collapsed;
                    }

                }
                else
                {
                    PriceDifferenceTip.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                PriceDifferenceTip.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Creates an order for the selected plan, or for the selected module when isModule is
        /// true, unless one is already cached for that Id. The caller must have a non-null
        /// selection of the matching kind, because its Id, symbol and code are read first. On a 200
        /// reply with both orderNumber and url, the reply is cached, the matching price TextBlock
        /// is set from payment, and a timer polls the order every ten seconds.
        /// </summary>
        public async Task PlaceOrder(bool isModule = false)
        {
            string currencySymbol = string.Empty;
            string currencyCode = string.Empty;
            string itemId = isModule ? _purchaseViewModel.SelectedModule.Id : _purchaseViewModel.SelectedPlan.Id;
            int quantity = 1;
            // Plans and modules use separate caches and price labels, so a plan and a module with
            // the same Id do not collide.
            Dictionary<string, JObject> objectMap = isModule ? moduleObjectMap : priceObjectMap;
            TextBlock priceText = isModule ? txt_ModuleActualPrice : txt_ActualPrice;
            currencySymbol = isModule ? _purchaseViewModel.SelectedModule.CurrencySymbol : _purchaseViewModel.SelectedPlan.CurrencySymbol;
            currencyCode = isModule ? _purchaseViewModel.SelectedModule.CurrencyCode : _purchaseViewModel.SelectedPlan.CurrencyCode;

            // The body sends the item as a one-element itemId array with quantity 1.
            var obj = new
            {
                itemId = new string[] { itemId },
                timestamp = Tools.GetTimestamp10(),
                oemCode = GlobalSettings.Configuration["OemCode"],
                quantity = quantity,
                languageCode = GlobalSettings.Configuration["language"]
            };

            // 如果缓存中没有，调用接口并缓存结果
            if (objectMap.ContainsKey(itemId))
            {
            }
            else
            {
                // The reply is cached only when the call succeeds with result code 200 and both
                // orderNumber and url are present. Any other outcome leaves the cache without this
                // Id, so the next selection or buy click tries again.
                var response = await _request.PlaceOrder(JsonConvert.SerializeObject(obj));
                if (response.Success)
                {
                    var resultModel = JsonConvert.DeserializeObject<ResultModel>(response.RawText);
                    if (resultModel.code == 200)
                    {
                        var orderInfo = Tools.ConvertTo<JObject>(resultModel.data);
                        if (orderInfo.TryGetValue("orderNumber", StringComparison.OrdinalIgnoreCase, out JToken orderNumber) && orderInfo.TryGetValue("url", StringComparison.OrdinalIgnoreCase, out JToken url))
                        {
                            // payment is read by indexer and cast to long, so it must be present
                            // and numeric in the reply.
                            var price = Tools.FormatAmount((long)orderInfo["payment"]);
                            // This second ContainsKey check covers another call having cached the
                            // same Id while this one awaited the request, since Add throws on a
                            // duplicate key.
                            if (!objectMap.ContainsKey(itemId))
                            {
                                objectMap.Add(itemId, orderInfo);
                            }

                            priceText.Text = currencyCode == "JPY"
                            ? price + currencySymbol
                            : currencySymbol + price;

                            // Each created order gets its own timer. Its first status check runs
                            // ten seconds after the order is created.
                            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                            // The handler is declared before it is assigned so the lambda can
                            // refer to itself and detach from Tick when polling ends.
                            EventHandler handler = null!;
                            handler = async (s, args) =>
                            {
                                // Each tick sends the order number with a fresh timestamp, the
                                // OemCode and the current AuthorizationCode setting.
                                var param = new
                                {
                                    orderNumber = orderNumber.ToString(),
                                    timestamp = Tools.GetTimestamp10(),
                                    oemCode = GlobalSettings.Configuration["OemCode"],
                                    authorizationCode = GlobalSettings.Configuration["AuthorizationCode"]
                                };
                                // The timer keeps running, and the order is checked again on the
                                // next tick, in three cases: a failed status call, a code outside
                                // 200 to 204, or a 200 reply without a lincese field.
                                var secResponse = await _request.GetOrderInfo(JsonConvert.SerializeObject(param));
                                if (secResponse.Success)
                                {
                                    var secResultModel = JsonConvert.DeserializeObject<ResultModel>(secResponse.RawText);
                                    if (secResultModel.code == 200)
                                    {
                                        var orderMessage = Tools.ConvertTo<JObject>(secResultModel.data);
                                        // A lincese value ends polling as a completed purchase. It
                                        // goes through DES.LisenceDecrypt_A, gets the latest
                                        // system event record id and a new sync time, and goes
                                        // through DES.LisenceEncrypt_A before it is stored.
                                        if (orderMessage.TryGetValue("lincese", StringComparison.OrdinalIgnoreCase, out JToken value))
                                        {
                                            // 解密更新License
                                            var LicenseContent = DES.LisenceDecrypt_A(value.ToString());
                                            var license = JsonConvert.DeserializeObject<LicenseModel>(LicenseContent);
                                            license.EventId = Tools.GetSystemEventLastRecordId();
                                            license.LastSyncTime = Tools.GetTimestamp10();
                                            LicenseContent = JsonConvert.SerializeObject(license);
                                            LicenseContent = DES.LisenceEncrypt_A(LicenseContent);
                                            // 存储授权信息到数据库
                                            var id = GlobalSettings.ConfigurationKeyIdMap["AuthorizationCode"];
                                            // The row id for AuthorizationCode comes from
                                            // GlobalSettings.ConfigurationKeyIdMap. Both the
                                            // stored row and the in-memory setting are replaced,
                                            // so the database and GlobalSettings hold the same
                                            // value.
                                            var config = _configurationRepository.GetById(id);
                                            config.Value = LicenseContent;
                                            _configurationRepository.Update(config);
                                            // 更新内存中的配置
                                            GlobalSettings.Configuration["AuthorizationCode"] = LicenseContent;

                                            // Tip13 is shown, and the list is reloaded so the
                                            // bought item appears as owned and the selection moves
                                            // to an unbought one.
                                            var message = Application.Current.TryFindResource("Language.Tip13").ToString();
                                            _mainWindow.ShowToast(message, 5000);
                                            //弹出成功
                                            GetPriceList();
                                            // Ending a poll takes these steps: stop the timer,
                                            // detach the handler, clear Tag, drop the timer from
                                            // _timers so Window_Unloaded does not touch it again,
                                            // then clear IsPaymentProcessing. The same steps
                                            // repeat for codes 204, 201, 202 and 203.
                                            timer.Stop();
                                            timer.Tick -= handler;
                                            timer.Tag = null;
                                            _timers.Remove(timer);
                                            _purchaseViewModel.IsPaymentProcessing = false;
                                        }
                                    }
                                    else if (secResultModel.code == 204)
                                    {
                                        // Code 204 shows Tip12 before stopping. Codes 201, 202 and
                                        // 203 stop polling with no message and no list reload.
                                        var message = Application.Current.TryFindResource("Language.Tip12").ToString();
                                        _mainWindow.ShowToast(message, 5000);
                                        timer.Stop();
                                        timer.Tick -= handler;
                                        timer.Tag = null;
                                        _timers.Remove(timer);
                                        _purchaseViewModel.IsPaymentProcessing = false;
                                    }
                                    else if (secResultModel.code == 201)
                                    {
                                        timer.Stop();
                                        timer.Tick -= handler;
                                        timer.Tag = null;
                                        _timers.Remove(timer);
                                        _purchaseViewModel.IsPaymentProcessing = false;
                                    }
                                    else if (secResultModel.code == 202 || secResultModel.code == 203)
                                    {
                                        timer.Stop();
                                        timer.Tick -= handler;
                                        timer.Tag = null;
                                        _timers.Remove(timer);
                                        _purchaseViewModel.IsPaymentProcessing = false;
                                    }
                                }
                            };
                            timer.Tick += handler;
                            timer.Start();
                            // Tag keeps the handler so Window_Unloaded can detach it from outside
                            // this closure.
                            timer.Tag = handler; // 保存引用
                            _timers.Add(timer); // 添加到跟踪列表
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Encodes the System.Drawing bitmap as PNG into memory and loads it into a WPF
        /// BitmapImage. OnLoad reads the whole stream during EndInit, which lets the using block
        /// dispose the stream before the image is used. Freeze makes the image read-only and usable
        /// across threads.
        /// </summary>
        private BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                // The stream is rewound after Save so BitmapImage reads the PNG from its start.
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();
                bitmapimage.Freeze();
                return bitmapimage;
            }
        }

        /// <summary>
        /// Captures the selected plan Id, then reloads the list so names, periods and capacity
        /// texts come from the new language resources. UpdateSelectedPlanUI runs only when the
        /// selected plan Id differs from the captured one.
        /// </summary>
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            var currentPlanId = _purchaseViewModel.SelectedPlan?.Id;
            var currentModuleId = _purchaseViewModel.SelectedModule?.Id;
            // 语言改变时重新获取价格列表
            GetPriceList();

            if(_purchaseViewModel.SelectedPlan?.Id != currentPlanId)
            {
                UpdateSelectedPlanUI();
            }
        }

        /// <summary>
        /// Clears IsPaymentProcessing and detaches the language handler so the service no longer
        /// holds this window. It then stops every tracked order timer, first detaching the handler
        /// saved in Tag so no further ticks reach it. Orders already cached stay in the maps.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            _purchaseViewModel.IsPaymentProcessing = false;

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
        /// Switching to accumulative mode empties both order caches, so the next selection or buy
        /// click creates new orders, and then reloads the list. Timers started for earlier orders
        /// keep running. The null check lets the handler run if Checked is raised during
        /// InitializeComponent, before the view model exists.
        /// </summary>
        private void RbAccumulative_Checked(object sender, RoutedEventArgs e)
        {
            if (_purchaseViewModel != null)
            {
                _purchaseViewModel.IsAccumulative = true;
                priceObjectMap.Clear(); // 切换模式时清除缓存
                moduleObjectMap.Clear(); 
                GetPriceList(); // 重新获取价格列表
            }
        }

        /// <summary>
        /// Works like RbAccumulative_Checked but sets IsAccumulative to false; the caches are
        /// cleared and the list reloaded in the same way.
        /// </summary>
        private void RbRestart_Checked(object sender, RoutedEventArgs e)
        {
            if (_purchaseViewModel != null)
            {
                _purchaseViewModel.IsAccumulative = false;
                priceObjectMap.Clear(); // 切换模式时清除缓存
                moduleObjectMap.Clear(); 
                GetPriceList(); // 重新获取价格列表
            }
        }

        /// <summary>
        /// Runs only for an unbought, purchasable plan. IsPaymentProcessing is raised before
        /// PlaceOrder, and each exit that cannot open a payment page lowers it again. Once the
        /// browser opens, the flag stays raised until the polling timer ends or the window unloads.
        /// </summary>
        private async void PurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_purchaseViewModel.SelectedPlan != null && !_purchaseViewModel.SelectedPlan.IsBuy && _purchaseViewModel.SelectedPlan.IsPurchasable)
            {
                _purchaseViewModel.IsPaymentProcessing = true;
                await PlaceOrder();
                // PlaceOrder returns nothing, so success is judged by whether an order for this Id
                // is now cached. If one was cached earlier, no new order is made and the earlier
                // url is reused.
                if (priceObjectMap.ContainsKey(_purchaseViewModel.SelectedPlan.Id))
                {
                    if (priceObjectMap[_purchaseViewModel.SelectedPlan.Id].TryGetValue("url", StringComparison.OrdinalIgnoreCase, out JToken url))
                    {
                        var linkUrl = url.ToString();
                        // Only absolute http or https URLs are opened. For example, a relative
                        // path or a file: URI falls through to the else branch, which just resets
                        // the flag.
                        if (!string.IsNullOrEmpty(linkUrl) && Uri.TryCreate(linkUrl, UriKind.Absolute, out Uri? linkUri)
                            && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                        {
                            // UseShellExecute hands the URL to the shell so the default browser
                            // opens it. A failure is shown as a toast with the exception message,
                            // and the flag is lowered.
                            try
                            {
                                // 使用默认浏览器打开链接
                                System.Diagnostics.Process.Start(new ProcessStartInfo
                                {
                                    FileName = linkUrl,
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception ex)
                            {
                                _mainWindow.ShowToast("无法打开浏览器: " + ex.Message, 5000);
                                _purchaseViewModel.IsPaymentProcessing = false;
                            }
                        }
                        else
                        {
                            _purchaseViewModel.IsPaymentProcessing = false;
                        }
                    }
                    else
                    {
                        _purchaseViewModel.IsPaymentProcessing = false;
                    }
                }
                else
                {
                    _purchaseViewModel.IsPaymentProcessing = false;
                }
            }
        }

        /// <summary>
        /// Same flow as PurchaseButton_Click, but for the selected module, using PlaceOrder(true)
        /// and moduleObjectMap. The condition checks only that a module is selected and unbought;
        /// it does not check IsPurchasable.
        /// </summary>
        private async void ModulePurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            if(_purchaseViewModel.SelectedModule != null && !_purchaseViewModel.SelectedModule.IsBuy)
            {
                _purchaseViewModel.IsPaymentProcessing = true;
                await PlaceOrder(true);
                if (moduleObjectMap.ContainsKey(_purchaseViewModel.SelectedModule.Id))
                {
                    if (moduleObjectMap[_purchaseViewModel.SelectedModule.Id].TryGetValue("url", StringComparison.OrdinalIgnoreCase, out JToken url))
                    {
                        var linkUrl = url.ToString();
                        // Same absolute http/https check as for plans before the URL is handed to
                        // the shell.
                        if (!string.IsNullOrEmpty(linkUrl) && Uri.TryCreate(linkUrl, UriKind.Absolute, out Uri? linkUri)
                            && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                        {
                            try
                            {
                                // 使用默认浏览器打开链接
                                System.Diagnostics.Process.Start(new ProcessStartInfo
                                {
                                    FileName = linkUrl,
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception ex)
                            {
                                _mainWindow.ShowToast("无法打开浏览器: " + ex.Message, 5000);
                                _purchaseViewModel.IsPaymentProcessing = false;
                            }
                        }
                        else
                        {
                            _purchaseViewModel.IsPaymentProcessing = false;
                        }
                    }
                    else
                    {
                        _purchaseViewModel.IsPaymentProcessing = false;
                    }
                }
                else
                {
                    _purchaseViewModel.IsPaymentProcessing = false;
                }
            }
        }

        /// <summary>
        /// Opens the agreement text keyed UserAgreement as a modeless window owned by the main
        /// window and kept out of the taskbar. The two handlers below do the same for PrivacyPolicy
        /// and RefundPolicy.
        /// </summary>
        private void hlTermsOfService_Click(object sender, RoutedEventArgs e)
        {
            var termsWindow = new AgreementWindow("UserAgreement");
            termsWindow.Owner = _mainWindow;
            termsWindow.ShowInTaskbar = false;
            termsWindow.Show();
        }

        private void hlPrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            var termsWindow = new AgreementWindow("PrivacyPolicy");
            termsWindow.Owner = _mainWindow;
            termsWindow.ShowInTaskbar = false;
            termsWindow.Show();
        }
        private void hlRefundPolicy_Click(object sender, RoutedEventArgs e)
        {
            var termsWindow = new AgreementWindow("RefundPolicy");
            termsWindow.Owner = _mainWindow;
            termsWindow.ShowInTaskbar = false;
            termsWindow.Show();
        }
    }
}
