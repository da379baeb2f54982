/*
 * Shows the current project's model-conversion export records in a data grid, with search,
 * refresh, delete and export. SearchData reads export rows from ModelExportRepository and joins
 * them with the project's models by ModelId to get a display name and size. It then passes the
 * resulting DTOs to the shared ConversionListViewModel singleton, which is the page's DataContext.
 * SearchData runs on construction, every 10 seconds, on each search keystroke, on the refresh
 * button and after deletions. Export either copies an output folder or unpacks a zip through an
 * external packapp tool on a background task, marshalling UI feedback back through the Dispatcher.
 * Closing or unloading the page stops the timer, and unloading also detaches the language handler.
 */
using ModularEngineer.Data.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using ModularEngineer.Data;
using ModularEngineer.ViewModel;
using ModularEngineer.Converter;
using ModularEngineer.Common;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using static ModularEngineer.Data.ProjectModelRepository;
using ModularEngineer.Views.Popups;

namespace ModularEngineer.Views
{
    /// <summary>
    /// 转换清单页面
    /// </summary>
    public partial class ConversionList : Page
    {

        /// <summary>
        /// Used as the owner of dialogs, the host for toasts and the source of the navigation
        /// frame.
        /// </summary>
        private MainWindow _mainWindow; // 父窗口
        private ModelExportRepository _modelExportRepository; // 存储库
        private ProjectModelRepository _projectModelRepository; // 模型存储库
        /// <summary>
        /// Set to null once stopped, so ClosePage and the Unloaded handler can both run without
        /// tearing it down twice.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// ClearTimers can detach a timer's Tick handler only if that handler is stored in the
        /// timer's Tag.
        /// </summary>
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();//定时器列表

        private Dictionary<string, BitmapImage> qrCodeMap = new Dictionary<string, BitmapImage>();
        private Dictionary<string, object> objectMap = new Dictionary<string, object>();
        private int _searchVersion; // 查询序号，只有最新一次查询的结果写入表格

        /// <summary>
        /// SearchData needs txtSearch, so it must run after InitializeComponent; the grid is filled
        /// once before the first timer tick.
        /// </summary>
        public ConversionList(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _modelExportRepository = new ModelExportRepository();
            _projectModelRepository = new ProjectModelRepository();
            // Every instance of this page binds to the same singleton view model, so the rows it
            // holds outlive a single page.
            this.DataContext = ConversionListViewModel.Instance;
            SearchData();
            _timer = new DispatcherTimer();
            // DispatcherTimer ticks on the UI thread, so SearchData can read txtSearch.Text
            // directly.
            _timer.Interval = TimeSpan.FromSeconds(10);
            _timer.Tick += Timer_Tick;
            _timer.Start(); // 启动定时器刷新状态
            
            // 页面卸载时停止定时器并取消事件订阅
            this.Unloaded += ConversionList_Unloaded;

            if (LocalizationService.Instance != null)
            {
                // Paired with the unsubscribe in ConversionList_Unloaded, so the service does not
                // keep calling into a page that is gone.
                LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
            }
        }

        private async void Timer_Tick(object sender, EventArgs e)
        {
            SearchData();
        }

        // 页面关闭按钮
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ClosePage();
        }

        /// <summary>
        /// The timer is stopped before navigating so no refresh runs after the page is left; with
        /// no back history, ClearMainFrameNavigation(true) empties the frame instead.
        /// </summary>
        private void ClosePage()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= Timer_Tick;
                _timer = null;
            }

            if (_mainWindow != null)
            {
                if (_mainWindow.MainFrame.CanGoBack)
                {
                    _mainWindow.MainFrame.GoBack();
                }
                else
                {
                    // 如果没有历史返回，清空MainFrame导航历史
                    _mainWindow.ClearMainFrameNavigation(true);
                }
            }
        }

        /// <summary>
        /// Each keystroke starts a query; the version counter in SearchData discards the answers
        /// that are overtaken.
        /// </summary>
        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchData();
        }

        /// <summary>
        /// 查询数据库 刷新表格
        /// </summary>
        public async void SearchData()
        {
            // Example: typing "a" then "ab" starts queries 1 and 2; if query 1 finishes last,
            // _searchVersion is already 2, so it returns without touching the grid. The empty-text
            // path has no await, so nothing can overtake it before it writes.
            int searchVersion = ++_searchVersion;
            List<ModelExport> searchResults;
            // Empty or null text lists every export of GlobalSettings.ProjectId; otherwise the
            // name filter is applied within the same project.
            if (string.IsNullOrEmpty(txtSearch.Text))
            {
                searchResults = _modelExportRepository.GetByProjectId(GlobalSettings.ProjectId);
            }
            else
            {
                searchResults = await _modelExportRepository.GetByModelNameAsync(txtSearch.Text,GlobalSettings.ProjectId);
                // 期间已有更新的查询，丢弃这次过期的结果
                if (searchVersion != _searchVersion) return;
            }

            // 获取项目模型数据用于ModelName和模型大小映射
            var projectModels = _projectModelRepository.GetByProjectId(GlobalSettings.ProjectId);
            // ToDictionary throws on duplicate model ids. The convertTypeMap built next is not read below.
            var modelMap = projectModels.ToDictionary(m => m.Id, m => m.ModelName);
            var convertTypeMap = projectModels.ToDictionary(m => m.Id, m => m.ConvertType);
            // When an export's ModelId is not among the project's models, its ModelName falls back
            // to the id's text and its ModelSize to 0; for example, ModelId 7 with no matching
            // model shows "7" and size 0.
            var sizeMap = projectModels.ToDictionary(m => m.Id, m => m.ModelSize);

            // 将ModelExport转换为ModelExportDto
            var exportDtos = searchResults.Select(e => new ModelExportDto
            {
                Id = e.Id,
                ProjectId = e.ProjectId,
                ModelId = e.ModelId,
                ExportType = e.ExportType,
                OriginalFormat = e.OriginalFormat,
                ExportDate = e.ExportDate,
                Status = e.Status,
                ConvertUnit = e.ConvertUnit,
                CreateTime = e.CreateTime,
                LastModificationTime = e.LastModificationTime,
                ExportFilePath = e.ExportFilePath,
                ErrMsg = e.ErrMsg,
                ModelName = modelMap.ContainsKey(e.ModelId) ? modelMap[e.ModelId] : e.ModelId.ToString(),
                OriginalName = e.OriginalName,
                Suffix = e.Suffix,
                LightweightType = e.LightweightType,
                IsPay = e.IsPay,
                LightweightName = e.LightweightName,
                ModelSize = sizeMap.ContainsKey(e.ModelId) ? sizeMap[e.ModelId] : 0
            }).ToList();

            // Replaces the grid contents through the view model instead of setting ItemsSource
            // here.
            ConversionListViewModel.Instance.UpdateExportData(exportDtos);
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            SearchData();
        }

        /// <summary>
        /// Rows are picked by their Selected flag before the confirmation, and their count is the
        /// format argument of the DeleteExportTip text.
        /// </summary>
        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = ConversionListViewModel.Instance.ExportData.Where(x => x.Selected).ToList();

            if (selectedItems.Count == 0)
            {
                return;
            }

            var result = MessageDialog.ShowQuestion(_mainWindow, Application.Current.TryFindResource("Language.ConfirmDeletion").ToString(), string.Format(Application.Current.TryFindResource("Language.DeleteExportTip").ToString(), selectedItems.Count), true);
            if (result != MessageDialogResult.Confirm)
            {
                return;
            }

            foreach (var item in selectedItems)
            {
                // Deletions are awaited one at a time in selection order, and the repository row
                // is removed before its file. A file that fails to delete leaves its row already
                // gone and does not stop the loop.
                await _modelExportRepository.DeleteAsync(item.Id);

                // A missing or empty file path is skipped without any message.
                if (!string.IsNullOrEmpty(item.ExportFilePath) && File.Exists(item.ExportFilePath))
                {
                    try
                    {
                        File.Delete(item.ExportFilePath);
                    }
                    catch (Exception ex)
                    {
                        GlobalSettings.Logger.Error($"删除文件失败: {ex.Message}", null);
                        _mainWindow.ShowToast(item.ModelName + ", " + (Application.Current.TryFindResource("Language.DeleteFileFailed")?.ToString() ?? "删除文件失败"), 5000);
                    }
                }
            }
            // A single refresh after the whole loop, not one per deleted row.
            SearchData();
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is ModelExportDto export)
            {
                // Only rows whose Status is exactly 100 can be exported; any other value shows the
                // OnlyExportSuccessFiles toast.
                if (export.Status != 100)
                {
                    _mainWindow.ShowToast(Application.Current.TryFindResource("Language.OnlyExportSuccessFiles")?.ToString() ?? "只能导出转换成功的文件", 5000);
                    return;
                }
                DoExport(export);
            }
        }

        /// <summary>
        /// 执行导出操作
        /// </summary>
        private void DoExport(ModelExportDto export)
        {
            // export是ModelExportDto，直接获取ExportType
            string exportType = export.ExportType;
            // The translated export-type name becomes a folder level under the chosen destination.
            string folderName;

            // 使用转换器获取导出类型翻译
            var converter = new ExportTypeConverter();
            // If the converter returns null, the raw ExportType string is used as the folder name.
            string translatedType = converter.Convert(exportType, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture)?.ToString() ?? exportType;
            folderName = translatedType;

            // 检查导出文件是否存在
            string exportPath;
            // && binds tighter than ||, so this reads: Raster, or (eOsgb or eLas source) exported
            // as eOut3dtile. For example, OriginalFormat "eLas" with "eOut3dtile" takes this
            // branch, while "eObj" with "eOut3dtile" takes the ExportModel branch.
            if (exportType == "Raster" || (export.OriginalFormat == "eOsgb" || export.OriginalFormat == "eLas") && exportType == "eOut3dtile")
            {
                ProjectModel projectModel = new ProjectModelRepository().GetById(export.ModelId);
                if (projectModel == null)
                {
                    _mainWindow.ShowToast(Application.Current.TryFindResource("Language.LightweightFileNotFound")?.ToString() ?? "找不到模型轻量化文件", 5000);
                    return; // 直接返回，避免传入null
                }
                string projectModelName = System.IO.Path.GetFileNameWithoutExtension(projectModel.OriginalFilePath);
                // The source folder is ModelOutputPath/ProjectId/original file name without its
                // extension.
                exportPath = Path.Combine(GlobalSettings.ModelOutputPath, export.ProjectId.ToString(), projectModelName);
            }
            else
            {
                // The source folder is ExportModel/ExportType/model name without its extension.
                exportPath = Path.Combine(GlobalSettings.ExportModel, exportType, Path.GetFileNameWithoutExtension(export.ModelName));
            }
            // An existing .zip at ExportFilePath takes precedence over the folder; the folder is
            // checked only when there is no such zip.
            bool isEncryptedFile = !string.IsNullOrEmpty(export.ExportFilePath) &&
                                  export.ExportFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                                  File.Exists(export.ExportFilePath);

            if (!isEncryptedFile && !Directory.Exists(exportPath))
            {
                _mainWindow.ShowToast(Application.Current.TryFindResource("Language.ExportFileNotFound")?.ToString() ?? "导出文件不存在", 5000);
                return;
            }

            // 选择导出文件夹
            OpenFolderDialog dlg = new OpenFolderDialog();
            dlg.Title = Application.Current.TryFindResource("Language.SelectExportFolder")?.ToString() ?? "Select Export Folder";
            dlg.Multiselect = false;

            // ShowDialog returns a nullable bool, and only true proceeds; cancel and close both
            // leave the method.
            if (dlg.ShowDialog() == true)
            {
                // 创建目标文件夹路径
                string targetPath = Path.Combine(dlg.FolderName, folderName, Path.GetFileNameWithoutExtension(export.ModelName));

                // 检查目标文件夹是否已存在，如存在则提示是否覆盖
                if (Directory.Exists(targetPath))
                {
                    // On confirmation the whole target folder is deleted recursively before
                    // writing, so no stale files from an earlier export remain. If the delete
                    // fails, the export stops.
                    var overwriteResult = MessageDialog.ShowQuestion(_mainWindow, Application.Current.TryFindResource("Language.ConfirmOverwrite")?.ToString() ?? "确认覆盖", string.Format(Application.Current.TryFindResource("Language.OverwriteFolderTip")?.ToString() ?? "目标文件夹 \"{0}\" 已存在，是否覆盖？", Path.GetFileName(targetPath)), true);
                    if (overwriteResult != MessageDialogResult.Confirm)
                    {
                        return;
                    }

                    // 如果选择覆盖，先删除目标文件夹
                    try
                    {
                        Directory.Delete(targetPath, true);
                    }
                    catch (Exception ex)
                    {
                        _mainWindow.ShowToast((Application.Current.TryFindResource("Language.DeleteFolderFailed")?.ToString() ?? "删除文件夹失败") + ": " + ex.Message, 5000);
                        return;
                    }
                }

                // 异步执行导出操作
                Task.Run(() =>
                {
                    // The body runs on a thread-pool task that is not awaited, so DoExport returns
                    // at once. Every UI call inside goes through Dispatcher.Invoke, and any
                    // exception ends in the catch below.
                    try
                    {
                        if (isEncryptedFile)
                        {
                            // 使用packapp工具解密解压加密文件
                            // 构建packapp命令: packapp -t unzip -i zipfile -o outputdir
                            string packappPath = Path.Combine(GlobalSettings.LightweightPath, "ConvertScript", "objto3dtile", "packapp", "packapp.exe");

                            // 检查packapp是否存在
                            if (!File.Exists(packappPath))
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    _mainWindow.ShowToast((Application.Current.TryFindResource("Language.PackappToolNotFound")?.ToString() ?? "packapp工具不存在") + ": " + packappPath, 5000);
                                });
                                return;
                            }

                            // 执行解压命令
                            var processInfo = new ProcessStartInfo
                            {
                                FileName = packappPath,
                                CreateNoWindow = true,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true, // 添加错误输出重定向
                                StandardOutputEncoding = System.Text.Encoding.UTF8, // 添加编码设置
                                StandardErrorEncoding = System.Text.Encoding.UTF8   // 添加编码设置
                            };
                            // ArgumentList passes each token separately, so paths containing
                            // spaces need no manual quoting; the tool receives -t unzip -i <zip>
                            // -o <target>.
                            processInfo.ArgumentList.Add("-t");
                            processInfo.ArgumentList.Add("unzip");
                            processInfo.ArgumentList.Add("-i");
                            processInfo.ArgumentList.Add(export.ExportFilePath);
                            processInfo.ArgumentList.Add("-o");
                            processInfo.ArgumentList.Add(targetPath);

                            using (var process = new Process())
                            {
                                process.StartInfo = processInfo;
                                process.Start();

                                // Stderr is drained in the background while stdout is read, so
                                // the tool cannot stall on either full pipe buffer.
                                var errorTask = process.StandardError.ReadToEndAsync();
                                string output = process.StandardOutput.ReadToEnd();
                                string error = errorTask.Result;
                                // Called after both streams are drained, so ExitCode is valid
                                // afterwards.
                                process.WaitForExit();

                                // A non-zero exit shows stderr in a toast and skips the success
                                // dialog.
                                if (process.ExitCode != 0)
                                {
                                    Dispatcher.Invoke(() =>
                                    {
                                        _mainWindow.ShowToast((Application.Current.TryFindResource("Language.UnzipFailed")?.ToString() ?? "解压失败") + ": " + error, 5000);
                                    });
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // 普通的文件夹复制
                            CopyDirectory(exportPath, targetPath);
                        }

                        // 导出完成后显示导出成功窗口
                        Dispatcher.Invoke(() =>
                        {
                            // Shown modeless, owned by the main window, and given the folder the
                            // files were written to.
                            var successWindow = new ExportSuccessDialog(targetPath)
                            {
                                Owner = _mainWindow
                            };
                            successWindow.Show();
                        });
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _mainWindow.ShowToast((Application.Current.TryFindResource("Language.ExportFailed")?.ToString() ?? "导出失败") + ": " + ex.Message, 5000);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// 关闭二维码弹窗
        /// </summary>
        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            popupContainer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 清除所有定时器
        /// </summary>
        public void ClearTimers()
        {
            // Each timer is unhooked and stopped, then the list is emptied, so a second call does
            // nothing.
            foreach (var timer in _timers)
            {
                // 获取注册的事件处理程序并取消订阅
                if (timer.Tag is EventHandler handler)
                {
                    timer.Tick -= handler;
                }
                timer.Stop();
            }
            _timers.Clear();
        }

        /// <summary>
        /// 复制目录
        /// </summary>
        private void CopyDirectory(string sourceDir, string targetDir)
        {
            // CreateDirectory does nothing if the folder exists, and File.Copy with true
            // overwrites files. Subfolders are recreated recursively, so src/a.b3dm and
            // src/tiles/0.b3dm become target/a.b3dm and target/tiles/0.b3dm.
            Directory.CreateDirectory(targetDir);

            // 复制文件
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string targetFile = Path.Combine(targetDir, Path.GetFileName(file));
                File.Copy(file, targetFile, true);
            }

            // 递归复制子目录
            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                string targetSubDir = Path.Combine(targetDir, Path.GetFileName(dir));
                CopyDirectory(dir, targetSubDir);
            }
        }

        /// <summary>
        /// The same steps as the bulk delete for one row, with 1 as the count in the confirmation
        /// text.
        /// </summary>
        private async void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is ModelExportDto export)
            {
                var result = MessageDialog.ShowQuestion(_mainWindow, Application.Current.TryFindResource("Language.ConfirmDeletion").ToString(), string.Format(Application.Current.TryFindResource("Language.DeleteExportTip").ToString(), 1), true);
                if (result != MessageDialogResult.Confirm)
                {
                    return;
                }

                await _modelExportRepository.DeleteAsync(export.Id);

                if (!string.IsNullOrEmpty(export.ExportFilePath) && File.Exists(export.ExportFilePath))
                {
                    try
                    {
                        File.Delete(export.ExportFilePath);
                    }
                    catch (Exception ex)
                    {
                        GlobalSettings.Logger.Error($"删除文件失败: {ex.Message}", null);
                        _mainWindow.ShowToast(export.ModelName + ", " + (Application.Current.TryFindResource("Language.DeleteFileFailed")?.ToString() ?? "删除文件失败"), 5000);
                    }
                }
                SearchData();
            }
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Send priority with Invoke runs synchronously on the UI thread, even when the event
            // is raised elsewhere. Headers are renamed before the rows are rebuilt.
            this.Dispatcher.Invoke(() =>
            {
                RefreshDataGridHeaders();
                ForceRefreshRows();
            }, System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// Clearing ItemsSource and setting it back makes the grid regenerate every row, so
        /// bindings and converters re-evaluate against the new language resources.
        /// </summary>
        private void ForceRefreshRows()
        {
            if (DataGridExport.ItemsSource == null)
                return;

            // 临时清空ItemsSource再重新设置，强制刷新所有行
            var itemsSource = DataGridExport.ItemsSource;
            DataGridExport.ItemsSource = null;
            DataGridExport.UpdateLayout();
            DataGridExport.ItemsSource = itemsSource;
            DataGridExport.UpdateLayout();
        }

        /// <summary>
        /// Headers are matched to columns by index, so this array must follow the grid's column
        /// order; index 0 is empty and is skipped, and Math.Min guards against either side being
        /// shorter.
        /// </summary>
        private void RefreshDataGridHeaders()
        {
            if (DataGridExport == null) return;

            // 列头资源ID数组 (选择列不设置header)
            string[] headerIds = new string[] {
                "",                         // 选择列无header
                "Language.ModelName",       // 列1 - 模型名称
                "Language.ModelSizeMB",     // 列2 - 模型大小
                "Language.OriginalFormat",  // 列3 - 原始格式
                "Language.ExportType",      // 列4 - 导出类型
                "Language.ExportDate",      // 列5 - 生成时间
                "Language.Status",          // 列6 - 生成状态
                "Language.Operation"        // 列7 - 操作列
            };

            // BeginInit/EndInit batch the header changes into one update.
            DataGridExport.BeginInit();
            // 遍历列并设置头部文本
            for (int i = 0; i < Math.Min(DataGridExport.Columns.Count, headerIds.Length); i++)
            {
                string resourceId = headerIds[i];
                if (!string.IsNullOrEmpty(resourceId)) // 只处理非空的resourceId
                {
                    var resourceValue = Application.Current.TryFindResource(resourceId);
                    // When a resource is missing, the column keeps its previous header.
                    if (resourceValue != null)
                    {
                        DataGridExport.Columns[i].Header = resourceValue;
                    }
                }
            }
            DataGridExport.EndInit();
            // 强制完整刷新 - 更彻底的布局刷新
            DataGridExport.InvalidateVisual();
            DataGridExport.InvalidateArrange();
            DataGridExport.UpdateLayout();
        }

        /// <summary>
        /// 页面卸载时清理定时器和事件订阅
        /// </summary>
        private void ConversionList_Unloaded(object sender, RoutedEventArgs e)
        {
            // The same timer teardown as ClosePage; the null check makes it a no-op if the page
            // was already closed.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= Timer_Tick;
                _timer = null;
            }
            ClearTimers();

            // 取消语言切换事件订阅
            if (LocalizationService.Instance != null)
            {
                LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
            }
        }
    }
}
