/*
 * Starts the WPF desktop application and shuts it down in an orderly way. OnStartup allows only
 * one instance through a named mutex, then parses the command line, opens the SQLite database and
 * loads configuration, theme and language. It then shows a splash window, asks for the EULA when
 * the stored version differs, initializes CEF and starts the background services before it shows
 * the main window. The static `parameters` and `configRepository` are filled early in OnStartup
 * because InitSettings, MigrateStationAddress and EnsureEulaAcceptedAsync read them. OnExit
 * disposes the services, kills the web page process, shuts CEF down and releases the mutex.
 */
using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using ModularEngineer.Common;
using ModularEngineer.Controls;
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.Services;
using ModularEngineer.Views.Popups;
using NPOI.Util;
using Org.BouncyCastle.Asn1.X509;
using SqlSugar;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using static ModularEngineer.Common.ChatServices;
using static ModularEngineer.Common.WebServiceManager;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;


namespace ModularEngineer
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        public static GlobalUserService UserService { get; private set; }
        /// <summary>
        /// Stays null until BackendTask runs during core initialization, so callers must not expect
        /// a service before the splash phase has finished.
        /// </summary>
        public ModelScanService ScanService => _scanService;
        private ModelScanService? _scanService;
        private LightweightStatusRefreshService? _refreshService;
        private TaskbarStatusManager? _taskbarStatusManager;
        /// <summary>
        /// Keys are argument names without the leading dashes. OnStartup fills this before InitDB
        /// because MigrateStationAddress and InitSettings both read it.
        /// </summary>
        private static Dictionary<string, string> parameters;
        /// <summary>
        /// Only the first instance keeps this mutex; a second instance sets it back to null so
        /// OnExit does not try to release a mutex that instance never owned.
        /// </summary>
        private static Mutex? _mutex;
        /// <summary>
        /// Created only after InitDB has set up the database scope, and before InitSettings,
        /// GetConfiguration and the EULA check, which all use it.
        /// </summary>
        private static SqlSugarRepository<SystemConfiguration> configRepository;
        /// <summary>
        /// Compared by exact string equality with the stored EulaAcceptedVersion value, so any
        /// other stored text brings the dialog back.
        /// </summary>
        private const string EulaVersion = "1.1"; // EULA 版本号，更新 EULA 时改此值以重新要求确认



        /// <summary>
        /// Hooks the three global exception sources in the constructor, so they are in place before
        /// OnStartup runs any initialization.
        /// </summary>
        public App()
        {
            if (GlobalSettings.IsLoggingEnabled)
            {
                GlobalSettings.Logger.SetMinLogLevel(GlobalSettings.MinLogLevel);
                GlobalSettings.Logger.Info("Application started");
            }

            // 全局异常处理
            this.DispatcherUnhandledException += (s, e) => {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Exception(e.Exception, "Unhandled application exception");
                }
                // Setting Handled keeps the dispatcher loop alive, so a UI-thread exception only
                // shows a toast for 5000 ms instead of ending the process.
                GlobalSettings.Instance.MainWindow?.ShowToast(Application.Current.TryFindResource("Language.Tip81").ToString(), 5000);
                e.Handled = true;
            };

            // 跨线程异常捕获
            AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    if (e.ExceptionObject is Exception exception)
                    {
                        GlobalSettings.Logger.Critical("Unhandled critical exception in application domain", exception);
                    }
                    else
                    {
                        GlobalSettings.Logger.Critical($"Unhandled critical exception in application domain: {e.ExceptionObject}");
                    }
                }
                // This event cannot stop the process from terminating, so the handler only logs
                // and tells the user.
                MessageBox.Show("应用程序遇到严重错误，错误信息已记录到日志文件。", "严重错误", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            // 后台线程异常处理
            TaskScheduler.UnobservedTaskException += (s, e) => {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Exception(e.Exception, "Unobserved task scheduler exception");
                }
                // Marks the exception as observed, so the runtime's unobserved-task policy does
                // not act on it after it has been logged.
                e.SetObserved();
            };
        }




        // 启动时加载设置
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The `Global\` prefix makes the mutex name visible across user sessions, and
            // initiallyOwned=true lets the first process hold it until OnExit.
            bool createdNew;
            _mutex = new Mutex(true, "Global\\{8C445A3B-36C2-44F9-9C93-F7A5CC8B456B}", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("The program is already running！", "Tip", MessageBoxButton.OK, MessageBoxImage.Information);
                _mutex.Dispose();
                _mutex = null;
                Application.Current.Shutdown();
                return;
            }
            SplashScreenWindow? splashScreen = null;

            // Any exception before the main window appears, including ones rethrown from
            // InitializeCoreComponentsAsync, ends in the catch below, which closes the splash,
            // reports the message and shuts down.
            try
            {
                // 同步操作：解析参数、初始化数据库
                parameters = ParseArguments(e.Args);
                // When InitDB fails it only calls Shutdown and returns, so the Scope check below
                // is what stops OnStartup from going on.
                InitDB();
                // InitDB has told the user and shut down when the database could not be set up.
                if (AppDbContext.Scope == null)
                    return;
                configRepository = new SqlSugarRepository<SystemConfiguration>();
                // Runs before the splash window is built, so the theme and language dictionaries
                // it merges are already there for the splash's resource lookups.
                InitSettings();

                // 显示启动窗口
                splashScreen = new SplashScreenWindow();
                splashScreen.Show();

                // EULA 首次启动确认
                if (!await EnsureEulaAcceptedAsync(splashScreen))
                {
                    splashScreen.Close();
                    Application.Current.Shutdown();
                    return;
                }

                // 异步初始化核心组件
                await InitializeCoreComponentsAsync(splashScreen, e.Args);

                // 创建主窗口并立即显示
                var mainWindow = new MainWindow();
                // 初始化 TaskbarStatusManager
                if (_scanService != null)
                {
                    // Needs _scanService, which BackendTask only creates inside
                    // InitializeCoreComponentsAsync; if that service is missing, no taskbar
                    // manager is made.
                    _taskbarStatusManager = new TaskbarStatusManager(mainWindow, _scanService);
                }
                mainWindow.Show();

                // 关闭启动窗口
                splashScreen.Close();

                // 异步初始化次要组件
                await LoadSecondaryComponentsAsync(mainWindow);

            }
            catch (Exception ex)
            {
                splashScreen?.Close();
                MessageBox.Show($"{Application.Current.TryFindResource("Language.SplashInitFailed")?.ToString() ?? "初始化失败"}: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }



        /// <summary>
        /// 检查EULA是否已接受，未接受则显示EULA窗口
        /// </summary>
        private async Task<bool> EnsureEulaAcceptedAsync(SplashScreenWindow splashScreen)
        {
            // Kept outside the try so that a row read successfully but holding an older version is
            // updated rather than inserted again.
            SystemConfiguration? config = null;
            try
            {
                // A read failure is only logged and then treated like "not accepted", so the
                // dialog is shown instead of startup failing.
                config = await configRepository.AsQueryable().FirstAsync(p => p.Key == "EulaAcceptedVersion");
                if (config != null && config.Value == EulaVersion)
                    return true;
            }
            catch (Exception ex)
            {
                if (GlobalSettings.IsLoggingEnabled)
                    GlobalSettings.Logger.Exception(ex, "Failed to read EulaAcceptedVersion");
            }

            // The splash is hidden while the modal EULA window, owned by it, is shown; after a
            // decline it is not shown again, because OnStartup closes it.
            splashScreen.Hide();

            var eulaWindow = new EulaAcceptWindow
            {
                Owner = splashScreen,
                ShowInTaskbar = false
            };
            // ShowDialog returns a nullable bool, and only an explicit true counts as acceptance;
            // closing the window gives false or null.
            var accepted = eulaWindow.ShowDialog() == true;

            if (accepted)
            {
                try
                {
                    // Example: a stored value of "1.0" updates the existing row to "1.1", while no
                    // row at all inserts a new EulaAcceptedVersion row.
                    if (config != null)
                    {
                        config.Value = EulaVersion;
                        await configRepository.UpdateAsync(config);
                    }
                    else
                    {
                        configRepository.Insert(new SystemConfiguration
                        {
                            Key = "EulaAcceptedVersion",
                            Value = EulaVersion
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A failed save is logged but acceptance still stands for this run; the dialog
                    // will come back on the next start.
                    if (GlobalSettings.IsLoggingEnabled)
                        GlobalSettings.Logger.Exception(ex, "Failed to save EulaAcceptedVersion");
                }
                splashScreen.Show();
            }

            return accepted;
        }

        /// <summary>
        /// 异步初始化核心组件
        /// </summary>
        private async Task InitializeCoreComponentsAsync(SplashScreenWindow splashScreen, string[] args)
        {
            // Each UpdateStatus is followed by a 50 ms delay, which yields the UI thread so the
            // splash can repaint its text and progress value (5, 10, 40, 70, 100).
            try
            {
                // 检查国家判断
                splashScreen.UpdateStatus(Application.Current.TryFindResource("Language.SplashInitCEF")?.ToString() ?? "正在初始化CEF浏览器...", 5);
                await System.Threading.Tasks.Task.Delay(50);
                await CheckNationalJudgmentAsync();

                splashScreen.UpdateStatus(Application.Current.TryFindResource("Language.SplashInitCEF")?.ToString() ?? "正在初始化CEF浏览器...", 10);
                await System.Threading.Tasks.Task.Delay(50);
                // 初始化CEF
                var settings = new CefSettings();
                string cachePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
                settings.CachePath = cachePath;
                // Runs before MainWindow is created, so the CEF setup with its cache folder under
                // the application base directory comes before the main window; this runs only once
                // in the process.
                Cef.Initialize(settings);

                splashScreen.UpdateStatus(Application.Current.TryFindResource("Language.SplashStartServices")?.ToString() ?? "正在启动后台服务...", 40);
                await System.Threading.Tasks.Task.Delay(50);
                // 启动后台服务
                BackendTask();

                splashScreen.UpdateStatus(Application.Current.TryFindResource("Language.SplashPrepareUI")?.ToString() ?? "正在准备用户界面...", 70);
                await System.Threading.Tasks.Task.Delay(50);
                splashScreen.UpdateStatus(Application.Current.TryFindResource("Language.SplashComplete")?.ToString() ?? "初始化完成", 100);
            }
            catch (Exception ex)
            {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Exception(ex, "Core components initialization failed");
                }
                // The exception is rethrown after logging so that OnStartup's catch shows the
                // failure and shuts the application down.
                throw; // 重新抛出让调用者处理
            }
        }


        /// <summary>
        /// 检查国家判断 - 通过API获取国家代码，API失败时fallback到本地区域
        /// </summary>
        private async Task CheckNationalJudgmentAsync()
        {
            // Ends up as the API's answer, or else the OS region code; it stays null only when
            // both the API and the RegionInfo lookup fail.
            string? countryCode = null;
            bool apiSuccess = false;

            try
            {
                // 尝试通过API获取国家代码
                string? url = GlobalSettings.Configuration["InterfaceAddress"]; ;
                // The Configuration indexer throws on a missing InterfaceAddress key; that
                // exception lands in the catch below and leads to the local-region fallback.
                if (!string.IsNullOrEmpty(url))
                {
                    RequestHelper requestHelper = new RequestHelper(url);
                    var response = await requestHelper.NationalJudgment();

                    if (response.Success)
                    {
                        // API 返回字符串包裹在引号中 "US"，需要 trim
                        countryCode = response.RawText?.Trim().Trim('"');
                        // Example: RawText `  "US" ` becomes `"US"` after Trim() and then US after
                        // Trim('"'); a blank or quote-only body leaves apiSuccess false.
                        apiSuccess = !string.IsNullOrEmpty(countryCode);
                    }
                }

                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Info($"NationalJudgment API result: success={apiSuccess}, countryCode={countryCode}");
                }
            }
            catch (Exception ex)
            {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Exception(ex, "NationalJudgment API call failed, falling back to local region check");
                }
            }

            // API失败时fallback到本地系统区域
            if (!apiSuccess)
            {
                try
                {
                    // Uses the two-letter code of the current OS region, for example "DE".
                    countryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName;
                    if (GlobalSettings.IsLoggingEnabled)
                    {
                        GlobalSettings.Logger.Info($"NationalJudgment fallback to local region: {countryCode}");
                    }
                }
                catch (Exception ex)
                {
                    if (GlobalSettings.IsLoggingEnabled)
                    {
                        GlobalSettings.Logger.Exception(ex, "Failed to read local region info");
                    }
                }
            }
        }

        /// <summary>
        /// 异步加载次要组件
        /// </summary>
        private async Task LoadSecondaryComponentsAsync(MainWindow mainWindow)
        {
            try
            {
                // A fixed one-second wait after the main window is shown; no other work is done in
                // this phase.
                await System.Threading.Tasks.Task.Delay(1000);
            }
            catch (Exception ex)
            {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Exception(ex, "Secondary components loading failed");
                }
            }
        }

        // 退出时保存设置
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {

                // 停止服务（先停止，避免在关闭进程时报错）
                _scanService?.Dispose();
                _refreshService?.Dispose();

                if(GlobalSettings.ClientWebPageProcess != null)
                {
                    // `using var` disposes the Process object when this if block ends, after the
                    // kill attempt.
                    using var webPageProcess = GlobalSettings.ClientWebPageProcess;
                    try
                    {
                        if (!GlobalSettings.ClientWebPageProcess.HasExited)
                        {
                            GlobalSettings.ClientWebPageProcess.Kill();
                            // Waits at most 3000 ms for the process to end. Exceptions from
                            // HasExited, Kill or WaitForExit, such as the process having already
                            // gone, are ignored so cleanup continues.
                            GlobalSettings.ClientWebPageProcess.WaitForExit(3000);
                        }
                    }
                    catch (Exception)
                    {
                    }
                   
                }
                // 关闭 CEF
                if (Cef.IsInitialized != null && Cef.IsInitialized.Value == true)
                    Cef.Shutdown();
            }
            catch (Exception ex)
            {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Exception(ex, "Error during application cleanup");
                }
            }
            finally
            {
                // In finally so the mutex is released even if cleanup throws; _mutex is null in a
                // second instance, so nothing is released there.
                _mutex?.ReleaseMutex();
                _mutex?.Dispose();
                base.OnExit(e);
            }
        }

        // 解析命令行参数到字典
        private Dictionary<string, string> ParseArguments(string[] args)
        {
            var result = new Dictionary<string, string>();

            // Only arguments starting with "--" are read; others are skipped. A repeated name
            // keeps its last value, and keys are case-sensitive.
            foreach (var arg in args)
            {
                if (arg.StartsWith("--"))
                {
                    // Example: "--language=ja" gives language→ja, "--station" gives station→true,
                    // and "--a=b=c" gives a→b because only the first part after the name is kept.
                    var parts = arg.Substring(2).Split('=');
                    result[parts[0]] = parts.Length > 1 ? parts[1] : "true";
                }
            }
            return result;
        }

        public void InitSettings()
        {
            // Example: with ConvertPath C:\App\convert this prepends C:\App\nodejs. Because the
            // entry goes first, its Node executables are found ahead of others for this process
            // and the child processes it starts later.
            var nodeJsPath = Path.Combine(Directory.GetParent(GlobalSettings.ConvertPath)?.FullName, "nodejs");
            var pathVar = Environment.GetEnvironmentVariable("path") ?? "";
            var newPath = $"{nodeJsPath};{pathVar}";
            Environment.SetEnvironmentVariable("path", newPath);


            if (!Directory.Exists(GlobalSettings.LicenseDirPath))
            {
                Directory.CreateDirectory(GlobalSettings.LicenseDirPath);
            }

            // Forces software rendering for all WPF windows in this process.
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            // Configuration must contain Theme and Language keys; a missing key makes the indexers
            // below throw KeyNotFoundException, which reaches OnStartup's catch.
            var (config, idMap, configObj) = GetConfiguration();
            GlobalSettings.Configuration = config;
            GlobalSettings.ConfigurationKeyIdMap = idMap;
            string themePath = string.Empty;
            // Only the exact value "light" picks the light theme; every other value, including an
            // empty one, picks the dark theme.
            if (GlobalSettings.Configuration["Theme"] == "light")
            {
                themePath = "Resources/Themes/LightTheme.xaml";
            }
            else
            {
                themePath = "Resources/Themes/DarkTheme.xaml";
            }
            var themeDict = new ResourceDictionary
            {
                Source = new Uri(themePath, UriKind.Relative)
            };
            Application.Current.Resources.MergedDictionaries.Add(themeDict);

            string languagePath = string.Empty;
            // A stored language wins. Only when it is empty does the --language argument decide,
            // and that choice is written back to the database.
            if (!string.IsNullOrEmpty(GlobalSettings.Configuration["Language"]))
            {
                switch (GlobalSettings.Configuration["Language"])
                {
                    case "zh":
                        languagePath = "Resources/Language/zh-CN.xaml";
                        break;
                    case "tw":
                        languagePath = "Resources/Language/zh-TW.xaml";
                        break;
                    case "ja":
                        languagePath = "Resources/Language/ja-JP.xaml";
                        break;
                    case "fr":
                        languagePath = "Resources/Language/fr-FR.xaml";
                        break;
                    case "de":
                        languagePath = "Resources/Language/de-DE.xaml";
                        break;
                    // Unknown codes such as "en" or "es" fall back to English here; the stored
                    // value itself is left unchanged.
                    default:
                        languagePath = "Resources/Language/en-US.xaml";
                        break;
                }
            }
            else
            {
                if (parameters.TryGetValue("language", out var language))
                {
                    switch (language)
                    {
                        case "zh":
                            languagePath = "Resources/Language/zh-CN.xaml";
                            configObj["Language"].Value = "zh";
                            break;
                        case "tw":
                            languagePath = "Resources/Language/zh-TW.xaml";
                            configObj["Language"].Value = "tw";
                            break;
                        case "ja":
                            languagePath = "Resources/Language/ja-JP.xaml";
                            configObj["Language"].Value = "ja";
                            break;
                        case "fr":
                            languagePath = "Resources/Language/fr-FR.xaml";
                            configObj["Language"].Value = "fr";
                            break;
                        case "de":
                            languagePath = "Resources/Language/de-DE.xaml";
                            configObj["Language"].Value = "de";
                            break;
                        // Example: --language=es loads en-US.xaml and stores "en", so later starts
                        // take the stored-language branch above.
                        default:
                            languagePath = "Resources/Language/en-US.xaml";
                            configObj["Language"].Value = "en";
                            break;
                    }
                }
                else
                {
                    languagePath = "Resources/Language/en-US.xaml";
                    configObj["Language"].Value = "en";
                }
                // The in-memory configuration is updated as well, so code running later in this
                // session sees the chosen language without reading the database again.
                GlobalSettings.Configuration["Language"] = configObj["Language"].Value;
                configRepository.UpdateAsync(configObj["Language"]);
            }
            var languageDict = new ResourceDictionary
            {
                Source = new Uri(languagePath, UriKind.Relative)
            };
            Application.Current.Resources.MergedDictionaries.Add(languageDict);

            // 应用语言设置
            var languageService = Application.Current.TryFindResource("LocalizationService") as LocalizationService;
            // The LocalizationService resource, when present, gets the same short code that chose
            // the dictionary, for example "tw".
            if (languageService != null && !string.IsNullOrEmpty(GlobalSettings.Configuration["Language"]))
            {
                languageService.CurrentLanguage = GlobalSettings.Configuration["Language"];
            }
            GetComputerInfo();
        }

        public void InitDB()
        {
            try
            {
                // 1. 确保data目录存在
                string dbFolderPath = GlobalSettings.DbFolder;
                // CreateDirectory also makes any missing parent folders, so the SQLite file can be
                // created inside the folder.
                if (!Directory.Exists(dbFolderPath))
                {
                    Directory.CreateDirectory(dbFolderPath);
                }

                // 2. 定义数据库连接配置列表
                var dbConfigs = new List<DbConnectionConfig>
            {
                new DbConnectionConfig()
                {
                    // The ID under which MigrateStationAddress later fetches this connection from
                    // the scope.
                    ConfigId = "master",
                    ConnectionString = $"Data Source={Path.Combine(dbFolderPath, "OptFileGenerator.db")};password=DB_PASSWORD_PLACEHOLDER;",
                    DbType = SqlSugar.DbType.Sqlite,
                    EnableInitDb = true,  // 启用数据库初始化
                    EnableInitSeed = true // 启用种子数据获取
                },
            };

                // 3. 安全检查：确保至少有一个数据库配置
                if (dbConfigs == null || !dbConfigs.Any())
                {
                    MessageBox.Show("未找到数据库配置！");
                    Application.Current.Shutdown();
                    return;
                }

                // 4. 创建SqlSugarScope实例（多数据库管理器）
                //    - 第一个参数：数据库配置列表
                //    - 第二个参数：客户端初始化回调（当前为空，可在此配置全局设置）
                var sqlSugarScope = new SqlSugarScope(
                    dbConfigs.Cast<ConnectionConfig>().ToList(),
                    client => { }
                );

                // 5. 初始化每个数据库（创建表结构、导入种子数据）
                foreach (var dbConfig in dbConfigs)
                {
                    // EnableInitDb and EnableInitSeed on each config are passed along here for
                    // table creation and seed data.
                    SqlSugarSetup.InitDatabase(sqlSugarScope, dbConfig);
                }

                // 6. 将SqlSugarScope实例赋值给全局访问点
                AppDbContext.Scope = sqlSugarScope; // 全局共享的数据库上下文

                // Runs after Scope is set and catches its own exceptions, so a failed migration
                // never counts as a failed database setup.
                MigrateStationAddress(sqlSugarScope);
            }
            catch (Exception ex)
            {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Critical("Database initialization failed", ex);
                }
                MessageBox.Show("数据库初始化失败，错误信息已记录到日志文件。", "严重错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// 一次性迁移：将本地化站点地址修改为远程地址
        /// </summary>
        private void MigrateStationAddress(SqlSugarScope scope)
        {
            try
            {
                var db = scope.GetConnection("master");
                // A --station argument takes priority over the built-in default address.
                var remoteAddress = parameters.TryGetValue("station", out var station) ? station : "https://convertserverapi.example:38082/";
                var config = db.Queryable<SystemConfiguration>().Where(c => c.Key == "StationAddress").First();
                // Runs on every start: when a StationAddress row exists it is overwritten each
                // time, and when none exists nothing is inserted.
                if (config != null)
                {
                    config.Value = remoteAddress;
                    db.Updateable<SystemConfiguration>(config).ExecuteCommand();
                }
            }
            catch (Exception ex)
            {
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Exception(ex, "Failed to migrate StationAddress");
                }
            }
        }

        public void BackendTask()
        {
            // NotificationManager keeps the dispatcher of its first user: the services below may
            // raise a notice from a worker thread before the main window's bell exists.
            _ = NotificationManager.Instance;
            // Set before the scan and refresh services are created.
            Transcoding.DbQueue = new DbUpdateQueue();

            // At most three model scans run at once, and lightweight status is refreshed every 30
            // seconds.
            _scanService = new ModelScanService(maxConcurrency: 3);
            _refreshService = new LightweightStatusRefreshService(refreshIntervalSeconds: 30);


            // 6001 is the preferred port. The port and process actually returned are stored so
            // other code can reach the page and OnExit can kill the process.
            var (port, process) = Tools.StartLiveServer(
                GlobalSettings.LightweightPath,
                GlobalSettings.ClientWebPagePath,
                6001);

            GlobalSettings.ClientWebPagePort = port;
            GlobalSettings.ClientWebPageProcess = process;
        }

        // 保存服务运行状态的方法
        private static ServiceInfo StartServices(string lightweightPath, string webPagePath, string installPath)
        {
            var serviceInfo = new ServiceInfo();

            // 启动 Node API

            if (Tools.IsServiceRunning(Path.Combine(lightweightPath, "nodeApi")))
            {
                Console.WriteLine("⚠ NodeApi 已在运行，跳过启动");
                var oldInfo = WebServiceManager.LoadServiceInfo(installPath);
                serviceInfo.ApiPort = oldInfo.ApiPort > 0 ? oldInfo.ApiPort : Tools.GetAvailablePort(3001);
            }
            else
            {
                var (apiPort, _) = Tools.StartNodeApi(lightweightPath, 3001);
                serviceInfo.ApiPort = apiPort;
            }

            // Both running flags are set to true on either path.
            serviceInfo.LastStartTime = DateTime.Now;
            serviceInfo.WebRunning = true;
            serviceInfo.ApiRunning = true;

            return serviceInfo;
        }

        /// <summary>
        /// 获取计算机硬件信息
        /// </summary>
        public void GetComputerInfo()
        {
            var hardwareInfoPath = Path.Combine(GlobalSettings.ConvertPath, "hardware_info.json");

            // Collection only happens while hardware_info.json is missing, so the file is written
            // once and deleting it forces a fresh collection on the next start.
            if (!File.Exists(hardwareInfoPath))
            {
                try
                {
                    // 1. 获取CPU信息
                    var cpuInfo = Tools.GetCPUInfo();

                    // 2. 获取显卡信息
                    var gpuInfoList = GpuInfoProvider.GetAll();



                    // 4. 获取内存信息
                    var memoryInfo = Tools.GetMemoryInfo();

                    // 5. 构建组合信息对象
                    var compositeInfo = new
                    {
                        Cpu = cpuInfo,
                        Gpu = gpuInfoList,
                        Memory = memoryInfo
                    };

                    // The inner try separates write or serialization failures from failures while
                    // reading hardware details.
                    try
                    {
                        // 将组合信息对象转换为 JSON 字符串
                        var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(
                            compositeInfo,
                            Newtonsoft.Json.Formatting.Indented); // 使用缩进格式化，使输出更易读

                        // 写入 JSON 文件
                        File.WriteAllText(hardwareInfoPath, jsonString);
                        if (GlobalSettings.IsLoggingEnabled)
                        {
                            GlobalSettings.Logger.Info($"Hardware info saved to {hardwareInfoPath}");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (GlobalSettings.IsLoggingEnabled)
                        {
                            GlobalSettings.Logger.Exception(ex, "Failed to save hardware info to file");
                        }
                    }
                }
                catch (Exception ex)
                {
                    GlobalSettings.Logger.Exception(ex, "获取硬件信息失败");
                }
            }
        }

        public (Dictionary<string, string> Config, Dictionary<string, int> IdMap, Dictionary<string, SystemConfiguration> ConfigObj) GetConfiguration()
        {
            // 1. 加载系统配置
            var systemConfigurations = configRepository.GetList();
            // All three maps use case-insensitive keys, so "theme" and "Theme" are the same entry.
            // Two rows whose keys differ only by case make ToDictionary throw ArgumentException.
            var config = systemConfigurations.ToDictionary(
                x => x.Key,
                x => x.Value ?? string.Empty,
                StringComparer.OrdinalIgnoreCase); // 忽略大小写

            // 2. 建立ID映射
            var configIdMap = systemConfigurations.ToDictionary(
                x => x.Key,
                x => x.Id,
                StringComparer.OrdinalIgnoreCase);

            // 3. 建立配置对象映射
            var configurationDictionary = systemConfigurations.ToDictionary(
                x => x.Key,
                x => x,
                StringComparer.OrdinalIgnoreCase);

            return (config, configIdMap, configurationDictionary);
        }
    }

    /// <summary>
    /// 异常扩展方法
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// 获取异常及其内部异常的详细信息
        /// </summary>
        public static string GetAllMessages(this Exception ex)
        {
            // Builds one text block per exception through AppendException, starting at depth 0.
            var sb = new System.Text.StringBuilder();
            AppendException(sb, ex, 0);
            return sb.ToString();
        }

        private static void AppendException(System.Text.StringBuilder sb, Exception? ex, int depth)
        {
            if (ex == null) return;

            // Two spaces per nesting level. Only the type and message lines are indented; the
            // stack trace and the 80-dash separator start at the left margin.
            var indent = new string(' ', depth * 2);
            sb.AppendLine($"{indent}【异常类型】: {ex.GetType().Name}");
            sb.AppendLine($"{indent}【异常消息】: {ex.Message}");
            sb.AppendLine($"{indent}【堆栈跟踪】:\n{ex.StackTrace}");
            sb.AppendLine(new string('-', 80));

            // For an AggregateException every entry in InnerExceptions is written and
            // InnerException is not followed separately, so its first inner exception appears
            // once. Example: an aggregate with two inner exceptions gives one block at depth 0 and
            // two at depth 1.
            if (ex is AggregateException aggEx)
            {
                foreach (var innerEx in aggEx.InnerExceptions)
                {
                    AppendException(sb, innerEx, depth + 1);
                }
            }
            else if (ex.InnerException != null)
            {
                // Other exceptions follow the InnerException chain one level deeper each time,
                // until InnerException is null.
                AppendException(sb, ex.InnerException, depth + 1);
            }
        }
    }
}
