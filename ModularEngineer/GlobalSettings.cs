/*
 * Holds application-wide state for a WPF app and lets controls enable themselves from a boolean on
 * that state. GlobalSettings mixes static paths and options with per-instance viewer state. The
 * static paths are resolved once from registry values, falling back to the program folder. The
 * viewer state is reached through the single Instance, whose setters raise PropertyChanged.
 * GlobalBinder's attached EnableBy names a GlobalSettings property; while the control is loaded,
 * each PropertyChanged from Instance re-reads that property by reflection and sets IsEnabled.
 * ClearData resets viewer state for one model or all, and ModelStatusUpdated passes model status
 * changes to subscribers in ModelStatusUpdatedEventArgs.
 */
using CefSharp;
using CefSharp.SchemeHandler;
using CefSharp.Wpf;
using Microsoft.Win32;
using ModularEngineer.Common;
using ModularEngineer.Common.Auth;
using ModularEngineer.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Colors = System.Windows.Media.Colors;

namespace ModularEngineer
{
    /// <summary>
    /// Attached-property helper that ties a control's IsEnabled to a bool property of
    /// GlobalSettings, chosen by name in XAML or code.
    /// </summary>
    public static class GlobalBinder
    {
        /// <summary>
        /// The value is a GlobalSettings property name such as "IsImportProject". The default is
        /// null, and each change runs OnEnableByChanged.
        /// </summary>
        public static readonly DependencyProperty EnableByProperty =
            DependencyProperty.RegisterAttached("EnableBy", typeof(string), typeof(GlobalBinder),
                new PropertyMetadata(null, OnEnableByChanged));

        public static void SetEnableBy(DependencyObject element, string value)
        {
            element.SetValue(EnableByProperty, value);
        }

        public static string GetEnableBy(DependencyObject element) => (string)element.GetValue(EnableByProperty);

        // The control's one handler on the singleton, kept so that it can be removed again.
        private static readonly DependencyProperty HandlerProperty =
            DependencyProperty.RegisterAttached("EnableByHandler", typeof(PropertyChangedEventHandler), typeof(GlobalBinder));

        /// <summary>
        /// Elements that are not FrameworkElements are ignored, because the hookup relies on Loaded
        /// and Unloaded.
        /// </summary>
        private static void OnEnableByChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;

            // The handler re-checks the control's current setting on every property change of the
            // singleton, whatever its name, so the control follows its setting without knowing
            // which property changed. It listens only while loaded, so a closed window is freed.
            fe.Loaded -= Subscribe;
            // Removing before adding keeps exactly one Subscribe and one Unsubscribe hooked, even
            // if EnableBy is set several times on the same element.
            fe.Loaded += Subscribe;
            fe.Unloaded -= Unsubscribe;
            fe.Unloaded += Unsubscribe;

            // 初始化状态
            if (fe.IsLoaded)
                Subscribe(fe, null);
        }

        /// <summary>
        /// Runs on Loaded, or at once when EnableBy is set on an element that is already loaded.
        /// </summary>
        private static void Subscribe(object sender, RoutedEventArgs e)
        {
            var fe = (FrameworkElement)sender;
            // Drops any handler left from an earlier Loaded, so an element that is loaded twice
            // never listens twice.
            Unsubscribe(fe, e);
            // The lambda reads EnableBy when it runs rather than capturing it here, so a later
            // EnableBy change takes effect on the next notification.
            PropertyChangedEventHandler handler = (s, args) => UpdateEnabled(fe, GetEnableBy(fe));
            // The delegate is stored on the element because Unsubscribe must remove this exact
            // instance; a newly built lambda would not match it.
            fe.SetValue(HandlerProperty, handler);
            GlobalSettings.Instance.PropertyChanged += handler;
            UpdateEnabled(fe, GetEnableBy(fe));
        }

        /// <summary>
        /// Before the first Subscribe the stored handler is null, and removing a null handler from
        /// an event does nothing.
        /// </summary>
        private static void Unsubscribe(object sender, RoutedEventArgs e)
        {
            GlobalSettings.Instance.PropertyChanged -= (PropertyChangedEventHandler)((FrameworkElement)sender).GetValue(HandlerProperty);
        }

        /// <summary>
        /// Type.GetProperty with only a name finds public static and instance properties, and
        /// GetValue ignores the target for static ones. A null name or an unknown name gives a null
        /// prop, so enabled becomes false. For example, EnableBy="IsImportProject" starts enabled
        /// because the default is true. Setting IsImportProject to false raises PropertyChanged,
        /// the handler runs again, and the control is disabled.
        /// </summary>
        private static void UpdateEnabled(FrameworkElement fe, string propName)
        {
            var prop = propName == null ? null : typeof(GlobalSettings)
                .GetProperty(propName);

            bool enabled = (bool?)prop?.GetValue(GlobalSettings.Instance) ?? false;

            if (fe is Control c)
                c.IsEnabled = enabled;
            if (fe is MenuItem m)
                m.IsEnabled = enabled;
        }
    }

    public class GlobalSettings : System.ComponentModel.INotifyPropertyChanged
    {
        public static string RegistryPath = @"SOFTWARE\altaNia\Rapid3D Converter\Settings";
        /// <summary>
        /// Read once, when the type is first used. A null or empty result makes the paths below
        /// fall back to the application's base directory.
        /// </summary>
        public static string publishPath = Tools.GetRegistryValue("HKEY_LOCAL_MACHINE", RegistryPath, "InstallPath");
        public static string publishVersion = Tools.GetRegistryValue("HKEY_LOCAL_MACHINE", RegistryPath, "Version");

        public static string LicenseDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Rapid3D Converter");
        public static string LicensePath = Path.Combine(LicenseDirPath, @"License.dat");

        /// <summary>
        /// Static initializers run in textual order. LightweightPath needs publishPath, the
        /// Lightweight subpaths need LightweightPath, and ModelOutputPath needs ClientWebPagePath.
        /// Moving a line above the line it depends on would make it read a field that is still
        /// null. Example: with an empty publishPath, ConvertPath becomes
        /// BaseDirectory\Lightweight\ConvertScript.
        /// </summary>
        public static string LightweightPath = Path.Combine(string.IsNullOrEmpty(publishPath) ? AppDomain.CurrentDomain.BaseDirectory : publishPath, "Lightweight");
        public static string ConvertPath { get; set; } = Path.Combine(LightweightPath, "ConvertScript");
        public static string ExportModel { get; set; } = Path.Combine(LightweightPath, "ExportModel");
        public static string DbFolder = Path.Combine(string.IsNullOrEmpty(publishPath) ? AppDomain.CurrentDomain.BaseDirectory : publishPath, @"Data"); //数据库存放目录
        public static string ClientWebPagePath { get; set; } = Path.Combine(LightweightPath, "ClientWebPage");
        /// <summary>
        /// Stays 0 until something assigns a port. ClientWebPageProcess likewise stays null until
        /// assigned.
        /// </summary>
        public static int ClientWebPagePort { get; set; }
        public static Process ClientWebPageProcess { get; set; }
        public static string ModelOutputPath { get; set; } = Path.Combine(ClientWebPagePath, "OutputModel");

        public static int ProjectId { get; set; } = 1;
        public static string ProjectName { get; set; } = "默认项目";
        private static int _sceneId = 0;
        /// <summary>
        /// SceneId is static, but it raises PropertyChanged through Instance, so EnableBy listeners
        /// re-check on a scene change. It raises only when the value actually differs. The other
        /// static properties raise nothing.
        /// </summary>
        public static int SceneId
        {
            get => _sceneId;
            set
            {
                if (_sceneId != value)
                {
                    _sceneId = value;
                    Instance.OnPropertyChanged(nameof(SceneId)); // 通知属性变更
                }
            }
        }
        public static Dictionary<string, string> ModelOutputModelPathMap { get; set; } = new Dictionary<string, string>();//待输出模型
        public static Dictionary<int, List<int>> ProjectLoadModel { get; set; } = new Dictionary<int, List<int>>();//项目ID - 模型ID列表
        public static int LoadEndModelNum { get; set; }

        //全局配置
        public static Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();
        public static Dictionary<string, int> ConfigurationKeyIdMap { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// Most of these colors are hex strings, but HighlightCustomColor uses CSS rgb() syntax, so
        /// code that reads them must accept both forms.
        /// </summary>
        public static string MouseClickFeatureColor = "#61367E";
        public static string FeatureClickColor = "#306df3";
        public static string ModelClickColor = "#306df3";
        public static string HighlightCustomColor = "rgb(255, 0, 0)";//高亮选中的自定义颜色

        public static UserInfoModel CurrentUser { get; set; } = new UserInfoModel();
        /// <summary>
        /// Falls back to the built-in version string when the registry gives no Version value.
        /// </summary>
        public static string VersionNumber { get; set; } = string.IsNullOrEmpty(publishVersion) ? "V1.20251117.2" : publishVersion;//版本号
        //开关是否记录日志
        public static bool IsLoggingEnabled { get; set; } = true;
        /// <summary>
        /// Not stored here: each access returns LoggerService.Instance.
        /// </summary>
        public static ModularEngineer.Services.LoggerService Logger => ModularEngineer.Services.LoggerService.Instance;
        public static int ExportVolumeSize { get; set; } = 300;//导出分卷大小
        //日志级别
        public static ModularEngineer.Services.LogLevel MinLogLevel { get; set; } = ModularEngineer.Services.LogLevel.Info;//最小记录日志级别

        #region 拥有模块
        /// <summary>
        /// Null until assigned, so readers must handle the unset case.
        /// </summary>
        public static List<ModulesContent> OwnerTrialModules { get; set; } // 模块列表
        public static string OwnerModules { get; set; } // 拥有模块集合：0/核心模块;1/BIM模块;2/平台模块；3/扩展模块
        #endregion
        /// <summary>
        /// Null until a browser is assigned.
        /// </summary>
        public static ChromiumWebBrowser Browser = null;//浏览器

        //当前特征的所有信息
        private JObject _currentFeatureObj = null;
        /// <summary>
        /// Only assigning a different JObject reference raises PropertyChanged. Editing the current
        /// object's contents does not.
        /// </summary>
        public JObject CurrentFeatureObj
        {
            get => _currentFeatureObj;
            set
            {
                if (_currentFeatureObj != value)
                {
                    _currentFeatureObj = value;
                    Instance.OnPropertyChanged(nameof(CurrentFeatureObj));
                }
            }
        }

        //隐藏的特征id集合
        private ObservableCollection<string> _currentHideFeature = new();
        /// <summary>
        /// Only replacing the whole collection raises PropertyChanged. Add, Remove and Clear raise
        /// the collection's own CollectionChanged instead. ClearData treats entries as feature ids
        /// that start with a model id followed by "^".
        /// </summary>
        public ObservableCollection<string> HideFeature
        {
            get => _currentHideFeature;
            set
            {
                if (_currentHideFeature != value)
                {
                    _currentHideFeature = value;
                    Instance.OnPropertyChanged(nameof(HideFeature));
                }
            }
        }

        //隐藏的结点集合
        private ObservableCollection<string> _hideNode = new();
        /// <summary>
        /// HideNode, IsolationNode and SceneModelTag are not touched by ClearData; they must be
        /// reset separately.
        /// </summary>
        public ObservableCollection<string> HideNode
        {
            get => _hideNode;
            set
            {
                if (_hideNode != value)
                {
                    _hideNode = value;
                    Instance.OnPropertyChanged(nameof(HideNode));
                }
            }
        }

        //隐藏的模型集合
        private ObservableCollection<string> _currentHideModel = new();
        public ObservableCollection<string> HideModel
        {
            get => _currentHideModel;
            set
            {
                if (_currentHideModel != value)
                {
                    _currentHideModel = value;
                    Instance.OnPropertyChanged(nameof(HideModel));
                }
            }
        }

        //孤立的特征id集合
        private ObservableCollection<string> _currentIsolationFeature = new();
        public ObservableCollection<string> IsolationFeature
        {
            get => _currentIsolationFeature;
            set
            {
                if (_currentIsolationFeature != value)
                {
                    _currentIsolationFeature = value;
                    Instance.OnPropertyChanged(nameof(IsolationFeature));
                }
            }
        }


        //孤立的结点集合
        private ObservableCollection<string> _IsolationNode = new();
        public ObservableCollection<string> IsolationNode
        {
            get => _IsolationNode;
            set
            {
                if (_IsolationNode != value)
                {
                    _IsolationNode = value;
                    Instance.OnPropertyChanged(nameof(IsolationNode));
                }
            }
        }

        //孤立的模型集合
        private ObservableCollection<string> _currentIsolationModel = new();
        public ObservableCollection<string> IsolationModel
        {
            get => _currentIsolationModel;
            set
            {
                if (_currentIsolationModel != value)
                {
                    _currentIsolationModel = value;
                    Instance.OnPropertyChanged(nameof(IsolationModel));
                }
            }
        }

        //透明化孤立的特征id集合(能被超链接取消的特征)
        private ObservableCollection<string> _currentTransparencyIsolationFeature = new();
        public ObservableCollection<string> AlphaIsolationFeature
        {
            get => _currentTransparencyIsolationFeature;
            set
            {
                if (_currentTransparencyIsolationFeature != value)
                {
                    _currentTransparencyIsolationFeature = value;
                    Instance.OnPropertyChanged(nameof(AlphaIsolationFeature));
                }
            }
        }


        //透明化孤立的模型集合（能被超链接取消的模型）
        private ObservableCollection<string> _currentTransparencyIsolationModel = new();
        public ObservableCollection<string> AlphaIsolationModel
        {
            get => _currentTransparencyIsolationModel;
            set
            {
                if (_currentTransparencyIsolationModel != value)
                {
                    _currentTransparencyIsolationModel = value;
                    Instance.OnPropertyChanged(nameof(AlphaIsolationModel));
                }
            }
        }

        //模型透明度集合
        private Dictionary<string, double> _modelAlpha = new();
        /// <summary>
        /// Keys are model ids. Dictionaries give no change notification for their contents, so only
        /// replacing the whole dictionary is observable.
        /// </summary>
        public Dictionary<string, double> ModelAlpha
        {
            get => _modelAlpha;
            set
            {
                if (_modelAlpha != value)
                {
                    _modelAlpha = value;
                    Instance.OnPropertyChanged(nameof(ModelAlpha));
                }
            }
        }


        //特征透明度集合
        private Dictionary<string, double> _featureAlpha = new();
        /// <summary>
        /// Keys are feature ids, prefixed by model id and "^" in the form ClearData removes.
        /// </summary>
        public Dictionary<string, double> FeatureAlpha
        {
            get => _featureAlpha;
            set
            {
                if (_featureAlpha != value)
                {
                    _featureAlpha = value;
                    Instance.OnPropertyChanged(nameof(FeatureAlpha));
                }
            }
        }


        //模型修改颜色集合
        private Dictionary<string, string> _modelColor = new();
        public Dictionary<string, string> ModelColor
        {
            get => _modelColor;
            set
            {
                if (_modelColor != value)
                {
                    _modelColor = value;
                    Instance.OnPropertyChanged(nameof(ModelColor));
                }
            }
        }


        //修改颜色的特征结合
        private Dictionary<string, string> _featureColor = new();
        public Dictionary<string, string> FeatureColor
        {
            get => _featureColor;
            set
            {
                if (_featureColor != value)
                {
                    _featureColor = value;
                    Instance.OnPropertyChanged(nameof(FeatureColor));
                }
            }
        }

        //场景所有模型列表
        private ObservableCollection<string> _sceneModelTag = new();
        public ObservableCollection<string> SceneModelTag
        {
            get => _sceneModelTag;
            set
            {
                if (_sceneModelTag != value)
                {
                    _sceneModelTag = value;
                    Instance.OnPropertyChanged(nameof(SceneModelTag));
                }
            }
        }


        private bool _isImportProject = true;   // 默认选中“导入项目”
        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged even when the value is
        /// unchanged.
        /// </summary>
        public bool IsImportProject
        {
            get => _isImportProject;
            set
            {
                _isImportProject = value;
                OnPropertyChanged(nameof(IsImportProject));
            }
        }

        /// <summary>
        /// A private auto-property that backs the public MainWindow property below.
        /// </summary>
        private MainWindow _mainWindow { get; set; }
        public MainWindow MainWindow
        {
            get => _mainWindow;
            set
            {
                if (_mainWindow != value)
                {
                    _mainWindow = value;
                    Instance.OnPropertyChanged(nameof(MainWindow));
                }
            }
        }

        /// <summary>
        /// With the private constructor, Instance is the only object. Every instance-level state
        /// above exists once and is reached only through it.
        /// </summary>
        private GlobalSettings() { }
        /// <summary>
        /// Created during static initialization, before any static member such as SceneId can call
        /// Instance.OnPropertyChanged.
        /// </summary>
        public static readonly GlobalSettings Instance = new();

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name when no argument is given. Every
        /// setter here passes the name explicitly.
        /// </summary>
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public event EventHandler<ModelStatusUpdatedEventArgs> ModelStatusUpdated;
        /// <summary>
        /// Does nothing when there are no subscribers. The meaning of status is not defined in this
        /// class.
        /// </summary>
        public void OnModelStatusUpdated(int modelId, int projectId, int status)
        {
            ModelStatusUpdated?.Invoke(this, new ModelStatusUpdatedEventArgs(modelId, projectId, status));
        }
        #region 定位、隐藏、显示、孤立、透明化孤立针对每个特征集中管理操作的数据状态
        #region 模块内数据方法；清空所有模块内定位与隐藏显示、孤立与透明化孤立所有状态
        /// <summary>
        /// An empty or null modelId resets every model and feature collection. Otherwise only
        /// entries of that model are removed. Collections are edited in place, so
        /// ObservableCollections raise CollectionChanged, while PropertyChanged stays silent.
        /// </summary>
        public static void ClearData(string modelId = "")
        {
            //清空指定、或是全部模型与特征
            if (string.IsNullOrEmpty(modelId))
            {
                Instance.ModelAlpha.Clear();
                Instance.ModelColor.Clear();
                Instance.HideModel.Clear();
                Instance.IsolationModel.Clear();
                Instance.AlphaIsolationModel.Clear();

                Instance.FeatureAlpha.Clear();
                Instance.FeatureColor.Clear();
                Instance.HideFeature.Clear();
                Instance.IsolationFeature.Clear();
                Instance.AlphaIsolationFeature.Clear();
            }
            else
            {
                //模型透明度、颜色
                if (Instance.ModelAlpha.ContainsKey(modelId))
                {
                    Instance.ModelAlpha.Remove(modelId);
                }
                if (Instance.ModelColor.ContainsKey(modelId))
                {
                    Instance.ModelColor.Remove(modelId);
                }

                //集中管理操作的数据状态
                if (Instance.HideModel.Contains(modelId))
                {
                    // Contains and Remove take out only the first matching entry, so a model id
                    // added twice would leave one copy.
                    Instance.HideModel.Remove(modelId);
                }

                if (Instance.IsolationModel.Contains(modelId))
                {
                    Instance.IsolationModel.Remove(modelId);
                }

                if (Instance.AlphaIsolationModel.Contains(modelId))
                {
                    Instance.AlphaIsolationModel.Remove(modelId);
                }

                //特征透明度、颜色
                Instance.FeatureAlpha
                    .Where(kvp => kvp.Key.StartsWith(modelId + "^", StringComparison.OrdinalIgnoreCase))
                    .Select(kvp => kvp.Key)
                    .ToList()
                    .ForEach(key => Instance.FeatureAlpha.Remove(key));

                // Like the FeatureAlpha removal just above, matching uses modelId followed by "^",
                // ignoring case. So ClearData("12") removes "12^5" but keeps "123^5". ToList
                // copies the keys first, because removing from a dictionary while enumerating it
                // throws.
                Instance.FeatureColor
                    .Where(kvp => kvp.Key.StartsWith(modelId + "^", StringComparison.OrdinalIgnoreCase))
                    .Select(kvp => kvp.Key)
                    .ToList()
                    .ForEach(key => Instance.FeatureColor.Remove(key));

                // The matching ids are copied before removal for the same reason. Each copied
                // entry is removed in turn, so duplicates of a matching id are all cleared.
                Instance.HideFeature
                    .Where(featureId => featureId.StartsWith(modelId + "^", StringComparison.OrdinalIgnoreCase))
                    .Select(featureId => featureId)
                    .ToList()
                    .ForEach(key => Instance.HideFeature.Remove(key));
                Instance.IsolationFeature
                    .Where(featureId => featureId.StartsWith(modelId + "^", StringComparison.OrdinalIgnoreCase))
                    .Select(featureId => featureId)
                    .ToList()
                    .ForEach(key => Instance.IsolationFeature.Remove(key));

                // Transparency-isolated features use the same prefix rule.
                Instance.AlphaIsolationFeature
                    .Where(featureId => featureId.StartsWith(modelId + "^", StringComparison.OrdinalIgnoreCase))
                    .Select(featureId => featureId)
                    .ToList()
                    .ForEach(key => Instance.AlphaIsolationFeature.Remove(key));
            }
        }


        #endregion

        #endregion
    }
    /// <summary>
    /// 模型状态更新事件参数
    /// </summary>
    public class ModelStatusUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// These values are set once by the constructor and have no setters, so handlers cannot
        /// change what other subscribers see.
        /// </summary>
        public int ModelId { get; }
        public int ProjectId { get; }
        public int Status { get; }

        public ModelStatusUpdatedEventArgs(int modelId, int projectId, int status)
        {
            ModelId = modelId;
            ProjectId = projectId;
            Status = status;
        }
    }
}
