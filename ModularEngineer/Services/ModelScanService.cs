/*
 * Turns waiting database records into conversion jobs and runs them in the background. ScanLoop
 * starts in the constructor and waits 10 seconds after each pass. Each pass reads waiting
 * lightweight models and waiting export records whose model has status 100. It filters out models
 * already recorded in _exists, holding _lock, and wraps the rest in ModelExportTask items on
 * _pendingModels. It then empties the queue, starting ProcessModelAsync for each item without
 * awaiting it. ProcessModelAsync waits on the semaphore and runs Transcoding.StartTrans, then
 * raises events and adds NotificationManager entries; its finally block releases the slot and
 * removes the model from _exists.
 */
using ModularEngineer.Data;
using ModularEngineer.Data.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModularEngineer.Common;
using System.Text;

namespace ModularEngineer.Services
{
    /// <summary>
    /// Polls the database every 10 seconds for waiting lightweight and export jobs, deduplicates
    /// them against in-flight work, and runs them with at most maxConcurrency conversions at once.
    /// </summary>
    public class ModelScanService : IDisposable
    {
        // 新增：事件声明
        public event Action<ProjectModelDto> OnLightweightStarted;   // 任务开始
        /// <summary>
        /// Raised whenever QueryProgress returns anything other than -1, for export tasks as well
        /// as lightweight ones; like the other events it fires on a thread-pool thread, not the UI
        /// thread.
        /// </summary>
        public event Action<ProjectModelDto> OnLightweightCompleted; // 任务成功结束
        /// <summary>
        /// The exception argument is null when the conversion reported -1, and holds the caught
        /// exception when processing threw.
        /// </summary>
        public event Action<ProjectModelDto, Exception> OnLightweightFailed; // 任务失败（可选带异常信息）

        /// <summary>
        /// One token cancels both the 10-second delay in ScanLoop and the semaphore waits in
        /// ProcessModelAsync.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Only Dispose waits on this task.
        /// </summary>
        private readonly Task _scanTask;
        /// <summary>
        /// Items are added by a pass and drained at the end of the same pass, so the queue is
        /// normally empty between passes; items added by an outside call to MergeListToQueue wait
        /// until the next pass.
        /// </summary>
        private readonly ConcurrentQueue<ModelExportTask> _pendingModels = new ConcurrentQueue<ModelExportTask>();
        /// <summary>
        /// Models queued or running; this stops the next poll from enqueuing the same record again.
        /// Matched by Id, as every poll builds new ProjectModelDto objects.
        /// </summary>
        private readonly HashSet<ProjectModelDto> _exists = new(EqualityComparer<ProjectModelDto>.Create((a, b) => a.Id == b.Id, m => m.Id));
        /// <summary>
        /// Guards only _exists, since HashSet is not safe for concurrent use by the scan loop and
        /// finishing tasks.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Caps how many ProcessModelAsync bodies run at once; surplus tasks are already started
        /// and wait asynchronously for a slot.
        /// </summary>
        private readonly SemaphoreSlim _concurrencyLimiter;

        /// <summary>
        /// ScanLoop reads these fields on every pass, so replacing one changes the repository used
        /// by the next pass, but not the one already handed to Transcoding.
        /// </summary>
        public ProjectModelRepository _projectModelRepository;
        public ModelExportRepository _modelExportRepository;

        // 并发控制
        private volatile int _maxConcurrency; // 最大可用并发数
        public int MaxConcurrency => _maxConcurrency;
        
        // 任务进度统计
        private volatile int _activeTaskCount;      // 已出队的任务数（正在运行或等待并发许可）
        public int ActiveTaskCount => _activeTaskCount;
        /// <summary>
        /// Usually zero, because each pass drains the queue right after filling it.
        /// </summary>
        public int PendingTaskCount => _pendingModels.Count;
        
        // 新增：任务计数统计
        private volatile int _totalTaskCount;        // 总共需要处理的任务数（包括正在处理和等待队列中的）
        /// <summary>
        /// Grows by the number of tasks queued in each pass; only ResetCounters lowers it.
        /// </summary>
        public int TotalTaskCount => _totalTaskCount;
        
        // 新增：完成任务数统计
        private volatile int _completedTaskCount;    // 已完成的任务数
        /// <summary>
        /// Incremented exactly once per processed task, whether it succeeded or failed, so it can
        /// reach TotalTaskCount.
        /// </summary>
        public int CompletedTaskCount => _completedTaskCount;
        
        // 添加进度百分比属性
        public double ProgressPercentage
        {
            get
            {
                // Guards against division by zero; otherwise the value is a 0..1 fraction, e.g. 3
                // of 4 gives 0.75, not a percentage.
                if (_totalTaskCount <= 0) return 0; // 如果没有任务，返回0%
                
                // 只基于当前批次的进度计算百分比
                // 这样可以在任务结束后正确地从上一个批次的状态开始新的进度计算
                return (double)_completedTaskCount / _totalTaskCount;
            }
        }
        
        // 添加是否有活跃任务的属性
        public bool HasActiveTasks => _activeTaskCount > 0 || !_pendingModels.IsEmpty;
        
        // 添加重置计数器的方法
        public void ResetCounters()
        {
            // 只有当没有活跃任务时才重置计数器
            if (!HasActiveTasks)
            {
                // Totals build up across polls until this is called while idle, so the progress
                // fraction covers everything queued since the last reset.
                _totalTaskCount = 0;
                _completedTaskCount = 0;
                _isProcessingBatch = false;
            }
        }
        
        // 批次处理标志
        private volatile bool _isProcessingBatch;  // 是否正在处理批次

        /// <summary>
        /// 构造函数，允许指定最大并发数
        /// </summary>
        /// <param name="maxConcurrency">最大并发任务数，默认为2</param>
        public ModelScanService(int maxConcurrency = 2)
        {
            if (GlobalSettings.IsLoggingEnabled)
            {
                GlobalSettings.Logger.Info($"Initializing model scan service with max concurrency: {maxConcurrency}");
            }
            
            _maxConcurrency = maxConcurrency;
            // The semaphore count is fixed here; later changes to _maxConcurrency would not change
            // how many conversions run.
            _concurrencyLimiter = new SemaphoreSlim(maxConcurrency);

            // The fields are still null in the constructor, so both repositories are always
            // created here.
            _projectModelRepository ??= new ProjectModelRepository();
            _modelExportRepository ??= new ModelExportRepository();
            // Transcoding receives the repository through a static field, so the most recently
            // constructed service sets the instance it uses.
            Transcoding._projectModelRepository = _projectModelRepository;
            
            // Scanning starts inside the constructor, so events subscribed afterwards can miss the
            // first tasks.
            _scanTask = Task.Run(ScanLoop, _cts.Token);
        }

        /// <summary>
        /// Exceptions inside the try are logged and the loop continues; the delay sits outside it,
        /// so cancellation throws TaskCanceledException and ends the loop.
        /// </summary>
        private async Task ScanLoop()
        {
            // Checked after each delay, so a cancel arriving mid-pass lets that pass finish first.
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    // Status 0 is waiting; only LightweightType 1 models become lightweight jobs.
                    var pendingModels = _projectModelRepository.GetByStatus([0]);

                    // A model at status 0 with another LightweightType is neither queued nor added
                    // to _exists.
                    var lightweightModels =
                        pendingModels.Where(p => p.LightweightType == 1).ToList();

                    // 轻量化状态等于等待，导出状态等于等待
                    var modelExports = _modelExportRepository.GetByStatus([0]);
                    // Keeps only records of the current project, then excludes those whose
                    // LightweightType is InProgress unless their ExportType is "eOutOpt", which
                    // passes either way.
                    var waitingModelExports = modelExports.Where(e =>
                        e.ProjectId == GlobalSettings.ProjectId && (e.LightweightType != (int)LightweightType.InProgress || e.ExportType == "eOutOpt")).ToList();
                    var waitingModelIds = waitingModelExports.Select(e => e.ModelId).ToHashSet();
                    // DistinctBy keeps the first record per ModelId, so ToDictionary cannot throw
                    // on a duplicate key; other waiting records for that model are not queued in
                    // this pass.
                    var modelExportMap = waitingModelExports.DistinctBy(e => e.ModelId).ToDictionary(e => e.ModelId);


                    // 导出状态等于等待，并且模型的轻量化状态等于完成
                    var modelsToExport = _projectModelRepository.GetByStatus([100]).ToList()
                        .Where(m => waitingModelIds.Contains(m.Id)).ToList();


                    // Lightweight jobs are merged before export jobs, so within one poll they are
                    // started first.
                    MergeListToQueue(lightweightModels);

                    // 由于这里和上面调用了不同的方法，所以需要使用lock锁代码块来同时执行
                    List<ProjectModelDto> newModels;
                    // _exists is also read and changed by finishing tasks on other threads, so the
                    // filter-and-add must be atomic.
                    lock (_lock)
                    {
                        // 第二步：去重过滤
                        newModels = modelsToExport
                            .Where(item => !_exists.Contains(item))
                            .ToList();
                        // 第三步：添加新对象到历史记录
                        foreach (var item in newModels)
                        {
                            _exists.Add(item);
                        }
                    }

                    // 直接添加到等待队列
                    int newPendingCount = 0;
                    // Each new model gets the export record from the map, which makes
                    // ProcessModelAsync take the export branch.
                    foreach (var model in newModels)
                    {
                        // Safe key lookup: modelsToExport was filtered to ids present in the map.
                        var export = modelExportMap[model.Id];
                        var modelExportTask = new ModelExportTask
                        {
                            ProjectModel = model,
                            ExportRecord = export
                        };
                        _pendingModels.Enqueue(modelExportTask);
                        newPendingCount++;
                    }
                    
                    // 增加总任务计数
                    if (newPendingCount > 0)
                    {
                        // Added atomically because finishing tasks update the companion counters
                        // from other threads.
                        Interlocked.Add(ref _totalTaskCount, newPendingCount);
                        _isProcessingBatch = true; // 标记正在处理批次
                    }

                    // 处理待处理队列
                    while (_pendingModels.TryDequeue(out var task))
                    {
                        // 异步启动，不等待完成，让GetStatus()能获取到实时状态
                        ProcessModelAsync(task);
                    }
                }
                catch (Exception ex)
                {
                    // 记录错误，但不中断任务
                    if (GlobalSettings.IsLoggingEnabled)
                    {
                        GlobalSettings.Logger.Exception(ex, "Model scan service loop error");
                    }
                    // Written to the console even when logging is disabled.
                    Console.WriteLine($"[扫描错误] {ex.Message}");
                }

                // 使用可取消的延迟
                await Task.Delay(10000, _cts.Token);
            }
        }

        /// <summary>
        /// 安全地合并列表到队列中特定类型的任务
        /// </summary>
        /// <param name="sourceList">要合并的源列表</param>
        public void MergeListToQueue(IEnumerable<ProjectModelDto> sourceList)
        {
            // A null list queues nothing and leaves the counters unchanged.
            if (sourceList == null) return;

            // 第一步：去重过滤并记录新对象
            List<ProjectModelDto> newModels;
            lock (_lock)
            {
                newModels = sourceList
                    .Where(item => !_exists.Contains(item))
                    .ToList();
                // 第二步：添加新对象到历史记录
                foreach (var item in newModels)
                {
                    _exists.Add(item);
                }
            }

            // 第三步：将新对象加入等待队列
            int newPendingCount = 0;
            // Only models with LightweightProgress 0 are queued; models already under way are
            // skipped.
            foreach (var model in newModels)
            {
                // 轻量化状态为未开始
                if (model.LightweightProgress == 0)
                {
                    // A null ExportRecord routes the task to the lightweight branch of
                    // ProcessModelAsync.
                    var modelLightweightTask = new ModelExportTask
                    {
                        ProjectModel = model,
                        ExportRecord = null
                    };
                    // 直接添加到等待队列
                    _pendingModels.Enqueue(modelLightweightTask);
                    newPendingCount++;
                }
            }
                        
            // 增加总任务计数
            if (newPendingCount > 0)
            {
                Interlocked.Add(ref _totalTaskCount, newPendingCount);
                _isProcessingBatch = true; // 标记正在处理批次
            }
        }
        

        /// <summary>
        /// 异步处理单个模型（非阻塞）
        /// </summary>
        private async Task ProcessModelAsync(ModelExportTask task)
        {
            // Declared outside the try so the catch and finally blocks can use them, and the catch
            // still sees the model if an exception occurs after assignment.
            ProjectModelDto model = null;
            ModelExport exportRecord = null;
            // Set once the completed counter has been raised, so the catch does not count the same
            // task twice.
            bool counted = false;
            
            // 出队即计入活跃任务，等待并发许可期间也不会被视为批次已结束
            Interlocked.Increment(ref _activeTaskCount);

            // 等待并发许可
            await _concurrencyLimiter.WaitAsync(_cts.Token);
            
            try
            {
                // 从队列中获取任务信息
                model = task.ProjectModel;
                exportRecord = task.ExportRecord;

                // 记录轻量化任务开始
                if (GlobalSettings.IsLoggingEnabled)
                {
                    // The model's ConvertType string is then parsed as a ConvertType name; an
                    // unknown or null value throws into the catch and counts as a failure.
                    GlobalSettings.Logger.Task("Model lightweight processing", $"Starting model processing: {model.ModelName}", $"Model_{model.Id}");
                }
                
                // 触发轻量化任务开始事件
                OnLightweightStarted?.Invoke(model);

                // 解析转换类型
                var convertType = (ConvertType)Enum.Parse(typeof(ConvertType), model.ConvertType);


                // 记录转换任务开始
                if (GlobalSettings.IsLoggingEnabled)
                {
                    GlobalSettings.Logger.Task("Model lightweight processing", $"Starting model file conversion: {model.OriginalFilePath}", $"Model_{model.Id}");
                }


                // A task with an export record and ExportType is an export; anything else is
                // treated as a lightweight conversion.
                if (model != null && exportRecord != null && !string.IsNullOrEmpty(exportRecord.ExportType))
                {
                    // tif影像数据，直接上传至nas，不进行转换
                    if (exportRecord.ExportType == "Raster")
                    {
                        // Raster records are marked done directly and no converter runs.
                        exportRecord.Status = 100;
                        await _modelExportRepository.UpdateAsync(exportRecord);
                        GlobalSettings.Logger.Info($"Raster data processing completed: ModelID={model.Id}, File={model.OriginalFilePath}");
                    }
                        
                    else
                    {
                        // 检查是否需要跳过3dtile导出（元数据已存在）
                        if ((model.ConvertType == "eOsgb" || model.ConvertType == "eLas") && 
                            exportRecord.ExportType == "eOut3dtile")
                        {
                            // eOsgb格式在上传时已经直接进入OutputModel目录，跳过3dtile导出
                            exportRecord.Status = 100;
                            // For eOsgb and eLas sources, a 3D Tiles export is marked done without
                            // conversion, on the premise that the output already sits in the
                            // output folder.
                            await _modelExportRepository.UpdateAsync(exportRecord);
                            GlobalSettings.Logger.Info($"3dtile export skipped (already in OutputModel): ModelID={model.Id}, File={model.OriginalFilePath}, OriginalFormat={model.ConvertType}");
                        }
                        else
                        {
                            // 执行3dtile导出
                            var outputPath = Path.Combine(Path.Combine(GlobalSettings.ConvertPath, "input", model.ProjectId.ToString()), Path.GetFileNameWithoutExtension(model.OriginalFilePath));
                            // The folder is ConvertPath/input/ProjectId/file name without
                            // extension; for example ConvertPath "D:\conv", project 7 and
                            // "x\site.ifc" give "D:\conv\input\7\site".
                            if (!Directory.Exists(outputPath))
                            {
                                // CreateDirectory also creates any missing parent folders.
                                Directory.CreateDirectory(outputPath);
                            }

                            // 添加配置文件
                            if (!string.IsNullOrEmpty(exportRecord.ConfigJson))
                            {
                                // Overwrites any earlier config.json in the folder; with
                                // Encoding.UTF8, WriteAllText writes a byte order mark before the
                                // text.
                                File.WriteAllText(Path.Combine(outputPath, "config.json"), exportRecord.ConfigJson, Encoding.UTF8);
                            }

                            // 直接执行导出任务
                            var outputFormat = (OutputType)Enum.Parse(typeof(OutputType), exportRecord.ExportType);
                            // ConvertUnit must exactly match a UnitType name, since Enum.Parse is
                            // case-sensitive here; a mismatch or null throws and the task is
                            // reported as failed.
                            var unitType = (UnitType)Enum.Parse(typeof(UnitType), exportRecord.ConvertUnit);
                            
                            // The export path passes the export record Id as the second argument,
                            // whereas the lightweight path passes the model Id, and it also passes
                            // true, the parsed unit and ExportVolumeSize.
                            await Transcoding.StartTrans(
                                model.ProjectId,
                                exportRecord.Id,
                                model.OriginalFilePath,
                                GlobalSettings.ConvertPath,
                                convertType, // 模型轻量化：导出模型格式
                                outputFormat, // 导出格式
                                true,
                                unitType,
                                GlobalSettings.ExportVolumeSize // 导出，3dtitle的切极大小
                            );
                        }
                    }
                }
                else
                {
                    // 创建轻量化任务（exportTask==null,ExportRecord == null）
                    var outputPath = Path.Combine(Path.Combine(GlobalSettings.ConvertPath, "input", model.ProjectId.ToString()), Path.GetFileNameWithoutExtension(model.OriginalFilePath));
                    // Uses the same folder layout as the export branch, so both kinds of task for
                    // one file share a folder.
                    if (!Directory.Exists(outputPath))
                    {
                        Directory.CreateDirectory(outputPath);
                    }

                    // 添加配置文件
                    if (!string.IsNullOrEmpty(model.ConfigJson))
                    {
                        // The lightweight branch takes its config from the model, not from an
                        // export record.
                        File.WriteAllText(Path.Combine(outputPath, "config.json"), model.ConfigJson, Encoding.UTF8);
                    }




                    // Lightweight runs always target eGlzip, with false, the default unit and a
                    // fixed 300.
                    await Transcoding.StartTrans(
                        model.ProjectId,
                        model.Id,
                        model.OriginalFilePath,
                        GlobalSettings.ConvertPath,
                        convertType, // 模型轻量化：导出模型格式
                        OutputType.eGlzip, // 模型体积大小转换结果：轻量化
                        false,
                        default,
                        300
                    );

                }

                // 通过文件夹名称来查询进度
                var progress = Transcoding.QueryProgress(Path.GetFileNameWithoutExtension(model.OriginalFilePath));
                
                // 增加已完成任务计数（无论成功还是失败，因为进度条要基于总数显示）
                Interlocked.Increment(ref _completedTaskCount);
                // The result is counted before the events and notifications, so an exception
                // thrown by a handler does not count the task twice.
                counted = true;
                
                // -1 means the conversion reported failure; details are read from errorLog.error
                // in the output folder if the file exists.
                if (progress == -1)
                {
                    // eout 类型导出任务没有完成时，异常报警信息存放在
                    string filePath = Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(), Path.GetFileNameWithoutExtension(model.OriginalFilePath), "errorLog.error");
                    // The error file is read from ModelOutputPath, not from the ConvertPath input
                    // folder used above.
                    TaskType taskType = exportRecord == null ? TaskType.Lightweight : TaskType.FormatConversion;
                    if (File.Exists(filePath))
                    {
                        // The file is parsed as JSON into ErrorLogModel, and its msg becomes the
                        // notification's error text.
                        var errorLog = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorLogModel>(File.ReadAllText(filePath));
                        if (GlobalSettings.IsLoggingEnabled)
                        {
                            GlobalSettings.Logger.Error($"[Model_{model.Id}] Model conversion failed: {errorLog.msg}");
                        }
                        
                        NotificationManager.Instance.AddTaskFailedNotification(model, new Exception(errorLog.msg), taskType);
                    }
                    else
                    {
                        if (GlobalSettings.IsLoggingEnabled)
                        {
                            GlobalSettings.Logger.Error($"[Model_{model.Id}] Model conversion failed, error log file not found");
                        }
                        // With a null exception, NotificationManager shows "Unknown error" as the
                        // message.
                        NotificationManager.Instance.AddTaskFailedNotification(model, null, taskType);
                    }
                    // 触发轻量化任务失败事件
                    OnLightweightFailed?.Invoke(model, null);
                }
                else
                    {
                    // 触发轻量化任务完成事件
                    OnLightweightCompleted?.Invoke(model);
                    if (GlobalSettings.IsLoggingEnabled)
                    {
                        GlobalSettings.Logger.Task("Model lightweight processing", $"Model conversion completed successfully", $"Model_{model.Id}");
                    }
                    TaskType taskType = exportRecord == null ?  TaskType.Lightweight : TaskType.FormatConversion;
                    // NotificationManager marshals to its dispatcher with a synchronous Invoke, so
                    // this worker may wait for the UI thread while still holding a concurrency
                    // slot.
                    NotificationManager.Instance.AddTaskCompletedNotification(model, taskType);
                }



            }
            catch (Exception ex)
            {
                // 记录错误，但不中断扫描循环
                if (GlobalSettings.IsLoggingEnabled)
                {
                    // Note that model is null here if the task threw before it was assigned.
                    GlobalSettings.Logger.Exception(ex, "Model processing exception: " + model.ModelName, $"Model_{model.Id}");
                }
                
                // 增加已完成任务计数（失败也计入，已计入的不重复）
                if (!counted)
                {
                    // Catches failures that occur before the progress query, such as a failed
                    // parse or a failed StartTrans.
                    Interlocked.Increment(ref _completedTaskCount);
                }

                // 触发轻量化任务失败事件
                OnLightweightFailed?.Invoke(model, ex);

                TaskType taskType = exportRecord == null ? TaskType.Lightweight : TaskType.FormatConversion;  
                // Unlike the -1 path, this gives the notification the real exception message.
                NotificationManager.Instance.AddTaskFailedNotification(model, ex, taskType); // 与 Done事件 不同的是，这里返回具体的异常信息
            }
            finally
            {
                // Decremented before the slot is released, so the idle check below sees this task
                // as finished.
                Interlocked.Decrement(ref _activeTaskCount);
                
                _concurrencyLimiter.Release();

                // 检查批次是否完成：没有活跃任务且没有待处理任务时结束批次
                if (_activeTaskCount == 0 && _pendingModels.IsEmpty)
                {
                    // Clears the flag when this was the last task of the batch, with nothing
                    // dequeued and nothing still waiting for a slot.
                    _isProcessingBatch = false;
                    if (GlobalSettings.IsLoggingEnabled)
                    {
                        GlobalSettings.Logger.Info($"Model scan service: All tasks completed, clearing batch processing flag");
                    }
                }
                
                // The model is removed only after all other work, so a poll running meanwhile
                // still treats it as in flight and does not queue it twice.
                lock (_lock)
                {
                    // Removing the model lets a later poll pick it up again if its status is still
                    // waiting, which is how a failed record would run again.
                    _exists.Remove(model);
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // Cancelling makes the pending Task.Delay and any WaitAsync calls throw, so the
                // scan task normally ends as canceled, which the first catch absorbs.
                _cts.Cancel();
                // Waits at most 2 seconds; the semaphore and token source are disposed even if
                // conversions are still running.
                _scanTask.Wait(2000); // 添加超时
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is TaskCanceledException))
            {
                // 忽略正常的取消异常
            }
            catch (Exception)
            {
                // 其他异常不抛出，确保服务能正确释放资源
            }
            finally
            {
                // Tasks still running can later call Release on this disposed semaphore.
                _concurrencyLimiter.Dispose();
                _cts.Dispose();
            }
        }
    }
}
