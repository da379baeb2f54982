/*
 * Runs a model-upload popup that picks the file to send: either the original model, or a zip the
 * user chose when a link is required or requested. It rejects names already recorded for the
 * current project, then sends the file in sequential chunks to the station's SplitUploadFile
 * endpoint. The constructor sets linkType, the suffix and which panels show, based on the
 * conversion type, and the radio handlers can change linkType later. On upload, a config JSON is
 * built from config.json, app settings and the visible spatial fields, then wrapped into an input
 * JSON that is sent with every chunk. The name returned with the first chunk is written back into
 * that input JSON and, once all chunks succeed, stored in a new ProjectModel row before the window
 * closes.
 */
using Dm.util;
using ModularEngineer.Common;
using ModularEngineer.Data;
using ModularEngineer.Data.Models;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace ModularEngineer.Views.Popups
{
    /// <summary>
    /// UploadFile.xaml 的交互逻辑
    /// </summary>
    public partial class UploadFile : Window
    {
        /// <summary>
        /// Owner window, used here only to show toast messages.
        /// </summary>
        private MainWindow _mainWindow;
        /// <summary>
        /// Address opened by the plugin download button.
        /// </summary>
        private string downloadUrl;
        /// <summary>
        /// Path of the model the popup was opened for; it is the file uploaded when linkType is 0.
        /// </summary>
        private string oldFilePath;
        /// <summary>
        /// Read by UploadFile_Click to choose between uploading oldFilePath and the selected zip.
        /// </summary>
        private int linkType=0;//建设跟新埋设关系:0-不建立关系，1-建立关系
        /// <summary>
        /// Conversion type passed to the constructor; its name is stored as ConvertType of the new
        /// record.
        /// </summary>
        private ConvertType modelType;
        /// <summary>
        /// Extension stored with the record, chosen from modelType in the constructor.
        /// </summary>
        private string Suffix;
        /// <summary>
        /// Directory the new record is filed under.
        /// </summary>
        private int _directoryId;
        /// <summary>
        /// Path that is actually uploaded: set by the zip dialog, or overwritten with oldFilePath
        /// when linkType is 0.
        /// </summary>
        private string selectedFilePath;
        /// <summary>
        /// Set once the chunked upload returns a name, before the database insert; after that, any
        /// further click returns at the top of UploadFile_Click.
        /// </summary>
        private bool isFileUploaded = false;  // 添加文件上传状态标志

        #region 布局
        /// <summary>
        /// Stores the arguments, then sets which link and tip controls are visible for the
        /// conversion type, the record suffix, and whether the spatial reference and zero-point
        /// panels appear.
        /// </summary>
        public UploadFile(MainWindow mainWindow, string topTip, string message, string url, string filePath,ConvertType convertType,int directoryId)
        {
            InitializeComponent();
            SizeToContent = SizeToContent.WidthAndHeight;
            _mainWindow = mainWindow;
            downloadUrl = url;
            oldFilePath = filePath;
            txtTopTip.Text = topTip;
            textDown.Text = message;
            modelType = convertType;
            _directoryId = directoryId;

            // For INI conversion a linked file is required, so the yes/no choice is hidden and
            // linkType is fixed at 1. textSelectLinkedFile is shown and then hidden again, so it ends
            // collapsed.
            if (convertType== ConvertType.eDb1)
            {
                //需，弹出是否建立关系，并展示选择文件的功能  ini
                linkType = 1;
                // selectFileGrid stays visible so the zip can be picked, while isLinkName is
                // hidden.
                selectFileGrid.Visibility = Visibility.Visible;
                textSelectLinkedFile.Visibility = Visibility.Visible;
                isLinkName.Visibility = Visibility.Collapsed;
                textSelectLinkedFile.Visibility = Visibility.Collapsed;
                textLinkQuestion.Visibility = Visibility.Collapsed;
                textLinkFileTip.Visibility = Visibility.Visible;//建立关系的文字提示
            }
            else if (convertType == ConvertType.eNwc || convertType == ConvertType.eNwd)
            {
                //默认，2个都是默认文件
                linkType = 0;
                // For eNwc and eNwd the link question is hidden, so the original file is always
                // uploaded directly.
                isLinkName.Visibility =Visibility.Collapsed;
                textSelectLinkedFile.Visibility = Visibility.Collapsed;
                textLinkQuestion.Visibility = Visibility.Collapsed;
            }
            else if (convertType == ConvertType.eCatpart || convertType == ConvertType.eCatproduct)
            {
                //默认，2个都是默认文件
                CatiaTipBorder.Visibility = Visibility.Visible;
                // For eCatpart and eCatproduct a tip border is shown with two localized texts;
                // linkType keeps its field default of 0.
                textglzipTip.Text = (Application.Current.TryFindResource("Language.Tip89")).toString();   //"为获得标签和覆盖物，请同时上传 glxml和glzip"  
                textCatiaDown.Text = (Application.Current.TryFindResource("Language.Tip92")).toString();        //  请先下载CATIA插件
            }

            // Maps the conversion type to the record's extension; eCatpart, eCatproduct and any
            // other unlisted type fall to the default "3dm".
            switch (convertType)
            {
                case ConvertType.eRvt:
                    Suffix = "rvt";
                    break;
                case ConvertType.eRfa:
                    Suffix = "rfa";
                    break;
                case ConvertType.eDgn:
                    Suffix = "dgn";
                    break;
                case ConvertType.eCel:
                    Suffix = "cel";
                    break;
                case ConvertType.eNwc:
                    Suffix = "nwc";
                    break;
                case ConvertType.eNwd:
                    Suffix = "nwd";
                    break;
                case ConvertType.eDb1:
                    Suffix = "db1";
                    break;
                case ConvertType.e3dm:
                    Suffix = "3dm";
                    break;
                default:
                    Suffix = "3dm";
                    break;
            }

            // Only files that Tools.FileSuffixToDistinguishCategories classes as "BIM" or "CAD"
            // show the spatial inputs; GetConfigJson reads those inputs only while their panels
            // are visible.
            string fileCategory = Tools.FileSuffixToDistinguishCategories(oldFilePath);
            if (fileCategory=="BIM"|| fileCategory=="CAD")
            {
                SpatialReferencePanel.Visibility = Visibility.Visible;
                ZeroPointCoordinatesPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The null check covers Checked firing while the XAML is still loading, before the named
        /// elements are assigned. Choosing yes shows the zip picker and makes UploadFile_Click
        /// require a selected zip and upload it.
        /// </summary>
        private void YesRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // 检查 selectFileGrid 是否已初始化
            if (selectFileGrid != null)
            {
                // 显示 selectFileGrid
                selectFileGrid.Visibility = Visibility.Visible;
                textSelectLinkedFile.Visibility = Visibility.Visible;
                linkType = 1;
                // 强制重新计算窗口大小和布局
                this.InvalidateMeasure();
                // Re-measuring lets the content-sized window grow to fit the newly shown picker.
                this.UpdateLayout();
            }
        }

        /// <summary>
        /// Choosing no hides the picker and sets linkType to 0, so UploadFile_Click ignores any zip
        /// already picked and uploads oldFilePath.
        /// </summary>
        private void NoRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // 检查 selectFileGrid 是否已初始化
            if (selectFileGrid != null)
            {
                // 隐藏 selectFileGrid
                selectFileGrid.Visibility = Visibility.Collapsed;
                textSelectLinkedFile.Visibility = Visibility.Collapsed;
                linkType = 0;
                // 强制重新计算窗口大小和布局
                this.InvalidateMeasure();
                this.UpdateLayout();
            }
        }

        /// <summary>
        /// Switches the view from linkName back to planName and shows the close button.
        /// SizeToContent is set again because a manual resize by the user turns automatic sizing
        /// off in WPF.
        /// </summary>
        private async void back_Click(object sender, RoutedEventArgs e)
        {
            //原默认的界面
            linkName.Visibility = Visibility.Collapsed;
            planName.Visibility = Visibility.Visible;
            //新加的界面
            BtnClose.Visibility = Visibility.Visible;

            // 强制重新计算窗口大小和布局
            SizeToContent = SizeToContent.WidthAndHeight;
            this.InvalidateMeasure();
            this.UpdateLayout();
        }

        /// <summary>
        /// Lets the user pick the linked file; the filter admits only .zip files.
        /// </summary>
        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title= (Application.Current.TryFindResource("Language.SelectFileTitle")).ToString();            //打开选择模型
            dialog.Filter = (Application.Current.TryFindResource("Language.ZipFiles")).ToString() + " (*.zip)|*.zip";    //压缩包是
            if (dialog.ShowDialog() == true)
            {
                // The path goes into the text box, which UploadFile_Click checks for emptiness,
                // and into selectedFilePath, which is what gets uploaded.
                zipFilePath.Text = dialog.FileName;
                selectedFilePath = dialog.FileName;
            }
        }
        #endregion

        /// <summary>
        /// Validates the choice and rejects duplicate names, then uploads, records the model and
        /// closes the window. On failure it resets the progress UI and reports the error, and in
        /// both cases it re-enables the buttons at the end.
        /// </summary>
        private async void UploadFile_Click(object sender, RoutedEventArgs e)
        {
            // 如果文件已经上传成功，直接返回
            if (isFileUploaded)
            {
                return;
            }

            if (linkType == -1)
            {
                string tip38 = (Application.Current.TryFindResource("Language.Tip38")).ToString();
                _mainWindow.ShowToast(tip38, 5000);
                return;
            }

            //如果是关联或者补全形式 且zip文件为空时
            if(linkType==1 && string.IsNullOrEmpty(zipFilePath.Text) )
            {
                // With linking on, an empty path box stops the upload before any file is read.
                string tip39 = (Application.Current.TryFindResource("Language.Tip39")).ToString();  //请选择关联的文件
                _mainWindow.ShowToast(tip39, 5000);
                return;
            }

            if (linkType ==0)
            {
                // Without linking, the original model path replaces any earlier zip selection.
                selectedFilePath = oldFilePath;
            }

            string selectedFileName = Path.GetFileName(selectedFilePath);
            var repo = new ProjectModelRepository();
            string originalName = Path.GetFileNameWithoutExtension(selectedFilePath);
            //判断文件名称是否存在
            var list = repo.GetAll().Where(p => p.OriginalName.contains(originalName) && p.ProjectId == GlobalSettings.ProjectId).ToList();
            // Candidates come from a substring match on OriginalName within the current project,
            // and the loop then requires an exact match of names without extension. Example:
            // uploading "Tower.rvt" while "Tower_B.ifc" and "Tower.nwd" exist: both pass the
            // filter, but only "Tower.nwd" equals "Tower" after stripping, so the upload is
            // refused.
            bool nameExists = false;
            foreach (var existingModel in list)
            {
                if (originalName == Path.GetFileNameWithoutExtension(existingModel.OriginalName))
                {
                    nameExists = true;
                    break;
                }
            }
            if (nameExists)
            {
                string tip84 = (Application.Current.TryFindResource("Language.Tip84")).ToString(); //请改成文件名后再上传
                _mainWindow.ShowToast(tip84, 3000);
                return;
            }

            try
            {
                // FileInfo is read inside the try, so a missing or unreadable file is reported
                // through the general failure handler.
                GlobalSettings.Logger.Info($"开始上传文件: 文件路径={selectedFilePath}, 文件名={selectedFileName}, 文件大小={new FileInfo(selectedFilePath).Length} bytes");
                
                // 禁用上传和返回按钮
                SetUploadingState(true);
                
                // 构建JSON数据
                dynamic jsonData = GetConfigJson();
                // jsonData is kept so the same settings object is also serialized into the
                // record's ConfigJson below.
                string inputJson = CreateUploadInputJson(selectedFileName, jsonData);
                // 执行分块上传
                var lightweightName = await UploadFileInChunks(
                    selectedFilePath,
                    inputJson,
                    selectedFileName
                );
                // UploadFileInChunks throws rather than returning an empty name, so a value here
                // means every chunk was accepted.
                if (lightweightName != null)
                {
                    isFileUploaded = true;  // 设置上传成功标志
                    //插入数据库
                    var data = new ProjectModel
                    {
                        ProjectId = GlobalSettings.ProjectId,
                        ModelName = Path.GetFileName(selectedFilePath),
                        DirectoryId = _directoryId,
                        UploadTime = DateTime.Now,
                        OriginalName = Path.GetFileName(selectedFilePath),
                        ConvertType = modelType.ToString(),
                        Suffix = Suffix,
                        ModelId = Tools.GetHash(selectedFilePath, "SHA256"),
                        ModelSize = Tools.FileSizeConvert(new FileInfo(selectedFilePath).Length, "B", "MB"),
                        Status = 0,
                        ConfigJson = JsonConvert.SerializeObject(jsonData),
                        LightweightProgress = 0,
                        LightweightName = lightweightName,
                        LightweightType = (int)LightweightType.InProgress,
                        OriginalFilePath = selectedFilePath,
                        ModelType = "BIM"
                    };
                    // Inserts the record built above. Model and original name are the uploaded
                    // file's name, Status and LightweightProgress start at 0 with LightweightType
                    // InProgress, and ModelSize is converted from bytes to MB. ModelId comes from
                    // Tools.GetHash with "SHA256" on the uploaded path, and ModelType is "BIM" for
                    // every upload from this popup.
                    await repo.AddAsync(data);
                    
                    GlobalSettings.Logger.Info($"文件上传成功: 文件名={selectedFileName}, LightweightName={lightweightName}");
                    // Moves the bar from the 90% reached while sending chunks to 100%, only after
                    // the record is stored.
                    UpdateProgress(100, (Application.Current.TryFindResource("Language.UploadCompleted")).ToString());     //上传完成
                    
                    // 显示上传成功消息
                    string tip31 = (Application.Current.TryFindResource("Language.Tip31")).ToString();
                    _mainWindow.ShowToast(tip31, 5000);
                    
                    // 延迟一下让用户看到成功消息
                    await Task.Delay(1000);
                    
                    // 关闭窗口
                    this.Close();
                }
            }
            catch (HttpRequestException ex)
            {
                // Logs the path and name, hides the progress area, resets it to 0 with the
                // localized failure text plus the exception message, and shows the same text as a
                // 10-second toast.
                GlobalSettings.Logger.Exception(ex, "文件上传HTTP请求失败: 文件路径=" + selectedFilePath + ", 文件名=" + selectedFileName, "UploadFile_Click");
                SetUploadingState(false);
                UpdateProgress(0, string.Format((Application.Current.TryFindResource("Language.UploadFailed")).ToString(), ex.Message));         //上传失败:
                _mainWindow.ShowToast(string.Format((Application.Current.TryFindResource("Language.UploadFailed")).ToString(), ex.Message), 10000);          //上传失败:
            }
            catch (Exception ex)
            {
                // Any other failure, including a chunk that used up its retries, is handled the
                // same way.
                GlobalSettings.Logger.Exception(ex, "文件上传失败: 文件路径=" + selectedFilePath + ", 文件名=" + selectedFileName, "UploadFile_Click");
                SetUploadingState(false);
                UpdateProgress(0, string.Format((Application.Current.TryFindResource("Language.UploadFailed")).ToString(), ex.Message));         //上传失败:
                _mainWindow.ShowToast(string.Format((Application.Current.TryFindResource("Language.UploadFailed")).ToString(), ex.Message), 10000);          //上传失败:
            }
            finally
            {
                // Runs on success and on failure. On failure it repeats what
                // SetUploadingState(false) did for the buttons; on success it runs after Close has
                // been called.
                Dispatcher.Invoke(() => {
                    UploadButton.IsEnabled = true;
                    BackButton.IsEnabled = true;
                });
            }
        }

        // 添加分块上传方法
        public async Task<string> UploadFileInChunks(string filePath, string inputJson, string fileName)
        {
            // Sends the file one chunk at a time in order, giving each chunk up to three attempts,
            // and returns the name the server gave with the first chunk. It throws if a chunk uses
            // up its attempts or no name arrives.
            GlobalSettings.Logger.Info($"开始分块上传: 文件路径={filePath}, 文件名={fileName}");
            var fileInfo = new FileInfo(filePath);

            // 动态调整chunk大小
            int chunkSize;
            // Example: a 25 MB file falls in the middle band, so it uses 2 MB chunks, totalChunks
            // is ceil(25 / 2) = 13, and the last chunk carries 1 MB.
            if (fileInfo.Length < 10 * 1024 * 1024) // 小于10MB
            {
                chunkSize = 512 * 1024; // 512KB块大小
            }
            else if (fileInfo.Length < 100 * 1024 * 1024) // 小于100MB
            {
                chunkSize = 2 * 1024 * 1024; // 2MB块大小
            }
            else // 大于等于100MB
            {
                chunkSize = 5 * 1024 * 1024; // 5MB块大小
            }
            // totalChunks is a double from Math.Ceiling and is printed as it is in progress and
            // log text. For an empty file it is 0, so no chunk is sent and the missing name makes
            // the method throw.
            double totalChunks = Math.Ceiling((double)fileInfo.Length / chunkSize);
            string lightweightName = null;
            int maxRetries = 3;  // 最大重试次数
            
            // 开始上传前先显示初始进度
            UpdateProgress(0, (Application.Current.TryFindResource("Language.StartUploading")).ToString());        //开始上传文件...
            double fileSizeMB = Tools.FileSizeConvert(fileInfo.Length, "B", "MB");
            UpdateProgress(0, string.Format((Application.Current.TryFindResource("Language.PrepareToUploadTip")).ToString(), fileSizeMB));         //准备上传，文件大小:

            // 流式读取和上传
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                for (int chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
                {
                    int retryCount = 0;
                    bool uploadSuccess = false;

                    while (!uploadSuccess && retryCount < maxRetries)
                    {
                        try
                        {
                            // The buffer is sized to what remains from this chunk's offset, so the
                            // final chunk is shorter; in the 25 MB example, index 12 starts at 24
                            // MB and gets 1 MB.
                            byte[] buffer = new byte[Math.Min(chunkSize, fileInfo.Length - (long)chunkIndex * chunkSize)];
                            await fileStream.ReadAsync(buffer, 0, buffer.Length);
                            
                            // 更新进度
                            int progress = (int)((chunkIndex + 1) / totalChunks * 90);
                            // The percent above stays within 0–90: after chunk 1 of 13 it is
                            // (int)(1 / 13 * 90) = 6, and after chunk 13 it is 90, leaving the
                            // rest for the database step. chunkProgress is capped at the file
                            // length, so the last chunk shows the full size.
                            double chunkProgress = Tools.FileSizeConvert(Math.Min((long)(chunkIndex + 1) * chunkSize, fileInfo.Length), "B", "MB");
                            UpdateProgress(progress, string.Format((Application.Current.TryFindResource("Language.Uploading")).ToString(), (chunkIndex + 1) + "/" + totalChunks, $"{chunkProgress:F2}MB/{fileSizeMB:F2}MB"));         //正在上传分片:   1 / 255 分片:

                            // 发送当前块
                            var response = await UploadChunk(buffer, chunkIndex, (int)totalChunks, inputJson, lightweightName, fileName);

                            // 第一块上传时获取lightweightName
                            if (chunkIndex == 0 && response.datas != null && !response.datas.LightweightName.IsNullOrEmpty())
                            {
                                // Only the first chunk's response supplies the name; it is copied
                                // into inputJson so every later chunk carries it in its input
                                // field. If that response has no name, later chunks keep the empty
                                // one and the method throws after the loop.
                                lightweightName = response.datas.LightweightName;
                                // 更新inputJson中的lightweightName
                                inputJson = UpdateLightweightNameInJson(inputJson, lightweightName);
                            }

                            uploadSuccess = true;  // 当前块上传成功
                        }
                        catch (Exception ex)
                        {
                            // The read above has already advanced the stream, so before a retry it
                            // is moved back to this chunk's start (chunkIndex * chunkSize) to
                            // resend the same bytes. Waits grow with each failure: 1 s after the
                            // first, 2 s after the second.
                            retryCount++;
                            GlobalSettings.Logger.Exception(ex, 
                                $"上传文件块重试: 文件名={fileName}, 块索引={chunkIndex + 1}/{totalChunks}, 重试次数={retryCount}/{maxRetries}", 
                                "UploadFileInChunks");
                            // The third failure wraps the exception with the chunk position and
                            // ends the whole upload.
                            if (retryCount >= maxRetries)
                            {
                                // 如果重试次数用完，抛出异常
                                string errorMsg = $"上传第 {chunkIndex + 1}/{totalChunks} 块失败: {ex.Message}";
                                GlobalSettings.Logger.Error(errorMsg);
                                throw new Exception(errorMsg, ex);
                            }
                            
                            // 等待一段时间后重试
                            await Task.Delay(1000 * retryCount);  // 递增等待时间
                            
                            // 重置文件流位置
                            fileStream.Seek((long)chunkIndex * chunkSize, SeekOrigin.Begin);
                        }
                    }
                }
            }

            // Reached only after every chunk succeeded; an empty name still counts as a failed
            // upload.
            if (string.IsNullOrEmpty(lightweightName))
            {
                string errorMsg = "上传完成但未获取到 lightweightName";
                GlobalSettings.Logger.Error(errorMsg);
                throw new Exception(errorMsg);
            }

            GlobalSettings.Logger.Info($"分块上传完成: 文件名={fileName}, 总块数={totalChunks}, LightweightName={lightweightName}");
            return lightweightName;
        }

        /// <summary>
        /// Parses the input JSON into a dynamic JObject, sets its top-level LightweightName and
        /// serializes it back; the nested ConfigJson is left unchanged.
        /// </summary>
        private string UpdateLightweightNameInJson(string originalJson, string lightweightName)
        {
            dynamic jObject = JsonConvert.DeserializeObject(originalJson);
            jObject.LightweightName = lightweightName;
            return JsonConvert.SerializeObject(jObject);
        }

        // 添加分块上传方法（单个块）
        private async Task<UploadResponse> UploadChunk(byte[] chunkData, int chunkIndex, int totalChunks, string inputJson, string lightweightName, string fileName)
        {
            // A new handler and client are created and disposed for every chunk, with a
            // five-minute timeout for each request.
            using (var handler = new HttpClientHandler())
            {
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromMinutes(5);

                    using (var content = new MultipartFormDataContent())
                    {
                        // The path is appended directly to the configured StationAddress, so that
                        // setting must end with a slash.
                        var url = GlobalSettings.Configuration["StationAddress"] + "api/model/SplitUploadFile";

                        // 添加文件数据
                        var fileContent = new ByteArrayContent(chunkData);
                        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                        // Multipart fields: "file" holds the chunk bytes under the file name,
                        // "chunk" the zero-based index, "chunks" the total count and "input" the
                        // current input JSON. The Token header carries a signature from
                        // Tools.GetApiSignature.
                        content.Add(fileContent, "file", fileName);

                        // 添加其他必要参数
                        content.Add(new StringContent(chunkIndex.ToString()), "chunk");
                        content.Add(new StringContent(totalChunks.ToString()), "chunks");
                        content.Add(new StringContent(inputJson), "input");

                        // API签名认证
                        client.DefaultRequestHeaders.Add("Token", Tools.GetApiSignature());

                        try
                        {
                            // A non-success status throws with the response body, and a body that
                            // parses to null or lacks datas also throws. Both are logged and
                            // rethrown so UploadFileInChunks can retry the chunk.
                            var response = await client.PostAsync(url, content);
                            // 检查响应状态码
                            if (!response.IsSuccessStatusCode)
                            {
                                var errorContent = await response.Content.ReadAsStringAsync();
                                var errorMsg = $"上传失败: HTTP {response.StatusCode}, 内容: {errorContent}";
                                GlobalSettings.Logger.Error(errorMsg);
                                throw new HttpRequestException(errorMsg);
                            }
                            var jsonData = JsonConvert.DeserializeObject<UploadResponse>(await response.Content.ReadAsStringAsync());
                            if (jsonData == null || jsonData.datas == null)
                            {
                                var errorMsg = "服务器返回了无效的响应数据";
                                GlobalSettings.Logger.Error(errorMsg);
                                throw new Exception(errorMsg);
                            }
                            return jsonData;
                        }
                        catch (Exception ex)
                        {
                            GlobalSettings.Logger.Exception(ex, 
                                $"上传文件块失败: 文件名={fileName}, 块索引={chunkIndex}/{totalChunks}", 
                                "UploadChunk");
                            throw;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds the settings object sent as ConfigJson. It starts from config.json under
        /// GlobalSettings.LightweightPath if that file exists, otherwise from an empty object, then
        /// applies app-setting overrides and the spatial inputs.
        /// </summary>
        private dynamic GetConfigJson()
        {
            var configPath = Path.Combine(GlobalSettings.LightweightPath, "config.json");
            JObject jsonData;

            // 读取配置文件
            if (File.Exists(configPath))
            {
                jsonData = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(configPath));
            }
            else
            {
                jsonData = new JObject();
            }
            jsonData = ReplaceSpecificProperties(jsonData);

            // 添加空间参考系信息
            if (SpatialReferencePanel.Visibility == Visibility.Visible)
            {
                // srs is the text box content as typed, and it is written even when empty.
                jsonData["srs"] = txt_SpatialReference.Text;
            }
            // 添加零点坐标信息
            if (ZeroPointCoordinatesPanel.Visibility == Visibility.Visible && !string.IsNullOrEmpty(txt_ZeroPointCoordinates.Text))
            {
                // 解析零点坐标
                var coordinates = txt_ZeroPointCoordinates.Text.Split(',');
                // Only exactly three comma-separated parts are used; any other count leaves
                // srsOrigin out. Each part that double.TryParse rejects becomes 0, so "100,
                // 200,abc" gives [100, 200, 0].
                if (coordinates.Length == 3)
                {
                    jsonData["srsOrigin"] = new JArray(coordinates.Select(c => double.TryParse(c.Trim(), out double result) ? (object)result : 0).ToArray());
                }
            }
            return jsonData;
        }

        /// <summary>
        /// Wraps the settings into the input JSON the server receives with each chunk. LocalPath is
        /// only the file name, LightweightName and LightweightPath start empty, and
        /// cloudServiceType is fixed at "eOutGlm". If serialization throws, a JSON holding only an
        /// empty LightweightName is returned instead.
        /// </summary>
        private string CreateUploadInputJson(string fileName, object jsonData)
        {
            try
            {
                var data = new
                {
                    LocalPath = fileName,
                    LightweightName = "",


                    LightweightPath="",
                    cloudServiceType="eOutGlm",
                    ConfigJson = jsonData,
                };
                return JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                var data = new
                {
                    LightweightName = "",
                };
                return JsonConvert.SerializeObject(data);
            }
        }

        /// <summary>
        /// Copies Accuracy and LocationType from the app configuration into the lower-case keys
        /// accuracy and locationType as integers. A value that int.Parse rejects ends the method
        /// silently; if Accuracy fails, LocationType is not applied either, and the object is
        /// returned with whatever was already set.
        /// </summary>
        private JObject ReplaceSpecificProperties(JObject jsonData)
        {
            try
            {
                // 检查并替换Accuracy属性值
                if (GlobalSettings.Configuration.ContainsKey("Accuracy"))
                {
                    jsonData["accuracy"] = int.Parse(GlobalSettings.Configuration["Accuracy"]);
                }

                // 检查并替换LocationType属性值
                if (GlobalSettings.Configuration.ContainsKey("LocationType"))
                {
                    jsonData["locationType"] = int.Parse(GlobalSettings.Configuration["LocationType"]);
                }
            }
            catch (Exception ex)
            {
                // 出现异常时忽略替换操作
            }

            return jsonData;
        }

        // 新增：设置上传状态
        private void SetUploadingState(bool isUploading)
        {
            // Runs through Dispatcher.Invoke so it can be called from any thread. It shows or
            // hides the progress area and toggles both buttons and their wait cursors together.
            Dispatcher.Invoke(() => {
                // 显示/隐藏上传状态UI
                ProgressGrid.Visibility = isUploading ? Visibility.Visible : Visibility.Collapsed;

                // 启用/禁用按钮
                UploadButton.IsEnabled = !isUploading;
                BackButton.IsEnabled = !isUploading;


                // 禁用/启用鼠标点击
                UploadButton.Cursor = isUploading ? System.Windows.Input.Cursors.Wait : Cursors.Hand;
                BackButton.Cursor = isUploading ? System.Windows.Input.Cursors.Wait : Cursors.Hand;

                // 强制重新测量和布局
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queued at Loaded priority so it runs after the visibility change has been
                    // processed, letting the window resize to include or drop the progress area.
                    this.SizeToContent = SizeToContent.WidthAndHeight;
                    this.InvalidateMeasure();
                    this.UpdateLayout();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            });
        }

        // 新增：更新进度显示
        private void UpdateProgress(int percent, string status)
        {
            // Sets the bar, percent text and detail text. The status line changes only for
            // positive percents, so a 0 update (at the start or on failure) leaves it as it was.
            Dispatcher.Invoke(() => {
                UploadProgressBar.Value = percent;
                ProgressPercentText.Text = $"{percent}%";
                ProgressDetailText.Text = status;
                
                // 更新上传状态文本
                if (percent >= 100)
                {
                    ProgressStatusText.Text = (Application.Current.TryFindResource("Language.UploadCompleted1")).ToString();
                }
                else if (percent > 0)
                {
                    ProgressStatusText.Text = (Application.Current.TryFindResource("Language.UploadingFile")).ToString();
                }
            });
        }

        #region 关闭 + 下载插件
        /// <summary>
        /// 关闭
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnDownloadPlugin_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the operating system open downloadUrl with its default handler,
            // such as a browser for a web address.
            Process.Start(new ProcessStartInfo
            {
                FileName = downloadUrl,
                UseShellExecute = true
            });
        }
        #endregion
    }
}
