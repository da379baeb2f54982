/*
 * Polls a station server in the background for records still being converted. It keeps their
 * stored status in step with the server and fetches the finished output. The constructor starts
 * RefreshLoop at once; each cycle reads in-progress ProjectModel and ModelExport rows, queries the
 * server for each in parallel, then sleeps for the configured interval until Dispose cancels it. A
 * finished model is downloaded as a zip through resumable, retried transfers, unpacked into a
 * folder named after its original file, and its .db files are renamed to match; a finished export
 * is only downloaded. A record is saved as done only after its download succeeds, so a failed
 * download leaves it in the in-progress set for a later cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ModularEngineer.Common;
using ModularEngineer.Data;
using ModularEngineer.Data.Models;
using ModularEngineer.Data.SqlSugar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModularEngineer.Services;

public class LightweightStatusRefreshService : IDisposable
{
    /// <summary>
    /// Number of attempts DownloadAndExtractModel makes within one call before it reports failure;
    /// waits of 5 s and then 10 s separate the attempts.
    /// </summary>
    private const int MAX_RETRY_COUNT = 3;

    /// <summary>
    /// Cancelled by Dispose; RefreshLoop checks it between cycles and passes it to Task.Delay, so a
    /// pending wait ends at once.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The running RefreshLoop, kept so Dispose can wait for it to stop.
    /// </summary>
    private readonly Task _refreshTask;

    // Repositories for data access
    private readonly ProjectModelRepository _projectModelRepository;
    /// <summary>
    /// Used only to build the in-progress model query; single rows are read and saved through
    /// _projectModelRepository.
    /// </summary>
    private readonly SqlSugarRepository<ProjectModel> _pModelRepository;
    private readonly ModelExportRepository _modelExportRepository;
    /// <summary>
    /// Like _pModelRepository, used only for the in-progress export query, while
    /// _modelExportRepository reads and saves single exports.
    /// </summary>
    private readonly SqlSugarRepository<ModelExport> _exportRepository;

    /// <summary>
    /// Seconds between the end of one cycle and the start of the next; multiplied by 1000 for
    /// Task.Delay, so the default 5 waits 5000 ms.
    /// </summary>
    private readonly int _refreshIntervalSeconds;

    /// <summary>
    /// Builds the repositories and starts polling at once on a thread-pool task, so the first cycle
    /// runs without waiting for the interval. A zero interval runs cycles back to back; a negative
    /// one makes Task.Delay throw after the first cycle, which ends the loop.
    /// </summary>
    public LightweightStatusRefreshService(int refreshIntervalSeconds = 5)
    {
        _projectModelRepository = new ProjectModelRepository();
        _pModelRepository = new SqlSugarRepository<ProjectModel>();
        _modelExportRepository = new ModelExportRepository();
        _exportRepository = new SqlSugarRepository<ModelExport>();
        _refreshIntervalSeconds = refreshIntervalSeconds;

        GlobalSettings.Logger.Info($"Initializing lightweight status refresh service with interval: {_refreshIntervalSeconds} seconds");
        // The token only keeps the task from starting if cancellation came first; after that the
        // loop watches _cts itself.
        _refreshTask = Task.Run(RefreshLoop, _cts.Token);
    }

    /// <summary>
    /// Runs one cycle per interval: models first, then exports, with each batch awaited in full
    /// before the next starts. Errors from the queries are logged and the loop goes on. Only
    /// cancellation ends it: Task.Delay throws, the returned task ends cancelled, and Dispose
    /// expects that.
    /// </summary>
    private async Task RefreshLoop()
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                // Query models in progress (LightweightType=2 and Status < 100)
                var inProgressModels = _pModelRepository.AsQueryable()
                    .Where(p => p.LightweightType == (int)LightweightType.InProgress && p.Status >= 0 && p.Status < 100)
                    .Select<Data.Models.ProjectModelDto>().ToList();

                // Rows with a negative Status are left out, as are rows at 100 or more, so a
                // record drops out of polling once a saved status reaches 100.
                if (inProgressModels.Any())
                {
                    GlobalSettings.Logger.Info($"Found {inProgressModels.Count} models in progress, refreshing lightweight status");

                    // Query status for each model in parallel
                    var tasks = inProgressModels.Select(model => RefreshModelStatusAsync(model));
                    // Each RefreshModelStatusAsync catches its own exceptions, so one failing
                    // model neither faults WhenAll nor stops the others.
                    await Task.WhenAll(tasks);
                }

                // Exports use the same filter as models: in progress, status 0 to 99.
                var exportInProgressModels = _exportRepository.AsQueryable()
                    .Where(p => p.LightweightType == (int)LightweightType.InProgress && p.Status >= 0 && p.Status < 100)
                    .Select<Data.Models.ModelExportDto>().ToList();

                if (exportInProgressModels.Any())
                {
                    GlobalSettings.Logger.Info($"Found {exportInProgressModels.Count} exports in progress, refreshing export status");

                    // Query status for each export in parallel
                    var tasks = exportInProgressModels.Select(export => RefreshExportStatusAsync(export));
                    await Task.WhenAll(tasks);
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps a database or parse error from ending the loop; the next
                // cycle retries the same rows.
                GlobalSettings.Logger.Exception(ex, "Lightweight status refresh service loop error");
                Console.WriteLine($"[刷新错误] {ex.Message}");
            }

            // Wait for next refresh cycle
            await Task.Delay(_refreshIntervalSeconds * 1000, _cts.Token);
        }
    }

    /// <summary>
    /// Asks the server for one model's conversion state and copies status, progress and any
    /// transcoding message onto the stored row. On status 100 it announces completion and downloads
    /// the output before saving. The row is re-read by Id rather than taken from the query result,
    /// and a row deleted in between is skipped.
    /// </summary>
    private async Task RefreshModelStatusAsync(Data.Models.ProjectModelDto model)
    {
        try
        {
            if (string.IsNullOrEmpty(model.LightweightName))
            {
                GlobalSettings.Logger.Warning($"Model {model.ModelName} has no LightweightName, skipping status refresh");
                return;
            }

            // Paths are appended to StationAddress without a separator, here and for the zip URL,
            // so the value is expected to end with a slash.
            string stationAddress = GlobalSettings.Configuration["StationAddress"];
            if (string.IsNullOrEmpty(stationAddress))
            {
                GlobalSettings.Logger.Error("StationAddress or InterfaceAddress is not configured");
                return;
            }

            using var httpHelper = new HttpHelper();
            // LightweightName is escaped as a query value; outputType is fixed to eOutGlm for
            // models, while exports pass their own ExportType.
            string queryModelInfo = stationAddress + "api/model/query-model-info?LightweightName=" +
                                    Uri.EscapeDataString(model.LightweightName) + "&outputType=eOutGlm";
            // A fresh signature from Tools.GetApiSignature is sent in the token header on every
            // request.
            var headers = new Dictionary<string, string>
            {
                { "token", Tools.GetApiSignature()}
            };
            var response = await httpHelper.Get(queryModelInfo, headers: headers);

            if (response.Success)
            {
                var jsonResponse = JObject.Parse(response.RawText);
                // A missing code is read as -1 instead of throwing.
                var code = jsonResponse["code"]?.ToObject<int>() ?? -1;


                if (code == (int)APIStatusCode.Success)
                {
                    var datas = jsonResponse["datas"] as JArray;
                    if (datas == null || !datas.Any())
                    {
                        GlobalSettings.Logger.Warning($"No data returned for model " + model.ModelName);
                        return;
                    }
                    // Only the first entry is used; if it is not a JSON object, modelInfo is null
                    // and status and progress stay 0.
                    var modelInfo = datas[0] as JObject;

                    // Parse model status and progress
                    int status = 0;
                    // Missing fields default to 0, so a reply without a status can move a stored
                    // status of, say, 40 back to 0.
                    if (modelInfo?["status"] != null)
                    {
                        status = modelInfo["status"].ToObject<int>();
                    }

                    double progress = 0;
                    if (modelInfo?["progress"] != null)
                    {
                        progress = modelInfo["progress"].ToObject<double>();
                    }

                    // Update entity
                    var modelEntity = _projectModelRepository.GetById(model.Id);
                    if (modelEntity == null)
                        return;

                    bool needsUpdate = false;
                    // Server statuses above 100 are never stored. A status of 100 is stored once the
                    // download below succeeds and takes the record out of the in-progress query.
                    if (status != modelEntity.Status && status <= 100)
                    {
                        modelEntity.Status = status;
                        needsUpdate = true;
                    }

                    // Progress is compared as an exact double; any change, including a drop to 0
                    // when the field is missing, marks the row for saving.
                    if (progress != modelEntity.LightweightProgress)
                    {
                        modelEntity.LightweightProgress = progress;
                        needsUpdate = true;
                    }

                    // Check for error message
                    if (modelInfo?["transcodingInfo"] != null && !string.IsNullOrEmpty(modelInfo["transcodingInfo"].ToString()))
                    {
                        var transcodingInfo = modelInfo["transcodingInfo"].ToString();
                        if (modelEntity.ErrMsg != transcodingInfo)
                        {
                            modelEntity.ErrMsg = transcodingInfo;
                            needsUpdate = true;
                        }
                    }

                    // Handle completion status
                    if (status == 100)
                    {
                        if (GlobalSettings.ProjectId == modelEntity.ProjectId)
                        {
                            // Invoke runs the toast on the UI thread and blocks this background
                            // task until it returns; it only happens when the model belongs to the
                            // open project.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // 获取本地化提示文本
                                string hintText = Application.Current.TryFindResource("Language.LightweightCompletedWithHint")?.ToString()
                                                ?? "{0} 轻量化完成，双击或勾选复选框可进行模型查看";
                                GlobalSettings.Instance.MainWindow?.ShowToast(string.Format(hintText, modelEntity.ModelName), 5000);
                            });
                        }

                        // The notification gets a trimmed copy holding only the identity, name,
                        // file and convert-type fields.
                        ProjectModelDto projectModelInfo = new Data.Models.ProjectModelDto()
                        {
                            Id = modelEntity.Id,
                            ProjectId = modelEntity.ProjectId,
                            ModelName = modelEntity.ModelName,
                            OriginalName = modelEntity.OriginalName,
                            OriginalFilePath = modelEntity.OriginalFilePath,
                            ConvertType = modelEntity.ConvertType
                        };

                        // Add notification for model completion
                        NotificationManager.Instance.AddTaskCompletedNotification(projectModelInfo, TaskType.Lightweight);

                        // Download and extract the model
                        try
                        {
                            // This method retries on its own and returns false after the last failed
                            // attempt. Nothing is saved then, so the record stays in the in-progress
                            // query and the download is tried again on the next cycle.
                            if (!await DownloadAndExtractModel(modelEntity))
                            {
                                return;
                            }

                            // 转换完成后，更新文件大小信息
                            var convertInfoPath = Path.Combine(GlobalSettings.ModelOutputPath,
                                model.ProjectId.ToString(), Path.GetFileNameWithoutExtension(model.OriginalName), "convertInfo.json");
                            // convertInfo.json sits in the folder ExtractAndRenameZipFile
                            // produced: ModelOutputPath/ProjectId/OriginalName without extension.
                            // A missing or non-numeric size throws; the catch below logs it, and
                            // the status is still saved.
                            if (File.Exists(convertInfoPath))
                            {
                                var convertInfo = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(convertInfoPath));
                                if ((double)convertInfo["size"] > 0)
                                {
                                    // ModelSize changes only for a positive size. It is saved only
                                    // because something else, normally the status of 100, already
                                    // set needsUpdate.
                                    modelEntity.ModelSize = Tools.FileSizeConvert((double)convertInfo["size"], "KB", "MB");
                                }
                            }

                            // 触发模型状态更新事件
                            GlobalSettings.Instance.OnModelStatusUpdated(modelEntity.Id, modelEntity.ProjectId, status);

                            // Update model output path map
                            if (GlobalSettings.ProjectId == modelEntity.ProjectId)
                            {
                                // Keyed by the model Id as a string, the map points to the
                                // extracted folder; it is only filled for the open project.
                                GlobalSettings.ModelOutputModelPathMap[modelEntity.Id.ToString()] = System.IO.Path.Combine(GlobalSettings.ModelOutputPath,
                                modelEntity.ProjectId.ToString(), System.IO.Path.GetFileNameWithoutExtension(modelEntity.OriginalName));
                            }

                        }
                        catch (Exception ex)
                        {
                            // Reached only for errors after a successful download, since
                            // DownloadAndExtractModel catches its own; execution then falls
                            // through to the save.
                            GlobalSettings.Logger.Exception(ex, $"Error downloading model {modelEntity.ModelName}");
                        }

                    }

                    // Save updates if needed
                    if (needsUpdate)
                    {
                        // Saving comes last, after the status event and map update above, so
                        // listeners run while the database row still holds the older values.
                        await _projectModelRepository.UpdateAsync(modelEntity);
                    }
                }
                else
                {
                    GlobalSettings.Logger.Warning($"API returned non-success ModelName: {model.ModelName} code: {code}, message: {jsonResponse["codeMsg"]?.ToString()}");
                }
            }
            else
            {
                GlobalSettings.Logger.Error($"Failed to query model status: {model.ModelName}, HTTP status: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            // Any exception here, including a JSON parse error, is logged under a per-model key
            // and leaves the row unsaved for the next cycle.
            GlobalSettings.Logger.Exception(ex, $"Error refreshing model status: {model.ModelName}", $"Model_{model.Id}");
            Console.WriteLine($"[模型刷新错误] {model.ModelName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Tries up to MAX_RETRY_COUNT times to fetch the model zip into ModelOutputPath/ProjectId and
    /// unpack it, and returns true on the first success. A missing LightweightName returns false
    /// without retrying. A failed attempt leaves any partial zip in place, so the next attempt
    /// resumes from its length with a Range request.
    /// </summary>
    private async Task<bool> DownloadAndExtractModel(ProjectModel model)
    {
        int retryCount = 0;
        bool success = false;

        while (retryCount < MAX_RETRY_COUNT && !success)
        {
            try
            {
                if (string.IsNullOrEmpty(model.LightweightName))
                {
                    GlobalSettings.Logger.Warning($"Model {model.ModelName} has no LightweightName, skipping download");
                    return false;
                }

                // Construct download URL
                string downloadUrl = GlobalSettings.Configuration["StationAddress"] + "gistools/outputzip/model/" + model.LightweightName + ".zip";

                // Create model output directory if it doesn't exist
                string modelOutputPath = GlobalSettings.ModelOutputPath;
                var projectId = model.ProjectId;
                var projectDirectory = Path.Combine(modelOutputPath, projectId.ToString());

                if (!Directory.Exists(projectDirectory))
                {
                    Directory.CreateDirectory(projectDirectory);
                }

                // Download and extract the file
                string zipPath = Path.Combine(projectDirectory, model.LightweightName + ".zip");

                // Check if file partially downloaded and get its size
                long existingFileSize = 0;
                // The zip is named after LightweightName, so a leftover from an earlier attempt or
                // cycle is found and resumed.
                if (File.Exists(zipPath))
                {
                    FileInfo fileInfo = new FileInfo(zipPath);
                    existingFileSize = fileInfo.Length;
                }

                if (existingFileSize > 0)
                {
                    GlobalSettings.Logger.Info($"Resuming download for model {model.ModelName} from {downloadUrl}, already downloaded {existingFileSize} bytes (attempt {retryCount + 1}/{MAX_RETRY_COUNT})");
                }
                else
                {
                    GlobalSettings.Logger.Info($"Downloading model {model.ModelName} from {downloadUrl} to {projectDirectory} (attempt {retryCount + 1}/{MAX_RETRY_COUNT})");
                }

                // If an earlier attempt downloaded the whole file but failed to extract it, the
                // zip remains. The Range request then gets 416 and the file is reused as it is.
                await DownloadFileWithResume(downloadUrl, zipPath, existingFileSize);
                GlobalSettings.Logger.Info($"Download completed for model " + model.ModelName + ", extracting to " + projectDirectory);

                // Extract and rename to match model name
                string originalName = Path.GetFileNameWithoutExtension(model.OriginalName);
                // Extraction runs on the thread pool. It deletes the zip only at the end, so a
                // failed extraction leaves the full zip for the next attempt.
                await Task.Run(() => ExtractAndRenameZipFile(zipPath, projectDirectory, originalName));
                GlobalSettings.Logger.Info($"Successfully downloaded and extracted model {model.ModelName} to {projectDirectory}");

                success = true;
            }
            catch (Exception ex)
            {
                retryCount++;
                GlobalSettings.Logger.Exception(ex, $"Error downloading and extracting model (attempt {retryCount}/{MAX_RETRY_COUNT}): {model.ModelName}", $"Download_{model.Id}");

                if (retryCount < MAX_RETRY_COUNT)
                {
                    GlobalSettings.Logger.Info($"Will retry downloading model {model.ModelName} after delay");
                }

                Console.WriteLine($"[模型下载错误] {model.ModelName} (尝试 {retryCount}/{MAX_RETRY_COUNT}): {ex.Message}");

                // Waits 5 s after the first failure and 10 s after the second (5 × 2^(n−1)
                // seconds); no wait follows the last attempt.
                if (retryCount < MAX_RETRY_COUNT)
                {
                    // Wait before retrying (exponential backoff)
                    await Task.Delay(5 * (int)Math.Pow(2, retryCount - 1) * 1000);
                }
            }
        }

        if (!success)
        {
            GlobalSettings.Logger.Error($"Failed to download model {model.ModelName} after {MAX_RETRY_COUNT} attempts");
        }
        return success;
    }

    /// <summary>
    /// Streams url to filePath in 8 KB chunks, using a new HttpClient per call. With a positive
    /// existingFileSize and an existing file it asks for bytes from that offset onward and appends
    /// them; otherwise it creates or overwrites the file. Errors, including non-success HTTP
    /// statuses, propagate to the caller.
    /// </summary>
    private async Task DownloadFileWithResume(string url, string filePath, long existingFileSize = 0)
    {
        using (var httpClient = new HttpClient())
        {
            // Set range header if we have a partial file
            if (existingFileSize > 0 && File.Exists(filePath))
            {
                // bytes=N- asks for everything from offset N to the end; for a 3 MB partial file N
                // is 3145728.
                httpClient.DefaultRequestHeaders.Range = new System.Net.Http.Headers.RangeHeaderValue(existingFileSize, null);
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory.
            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                // A range starting at the end of the file is refused when an earlier attempt already
                // downloaded all of it, e.g. before a failed extraction; the file is kept as it is.
                if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && response.Content.Headers.ContentRange?.Length == existingFileSize)
                {
                    return;
                }

                response.EnsureSuccessStatusCode();

                // A server that ignores the Range header answers 200 with the whole file, which then
                // replaces the partial file instead of being appended to it.
                if (response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                {
                    existingFileSize = 0;
                }

                // Get the total file size from content length
                var totalFileSize = response.Content.Headers.ContentLength;
                // For a 206 reply ContentLength counts only the remaining bytes, so the part on
                // disk is added: 3 MB on disk plus 7 MB sent gives 10 MB. For a 200 reply
                // existingFileSize is already 0.
                if (totalFileSize.HasValue)
                {
                    totalFileSize += existingFileSize;
                }

                // Append keeps the partial bytes; Create truncates any older file.
                var fileMode = existingFileSize > 0 ? System.IO.FileMode.Append : System.IO.FileMode.Create;

                // The file is opened with FileShare.None, so no other handle can open it while the
                // copy runs.
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new System.IO.FileStream(filePath, fileMode, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    byte[] buffer = new byte[8192];
                    int bytesRead;
                    long totalBytesRead = existingFileSize;

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        totalBytesRead += bytesRead;

                        // Report progress periodically (every 1MB)
                        if (totalFileSize.HasValue && totalBytesRead % (1024 * 1024) == 0)
                        {
                            // A line is logged only when the running total is an exact multiple of
                            // 1048576. Full 8192-byte reads from offset 0 reach each MiB, but
                            // shorter reads or a resumed offset can shift the total off those
                            // marks.
                            GlobalSettings.Logger.Debug($"Downloaded {totalBytesRead / (1024 * 1024)} MB of {totalFileSize.Value / (1024 * 1024)} MB");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unpacks the zip into extractPath, putting newFolderName in place of the archive's top folder
    /// name, then renames matching .db files and deletes the zip. Any failure is logged and
    /// rethrown, and the zip stays on disk.
    /// </summary>
    private void ExtractAndRenameZipFile(string zipFilePath, string extractPath, string newFolderName)
    {
        try
        {
            // Make sure the extract directory exists
            if (!Directory.Exists(extractPath))
            {
                Directory.CreateDirectory(extractPath);
            }

            // First, determine the original zip folder name
            string originalFolderName = null;
            // The top folder is the first path segment of the first entry containing '/'; for
            // entries abc/x.glm and abc/sub/y.db it is abc. An archive with no '/' gives null, and
            // its entries are then written straight into extractPath without renaming.
            using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zipFilePath))
            {
                // Get the first entry that contains a directory path
                originalFolderName = archive.Entries
                    .Where(e => !string.IsNullOrEmpty(e.FullName) && e.FullName.Contains("/"))
                    .Select(e => e.FullName.Split('/')[0])
                    .FirstOrDefault();
            }

            // Check if destination folder already exists
            string targetFolderPath = Path.Combine(extractPath, newFolderName);
            // Old output is removed first so files absent from the new archive don't linger; if
            // deletion fails, extraction still runs and overwrites file by file.
            if (Directory.Exists(targetFolderPath))
            {
                // Delete existing folder
                try
                {
                    Directory.Delete(targetFolderPath, true);
                    GlobalSettings.Logger.Info($"Deleted existing folder {targetFolderPath}");
                }
                catch (Exception ex)
                {
                    GlobalSettings.Logger.Warning($"Failed to delete existing folder {targetFolderPath}: {ex.Message}");
                }
            }

            // Extract the zip file
            string extractRootPath = Path.GetFullPath(extractPath);
            // A trailing separator makes the prefix test below match only paths inside the folder,
            // not a sibling folder whose name merely starts with the same text.
            if (!extractRootPath.EndsWith(Path.DirectorySeparatorChar))
            {
                extractRootPath += Path.DirectorySeparatorChar;
            }

            using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zipFilePath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries ending in '/'; folders are
                    // instead created from the file paths.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue; // Skip directories

                    // Determine entry path
                    string entryPath = entry.FullName;

                    // If it's inside the original folder, replace the folder name
                    if (!string.IsNullOrEmpty(originalFolderName) && entryPath.StartsWith(originalFolderName + "/"))
                    {
                        // With originalFolderName abc and newFolderName House, abc/sub/y.db
                        // becomes House/sub/y.db; entries under any other top folder keep their
                        // path.
                        entryPath = newFolderName + entryPath.Substring(originalFolderName.Length);
                    }

                    // Extract file to new location
                    string destinationPath = Path.GetFullPath(Path.Combine(extractPath, entryPath));
                    // GetFullPath resolves segments such as '..', so an entry whose path leads out
                    // of extractPath fails this prefix test and is skipped.
                    if (!destinationPath.StartsWith(extractRootPath, StringComparison.OrdinalIgnoreCase))
                    {
                        GlobalSettings.Logger.Warning($"Skipping ZIP entry outside of {extractPath}: {entry.FullName}");
                        continue;
                    }

                    // Create directory if it doesn't exist
                    string directoryPath = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    // Extract the entry
                    entry.ExtractToFile(destinationPath, true);
                }
            }

            GlobalSettings.Logger.Info($"Successfully extracted and renamed folder to {newFolderName}");

            // Also rename any .db files inside the extracted folder
            RenameDbFiles(targetFolderPath, originalFolderName, newFolderName);

            // Delete the zip file after successful extraction
            File.Delete(zipFilePath);
        }
        catch (Exception ex)
        {
            // Rethrowing lets DownloadAndExtractModel count the attempt as failed and retry.
            GlobalSettings.Logger.Exception(ex, $"Error extracting and renaming ZIP file {zipFilePath} to {extractPath}");
            throw;
        }
    }

    /// <summary>
    /// Mirrors RefreshModelStatusAsync for a format export. It queries the server with the export's
    /// ExportType, stores the status and any transcoding message, and on status 100 notifies and
    /// downloads the zip before saving. Progress is not read for exports, and nothing is extracted.
    /// </summary>
    private async Task RefreshExportStatusAsync(ModelExportDto export)
    {
        try
        {
            if (string.IsNullOrEmpty(export.LightweightName))
            {
                GlobalSettings.Logger.Warning($"Export {export.ModelName} has no LightweightName, skipping status refresh");
                return;
            }

            string stationAddress = GlobalSettings.Configuration["StationAddress"];
            if (string.IsNullOrEmpty(stationAddress))
            {
                GlobalSettings.Logger.Error("StationAddress is not configured");
                return;
            }

            using var httpHelper = new HttpHelper();
            string queryModelInfo = stationAddress + "api/model/query-model-info?LightweightName=" +
                                    Uri.EscapeDataString(export.LightweightName) + "&outputType=" + export.ExportType;
            var headers = new Dictionary<string, string>
            {
                { "token", Tools.GetApiSignature()}
            };
            var response = await httpHelper.Get(queryModelInfo, headers: headers);

            if (response.Success)
            {
                var jsonResponse = JObject.Parse(response.RawText);
                var code = jsonResponse["code"]?.ToObject<int>() ?? -1;

                if (code == (int)APIStatusCode.Success)
                {
                    var datas = jsonResponse["datas"] as JArray;
                    if (datas == null || !datas.Any())
                    {
                        GlobalSettings.Logger.Warning($"No data returned for export " + export.ModelName);
                        return;
                    }
                    var modelInfo = datas[0] as JObject;

                    // Parse export status
                    int status = 0;
                    if (modelInfo?["status"] != null)
                    {
                        status = modelInfo["status"].ToObject<int>();
                    }

                    // Update entity
                    var exportEntity = _modelExportRepository.GetById(export.Id);
                    if (exportEntity == null)
                        return;

                    bool needsUpdate = false;
                    // As for models, statuses above 100 are never stored, and a missing status
                    // reads as 0.
                    if (status != exportEntity.Status && status <= 100)
                    {
                        exportEntity.Status = status;
                        needsUpdate = true;
                    }

                    // Check for error message
                    if (modelInfo?["transcodingInfo"] != null && !string.IsNullOrEmpty(modelInfo["transcodingInfo"].ToString()))
                    {
                        var transcodingInfo = modelInfo["transcodingInfo"].ToString();
                        if (exportEntity.ErrMsg != transcodingInfo)
                        {
                            exportEntity.ErrMsg = transcodingInfo;
                            needsUpdate = true;
                        }
                    }

                    // Handle completion status
                    if (status == 100)
                    {
                        // The toast is shown only when the export belongs to the open project;
                        // Invoke blocks until the UI thread has shown it.
                        if (exportEntity.ProjectId == GlobalSettings.ProjectId)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // 获取本地化提示文本
                                string hintText = Application.Current.TryFindResource("Language.ExportCompletedWithHint")?.ToString()
                                                ?? "{0} 格式转换完成，可在转换列表中导出文件";
                                GlobalSettings.Instance.MainWindow?.ShowToast(string.Format(hintText, exportEntity.ModelName), 5000);

                            });
                        }

                        // Get model info for notification
                        var model = _projectModelRepository.GetById(exportEntity.ModelId);
                        // The notification uses the parent model's fields; if that model row is
                        // gone, the notification is skipped but the download still runs.
                        if (model != null)
                        {
                            ProjectModelDto projectModelInfo = new Data.Models.ProjectModelDto()
                            {
                                Id = model.Id,
                                ProjectId = model.ProjectId,
                                ModelName = model.ModelName,
                                OriginalName = model.OriginalName,
                                OriginalFilePath = model.OriginalFilePath,
                                ConvertType = model.ConvertType
                            };

                            // Add notification for export completion
                            NotificationManager.Instance.AddTaskCompletedNotification(projectModelInfo, TaskType.FormatConversion);
                        }

                        // Download and extract the exported file
                        try
                        {
                            // DownloadAndExtractExport fills ExportFilePath and ExportDate on this
                            // entity, and they reach the database through the save below.
                            await DownloadAndExtractExport(exportEntity);
                        }
                        catch (Exception ex)
                        {
                            GlobalSettings.Logger.Exception(ex, $"Error downloading export {exportEntity.ModelName}");
                            // Nothing is saved, so the export stays in the in-progress query and the
                            // download is tried again on the next cycle.
                            return;
                        }
                    }

                    // Save updates if needed
                    if (needsUpdate)
                    {
                        await _modelExportRepository.UpdateAsync(exportEntity);
                    }
                }
                else
                {
                    GlobalSettings.Logger.Warning($"API returned non-success Export: {export.ModelName} code: {code}, message: {jsonResponse["codeMsg"]?.ToString()}");
                }
            }
            else
            {
                GlobalSettings.Logger.Error($"Failed to query export status: {export.ModelName}, HTTP status: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            // Errors are logged under a per-export key; as with models, an unsaved export is
            // polled again on the next cycle.
            GlobalSettings.Logger.Exception(ex, $"Error refreshing export status: {export.ModelName}", $"Export_{export.Id}");
        }
    }

    /// <summary>
    /// Downloads the export zip into ExportModel/ExportType, named after ModelName without its
    /// extension, and records the path and time on the entity without saving it. It always starts
    /// from offset 0 and overwrites any earlier zip of that name.
    /// </summary>
    private async Task DownloadAndExtractExport(ModelExport export)
    {
        try
        {
            if (string.IsNullOrEmpty(export.LightweightName))
            {
                GlobalSettings.Logger.Warning($"Export {export.ModelName} has no LightweightName, skipping download");
                return;
            }

            // Construct download URL - exports are stored in outputzip folder
            string downloadUrl = GlobalSettings.Configuration["StationAddress"] + $"gistools/outputzip/{export.ExportType}/{export.LightweightName}.zip";

            // Create export directory if it doesn't exist
            string exportPath = System.IO.Path.Combine(GlobalSettings.ExportModel, export.ExportType);
            if (!Directory.Exists(exportPath))
            {
                Directory.CreateDirectory(exportPath);
            }

            // Download the file
            string fileName = Path.GetFileNameWithoutExtension(export.ModelName);
            // The local name comes from ModelName, while the server file is addressed by
            // LightweightName.
            string zipPath = Path.Combine(exportPath, fileName + ".zip");

            GlobalSettings.Logger.Info($"Downloading export {export.ModelName} from {downloadUrl} to {exportPath}");
            // No existingFileSize is passed, so no Range header is sent and the file is created
            // anew.
            await DownloadFileWithResume(downloadUrl, zipPath);

            // Update export file path in entity
            export.ExportFilePath = zipPath;
            // DateTime.Now records local time, not UTC.
            export.ExportDate = DateTime.Now;

            GlobalSettings.Logger.Info($"Successfully downloaded export {export.ModelName} to {zipPath}");
        }
        catch (Exception ex)
        {
            // Failures are logged here and rethrown, so the caller does not save the export as
            // completed.
            GlobalSettings.Logger.Exception(ex, $"Error downloading export: {export.ModelName}", $"DownloadExport_{export.Id}");
            throw;
        }
    }

    /// <summary>
    /// Renames every .db file under folderPath whose name contains originalFolderName, replacing
    /// each occurrence with newFolderName, so abc_index.db becomes House_index.db. Nothing happens
    /// when either name is empty or the folder is missing, as after a zip without a top folder.
    /// Errors are logged and not rethrown, so a failed rename stops the remaining renames but not
    /// the extraction.
    /// </summary>
    private void RenameDbFiles(string folderPath, string originalFolderName, string newFolderName)
    {
        try
        {
            if (string.IsNullOrEmpty(originalFolderName) || string.IsNullOrEmpty(newFolderName) || !Directory.Exists(folderPath))
            {
                return;
            }

            // Find all .db files in the directory
            string[] dbFiles = Directory.GetFiles(folderPath, "*.db", SearchOption.AllDirectories);

            foreach (string dbFile in dbFiles)
            {
                string fileName = Path.GetFileName(dbFile);
                string directory = Path.GetDirectoryName(dbFile);

                // Check if the file name contains the original folder name
                if (fileName.Contains(originalFolderName))
                {
                    // Create new file name by replacing the original folder name with the new one
                    string newFileName = fileName.Replace(originalFolderName, newFolderName);
                    string newFilePath = Path.Combine(directory, newFileName);

                    // Rename the file
                    if (!newFilePath.Equals(dbFile, StringComparison.OrdinalIgnoreCase))
                    {
                        // File.Move without an overwrite flag throws if a file with the new name
                        // exists; the catch below then ends the loop.
                        File.Move(dbFile, newFilePath);
                        GlobalSettings.Logger.Info($"Renamed DB file: {fileName} -> {newFileName}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            GlobalSettings.Logger.Exception(ex, $"Error renaming DB files in folder {folderPath}");
        }
    }

    /// <summary>
    /// Signals cancellation, waits up to 2 s for the loop to finish, then disposes the token
    /// source. A loop cancelled during Task.Delay surfaces from Wait as an AggregateException of
    /// TaskCanceledException and is ignored, as is any other exception. Dispose returns after about
    /// 2 s at most, even if a cycle is still running.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _cts.Cancel();
            _refreshTask.Wait(2000);
        }
        catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is TaskCanceledException))
        {
            // Expected cancellation - no action needed
        }
        catch (Exception)
        {
        }
        finally
        {
            _cts.Dispose();
        }
    }
}
