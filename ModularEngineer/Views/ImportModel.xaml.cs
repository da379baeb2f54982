/*
 * Runs a WPF dialog that either imports a chosen model file as a new project model record or edits
 * the coordinate-system settings of an existing one. The first constructor is the new-import path:
 * SelectFile picks a file, checks whether the converter software for its type is available, and
 * either hands the file to a Popups.UploadFile window or shows the coordinate fields that suit the
 * file's category. The import button then validates the zero-point text and calls ImportModelFile,
 * which builds a ProjectModel with a ConfigJson and adds it or overwrites a record with the same
 * original name. The second constructor is the edit path: LoadEditModelData fills the fields from
 * the stored ConfigJson, and the import button calls UpdateModelConfig instead. Both paths show or
 * hide the same fields and collapse their grid rows by index, so the row numbers used here must
 * match the layout in the XAML.
 */
using ModularEngineer.Common;
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace ModularEngineer.Views
{
    /// <summary>
    /// ImportModel.xaml 的交互逻辑
    /// </summary>
    public partial class ImportModel : Window
    {
        /// <summary>
        /// Used both to close this window (ClosePage only closes when it is non-null) and as the
        /// owner and toast host for everything this dialog shows.
        /// </summary>
        private readonly MainWindow _mainWindow;
        private readonly UserInfoModel _userInfo; // 当前用户信息
        private ProjectModelRepository _repository;
        /// <summary>
        /// Directory the new record is filed under; the new-import constructor defaults it to 0,
        /// and edit mode copies it from the edited model.
        /// </summary>
        private readonly int _directoryId;
        /// <summary>
        /// Non-null only when the editing constructor was used; UpdateModelConfig writes its
        /// changes back onto this same object.
        /// </summary>
        private readonly ProjectModel _editModel; // 编辑模式下的模型数据
        /// <summary>
        /// Chooses between UpdateModelConfig and ImportModelFile when the import button is clicked.
        /// </summary>
        private readonly bool _isEditMode; // 是否为编辑模式

        /// <summary>
        /// Static, so the last folder picked in the file dialog carries over to later ImportModel
        /// windows in the same process; it starts at the user's Documents folder.
        /// </summary>
        static string lastFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// <summary>
        /// 上传模型的构造函数（新增模式）
        /// </summary>
        /// <param name="mainWindow"></param>
        /// <param name="directoryId"></param>
        public ImportModel(MainWindow mainWindow, int directoryId = 0)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _repository = new ProjectModelRepository();
            _directoryId = directoryId;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Centres the window again whenever its height changes, because showing or hiding the
            // coordinate rows changes its height.
            this.SizeChanged += ImportModel_SizeChanged;

            // 初始化字段显示状态
            SetDefaultFieldVisibility();
        }

        /// <summary>
        /// 编辑模型配置的构造函数
        /// </summary>
        /// <param name="mainWindow">主窗口</param>
        /// <param name="editModel">要编辑的模型数据</param>
        public ImportModel(MainWindow mainWindow, ProjectModel editModel)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _repository = new ProjectModelRepository();
            _editModel = editModel;
            _isEditMode = true;
            // The directory is taken from the edited model so the record stays where it is.
            _directoryId = editModel.DirectoryId;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.SizeChanged += ImportModel_SizeChanged;

            // 初始化字段显示状态
            SetDefaultFieldVisibility();

            // 加载编辑模式下的数据
            LoadEditModelData();
        }

        /// <summary>
        /// 加载编辑模式下的模型数据
        /// </summary>
        private void LoadEditModelData()
        {
            // A guard for the editing constructor receiving no model, which would leave _editModel
            // null.
            if (_editModel == null) return;

            // 设置源文件路径（只读）
            txtFilePath.Text = _editModel.OriginalFilePath;
            // The source file cannot be changed in edit mode; only the coordinate settings are
            // edited.
            txtFilePath.IsReadOnly = true;

            // 禁用浏览按钮
            btnBrowse.IsEnabled = false;
            btnBrowse.Visibility = Visibility.Collapsed;

            // 解析现有的配置JSON并加载到界面
            if (!string.IsNullOrEmpty(_editModel.ConfigJson))
            {
                try
                {
                    // Any parse error, or a ConfigJson that is not a JSON object, lands in the
                    // catch below; the error is logged and the fields keep whatever they already
                    // held.
                    var config = JsonConvert.DeserializeObject<JObject>(_editModel.ConfigJson);

                    // 加载坐标系信息
                    if (config["srs"] != null)
                    {
                        txt_SpatialReference.Text = config["srs"].ToString();
                    }

                    if (config["srsOrigin"] != null)
                    {
                        var srsOrigin = config["srsOrigin"];
                        // srsOrigin is normally stored as a JSON array (ImportModelFile and
                        // UpdateModelConfig both write one), so its items are joined back into the
                        // "x,y,z" text that IsValidZeroPointCoordinates accepts.
                        if (srsOrigin is JArray array)
                        {
                            txt_ZeroPointCoordinates.Text = string.Join(",", array.Select(t => t.ToString()));
                        }
                        else
                        {
                            // 兼容字符串格式
                            string srsOriginStr = srsOrigin.ToString();
                            // 去掉方括号[]格式
                            srsOriginStr = srsOriginStr.TrimStart('[').TrimEnd(']');
                            // For a string value such as "[1,2,3]", the outer brackets are trimmed
                            // to give "1,2,3".
                            txt_ZeroPointCoordinates.Text = srsOriginStr;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 解析失败，使用默认值
                    GlobalSettings.Logger.Error($"解析ConfigJson失败: {ex.Message}");
                }
            }

            // 根据文件类型显示相应的字段
            var effectiveConvertType = _editModel.ConvertType.ToLower();
            // Unlike SelectFile, which shows only the coordinate-system name for CAD files, edit
            // mode shows both coordinate fields and the tip for BIM and CAD models alike.
            if (_editModel.ModelType == "BIM" || _editModel.ModelType == "CAD")
            {
                // 显示坐标系相关字段
                lblSpatialReference.Visibility = Visibility.Visible;
                txt_SpatialReference.Visibility = Visibility.Visible;
                lblZeroPointCoordinates.Visibility = Visibility.Visible;
                txt_ZeroPointCoordinates.Visibility = Visibility.Visible;
                TipLabel.Visibility = Visibility.Visible;

                // 调整行的高度 - 只调整坐标系相关的行
                RootGrid.RowDefinitions[2].Height = GridLength.Auto; // 坐标系名称标签行
                RootGrid.RowDefinitions[3].Height = GridLength.Auto; // 坐标系名称输入框行
                RootGrid.RowDefinitions[4].Height = GridLength.Auto; // ZeroPointCoordinates标签行
                RootGrid.RowDefinitions[5].Height = GridLength.Auto; // ZeroPointCoordinates输入框行
                RootGrid.RowDefinitions[9].Height = GridLength.Auto; // 提示标签行
            }
        }
        private void ImportModel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only height changes trigger re-centring; this covers rows appearing or disappearing
            // after a file is chosen.
            if (e.HeightChanged)
            {
                var primaryScreenWidth = SystemParameters.PrimaryScreenWidth;
                var primaryScreenHeight = SystemParameters.PrimaryScreenHeight;

                // Centres on the primary screen, so the window moves there even if it was opened
                // on another monitor.
                this.Left = (primaryScreenWidth - this.ActualWidth) / 2;
                this.Top = (primaryScreenHeight - this.ActualHeight) / 2;
            }
        }

        /// <summary>
        /// 设置默认的字段显示状态
        /// </summary>
        private void SetDefaultFieldVisibility()
        {
            // 默认隐藏所有坐标系相关字段
            lblSpatialReference.Visibility = Visibility.Collapsed;
            // Hiding the controls is not enough on its own; each row's height is also set to 0
            // below so the grid does not keep empty space for them. Rows 6 and 7 are collapsed
            // here and none of the branches in this class reopen them.
            txt_SpatialReference.Visibility = Visibility.Collapsed;
            lblZeroPointCoordinates.Visibility = Visibility.Collapsed;
            txt_ZeroPointCoordinates.Visibility = Visibility.Collapsed;
            TipLabel.Visibility = Visibility.Collapsed;

            // 调整行的高度为0（隐藏）
            RootGrid.RowDefinitions[2].Height = new GridLength(0); // 坐标系名称标签行
            RootGrid.RowDefinitions[3].Height = new GridLength(0); // 坐标系名称输入框行
            RootGrid.RowDefinitions[4].Height = new GridLength(0); // ZeroPointCoordinates标签行
            RootGrid.RowDefinitions[5].Height = new GridLength(0); // ZeroPointCoordinates输入框行
            RootGrid.RowDefinitions[6].Height = new GridLength(0); // CoordinateType标签行
            RootGrid.RowDefinitions[7].Height = new GridLength(0); // CoordinateType单选框行
            RootGrid.RowDefinitions[9].Height = new GridLength(0); // 提示标签行
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ClosePage();
        }
        /// <summary>
        /// Every successful path and every hand-off to the upload popup goes through here, so the
        /// dialog closes before the next window is shown.
        /// </summary>
        private void ClosePage()
        {
            // With no main window, the dialog stays open.
            if (_mainWindow != null)
            {
                this.Close();
            }
        }

        /// <summary>
        /// 选择文件
        /// </summary>
        public void SelectFile()
        {
            // 创建一个OpenFileDialog对象并配置其属性
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Application.Current.TryFindResource("Language.SelectFileTitle").ToString(), // 设置对话框标题
                InitialDirectory = lastFolder, // 设置默认目录（上次选择的文件夹）
                Multiselect = false, // 禁止多选
                Filter = "All Files|*.glzip;*.rvt;*.rfa;*.dgn;*.cel;*.nwd;*.nwc;*.skp;*.stl;*.ifc;*.fbx;*.stp;*.step;*.igs;*.iges;*.3dxml;*.db1;*.3dm;*.iam;*.ipt;*.sldasm;*.sldprt;*.rvm;*.vue;*.3ds;*.dae;|Glzip|*.glzip|Revit|*.rvt;*.rfa;|MicroStation|*.dgn;*.cel;|Navisworks|*.nwd;*.nwc;|SketchUp|*.skp;|Tekla|*.db1;|Inventor|*.iam;*.ipt;|Solidwork|*.sldasm;*.sldprt;|3DXML|*.3dxml;|IGES|*.igs;*.iges;|STEP|*.stp;*.step;|IFC|*.ifc|FBX|*.fbx|STL|*.stl;|PDMS|*.rvm;|SP3D|*.vue;|COLLADA|*.dae;",
                FilterIndex = 1, // 默认选中第1个过滤器
            };

            // 显示对话框并获取结果
            bool? result = openFileDialog.ShowDialog();
            // 用户确认选择文件后进行处理
            if (result == true)
            {
                // 用户选择了文件
                lastFolder = Path.GetDirectoryName(openFileDialog.FileName);
                // The extension with its dot, such as ".rvm", is used as a format argument in the
                // tip texts below.
                var ext = Path.GetExtension(openFileDialog.FileName);
                // 检查文件类型 并提示安装插件
                ConvertType convertType = Tools.FileSuffixToConvertType(Path.GetExtension(openFileDialog.FileName));
                // Files with any of these extensions are never imported directly; the branch
                // further down sends them to the upload popup. The check compares against the
                // lower-cased extension.
                string[] exts = new string[] { ".db1", ".3dm", ".iam", ".ipt", ".sldasm", ".sldprt", ".catpart", ".catproduct", ".asm", ".prt", ".prt", ".rvm", ".vue" };
                // The branches are tried in order, and only the first one that matches the convert
                // type or extension is run. If a branch does not return, the file is accepted into
                // txtFilePath below.
                if (convertType == ConvertType.eRvt || convertType == ConvertType.eRfa)
                {
                    string errorMessage = string.Empty;
                    // For this type the full file path is checked, and errorMessage is filled when
                    // the required software is missing.
                    if (!Transcoding.CheckSoftWare(openFileDialog.FileName, GlobalSettings.ConvertPath, convertType, ref errorMessage))
                    {
                        string url = @"https://www.plugin-vendor.example/3d-bim-plugin";
                        var tip = string.Empty;
                        var topTip = string.Empty;
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            tip = string.Format(Application.Current.TryFindResource("Language.Tip10").ToString(), errorMessage, url);
                            // When errorMessage names one of these eight version strings, the top
                            // tip uses Tip41 with both the extension and that version; any other
                            // non-empty message falls back to the generic PluginTip text.
                            if (errorMessage == "Autodesk Revit 2014" || errorMessage == "Autodesk Revit 2015"
                                || errorMessage == "Autodesk Revit 2016" || errorMessage == "Autodesk Revit 2017"
                                || errorMessage == "Autodesk Revit 2018" || errorMessage == "Autodesk Revit 2019"
                                || errorMessage == "Autodesk Revit 2020" || errorMessage == "Autodesk Revit 2021")
                            {
                                topTip = string.Format(Application.Current.TryFindResource("Language.Tip41").ToString(), ext, errorMessage);
                            }
                            else
                            {
                                topTip = string.Format(Application.Current.TryFindResource("Language.PluginTip").ToString(), ext);
                            }
                            // This dialog is closed first, and the popup takes over with the same
                            // file, convert type and directory so it can continue the upload
                            // there.
                            ClosePage();
                            var window = new Popups.UploadFile(_mainWindow, topTip, tip, url, openFileDialog.FileName, convertType, _directoryId)
                            {
                                Owner = _mainWindow,
                                ShowInTaskbar = false
                            };
                            window.Show();
                        }
                        else
                        {
                            // If the check fails with no error message, only an information dialog
                            // is shown and no upload popup opens.
                            tip = string.Format(Application.Current.TryFindResource("Language.Tip82").ToString(), url);
                            MessageDialog.ShowInfo(_mainWindow, "", tip, false);
                        }
                        // Any failed check for these two types ends here, so the file is never put
                        // into txtFilePath.
                        return;
                    }

                }
                else if (convertType == ConvertType.eDgn || convertType == ConvertType.eCel)
                {
                    string errorMessage = string.Empty;
                    // This type passes the file's folder rather than the file to CheckSoftWare.
                    // The upload popup opens only when the check fails and also returns a message;
                    // a failure with an empty message falls through and the file is accepted.
                    if (!Transcoding.CheckSoftWare(Path.GetDirectoryName(openFileDialog.FileName), GlobalSettings.ConvertPath, convertType, ref errorMessage) && !string.IsNullOrEmpty(errorMessage))
                    {

                        var tip = Application.Current.TryFindResource("Language.Tip40").ToString();
                        string url = @"https://www.plugin-vendor.example/3d-bim-plugin";
                        string topTip = string.Format(tip, ext, "Microstation CE Update10.6-10.17");
                        tip = string.Format(Application.Current.TryFindResource("Language.Tip10").ToString(), "Microstation CE Update10.6-10.17");
                        ClosePage();
                        var window = new Popups.UploadFile(_mainWindow, topTip, tip, url, openFileDialog.FileName, convertType, _directoryId)
                        {
                            Owner = _mainWindow,
                            ShowInTaskbar = false
                        };
                        window.Show();
                        return;
                    }

                }
                else if (convertType == ConvertType.eNwd || convertType == ConvertType.eNwc)
                {
                    // The file is accepted if any one of these seven installed-version names is
                    // found; the upload popup opens only when none of them is present.
                    bool isNav2017 = Tools.CheckIsNavVersion("Autodesk Navisworks Manage 2017");
                    bool isNav2018 = Tools.CheckIsNavVersion("Autodesk Navisworks Manage 2018");
                    bool isNav2019 = Tools.CheckIsNavVersion("Autodesk Navisworks Manage 2019");
                    bool isNav2020 = Tools.CheckIsNavVersion("Autodesk Navisworks Manage 2020");
                    bool isNav2021 = Tools.CheckIsNavVersion("Autodesk Navisworks Manage 2021");
                    bool isMyPar1 = Tools.CheckIsNavVersion("MyPar1");
                    bool isMyPar2 = Tools.CheckIsNavVersion("MyPar2");

                    if (!(isNav2017 || isNav2018 || isNav2019 || isNav2020 || isNav2021 || isMyPar1 || isMyPar2))
                    {
                        var tip = Application.Current.TryFindResource("Language.Tip40").ToString();
                        string url = @"https://www.plugin-vendor.example/3d-bim-plugin";
                        string topTip = string.Format(tip, ext, "Navisworks Manage 2017-2023");
                        tip = string.Format(Application.Current.TryFindResource("Language.Tip10").ToString(), "Navisworks Manage 2017-2023");
                        ClosePage();
                        var window = new Popups.UploadFile(_mainWindow, topTip, tip, url, openFileDialog.FileName, convertType, _directoryId)
                        {
                            Owner = _mainWindow,
                            ShowInTaskbar = false
                        };
                        window.Show();
                        return;
                    }
                }
                else if (exts.Contains(Path.GetExtension(openFileDialog.FileName).ToLower()))
                {
                    // No software check is done for these extensions; the popup always opens. Its
                    // tip names the software returned by FileSuffixToSoftware.
                    var software = FileSuffixToSoftware(Path.GetExtension(openFileDialog.FileName));
                    var tip = Application.Current.TryFindResource("Language.PluginTip").ToString();
                    string url = @"https://www.plugin-vendor.example/3d-bim-plugin";
                    var topTip = string.Format(tip, ext);

                    tip = Application.Current.TryFindResource("Language.Tip10").ToString();
                    // For .rvm and .vue, the lower tip names a fixed product instead of the PDMS
                    // or SP3D string returned by the mapping.
                    if (software.ToLower() == "pdms" || software.ToLower() == "sp3d")
                    {
                        tip = string.Format(tip, "Navisworks Manage");
                    } else
                    {
                        tip = string.Format(tip, software);
                    }
                    ClosePage();
                    var window = new Popups.UploadFile(_mainWindow, topTip, tip, url, openFileDialog.FileName, convertType, _directoryId)
                    {
                        Owner = _mainWindow,
                        ShowInTaskbar = false
                    };
                    window.Show();

                    return;
                }
                // Reaching this point means the file passed every check above or matched no
                // branch, so its path is used for the import.
                txtFilePath.Text = openFileDialog.FileName;
                // The category returned here decides which coordinate fields are shown; any value
                // other than "BIM" or "CAD" leaves them all hidden.
                var category = Tools.FileSuffixToDistinguishCategories(openFileDialog.FileName);

                // 首先隐藏所有坐标系相关字段
                SetDefaultFieldVisibility();

                // BIM files show the coordinate-system name, the zero-point coordinates and the
                // tip (rows 2–5 and 9).
                if (category == "BIM")
                {
                    // 显示BIM模型需要的坐标系相关字段
                    lblSpatialReference.Visibility = Visibility.Visible;
                    txt_SpatialReference.Visibility = Visibility.Visible;
                    lblZeroPointCoordinates.Visibility = Visibility.Visible;
                    txt_ZeroPointCoordinates.Visibility = Visibility.Visible;
                    TipLabel.Visibility = Visibility.Visible;

                    // 调整行的高度 - 只调整坐标系相关的行
                    RootGrid.RowDefinitions[2].Height = GridLength.Auto; // 坐标系名称标签行
                    RootGrid.RowDefinitions[3].Height = GridLength.Auto; // 坐标系名称输入框行
                    RootGrid.RowDefinitions[4].Height = GridLength.Auto; // ZeroPointCoordinates标签行
                    RootGrid.RowDefinitions[5].Height = GridLength.Auto; // ZeroPointCoordinates输入框行
                    RootGrid.RowDefinitions[9].Height = GridLength.Auto; // 提示标签行
                }
                else if (category == "CAD")
                {
                    // 显示CAD模型需要的坐标系相关字段（只需要坐标系名称）
                    lblSpatialReference.Visibility = Visibility.Visible;
                    // CAD files show only the coordinate-system name (rows 2 and 3); the
                    // zero-point field stays hidden, so ImportModelFile does not write srsOrigin
                    // for them.
                    txt_SpatialReference.Visibility = Visibility.Visible;

                    // 调整行的高度
                    RootGrid.RowDefinitions[2].Height = GridLength.Auto; // 坐标系名称标签行
                    RootGrid.RowDefinitions[3].Height = GridLength.Auto; // 坐标系名称输入框行
                }

                // Queued at Background priority so it runs after layout has applied the new row
                // heights, which makes ActualWidth and ActualHeight reflect the resized window.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 重新计算窗口位置以实现水平和垂直居中
                    var primaryScreenWidth = SystemParameters.PrimaryScreenWidth;
                    var primaryScreenHeight = SystemParameters.PrimaryScreenHeight;

                    this.Left = (primaryScreenWidth - this.ActualWidth) / 2;
                    this.Top = (primaryScreenHeight - this.ActualHeight) / 2;

                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// 上传模型
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public async void ImportModelFile(string filePath)
        {
            // An empty path only shows a toast; the window stays open so the user can pick a file.
            if (string.IsNullOrEmpty(filePath))
            {
                string selectFile = Application.Current.TryFindResource("Language.SelectFileTitle")?.ToString() ?? "请选择文件";

                // 使用Toast提示用户
                _mainWindow.ShowToast(selectFile, 5000); // 显示Toast 5秒
                return;
            }

            // 手动输入的路径可能指向不存在的文件，提示用户而不是继续读取
            if (!File.Exists(filePath))
            {
                // A missing file is caught here, before FileInfo.Length and the hash below would
                // read it.
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.Tip76")?.ToString() ?? "源文件丢失", 5000);
                return;
            }

            ProjectModel dto = new ProjectModel();
            FileInfo fileInfo = new FileInfo(filePath);
            // The project comes from global settings, not from this window, so the record is filed
            // under whichever project is current.
            dto.ProjectId = GlobalSettings.ProjectId;

            // 设置目录ID
            dto.DirectoryId = _directoryId;

            dto.ModelName = Path.GetFileName(filePath);
            // The byte length is converted to megabytes with 4 as the last argument; for a .glzip
            // file this is replaced by the unpacked size below.
            dto.ModelSize = Tools.FileSizeConvert(fileInfo.Length, "B", "MB", 4);
            dto.UploadTime = DateTime.Now;
            // OriginalName is copied from the file name before the .glzip branch can rename
            // ModelName, so for an archive it keeps the .glzip name. It is also the key used below
            // to find an existing record.
            dto.OriginalName = dto.ModelName;
            // ModelId comes from Tools.GetHash called on the file path with "SHA256".
            dto.ModelId = Tools.GetHash(filePath, "SHA256");
            dto.Status = 0;
            dto.LightweightProgress = 0;
            dto.OriginalFilePath = filePath;

            // The suffix is stored without its dot, e.g. "ifc" for "tower.ifc".
            dto.Suffix = Path.GetExtension(filePath).Replace(".", "");
            dto.ConvertType = Tools.FileSuffixToConvertType(Path.GetExtension(filePath)).ToString();
            // Only .dwg and .dxf are treated as CAD; every other extension, .glzip included, is
            // recorded as BIM.
            if (fileInfo.Extension.ToLower() == ".dwg" || fileInfo.Extension.ToLower() == ".dxf")
            {
                dto.ModelType = "CAD";
            }
            else
            {
                dto.ModelType = "BIM";
            }

            if (Path.GetExtension(filePath).ToLower() == ".glzip")
            {
                // A result code of 1 means the archive was read; its content size (in KB) and
                // inner suffix replace the archive's values. Any other code shows Tip16 and stops
                // the import.
                var result = Tools.ExtractZip(filePath);
                if (result.code == 1)
                {
                    double fileSize = Tools.FileSizeConvert(result.fileSize, "KB", "MB", 4);
                    dto.ModelSize = fileSize;
                    // The name combines the archive's base name with the inner suffix, e.g.
                    // "tower.glzip" holding "ifc" becomes "tower.ifc". ConvertType and ModelType
                    // still come from the .glzip extension.
                    dto.ModelName = Path.GetFileNameWithoutExtension(filePath) + "." + result.suffix;
                    dto.Suffix = result.suffix;
                    // An archive that contains a .dwg or .dxf file is rejected with Tip88, and no
                    // record is written.
                    if (result.suffix.ToLower() == "dxf" || result.suffix.ToLower() == "dwg")
                    {
                        string tip = Application.Current.TryFindResource("Language.Tip88").ToString();// 使用Toast或其他方式通知用户
                        _mainWindow.ShowToast(tip, 5000);
                        return;
                    }


                }
                else
                {
                    string tip = Application.Current.TryFindResource("Language.Tip16").ToString();// 使用Toast或其他方式通知用户
                    _mainWindow.ShowToast(tip, 5000);

                    return;
                }
            }

            // ModelType was set to either BIM or CAD above, so this block runs for every file that
            // reaches this point.
            if (dto.ModelType == "BIM" || dto.ModelType == "CAD")
            {
                // 读取本地config.json文件
                string configPath = Path.Combine(GlobalSettings.LightweightPath, "config.json");
                // The template config.json in the lightweight folder is the base for each new
                // ConfigJson. A missing file or invalid JSON here is not caught in this method.
                JObject configData = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(configPath, System.Text.Encoding.UTF8));
                // accuracy and locationType come from the Configuration dictionary when those keys
                // are present, otherwise 5 and DatumPointToDatumPoint. int.Parse throws if a
                // stored value is not an integer.
                configData["accuracy"] = GlobalSettings.Configuration.ContainsKey("Accuracy") ? int.Parse(GlobalSettings.Configuration["Accuracy"]) : 5;
                configData["locationType"] = GlobalSettings.Configuration.ContainsKey("LocationType") ? int.Parse(GlobalSettings.Configuration["LocationType"]) : (int)ExportFileLocationTypeEnum.DatumPointToDatumPoint;
                // srs is written even when the field is hidden, so it takes whatever text the box
                // currently holds.
                configData["srs"] = txt_SpatialReference.Text;

                // 处理零点坐标
                if (txt_ZeroPointCoordinates.Visibility == Visibility.Visible &&
                    !string.IsNullOrEmpty(txt_ZeroPointCoordinates.Text))
                {
                    // Zero-point text is used only when it has exactly three comma-separated
                    // parts; otherwise any srsOrigin value from the template is left as it is.
                    string[] srsOrigin = txt_ZeroPointCoordinates.Text.Split(',');
                    if (srsOrigin.Length == 3)
                    {
                        // Each part is trimmed and parsed as a double, and a part that fails to
                        // parse becomes 0. For example, "10, 20,abc" gives [10.0, 20.0, 0]. The
                        // button handler has already rejected such input when the field is
                        // visible.
                        configData["srsOrigin"] = new JArray(srsOrigin.Select<string, object>(c => 
                        {
                            if (double.TryParse(c.Trim(), out double value))
                                return value;
                            return 0; // 默认值
                        }).ToArray());
                    }
                }

                // 如果是efbx类型，将材质设置为2（参考材质）
                if (dto.ConvertType.ToLower() == "efbx")
                {
                    // For the efbx convert type, materialType is set to 2 as well.
                    configData["materialType"] = 2; // 2表示参考材质
                }

                dto.ConfigJson = JsonConvert.SerializeObject(configData);
            }

            // Records are matched by OriginalName within the current project, and only the first
            // match is used.
            var existingModel = _repository.GetEqualToOriginalNameData(dto.OriginalName, GlobalSettings.ProjectId).FirstOrDefault();
            // An existing record is blocked while it is in progress: either Status is between 1
            // and 99, or LightweightProgress is between 1 and 99 while Status is not negative. For
            // example, Status 50 is blocked; Status 0 with progress 30 is blocked; Status 100 with
            // progress 100, or Status -1 with progress 50, is overwritten.
            if (existingModel != null)
            {
                // 判断是否已上传转换中的模型 正在转换的提示用户不能重复上传轻量化
                if (existingModel.Status > 0 && existingModel.Status < 100 || (existingModel.LightweightProgress > 0 && existingModel.LightweightProgress < 100 && existingModel.Status >= 0))
                {
                    string tip = Application.Current.TryFindResource("Language.Tip18").ToString();// 使用Toast或其他方式通知用户
                    _mainWindow.ShowToast(tip, 5000);

                    return;
                }
                else
                {

                    // The existing Id is reused, so UpdateAsync replaces the whole record with the
                    // new dto, including Status 0 and LightweightProgress 0.
                    dto.Id = existingModel.Id;
                    await _repository.UpdateAsync(dto);
                }
            }
            else
            {
                await _repository.AddAsync(dto);
            }
            // The success toast uses ModelName, which for an archive is the unpacked name such as
            // "tower.ifc".
            _mainWindow.ShowToast(string.Format(Application.Current.TryFindResource("Language.ImportSucess").ToString(), dto.ModelName), 5000);
            ClosePage();
        }
        /// <summary>
        /// 选择文件按钮点击事件处理器
        /// </summary>
        /// <param name="sender">事件发送者对象</param>
        /// <param name="e">路由事件参数</param>
        private void BtnSelectModel_Click(object sender, RoutedEventArgs e)
        {
            SelectFile();
        }

        /// <summary>
        /// 模型导入按钮点击事件处理器
        /// </summary>
        /// <param name="sender">事件发送者对象</param>
        /// <param name="e">路由事件参数</param>
        private async void BtnImportModel_Click(object sender, RoutedEventArgs e)
        {
            // 验证零点坐标格式
            if (txt_ZeroPointCoordinates.Visibility == Visibility.Visible &&
                !string.IsNullOrEmpty(txt_ZeroPointCoordinates.Text) &&
                !IsValidZeroPointCoordinates(txt_ZeroPointCoordinates.Text))
            {
                // Zero-point text is checked only when the field is visible and not empty; an
                // empty field is allowed and simply leaves srsOrigin unchanged.
                string tip = Application.Current.TryFindResource("Language.InvalidZeroPointCoordinates").ToString() ?? "零点坐标格式不正确，请输入由3个数字用逗号分隔的组合，例如：0,0,0";
                _mainWindow.ShowToast(tip, 5000);
                return;
            }

            if (_isEditMode)
            {
                // Edit mode rewrites only the ConfigJson and status fields of _editModel; no new
                // file is read.
                await UpdateModelConfig();
            }
            else
            {
                // ImportModelFile is async void, so it is not awaited here; the handler returns
                // while the repository calls are still running.
                ImportModelFile(txtFilePath.Text);
            }
        }

        /// <summary>
        /// 更新模型配置
        /// </summary>
        private async Task UpdateModelConfig()
        {
            // Nothing is done unless the window was opened with the editing constructor.
            if (_editModel == null) return;

            try
            {
                // 构建新的配置JSON
                JObject configData;
                // Starting from the stored config keeps every key this dialog does not edit; an
                // empty ConfigJson starts from a blank object instead.
                if (!string.IsNullOrEmpty(_editModel.ConfigJson))
                {
                    // 基于原有配置进行修改
                    configData = JsonConvert.DeserializeObject<JObject>(_editModel.ConfigJson);
                }
                else
                {
                    // 创建新的配置
                    configData = new JObject();
                }

                // 更新坐标系信息
                if (txt_SpatialReference.Visibility == Visibility.Visible)
                {
                    // Hidden fields are skipped, so a model whose coordinate rows were not shown
                    // keeps its stored srs.
                    configData["srs"] = txt_SpatialReference.Text;
                }

                // 更新零点坐标
                if (txt_ZeroPointCoordinates.Visibility == Visibility.Visible &&
                    !string.IsNullOrEmpty(txt_ZeroPointCoordinates.Text))
                {
                    string[] srsOrigin = txt_ZeroPointCoordinates.Text.Split(',');
                    if (srsOrigin.Length == 3)
                    {
                        // Same three-part rule as in ImportModelFile: text with another number of
                        // parts leaves the stored srsOrigin unchanged, and a part that fails to
                        // parse becomes 0.
                        configData["srsOrigin"] = new JArray(srsOrigin.Select<string, object>(c =>
                        {
                            if (double.TryParse(c.Trim(), out double value))
                                return value;
                            return 0; // 默认值
                        }).ToArray());
                    }
                }

                // 更新模型数据
                _editModel.ConfigJson = JsonConvert.SerializeObject(configData);
                // Status, progress and ErrMsg are reset to the same values a new import gets
                // (Status 0, progress 0), so the edited model looks like a freshly imported one.
                _editModel.Status = 0;
                _editModel.LightweightProgress = 0;
                _editModel.ErrMsg = string.Empty;
                await _repository.UpdateAsync(_editModel);

                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.UpdateSucess")?.ToString() ?? "更新成功", 5000);
                ClosePage();
            }
            catch (Exception ex)
            {
                // Any failure, from parsing the stored JSON to the repository update, is logged
                // and shown as a toast, and the window stays open so the user can try again.
                GlobalSettings.Logger.Error("更新模型配置失败: " + ex.Message);
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.UpdateFailed")?.ToString() ?? "更新失败", 5000);
            }
        }

        /// <summary>
        /// 验证零点坐标格式是否正确
        /// </summary>
        /// <param name="coordinates">坐标字符串，例如"0,0,0"</param>
        /// <returns>是否为有效格式</returns>
        private bool IsValidZeroPointCoordinates(string coordinates)
        {
            // Null, empty or whitespace-only text is invalid; callers only call this for non-empty
            // text.
            if (string.IsNullOrWhiteSpace(coordinates))
                return false;

            // 去除所有空格
            coordinates = coordinates.Replace(" ", "");

            // 按逗号分割
            string[] parts = coordinates.Split(',');

            // 检查是否正好有3个部分
            if (parts.Length != 3)
                return false;

            // 检查每个部分是否都是数字
            foreach (string part in parts)
            {
                // Empty parts such as "1,,3" or a trailing comma in "1,2," are rejected before
                // parsing.
                if (string.IsNullOrWhiteSpace(part))
                    return false;

                // double.TryParse follows the current culture, so the decimal separator it accepts
                // depends on the system settings.
                if (!double.TryParse(part, out _))
                    return false;
            }

            // For example, "0,0,0" and "12.5,-3,7" pass, while "1,2" and "1,2,x" fail.
            return true;
        }

        /// <summary>
        /// 将文件后缀转换为对应的软件名称
        /// </summary>
        /// <param name="fileSuffix">文件后缀（如：.rvt）</param>
        /// <returns>对应的软件名称</returns>
        public static string FileSuffixToSoftware(string fileSuffix)
        {
            // The match ignores case but needs the leading dot; a null argument makes ToLower
            // throw.
            switch (fileSuffix.ToLower())
            {
                // BIM建筑模型
                case ".rvt":
                case ".rfa":
                    return "Revit";
                case ".dgn":
                case ".cel":
                    return "Microstation CE Update10.6-10.17";
                case ".dwg":
                case ".dxf":
                    return "CAD";
                case ".nwd":
                case ".nwc":
                    return "Navisworks Manage 2017-2023";

                // 机械制图
                case ".iam":
                case ".ipt":
                    // Some names add the localized Language.Tip90 text after the software name;
                    // ".prt" adds it twice because two products share that extension.
                    return "Autodesk Inventor Professional" + Application.Current.TryFindResource("Language.Tip90").ToString();
                case ".sldasm":
                case ".sldprt":
                    return "Solidworks 2018-2024";
                case ".3dm":
                    return "Rhino 7.4";
                case ".catpart":
                case ".catproduct":
                    return "CATIA V5-R21/CATIA V6(3DE)";
                case ".asm":
                    return "PTC Creo 4.0" + Application.Current.TryFindResource("Language.Tip90").ToString();

                // 加工制造
                case ".prt":
                    return "PTC Creo 4.0 " + Application.Current.TryFindResource("Language.Tip90").ToString() + "/Siemens NX 12.0 " + Application.Current.TryFindResource("Language.Tip90").ToString();
                case ".rvm":
                    return "PDMS";
                case ".vue":
                    return "SP3D";
                case ".db1":
                    return "Tekla Structures 2016-2023";

                // Any extension not listed, including an empty one, gives "Unknown", which
                // SelectFile puts into the tip text as it is.
                default:
                    return "Unknown"; // 未知格式
            }
        }
    }
}
