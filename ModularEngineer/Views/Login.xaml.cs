/*
 * Drives an email sign-in page: the user enters an address, passes a slide check, requests a code
 * from the server, then submits that code with an authorization value to sign in. After a
 * successful send, a one-second DispatcherTimer counts down from 60. _remainingSeconds is the
 * state shared by Timer_Tick, UpdateUI and ShowLoadingState, and it decides when the send button
 * may be enabled again. Every user-facing message is read from application resources keyed
 * Language.* and shown through the owning MainWindow's toast.
 */
using ModularEngineer.Common;
using ModularEngineer.Common.Auth;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.Services;
using Newtonsoft.Json;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ModularEngineer.Views
{
    /// <summary>
    /// Login.xaml 的交互逻辑
    /// </summary>
    public partial class Login : Page
    {
        /// <summary>
        /// Host window, used for toasts and for resetting navigation once sign-in succeeds.
        /// </summary>
        private MainWindow _mainWindow;
        private RequestHelper _request;
        private DispatcherTimer _timer;
        /// <summary>
        /// Seconds left before another code may be requested; 0 means no countdown is running.
        /// </summary>
        private int _remainingSeconds;
        SqlSugarRepository<SystemConfiguration> _configurationRepository;


        public Login(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            // The request helper's base address comes from the InterfaceAddress configuration
            // entry.
            _request = new RequestHelper(GlobalSettings.Configuration["InterfaceAddress"]);


            _configurationRepository = new SqlSugarRepository<SystemConfiguration>();

            // The timer is created stopped and only starts after a code has been sent
            // successfully.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += Timer_Tick;
        }


        /// <summary>
        /// Opens the slide check as a modal dialog, owned by this page's window when one exists, so
        /// the call blocks until the dialog closes. It returns true only if the dialog reports
        /// IsVerified.
        /// </summary>
        private bool ShowSlideVerification()
        {
            var slideVerify = new ModularEngineer.Views.Popups.SlideVerify();
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                slideVerify.Owner = parentWindow;
            }

            slideVerify.ShowDialog();
            return slideVerify.IsVerified;
        }

        /// <summary>
        /// Runs three checks in order, each ending with a toast on failure: the address is not
        /// empty, it has a valid email shape, and the slide check passes. Only then is a code
        /// requested.
        /// </summary>
        private async void BtnSendEmailCode_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtEmail.Text))
            {
                string message = Application.Current.TryFindResource("Language.Tip1").ToString();
                _mainWindow.ShowToast(message);
                return;
            }

            // The address needs a local part, an @, at least one label ending in a dot, and a
            // final 2 to 7 letters. For example, a@b is rejected because it has no dot-terminated
            // label.
            Regex emailRegex = new Regex(@"^[\w-]+(\.[\w-]+)*@([\w-]+\.)+[a-zA-Z]{2,7}$");
            if (!emailRegex.IsMatch(txtEmail.Text))
            {
                string message = Application.Current.TryFindResource("Language.Tip63").ToString();
                _mainWindow.ShowToast(message);
                return;
            }

            if (!ShowSlideVerification())
            {
                string message = Application.Current.TryFindResource("Language.Tip64").ToString();
                _mainWindow.ShowToast(message);
                return;
            }


            // The returned task is not awaited, so this handler returns while the send is still
            // running.
            SendVerificationCode();
        }
        /// <summary>
        /// Shows the spinner and disables the button while the request is in flight. A successful
        /// result starts the 60-second countdown. A failed result or an exception only shows a
        /// toast and leaves _remainingSeconds unchanged.
        /// </summary>
        private async Task SendVerificationCode()
        {
            ShowLoadingState(true);
            try
            {
                string lang = GlobalSettings.Configuration["Language"];
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.VerificationCodeSending").ToString(), 5000);
                var result = await _request.SendEmailVerificationCode(txtEmail.Text, lang);
                if (result != null && result.Success)
                {
                    _remainingSeconds = 60;
                    _timer.Start();
                    _mainWindow.ShowToast(string.Format(Application.Current.TryFindResource("Language.VerificationCodeSentSuccessfully").ToString(), txtEmail.Text), 5000);
                }
                else
                {
                    _mainWindow.ShowToast(Application.Current.TryFindResource("Language.VerificationCodeSendFailed").ToString());
                }
            }
            catch (Exception)
            {
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.Tip7").ToString());
            }
            finally
            {
                // Because the countdown is set to 60 before this runs on success, the button stays
                // disabled here; it is only re-enabled when no countdown is active.
                ShowLoadingState(false);
            }
        }


        /// <summary>
        /// Each tick removes one second. At zero the timer stops and the value is clamped to 0, so
        /// UpdateUI restores the normal label. The final ShowLoadingState(false) then re-enables
        /// the button. For example, with 60 seconds the label reads "(59s)" after the first tick
        /// and resets after the sixtieth.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;

            if (_remainingSeconds <= 0)
            {
                _timer.Stop();
                _remainingSeconds = 0;
            }

            UpdateUI();
            if (_remainingSeconds <= 0)
            {
                ShowLoadingState(false);
            }
        }

        /// <summary>
        /// While a countdown runs, the label shows the remaining seconds and the button stays
        /// disabled. At zero it shows the send prompt again.
        /// </summary>
        private void UpdateUI()
        {
            if (_remainingSeconds > 0)
            {
                LabSendCode.Content = $"{Application.Current.TryFindResource("Language.Tip2")} ({_remainingSeconds}s)";
                BtnSendEmailCode.IsEnabled = false;
            }
            else
            {
                LabSendCode.Content = Application.Current.TryFindResource("Language.SendVerificationCode").ToString();
                BtnSendEmailCode.IsEnabled = true;
            }
        }

        /// <summary>
        /// When loading ends, the button is enabled only if no countdown is active, so a running
        /// countdown keeps it disabled.
        /// </summary>
        private void ShowLoadingState(bool isLoading)
        {
            if (isLoading)
            {
                LabSendCode.Visibility = Visibility.Hidden;
                LoadingIndicator.Visibility = Visibility.Visible;
                BtnSendEmailCode.IsEnabled = false;
            }
            else
            {
                LabSendCode.Visibility = Visibility.Visible;
                LoadingIndicator.Visibility = Visibility.Hidden;

                if (_remainingSeconds <= 0)
                {
                    BtnSendEmailCode.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The trimmed code must not be empty; the email field is not checked again here.
        /// </summary>
        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txtCode.Text.Trim()))
            {
                string message = Application.Current.TryFindResource("Language.Tip20").ToString();
                _mainWindow.ShowToast(message, 5000);
                return;
            }
            login();
        }

        #region 认证
        /// <summary>
        /// Sends the sign-in request and decides the outcome in two layers. If the transport fails,
        /// Tip7 is shown. If the transport succeeds, RawText is parsed as a ResultModel: code 200
        /// counts as success and resets the main frame's navigation, and any other code shows the
        /// server's msg or a generic failure text.
        /// </summary>
        public async void login()
        {
            LicenseModel licenseModel = new LicenseModel();
            string hardwareId = string.Empty;
            var AuthorizationCode = GlobalSettings.Configuration["AuthorizationCode"];
            // With no stored AuthorizationCode, one is built from this machine: the hardware code
            // goes into a LicenseModel, which is serialized to JSON and passed through
            // DES.LisenceEncrypt_A. Otherwise the stored value is sent as it is.
            if (string.IsNullOrEmpty(AuthorizationCode))
            {
                string hardwareCode = Tools.GetHardwareCode();
                licenseModel.HardwareCode = hardwareCode;
                hardwareId = JsonConvert.SerializeObject(licenseModel);
                hardwareId = DES.LisenceEncrypt_A(hardwareId);
            }
            else
            {
                hardwareId = AuthorizationCode;
            }

            var model = new
            {
                Email = txtEmail.Text,
                VerificationCode = txtCode.Text.Trim(),
                AuthorizationCode = hardwareId,
                Timestamp = Tools.GetTimestamp10()
            };
            // Email, trimmed code, authorization value and a Tools.GetTimestamp10 value are sent
            // together as one JSON body.
            string json = JsonConvert.SerializeObject(model);
            // The answer only signs the user in; the licence still comes from the Purchase poll.
            var response = await _request.SyncAuth(json);
            if (response != null && response.Success)
            {
                var result = JsonConvert.DeserializeObject<ResultModel>(response.RawText);
                if (result.code == 200)
                {
                    _mainWindow.ShowToast(Application.Current.TryFindResource("Language.Success").ToString());
                    _mainWindow.ClearMainFrameNavigation(true);
                }
                else
                {
                    _mainWindow.ShowToast(string.IsNullOrEmpty(result.msg) ? Application.Current.TryFindResource("Language.Failed").ToString() : result.msg, 5000);
                }
            }
            else
            {
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.Tip7").ToString());
            }
        }
        #endregion


        /// <summary>
        /// Opens the agreement window without blocking (Show, not ShowDialog), owned by this page's
        /// window and hidden from the taskbar.
        /// </summary>
        private void hlUserAgreement_Click(object sender, RoutedEventArgs e)
        {
            var agreementWindow = new Popups.AgreementWindow("UserAgreement");
            agreementWindow.Owner = Window.GetWindow(this);
            agreementWindow.ShowInTaskbar = false;
            agreementWindow.Show();
        }


        /// <summary>
        /// Same as the user agreement handler, but for the privacy policy document.
        /// </summary>
        private void hlPrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            var agreementWindow = new Popups.AgreementWindow("PrivacyPolicy");
            agreementWindow.Owner = Window.GetWindow(this);
            agreementWindow.ShowInTaskbar = false;
            agreementWindow.Show();
        }
    }
}
