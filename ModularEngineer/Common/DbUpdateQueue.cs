/*
 * Runs one background task that drains a blocking queue of update requests and writes them to
 * model and export records, so callers on any thread only enqueue and never wait on the database.
 * Items are taken one at a time in the order they were added. The type string chooses progress,
 * status or convert-type handling, and any output type other than eGlzip sends progress and status
 * to the export row instead of the model row. A model status update also refreshes the current
 * project's output path map, raises a status event, and shows a toast when the status reaches 100.
 * Dispose cancels the token, which ends the loop.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ModularEngineer.Data;

namespace ModularEngineer.Common;

/// <summary>
/// 数据库更新序列——用于更新导出模型的状态、进度等信息
/// </summary>
public class DbUpdateQueue : IDisposable
{
    #region 字段
    // 阻塞队列
    private readonly BlockingCollection<(string type, int modelId, int status, ConvertType convertType, OutputType outputType, string msg)> _queue = new();
    // 取消令牌源
    private readonly CancellationTokenSource _cts = new();
    // 后端线程
    private readonly Task _worker;
    // 数据库连接字符串
    private readonly string _connStr;
    // 仓储
    private ProjectModelRepository _modelRepository;
    private ModelExportRepository _exportRepository;

    #endregion
    #region 构造函数

    /// <summary>
    /// 初始化队列并启动后台工作线程
    /// </summary>
    public DbUpdateQueue()
    {
        _modelRepository = new ProjectModelRepository();
        _exportRepository = new ModelExportRepository();
        // The worker starts only after both repositories are assigned, because the loop may use
        // them as soon as the first item arrives.
        _worker = Task.Run(ProcessLoop);
    }

    #endregion
    #region 公共方法
    /// <summary>
    /// 向队列添加一条更新任务
    /// </summary>
    /// <param name="type">更新类型：updatestatus（更新状态）、updateprogress（更新进度）或updateconverttype（更新转换类型）</param>
    /// <param name="modelId">模型ID</param>
    /// <param name="status">状态/进度值</param>
    /// <param name="convertType">转换类型</param>
    /// <param name="outputType">输出类型</param>
    /// <param name="msg">附加消息（如错误信息）</param>
    public void Enqueue(string type, int modelId, int status,ConvertType convertType,OutputType outputType, string msg = "")
    {
        // Adding is thread-safe and never blocks. Type strings other than the three handled ones
        // are taken from the queue and dropped. After Dispose has called CompleteAdding, Add
        // throws.
        _queue.Add((type, modelId, status, convertType,outputType, msg));
    }
    #endregion
    #region 后台处理

    /// <summary>
    /// 后台循环：读取队列任务并执行数据库写入
    /// </summary>
    private async Task ProcessLoop()
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                // Blocks until an item is available or the token is cancelled. Cancellation throws
                // OperationCanceledException, which the catch below turns into a loop exit.
                var item = _queue.Take(_cts.Token);
                var (type, modelId, status, convertType, outputType, msg) = item;

                // 更新进度
                if (type == "updateprogress")
                {
                    // 非普通模式时更新ModelExport表进度为status
                    if (!Equals(outputType, OutputType.eGlzip))
                    {
                        // The same modelId value is used as the key for the export row.
                        var modelExport = _exportRepository.GetById(modelId);
                        if (modelExport == null) continue;
                        // In the export table, a row with LightweightType 2 takes progress only
                        // from eOutOpt, the one export of such rows that runs here. Other exports
                        // are skipped.
                        if (modelExport.LightweightType==(int)Data.Models.LightweightType.InProgress&&outputType!= OutputType.eOutOpt) continue;

                        modelExport.Status = status;
                        await _exportRepository.UpdateAsync(modelExport);
                        continue;
                    }
                    else
                    {
                        // 根据id更新模型进度
                        var model = _modelRepository.GetById(modelId);
                        if (model == null) continue;
                        // Model rows whose LightweightType is InProgress ignore eGlzip progress
                        // entirely.
                        if(model.LightweightType==(int)Data.Models.LightweightType.InProgress) continue;

                        model.LightweightProgress = status;
                        await _modelRepository.UpdateAsync(model);
                        continue;
                    }

                }
                // 更新状态
                if (type == "updatestatus")
                {
                    // 非普通模式时更新ModelExport表状态为status
                    if (!Equals(outputType, OutputType.eGlzip))
                    {
                        var modelExport = _exportRepository.GetById(modelId);
                        if (modelExport == null) continue;
                        if (modelExport.LightweightType==(int)Data.Models.LightweightType.InProgress&&outputType!=OutputType.eOutOpt) continue;

                        modelExport.Status = status;
                        // An empty msg leaves any earlier ErrMsg in place rather than clearing it.
                        if (!string.IsNullOrEmpty(msg)) modelExport.ErrMsg = msg;

                        await _exportRepository.UpdateAsync(modelExport);
                        continue;
                    }
                    else
                    {
                        // 根据id更新模型状态
                        var model = _modelRepository.GetById(modelId);
                        if (model == null) continue;
                        if(model.LightweightType==(int)Data.Models.LightweightType.InProgress) continue;

                        model.Status = status;
                        // 如果是失败需要有description
                        if (!string.IsNullOrEmpty(msg)) model.ErrMsg = msg;
                        await _modelRepository.UpdateAsync(model);
                        // 属于当前项目的模型需更新map
                        if (GlobalSettings.ProjectId==model.ProjectId)
                            GlobalSettings.ModelOutputModelPathMap[model.Id.ToString()] =
                                            Path.Combine(GlobalSettings.ModelOutputPath, model.ProjectId.ToString(),
                                                Path.GetFileNameWithoutExtension(model.OriginalName));

                        // Raised after the write for every model status change, whether or not the
                        // model belongs to the current project.
                        GlobalSettings.Instance.OnModelStatusUpdated(model.Id, model.ProjectId, status);
                        // 轻量化完成时提示
                        if (status == 100)
                        {
                            // The worker runs on a pool thread, so the toast must be marshalled to
                            // the UI dispatcher. Invoke blocks the loop until the toast has been
                            // created.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // If the resource is missing, built-in text is used. ModelName
                                // fills {0}, and the toast stays for 5000 ms.
                                var toast = Application.Current.TryFindResource("Language.LightweightCompletedWithHint")?.ToString()
                                            ?? "{0} 轻量化完成，双击或勾选复选框可进行模型查看";
                                GlobalSettings.Instance.MainWindow?.ShowToast(
                                    string.Format(toast, model.ModelName),
                                    5000);
                            });
                        }

                        continue;
                    }
                }

                // 更新转换类型
                if (type == "updateconverttype")
                {
                    var model = _modelRepository.GetById(modelId);
                    // An unknown id is skipped without any message.
                    if (model != null)
                    {
                        // The enum is stored as its member name text, not its number.
                        model.ConvertType = convertType.ToString();
                        await _modelRepository.UpdateAsync(model);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 操作取消表示需要退出
                break;
            }
            catch (Exception ex)
            {
                // A failed write is logged and the loop moves on to the next item, so one bad item
                // does not stop the queue.
                Console.WriteLine($"DB更新失败: {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first wakes a Take that is blocked on an empty queue, so the loop can break.
        _cts.Cancel();
        _queue.CompleteAdding();
    }
    #endregion
}
