/*
 * Runs model-file conversions by chaining external executables and node scripts, tracking each run
 * as a ConvertTask in a static map keyed by file name without extension. StartTrans registers the
 * task and runs ConvertRoutineAsync on the thread pool, which picks a format handler; most
 * handlers run an extractor into input/<projectId>/<name> under the tool path, check for
 * errorLog.error or the stop flag, and pass that folder to ProcessObj for the shared tiling steps.
 * Progress and status go to DbQueue, and the routine then moves the folder to the output or export
 * directory. StopConvert sets the stop flag and kills the tool process a task has registered.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ModularEngineer.Data;


namespace ModularEngineer.Common
{

    /// <summary>
    /// All conversion state is static, so every instance and every static caller share the same
    /// task map, DbQueue and counter; an instance only adds a log line on construction and the
    /// clearing of the map on Dispose.
    /// </summary>
    public class Transcoding : IDisposable
    {

        /// <summary>
        /// Must be assigned before StartTrans or any Process method runs: ConvertRoutineAsync, the
        /// five-argument CheckError, ProcessObj and ProcessOpt call Enqueue on it without a null
        /// check, so a null queue surfaces as a NullReferenceException, faulting the task for
        /// StartTrans or caught as false where a try block surrounds the call.
        /// </summary>
        public static DbUpdateQueue DbQueue { get; set; } = null;

        private static int _nConverting = 0;

        private int MaxConvert = 3;

        //Maintain all model conversion tasks
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ConvertTask> _taskMap = new System.Collections.Concurrent.ConcurrentDictionary<string, ConvertTask>();
        public static ProjectModelRepository _projectModelRepository;

        public Transcoding()
        {
            GlobalSettings.Logger.Info($"Conversion service initialization completed");
        }
        public void Dispose()
        {
            // Because the map is static this drops the entries of every running task, not only
            // ones tied to this instance; CheckError and ProcessObjModel read entries with the
            // indexer, which throws KeyNotFoundException once a name is gone, so a task still
            // running after Dispose fails at its next check.
            _taskMap.Clear();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Trigger model processing task
        /// </summary>
        public static Task StartTrans(int projectId, int modelId, string filePath, string convertPath, ConvertType type = ConvertType.eGlzip, OutputType exportType = OutputType.eGlzip, bool bEncrypt = false, UnitType unit = UnitType.eMM, double outputFileSize = 300)
        {
            ConvertTask param = new ConvertTask
            {
                projectId = projectId,
                modelId = modelId,
                FilePath = filePath,
                ConvertPath = convertPath,
                Type = type,
                OutputFileSize = outputFileSize,
                ExportType = exportType,
                Encrypt = bEncrypt
            };

            string fileName = Path.GetFileNameWithoutExtension(filePath);
            // The key is the file name without folder or extension, so two files with the same
            // base name, even in different projects or formats (7/a.rvt and 9/a.ifc both map to
            // "a"), share one entry and the later call replaces the earlier; StopConvert,
            // QueryProgress and every CheckError use this same key.
            _taskMap[fileName] = param;
            GlobalSettings.Logger.Info($"Starting conversion task: ProjectID={projectId}, ModelID={modelId}, File={Path.GetFileName(filePath)}, Type={type}");

            // Task.Run with a lambda returning a Task unwraps it, so the stored and returned task
            // completes only when ConvertRoutineAsync has finished, including moving the output
            // folder, and it faults if the routine throws.
            param.Task = Task.Run(() =>
            {
                return ConvertRoutineAsync(param);
            });
            return param.Task;
        }

        public static void UnEncrypt(string convertPath, string input, string output, string pwd = "")
        {
            ConvertTask param = new ConvertTask
            {
                ConvertPath = convertPath,
                Input = input,
                Output = output,
                Pwd = pwd
            };

            // The started task is neither stored nor returned and no _taskMap entry is made, so
            // callers cannot await it, observe its exceptions or stop it through StopConvert.
            Task.Run(() =>
            {
                return UnEncryptRoutineAsync(param);
            });
        }

        /// <summary>
        /// Runs a format-specific probe executable with -o pointing at its own tool folder, waits
        /// for it, then reads the probe's JSON result and returns true only when its "result" value
        /// converts to 1. Any exception, including the NotSupportedException thrown for formats
        /// without a probe, is logged and returned as false with info set to the exception message;
        /// on every other false path info stays empty.
        /// </summary>
        public static bool CheckInstallSoftWare(string convertPath, ConvertType type, out string info)
        {
            info = string.Empty;
            try
            {
                string cmd = string.Empty;
                string jsonPath = string.Empty;

                // The rvt and rfa types share one probe, as do dgn and cel, and dwg and dxf; any
                // other ConvertType reaches the default case, so for example eIfc throws, the
                // catch below logs it, and the call returns false with info "Unsupported type".
                switch (type)
                {
                    case ConvertType.eRvt:
                    case ConvertType.eRfa:
                        cmd = $"\"{Path.Combine(convertPath, "Revit2ObjNew", "testEnvironmentRevit.exe")}\" -o \"{Path.Combine(convertPath, "Revit2ObjNew")}\"";
                        break;

                    case ConvertType.eDgn:
                    case ConvertType.eCel:
                        cmd = $"\"{Path.Combine(convertPath, "BentleyExporter", "testEnvironmentBentley.exe")}\" -o \"{Path.Combine(convertPath, "BentleyExporter")}\"";
                        break;

                    case ConvertType.eSkp:
                        cmd = $"\"{Path.Combine(convertPath, "Su2Obj", "testEnvironmentSketchup.exe")}\" -o \"{Path.Combine(convertPath, "Su2Obj")}\"";
                        break;

                    case ConvertType.eDwg:
                    case ConvertType.eDxf:
                        cmd = $"\"{Path.Combine(convertPath, "cadtools", "testEnvironmentAutoCad.exe")}\" -o \"{Path.Combine(convertPath, "cadtools")}\"";
                        break;

                    default:
                        throw new NotSupportedException("Unsupported type");
                }
                // Wait blocks the caller until the probe exits; the boolean exit result is
                // discarded, so the verdict is taken only from the result file the probe leaves
                // behind.
                ExecuteShellAsync(cmd).Wait();

                // Only the rvt and rfa probes get a result file path here, testEnvironment.json
                // inside their tool folder.
                if (type == ConvertType.eRvt || type == ConvertType.eRfa)
                {
                    jsonPath = Path.Combine(convertPath, "Revit2ObjNew", "testEnvironment.json");
                }
                else
                {
                    jsonPath = string.Empty;
                }
                if (!File.Exists(jsonPath))
                {
                    return false;
                }

                var json = File.ReadAllText(jsonPath);
                // With System.Text.Json, object-typed values come back as JsonElement, whose
                // ToString gives the value text; for {"result":1,"info":"ok"} resultObj prints
                // "1", Convert.ToInt32 yields 1 and the method returns true with info "ok". A
                // non-numeric result such as "yes" makes Convert.ToInt32 throw FormatException,
                // which the catch turns into false.
                var probeResult = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(json);

                // A null parse result or an absent "result" key makes the condition false, so
                // control falls to the final return false with info still empty.
                if (probeResult != null && probeResult.TryGetValue("result", out var resultObj) &&
                    Convert.ToInt32(resultObj?.ToString()) == 1)
                {
                    // info is filled from the "info" key only on success, and is empty when that
                    // key is absent.
                    info = probeResult.TryGetValue("info", out var infoObj) ? infoObj.ToString() : string.Empty;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // After logging, info carries ex.Message so the caller can show why the probe
                // could not be evaluated.
                GlobalSettings.Logger.Exception($"Software installation check failed: Type={type}, Error={ex.Message}", ex);
                info = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Runs a command without tying the process to any task, so StopConvert cannot kill it; the
        /// probe checks use this overload. stdout and stderr are gathered through events while
        /// waiting, and the result depends only on the exit code, with start or wait exceptions
        /// logged and reported as false.
        /// </summary>
        public static async Task<bool> ExecuteShellAsync(string cmd)
        {
            try
            {
                var outputBuilder = new StringBuilder();
                var errorBuilder = new StringBuilder();

                // SplitCommand separates the program from its arguments because with
                // UseShellExecute false FileName must be just the program path, or a name found on
                // PATH such as node.
                SplitCommand(cmd, out string exeName, out string arguments);

                var psi = new ProcessStartInfo
                {
                    FileName = exeName,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

                // Collect stdout
                process.OutputDataReceived += (sender, e) =>
                {
                    // The data events fire once more with null Data when a stream closes, which is
                    // why null lines are skipped.
                    if (e.Data != null)
                        outputBuilder.AppendLine(e.Data);
                };

                // Collect stderr
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                        errorBuilder.AppendLine(e.Data);
                };

                process.Start();
                // Asynchronous reading starts after Start and before the wait, so both redirected
                // pipes keep draining; a tool that writes more than a pipe buffer holds would
                // otherwise block and never exit.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Give up main thread, asynchronously wait for process to exit
                await process.WaitForExitAsync().ConfigureAwait(false);

                // Exit code 0 means success and any other code gives false; an exception such as a
                // Win32Exception for a program that cannot be found is caught below and also gives
                // false.
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                GlobalSettings.Logger.Exception($"Shell command execution failed: Error=" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Runs a conversion step for the task named fileName: while the process runs it is stored
        /// in that task's ConvertProcess so StopConvert can kill it, and both output streams are
        /// decoded as UTF-8, read to the end and discarded. If no task has that name the command
        /// still runs, only without being stoppable.
        /// </summary>
        public static async Task<bool> ExecuteShellAsync(string fileName, string cmd)
        {
            try
            {
                SplitCommand(cmd, out string exeName, out string arguments);

                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = exeName,
                        Arguments = arguments,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = System.Text.Encoding.UTF8,
                        StandardErrorEncoding = System.Text.Encoding.UTF8
                    }
                };

                // Start failures such as a program that cannot be found throw rather than return,
                // and that exception is caught below, giving false.
                if (!process.Start())
                    return false;

                // Both streams are consumed concurrently so neither pipe fills and stalls the
                // tool; the handlers ignore the text, so these reads only keep the process moving.
                var outTask = ConsumeStreamAsync(process.StandardOutput, line => { });
                var errTask = ConsumeStreamAsync(process.StandardError, line => { });

                // Registration happens after Start, so a StopConvert call in the short window
                // before it only sets the flag; the running step then completes and the next
                // CheckError sees Stop.
                if (_taskMap.TryGetValue(fileName, out var task))
                {
                    task.ConvertProcess = process;
                }

                // An exited process can still have unread pipe data, so the two reads are awaited
                // as well before the exit code is read and the process is disposed.
                await process.WaitForExitAsync();
                await Task.WhenAll(outTask, errTask);
                // Detached before the using declaration disposes it, so a later StopConvert does
                // not call Kill on a disposed process.
                if (task != null)
                {
                    task.ConvertProcess = null;
                }

                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                // The failure is both logged and written to the console, then reported as false
                // like a nonzero exit code.
                GlobalSettings.Logger.Exception($"Shell command execution failed: File=" + fileName + ", Error=" + ex.Message, ex);
                Console.WriteLine($"Shell execution failed: {ex.Message}");
                return false;
            }
        }


        /// <summary>
        /// Splits a command line into program and rest. A leading quote makes everything up to the
        /// next quote the program: "C:\t a\x.exe" -o "d" (with those quotes) gives exeName C:\t
        /// a\x.exe and arguments -o "d". Without a leading quote the first space ends the name:
        /// node "s.js" -i x gives node and "s.js" -i x. With no closing quote the whole remainder
        /// becomes the name and arguments are empty.
        /// </summary>
        private static void SplitCommand(string cmd, out string exeName, out string arguments)
        {
            cmd = cmd.TrimStart();
            int end;
            if (cmd.StartsWith("\""))
            {
                end = cmd.IndexOf('"', 1);
                if (end < 0)
                {
                    end = cmd.Length;
                }
                exeName = cmd.Substring(1, end - 1);
                // Skips past the closing quote; Math.Min holds the index at the string's end when
                // there was no closing quote, so the Substring below never runs past the end.
                end = Math.Min(end + 1, cmd.Length);
            }
            else
            {
                end = cmd.IndexOf(' ');
                if (end < 0)
                {
                    end = cmd.Length;
                }
                exeName = cmd.Substring(0, end);
            }
            arguments = cmd.Substring(end).TrimStart();
        }

        /// <summary>
        /// Reads the stream in blocks of up to 4096 characters until ReadAsync returns 0 at end of
        /// stream, passing each block to the handler; blocks follow buffer boundaries, not line
        /// breaks.
        /// </summary>
        private static async Task ConsumeStreamAsync(StreamReader reader, Action<string> handler)
        {
            char[] buffer = new char[4096];
            int charsRead;
            while ((charsRead = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                handler(new string(buffer, 0, charsRead));
            }
        }

        /// <summary>
        /// Short failure check used by ProcessObj and ProcessOpt: true when a tool left
        /// errorLog.error or the task was stopped, with the task's Progress set to -1. It queues no
        /// status entry; the caller's false result reaches ConvertRoutineAsync, whose failure path
        /// queues it. The indexer needs a map entry for fileName and throws KeyNotFoundException
        /// otherwise.
        /// </summary>
        private static bool CheckError(string fileName, string errorLog)
        {
            if (File.Exists(errorLog) || _taskMap[fileName].Stop)
            {
                _taskMap[fileName].Progress = -1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Failure check used right after a format's extractor: on an error log or stop flag it
        /// logs, queues an updatestatus entry with -1 and the log text, and returns true so the
        /// handler returns false. ConvertRoutineAsync then queues its own updatestatus for the same
        /// run when the handler's false reaches it.
        /// </summary>
        private static bool CheckError(int modelId, string fileName, string errorLog, ConvertType convertType, OutputType outputType)
        {
            if (File.Exists(errorLog) || _taskMap[fileName].Stop)
            {
                var text = File.Exists(errorLog) ? File.ReadAllText(errorLog) : string.Empty;
                var error = JsonConvert.DeserializeObject<ErrorLogModel>(text);
                _taskMap[fileName].Progress = -1;

                GlobalSettings.Logger.Error($"Model conversion failed: ModelID={modelId}, File={fileName}, Type={convertType}, OutputType={outputType}, Error={error?.exmsg}");
                // The log text is queued as read, so the status record receives the tool's JSON as
                // written rather than the parsed model.
                DbQueue.Enqueue("updatestatus", modelId, -1, convertType, outputType, text);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read unit
        /// </summary>
        /// <returns></returns>
        public static double GetUnit(UnitType unitType)
        {
            // Returns the factor that turns a length in millimetres into the chosen unit, with eMM
            // as 1: eM gives 0.001, so 2500 mm becomes 2.5 m, and eIN gives 0.0393701, so 254 mm
            // becomes about 10 in. Unlisted unit values fall back to 1, leaving lengths unchanged.
            switch (unitType)
            {
                case UnitType.eMM:
                    return 1;
                case UnitType.eCM:
                    return 0.1;
                case UnitType.eDM:
                    return 0.01;
                case UnitType.eM:
                    return 0.001;
                case UnitType.eIN:
                    return 0.0393701;
                case UnitType.eFT:
                    return 0.0032808;
                case UnitType.eYD:
                    return 0.0010936;
                case UnitType.eMI:
                    return 6.2137e-07;
                default:
                    return 1;

            }
        }

        /// <summary>
        /// Terminate model conversion task thread
        /// </summary>
        public static void StopConvert(string fileName)
        {
            // Setting Stop first means that even with no tool process registered yet, the
            // handler's next CheckError returns true; Kill ends the step in progress,
            // ExecuteShellAsync returns, and the following check sees the flag. Unknown names are
            // ignored.
            if (_taskMap.TryGetValue(fileName, out var task))
            {
                task.Stop = true;
                task.ConvertProcess?.Kill();
                GlobalSettings.Logger.Warning($"Conversion task stopped: File=" + fileName + "");
            }
        }

        /// <summary>
        /// Query conversion progress
        /// </summary>
        /// <returns></returns>
        public static int QueryProgress(string fileName)
        {
            // Unknown names report 0. Within this class Progress is only set to -1 on a failure or
            // stop and back to 0 by ResetProgress; the percentage steps go to DbQueue instead of
            // this field.
            return (_taskMap.TryGetValue(fileName, out var task) ? task.Progress : 0);

        }

        /// <summary>
        /// Clears a -1 left by a failed or stopped run so a later query reads 0 again; the Stop
        /// flag is left as it is.
        /// </summary>
        public static void ResetProgress(string fileName)
        {
            if (_taskMap.TryGetValue(fileName, out var task))
            {
                task.Progress = 0;
            }
        }

        /// <summary>
        /// Query number of conversions
        /// </summary>
        /// <returns></returns>
        public static int QueryConverting()
        {
            return _nConverting;
        }

        #region Obj Model Conversion

        /// <summary>
        /// Runs one conversion end to end on a pool thread: puts the nodejs folder on PATH so the
        /// bare node commands resolve, queues progress 10, dispatches to a handler by export type
        /// or file type, queues the final status, and moves the working folder to its destination.
        /// It contains no await, so all of this runs synchronously on the thread Task.Run supplied.
        /// </summary>
        private static async Task ConvertRoutineAsync(ConvertTask param)
        {
            GlobalSettings.Logger.Info($"Starting conversion routine: ProjectID={param.projectId}, ModelID={param.modelId}, File={Path.GetFileName(param.FilePath)}");

            // The parent of the tool path is used so nodejs is looked up beside the tool folder,
            // e.g. tool path D:\Bin\Debug gives D:\Bin\nodejs. The PATH change below is
            // process-wide, so every child process started afterwards, by any task, sees that
            // folder first.
            string parentDir = Directory.GetParent(param.ConvertPath)?.FullName; // Get Physical/Bin

            // nodejs directory is at same level as Debug directory
            string nodeJsDir = Path.Combine(parentDir, "nodejs");

            // Get current path from environment variable
            string currentPath = Environment.GetEnvironmentVariable("path") ?? "";

            // Prepend new path
            string newPath = nodeJsDir + ";" + currentPath;

            // Set environment variable
            Environment.SetEnvironmentVariable("path", newPath);
            // 10 marks the start; handlers then queue steps between 30 and 90, and the success
            // path below queues 100, all through DbQueue.
            DbQueue.Enqueue("updateprogress", param.modelId, 10, param.Type, param.ExportType);

            bool bResult;
            // An eOutOpt export takes precedence over the file type: the model is rebuilt by
            // ProcessOpt from an already converted output folder, whatever format it came from.
            if (param.ExportType == OutputType.eOutOpt)
            {
                bResult = ProcessOpt(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize);
            }
            else
            {
                // Every handler receives the same six values and returns false on failure; a
                // ConvertType without a case in this list yields false and goes down the failure
                // path.
                bResult = param.Type switch
                {
                    ConvertType.eGlzip => ProcessGlzip(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eRvt => ProcessRvt(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eRfa => ProcessRfa(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eDgn => ProcessDgn(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eCel => ProcessCel(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eSkp => ProcessSkp(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eNwd => ProcessNwd(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eNwc => ProcessNwc(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.e3dxml => Process3dxml(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eIfc => ProcessIfc(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eFbx => ProcessFbx(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eStl => ProcessStl(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eIges => ProcessIges(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eIgs => ProcessIgs(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eGim => ProcessGim(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eStp => ProcessStp(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eStep => ProcessStep(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eObj => ProcessObjModel(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eDae => ProcessDae(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.e3ds => Process3ds(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eMax => ProcessMax(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eCatiaV6 => ProcessCatiaV6(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eDwg => ProcessDwg(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eDxf => ProcessDxf(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    ConvertType.eOpt => ProcessOpt(param.projectId, param.modelId, param.FilePath, param.ConvertPath, param.ExportType, param.OutputFileSize),
                    _ => false
                };
            }

            var fileName = Path.GetFileNameWithoutExtension(param.FilePath);

            //Get local output path
            string inputOutputPath = Path.Combine(param.ConvertPath, "input", param.projectId.ToString(), Path.GetFileNameWithoutExtension(param.FilePath));

            // The failure branch does not return, so the output move further down runs for failed
            // conversions too, relocating whatever the tools left in the working folder.
            if (!bResult)//failure
            {
                param.Progress = -1;
                GlobalSettings.Logger.Error($"Conversion routine failed: ProjectID={param.projectId}, ModelID={param.modelId}, Type={param.Type}");
                // This is the same errorLog.error path the handlers check, so the status detail is
                // whatever the failing tool wrote there.
                string errorPath = Path.Combine(param.ConvertPath, "input", param.projectId.ToString(), fileName, "errorLog.error");
                ErrorLogModel error = new ErrorLogModel();
                if (File.Exists(errorPath))
                {
                    error = JsonConvert.DeserializeObject<ErrorLogModel>(File.ReadAllText(errorPath));
                }
                else
                {
                    // Without a log file, a fixed code of "-100" and two localized messages looked
                    // up in the WPF application's resources make up the status detail.
                    error = new ErrorLogModel()
                    {
                        code = "-100",
                        msg = System.Windows.Application.Current.TryFindResource("Language.LightweightFailure").ToString(),
                        exmsg = System.Windows.Application.Current.TryFindResource("Language.LightweightFailureTip").ToString(),
                    };
                }
                // The error model is serialized back to JSON so the status entry has the same
                // shape whether it came from a tool's log or from the fallback.
                DbQueue.Enqueue("updatestatus", param.modelId, -1, param.Type, param.ExportType, JsonConvert.SerializeObject(error));
            }
            else//successfully
            {
                GlobalSettings.Logger.Info($"Conversion routine succeeded: ProjectID={param.projectId}, ModelID={param.modelId}, Type={param.Type}");
                // ProcessOpt has already placed its result under the export directory, so this
                // branch queues 100 for progress and status and returns before the folder move.
                if (param.ExportType == OutputType.eOutOpt)
                {
                    DbQueue.Enqueue("updateprogress", param.modelId, 100, param.Type, param.ExportType);
                    DbQueue.Enqueue("updatestatus", param.modelId, 100, param.Type, param.ExportType);
                    return;
                }
                else
                {
                    // Both entries use 100, one for progress and one for status, and they are
                    // queued before the folder is moved.
                    DbQueue.Enqueue("updateprogress", param.modelId, 100, param.Type, param.ExportType);
                    DbQueue.Enqueue("updatestatus", param.modelId, 100, param.Type, param.ExportType);

                    if (param.Type == ConvertType.ePly &&
                        Path.GetExtension(param.FilePath).ToLower() == ".ply")
                    {
                        // Check if root.json exists in the local output path
                        string rootJsonPath = Path.Combine(inputOutputPath, "root.json");
                        if (File.Exists(rootJsonPath))
                        {
                            DbQueue.Enqueue("updateconverttype", param.modelId, 0,
                                ConvertType.eOcean, param.ExportType);
                            GlobalSettings.Logger.Info(
                                $"Detected root.json after conversion, updated ConvertType to ePly: ModelID={param.modelId}, File={Path.GetFileName(param.FilePath)}");
                        }
                    }
                }
            }
            // Handle output

            if (!param.Encrypt)
            {
                //Move output files from cache to output directory
                string outputPath = Path.Combine(GlobalSettings.ModelOutputPath, param.projectId.ToString());
                // Plain output lands in ModelOutputPath/<projectId>/<name>, which is the folder
                // ProcessOpt later copies from for an eOutOpt export.
                if (!Directory.Exists(outputPath))
                {
                    Directory.CreateDirectory(outputPath);
                }
                string targetDir = Path.Combine(outputPath, Path.GetFileNameWithoutExtension(param.FilePath));
                // Directory.Move cannot overwrite an existing directory, so a previous output of
                // the same name is deleted first; a reconversion therefore replaces the earlier
                // result as a whole.
                if (Directory.Exists(targetDir))
                {
                    Directory.Delete(targetDir, true);
                }
                // Directory.Move throws when source and target are on different volumes or the
                // source does not exist, and such an exception faults the task StartTrans
                // returned.
                Directory.Move(inputOutputPath, targetDir);

            }
            else
            {
                //Move background-provided encrypted files from cache to output directory
                string exportPath = Path.Combine(GlobalSettings.ExportModel, param.ExportType.ToString());
                // With Encrypt set the result goes under ExportModel/<export type name>/<name>
                // instead, the folder taking the enum member's name, e.g. ExportModel/eGlzip/a.
                if (!Directory.Exists(exportPath))
                {
                    Directory.CreateDirectory(exportPath);
                }
                string targetDir = Path.Combine(exportPath, Path.GetFileNameWithoutExtension(param.FilePath));
                if (Directory.Exists(targetDir))
                {
                    Directory.Delete(targetDir, true);
                }
                Directory.Move(inputOutputPath, targetDir);
            }

            GlobalSettings.Logger.Info($"Conversion routine completed: ProjectID={param.projectId}, ModelID={param.modelId}, File moved to output directory");
        }


        private static async Task UnEncryptRoutineAsync(ConvertTask param)
        {
        }

        /// <summary>
        /// Glzip model conversion
        /// </summary>
        /// <param name="convertPath">Conversion tool path</param>
        /// <param name="filePath">glzip file path</param>
        /// <returns></returns>
        public static bool ProcessGlzip(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eGlzip, double outputFileSize = 0)
        {
            // Unpacks a glzip package with the pluginEncode node script into the working folder,
            // then routes by what the package held: a .stp or .3dxml file, or one of several
            // marker JSON files. The first match wins, so a package with both a .stp and a marker
            // is handled as .stp. Packages without an early-returning marker end in ProcessObj as
            // eGlzip, and exceptions are logged and reported as false.
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string glzipPath = filePath;
            string errorLog = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "errorLog.error");

            if (!File.Exists(filePath))
            {
                return false;
            }
            try
            {
                GlobalSettings.Logger.Info($"Starting Glzip file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
                //Exponential special unzip
                string arguments = "--input||" + Path.GetFileName(filePath) + "||--glzipInputDir||" + Path.GetDirectoryName(filePath).ToString() + "||--output||" + Path.Combine(convertPath, "input", projectId.ToString(), fileName);

                // The tool arguments are joined with "||" and passed through DES.EncryptDES as one
                // --arguments value; the input is given as bare file name plus its folder, and the
                // output as the working folder.
                string cmd = "node \"" + Path.Combine(convertPath, "pluginEncode", "pluginEncode.min.js") + "\" --arguments=" + DES.EncryptDES(arguments);
                ExecuteShellAsync(fileName, cmd).Wait();

                // Checked as eGlzip, so an unpack failure is reported with the glzip type before
                // any format-specific handler runs.
                if (CheckError(modelId, fileName, errorLog, ConvertType.eGlzip, exportType))
                {
                    return false;
                }

                //Processing upon unzipping
                filePath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, fileName + ".stp");
                // The unpacked file lies inside the working folder and has the same base name, so
                // the handler called next derives the same working folder and task key: a.glzip in
                // project 7 unpacks to input\7\a\a.stp, and ProcessStp then writes to input\7\a
                // under task "a".
                if (File.Exists(filePath))
                {
                    return ProcessStp(projectId, modelId, filePath, convertPath, exportType, outputFileSize);
                }

                filePath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, fileName + ".3dxml");
                if (File.Exists(filePath))
                {
                    return Process3dxml(projectId, modelId, filePath, convertPath, exportType, outputFileSize);
                }

                filePath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "glzipfile_skp.json");
                if (File.Exists(filePath))
                {
                    GlobalSettings.Logger.Info($"Skp file detected, will use Skp processing flow: {fileName}");
                    // The package path is passed so the handler derives the same base name;
                    // ProcessGlzip_Skp then reads <name>.json from the working folder.
                    return ProcessGlzip_Skp(projectId, modelId, glzipPath, convertPath, exportType, outputFileSize);
                }

                filePath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "glzipfile_catiav6.json");
                if (File.Exists(filePath))
                {
                    GlobalSettings.Logger.Info($"CatiaV6 file detected, will use CatiaV6 processing flow: {fileName}");
                    // ProcessCatiaV6 looks for <name>.gl in the working folder, produced by the
                    // unpack step; without it that handler returns false.
                    return ProcessCatiaV6(projectId, modelId, glzipPath, convertPath, exportType, outputFileSize);
                }

                filePath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "glzipfile_autocad.json");
                if (File.Exists(filePath))
                {
                    GlobalSettings.Logger.Info($"AutoCAD file detected, will use AutoCAD processing flow: {fileName}");
                    // Unlike the other markers this one does not return: after EntityJsonToObj
                    // runs on the working folder, the flow continues to the later checks and the
                    // common ProcessObj call.
                    cmd = $"node --max_old_space_size=20480 \"{Path.Combine(convertPath, "cadtools", "EntityJsonToObj.js")}\" -i \"{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}\"";
                    ExecuteShellAsync(fileName, cmd).Wait();

                    // The same test as the two-argument CheckError, written inline: Progress -1
                    // and no status entry here, leaving the status to ConvertRoutineAsync's
                    // failure path.
                    if (File.Exists(errorLog) || _taskMap[fileName].Stop)
                    {
                        _taskMap[fileName].Progress = -1;
                        return false;
                    }
                }

                filePath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "glzipfile.json");
                if (File.Exists(filePath))//Rvt file
                {
                    // A glzipfile.json marker gets the same DataSqliteToJson step as ProcessRvt,
                    // turning <name>.db into <name>floor.json before tiling; the step's exit
                    // result is not checked.
                    cmd = "\"" + convertPath + "\\DataSqliteToJson\\DataSqliteToJson.exe\" 1 \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + fileName + ".db\" \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + fileName + "floor.json\"";
                    ExecuteShellAsync(fileName, cmd).Wait();
                }

                // The schedule folder is kept only when the export type is eGlzip; every other
                // export drops it before tiling.
                if (exportType != OutputType.eGlzip)
                {
                    string schedule = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "schedule");
                    if (Directory.Exists(schedule))
                    {
                        Tools.RemoveDir(schedule);
                    }
                }

                // Reached for packages without an early-returning marker, including the autocad
                // and glzipfile.json cases above.
                return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eGlzip, exportType, outputFileSize);
            }
            catch (Exception ex)
            {
                // The exception is logged and the method falls through to return false, which
                // sends ConvertRoutineAsync down its failure path.
                GlobalSettings.Logger.Exception($"Exception in Glzip file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}, Error={ex.Message}", ex);
            }
            return false;
        }


        /// <summary>
        /// Rvt model conversion
        /// </summary>
        /// <param name="convertPath">Convert tool path</param>
        /// <param name="filePath">rvt file path</param>
        /// <returns></returns>
        public static bool ProcessRvt(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "errorLog.error");

            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Rvt file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            // The full source path is passed as input here, unlike ProcessGlzip's split
            // name-and-folder form; the output is the working folder.
            string arguments = "-i||" + filePath + "||-o||" + Path.Combine(convertPath, "input", projectId.ToString(), fileName);

            string cmd = "\"" + convertPath + "\\Revit2ObjNew\\client.exe\" --arguments " + DES.EncryptDES(arguments) + " \"";
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eRvt, exportType))
            {
                return false;
            }

            // Converts the extractor's database into a floor file: for a.rvt in project 7,
            // input\7\a\a.db becomes input\7\a\afloor.json. Only the extractor run before it is
            // checked; ProcessObj checks its own steps afterwards.
            cmd = "\"" + convertPath + "\\DataSqliteToJson\\DataSqliteToJson.exe\" 1 \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + fileName + ".db\" \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + fileName + "floor.json\"";
            ExecuteShellAsync(fileName, cmd).Wait();

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eRvt, exportType, outputFileSize);
        }


        /// <summary>
        /// Processing rfa family files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">rfa file path</param>
        /// <returns></returns>
        public static bool ProcessRfa(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Rfa file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = "-i||" + filePath + "||-o||" + Path.Combine(convertPath, "input", projectId.ToString(), fileName);
            // rfa uses the same client.exe extractor as rvt but has no floor-file step, so the
            // working folder goes to ProcessObj straight after the error check.
            string cmd = "\"" + convertPath + "\\Revit2ObjNew\\client.exe\" --arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eRfa, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eRfa, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing dgn model files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">dgn file path</param>
        /// <returns></returns>
        public static bool ProcessDgn(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Dgn file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            // Besides input and output, the dgn and cel extractor gets a --logDir pointing at the
            // Log folder under the tool path.
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||--logDir||{Path.Combine(convertPath, "Log")}";
            string cmd = "\"" + convertPath + "\\BentleyExporter\\IPCNetClient.exe\" --arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eDgn, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eDgn, exportType, outputFileSize);
        }


        /// <summary>
        /// Processing cel file
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">cel file path</param>
        /// <returns></returns>
        public static bool ProcessCel(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Cel file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||--logDir||{Path.Combine(convertPath, "Log")}";
            // Identical to ProcessDgn apart from the type recorded on failure and passed to
            // ProcessObj.
            string cmd = "\"" + convertPath + "\\BentleyExporter\\IPCNetClient.exe\" --arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eCel, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eCel, exportType, outputFileSize);
        }


        /// <summary>
        /// Processing skp file
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">skp file path</param>
        /// <returns></returns>
        public static bool ProcessSkp(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Skp file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||-logDir||{Path.Combine(convertPath, "Log")}";
            // This extractor takes a single-dash -arguments flag and -logDir; the other steps
            // mirror ProcessDgn.
            string cmd = "\"" + convertPath + "\\Su2Obj\\Su2Obj.exe\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eSkp, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eSkp, exportType, outputFileSize);
        }


        /// <summary>
        /// Processing nwd format
        /// </summary>
        /// <param name="convertPath">Convert tool path</param>
        /// <param name="filePath">nwd file path</param>
        /// <returns></returns>
        public static bool ProcessNwd(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Nwd file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            // NavToObj takes positional values joined by "||": source path, working folder and
            // three fixed numbers, with no flag names.
            string arguments = filePath + "||" + Path.Combine(convertPath, "input", projectId.ToString(), fileName) + "||100000||1||100000";
            string cmd = "\"" + convertPath + "\\NavToObj\\NavToObj.exe\" " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eNwd, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eNwd, exportType, outputFileSize);
        }


        /// <summary>
        /// Processing nwc model files
        /// </summary>
        /// <param name="convertPath">Convert tool path</param>
        /// <param name="filePath">nwc file path</param>
        /// <returns></returns>
        public static bool ProcessNwc(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Nwc file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = filePath + "||" + Path.Combine(convertPath, "input", projectId.ToString(), fileName) + "||100000||1||100000";
            // Same command as ProcessNwd built as an interpolated string; only the reported type
            // differs.
            string cmd = $"\"{convertPath}\\NavToObj\\NavToObj.exe\" {DES.EncryptDES(arguments)}";
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eNwc, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eNwc, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing 3dxml files
        /// </summary>
        /// <param name="convertPath">Convert tool path</param>
        /// <param name="filePath">3dxml file path</param>
        /// <returns></returns>
        public static bool Process3dxml(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            GlobalSettings.Logger.Info($"Starting 3dxml file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||--logDir||{Path.Combine(convertPath, "Log")}";
            string cmd = "\"" + convertPath + "\\3dxml2Obj\\3dxmlParse.exe\" --arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            // The nested folder input\<projectId>\<name>\<name> is removed before the error check,
            // so it is cleared on failure as well as on success.
            Tools.RemoveDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + fileName);

            if (CheckError(modelId, fileName, errorLog, ConvertType.e3dxml, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.e3dxml, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing IFC format
        /// </summary>
        /// <param name="convertPath">Convert tool path</param>
        /// <param name="filePath">ifc file path</param>
        /// <returns></returns>
        public static bool ProcessIfc(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Ifc file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            // IfcConvert is given a single <name>.obj file inside the working folder as output
            // rather than the folder; ProcessObj then works on that folder.
            string arguments = "-j||8||--convert-back-units||--input-file||" + filePath + "||--output-file||" + Path.Combine(convertPath, "input", projectId.ToString(), fileName, fileName + ".obj");
            string cmd = "\"" + convertPath + "\\IfcTool\\IfcConvert.exe\" --arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eIfc, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eIfc, exportType, outputFileSize);
        }


        /// <summary>
        /// Fbx model conversion
        /// </summary>
        /// <param name="convertPath">Conversion tool path</param>
        /// <param name="filePath">Fbx file path</param>
        /// <returns></returns>
        public static bool ProcessFbx(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eGlzip, double outputFileSize = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "errorLog.error");

            // ProcessFbx is also the last step for dae, 3ds and max, whose ConvertScene result
            // <name>.fbx sits in the working folder; when that fbx was not produced this check
            // returns false without queuing a status.
            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Fbx file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = "-input||" + filePath + "||-o||" + Path.Combine(convertPath, "input", projectId.ToString(), fileName);
            string cmd = "\"" + Path.Combine(convertPath, "FbxToObj", "FbxToObj.exe") + "\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eFbx, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eFbx, exportType, outputFileSize);
        }

        /// <summary>
        /// Opt model conversion
        /// </summary>
        /// <param name="convertPath">Conversion tool path</param>
        /// <param name="filePath">opt file path</param>
        /// <returns></returns>
        public static bool ProcessOpt(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eOutOpt, double outputFileSize = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "errorLog.error");

            // Rebuilds an export from a model that was already converted: copies
            // ModelOutputPath/<projectId>/<name> into the working folder, runs obj23dtiles
            // combineopt, strips .glt files and a fixed list of metadata files, then packs the
            // folder into a zip or moves it under ExportModel/<export type>. It writes
            // ExportFilePath back to the model record and queues progress 30, 60, 80 and 90;
            // ConvertRoutineAsync adds 100.
            GlobalSettings.Logger.Info($"Starting Opt file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            try
            {
                // Get In directory path (parent of current Debug directory)
                string parentDir = Directory.GetParent(convertPath)?.FullName; // Get Physical

                // Source path: ModelOutputPath/projectId/fileName
                var optSourcePath = Path.Combine(GlobalSettings.ModelOutputPath, projectId.ToString(), fileName);
                // Target path: convertPath/input/projectId/fileName
                var optInputPath = Path.Combine(convertPath, "input", projectId.ToString(), fileName);

                // The source is the output of an earlier plain conversion of the same file;
                // without it there is nothing to rebuild, so the method returns false and
                // ConvertRoutineAsync's failure path reports it.
                if (!Directory.Exists(optSourcePath))
                {
                    GlobalSettings.Logger.Error($"Opt source model directory not found: {optSourcePath}");
                    return false;
                }

                // Clear target directory if exists
                if (Directory.Exists(optInputPath))
                {
                    // A working folder left by an earlier run is removed so the copy does not
                    // merge old files into the new input.
                    Directory.Delete(optInputPath, true);
                }

                // Recursively copy directory contents
                CopyDirectoryRecursive(optSourcePath, optInputPath);

                // Update conversion progress
                DbQueue.Enqueue("updateprogress", modelId, 30, ConvertType.eOpt, exportType);

                // Process conversion temporarily
                string cmdOpt = "node --max_old_space_size=20480 \"" + convertPath + "\\objto3dtile\\obj23dtiles.js\" combineopt  -i \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\" --softwareVersion TellavexConverter";
                // combineopt works in place on the copied folder; the source under ModelOutputPath
                // is untouched because it was copied, not moved.
                ExecuteShellAsync(fileName, cmdOpt).Wait();
                // The short check leaves the status entry to ConvertRoutineAsync; it needs the
                // task entry for <name> that StartTrans created.
                if (CheckError(fileName, errorLog))
                {
                    return false;
                }

                // Update conversion progress
                DbQueue.Enqueue("updateprogress", modelId, 60, ConvertType.eOpt, exportType);

                // Delete all .glt files
                if (Directory.Exists(optInputPath))
                {
                    // Each .glt file is deleted inside its own try, so a file that cannot be
                    // deleted is logged and skipped instead of aborting the export.
                    var gltFiles = Directory.GetFiles(optInputPath, "*.glt", SearchOption.AllDirectories);
                    foreach (var gltFile in gltFiles)
                    {
                        try
                        {
                            File.Delete(gltFile);
                            GlobalSettings.Logger.Info($"Deleted .glt file: {gltFile}");
                        }
                        catch (Exception ex)
                        {
                            GlobalSettings.Logger.Exception($"Failed to delete .glt file: {gltFile}", ex);
                        }
                    }
                }

                // Update conversion progress
                DbQueue.Enqueue("updateprogress", modelId, 80, ConvertType.eOpt, exportType);

                // Delete unnecessary files
                Tools.RemoveFile(Path.Combine(optInputPath, "config.json"));
                // These names are the same ones ProcessObj removes for eOcean exports, plus five
                // more from modelInfo.json through converinfo.json.
                Tools.RemoveFile(Path.Combine(optInputPath, "materialType.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "convertInfo.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "gidInfo.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "glzipfile.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "glzipfile_skp.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "glzipfile_nx.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "glzipfile_creo.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "glzipfile_sw.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "glzipfile_inventer.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "glzipfile_autocad.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "sourceFileHashCode.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "viewIds.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "parameter.json"));//Delete internal product description parameter file
                Tools.RemoveFile(Path.Combine(optInputPath, "GridJson.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "instanceMatrix.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "lightFixtures.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "idsBox.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "octree.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "plugindataout.json"));//ifc-generated file
                Tools.RemoveFile(Path.Combine(optInputPath, "thumbnail.bmp"));//Delete thumbnail
                Tools.RemoveFile(Path.Combine(optInputPath, "centerPosition.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "modelInfo.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "instance.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "modelTree.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "RevitFileInfo.json"));
                Tools.RemoveFile(Path.Combine(optInputPath, "converinfo.json"));

                // Output processing: move target directory to output directory
                string outputPath = Path.Combine(GlobalSettings.ExportModel, exportType.ToString());
                if (!Directory.Exists(outputPath))
                {
                    Directory.CreateDirectory(outputPath);
                }

                // Get ExportFilePath from model directory
                var modelExportRepository = new Data.ModelExportRepository();
                // The model record is read through a new ModelExportRepository; without a record
                // the plain move below still happens but nothing is written back.
                var model = modelExportRepository.GetById(modelId);
                string outputFilePath;

                // LightweightType 2 selects the packapp zip; any other value, or no record, takes
                // the plain directory move.
                if (model != null && model.LightweightType == 2) // 2 = encrypted LOD
                {
                    // Call packapp.exe to generate encrypted LOD file
                    string packappExe = Path.Combine(convertPath, "objto3dtile", "packapp", "packapp.exe");
                    if (!File.Exists(packappExe))
                    {
                        GlobalSettings.Logger.Error($"Encryption tool not found: {packappExe}");
                        return false;
                    }

                    // Output file path
                    string outputZip = Path.Combine(outputPath, fileName + ".zip");
                    // An older zip of the same name is deleted first because success is judged
                    // below by the zip's existence, not by packapp's exit code; an old file would
                    // otherwise pass as a fresh result.
                    if (File.Exists(outputZip))
                    {
                        File.Delete(outputZip);
                    }

                    // Execute: packapp.exe -t zip -i target path -o output path
                    string packCmd = $"\"{packappExe}\" -t zip -i \"{optInputPath}\" -o \"{outputPath}\"";
                    // packapp is given only the output folder; the check below expects a zip named
                    // after the input folder, which is <name>, e.g. ExportModel\eOutOpt\a.zip.
                    ExecuteShellAsync(fileName, packCmd).Wait();

                    // Check output file
                    if (File.Exists(outputZip))
                    {
                        // Delete target directory after successful encryption
                        if (Directory.Exists(optInputPath))
                            Directory.Delete(optInputPath, true);

                        GlobalSettings.Logger.Info($"Encrypted output file: {outputZip}");
                        // On success the working folder has been removed, its content now being in
                        // the zip, and the zip's path becomes the record's ExportFilePath.
                        model.ExportFilePath = outputZip;
                    }
                    else
                    {
                        GlobalSettings.Logger.Error($"Encryption failed for model: {fileName}");
                        return false;
                    }
                }
                else
                {
                    // Move directory to output directory
                    outputFilePath = Path.Combine(outputPath, fileName);
                    // An earlier export with the same name is deleted because Directory.Move
                    // cannot overwrite an existing directory.
                    if (Directory.Exists(outputFilePath))
                    {
                        Directory.Delete(outputFilePath, true);
                    }

                    Directory.Move(optInputPath, outputFilePath);

                    GlobalSettings.Logger.Info($"Opt processing completed, output to: {outputFilePath}");

                    if (model != null)
                        model.ExportFilePath = outputFilePath;
                }

                // UpdateAsync is waited on so the new path is stored before progress 90 is queued
                // and before ConvertRoutineAsync reports completion.
                if (model != null)
                {
                    // Save ExportFilePath back to database
                    modelExportRepository.UpdateAsync(model).Wait();
                    GlobalSettings.Logger.Info($"Updated ExportFilePath to: {model.ExportFilePath}");
                }

                // Update conversion progress
                DbQueue.Enqueue("updateprogress", modelId, 90, ConvertType.eOpt, exportType);

                // The working folder has been moved or zipped away by now, which is why
                // ConvertRoutineAsync returns early for eOutOpt instead of moving it again.
                return true;
            }
            catch (Exception ex)
            {
                GlobalSettings.Logger.Exception($"Exception in Opt file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}, Error={ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Copies sourceDir into targetDir depth first, creating each target folder before its
        /// files: for src\a.txt and src\sub\b.txt copied into dst, it makes dst\a.txt, then
        /// recurses to make dst\sub\b.txt. Empty subfolders are recreated as well.
        /// </summary>
        private static void CopyDirectoryRecursive(string sourceDir, string targetDir)
        {
            // Create target directory
            Directory.CreateDirectory(targetDir);

            // Copy all files
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string destFile = Path.Combine(targetDir, fileName);
                // The true argument overwrites same-named files, so copying into a folder that
                // still holds earlier files replaces them instead of throwing IOException.
                File.Copy(file, destFile, true);
            }

            // Recursively copy all subdirectories
            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(dir);
                string destDir = Path.Combine(targetDir, dirName);
                // Each level creates its own target folder first, so the recursion needs no
                // separate existence check.
                CopyDirectoryRecursive(dir, destDir);
            }
        }

        /// <summary>
        /// Processing stl file
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">stl file path</param>
        /// <returns></returns>
        public static bool ProcessStl(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            if (!File.Exists(filePath))
            {
                return false;
            }

            GlobalSettings.Logger.Info($"Starting Stl file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||-logDir||{Path.Combine(convertPath, "Log")}";
            // stl uses stlToObj.exe from the same tool folder as the skp extractor, with the same
            // single-dash flags.
            string cmd = "\"" + convertPath + "\\Su2Obj\\stlToObj.exe\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eStl, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eStl, exportType, outputFileSize);
        }


        /// <summary>
        /// Processing iges file
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">iges file path</param>
        /// <returns></returns>
        public static bool ProcessIges(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eGlzip, double outputFileSize = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";
            // No source existence check precedes the extractor run in this handler, unlike
            // ProcessStl.
            GlobalSettings.Logger.Info($"Starting Iges file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||-logDir||{Path.Combine(convertPath, "Log")}";
            // iges and igs both run igesToObj.exe from the StepToObj folder with the same flag
            // layout.
            string cmd = "\"" + convertPath + "\\StepToObj\\igesToObj.exe\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eIges, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eIges, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing igs file
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">igs file path</param>
        /// <returns></returns>
        public static bool ProcessIgs(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eGlzip, double outputFileSize = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";
            GlobalSettings.Logger.Info($"Starting Igs file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||-logDir||{Path.Combine(convertPath, "Log")}";
            // Only the type recorded on failure and passed to ProcessObj distinguishes this from
            // ProcessIges.
            string cmd = "\"" + convertPath + "\\StepToObj\\igesToObj.exe\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eIgs, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eIgs, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing gim file
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">gim file path</param>
        /// <returns></returns>
        public static bool ProcessGim(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eGlzip, double outputFileSize = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";
            GlobalSettings.Logger.Info($"Starting Gim file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||-logDir||{Path.Combine(convertPath, "Log")}";
            // gim runs GimToObj.exe from the same tool folder and with the same flag layout as the
            // iges and step handlers.
            string cmd = "\"" + convertPath + "\\StepToObj\\GimToObj.exe\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eGim, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eGim, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing stp file
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">stp file path</param>
        /// <returns></returns>
        public static bool ProcessStp(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eGlzip, double outputFileSize = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";
            GlobalSettings.Logger.Info($"Starting Stp file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||-logDir||{Path.Combine(convertPath, "Log")}";
            // Also the handoff target from ProcessGlzip, where filePath already lies inside the
            // working folder; the extractor then reads from and writes into that same folder.
            string cmd = "\"" + convertPath + "\\StepToObj\\StepToObj.exe\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eStp, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eStp, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing step file
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">step file path</param>
        /// <returns></returns>
        public static bool ProcessStep(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            GlobalSettings.Logger.Info($"Starting Step file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            string cmd;
            string arguments = $"-i||{filePath}||-o||{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}||-logDir||{Path.Combine(convertPath, "Log")}";
            // Same executable and arguments as ProcessStp; step and stp differ only in the type
            // recorded on failure and passed to ProcessObj.
            cmd = "\"" + convertPath + "\\StepToObj\\StepToObj.exe\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eStep, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eStep, exportType, outputFileSize);
        }


        /// <summary>
        /// Processing Catia files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">catia file path</param>
        /// <returns></returns>
        public static bool ProcessCatiaV6(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eGlzip, double outputFileSize = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";
            // The .gl file is expected inside the working folder, put there by ProcessGlzip's
            // unpack step: for a.glzip in project 7 it is input\7\a\a.gl.
            string cgrpath = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + fileName + ".gl";

            GlobalSettings.Logger.Info($"Starting CatiaV6 file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            // Without the .gl file the method ends in false with no status entry of its own;
            // ConvertRoutineAsync's failure path records the failure.
            if (File.Exists(cgrpath))
            {
                // Only the input and a log folder are passed; this 3dxmlParse call has no -o,
                // unlike the one in Process3dxml.
                var arguments = "-i||" + cgrpath + "||--logDir||" + Path.Combine(convertPath, "Log");
                string cmd = "\"" + convertPath + "\\3dxml2Obj\\3dxmlParse.exe\" -arguments " + DES.EncryptDES(arguments);
                ExecuteShellAsync(fileName, cmd).Wait();

                if (CheckError(modelId, fileName, errorLog, ConvertType.eCatiaV6, exportType))
                {
                    return false;
                }

                // The nested <name> folder is removed only after a passing check here, whereas
                // Process3dxml removes it before checking.
                Tools.RemoveDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + fileName);

                return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eCatiaV6, exportType, outputFileSize);
            }
            return false;
        }


        /// <summary>
        /// Processing Dwg files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">dwg file path</param>
        /// <returns></returns>
        public static bool ProcessDwg(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            string path = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName;

            // After CadIOTranscoding fills the working folder, one of three paths follows by
            // marker file: EngineByGis.json tiles each subfolder separately,
            // EngineByGisSingle.json tiles the folder as a whole, and with neither the
            // pluginEncode script runs and the method returns false.
            GlobalSettings.Logger.Info($"Starting Dwg file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            string cmd;
            string arguments = "-i||" + filePath + "||-o||" + Path.Combine(convertPath, "input", projectId.ToString(), fileName);
            cmd = "\"" + convertPath + "\\cadtools\\CadIOTranscoding.exe\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eDwg, exportType))
            {
                return false;
            }

            // Both markers are tested after the extractor has run, since they are looked for in
            // its output; the batch marker is checked first and wins when both exist.
            var engineByGisJsonFile = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "EngineByGis.json";
            var engineByGisSingleJsonFile = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "EngineByGisSingle.json";

            //If a Json file exists, call this program for batch processing
            if (File.Exists(engineByGisJsonFile))
            {
                List<String> dirs = new List<string>();
                // Tools.GetAllDirs fills dirs from the working folder; each entry is then handled
                // as its own tiling job.
                Tools.GetAllDirs(path, dirs);
                for (var i = 0; i < dirs.Count; i++)
                {
                    cmd = "node --max_old_space_size=20480 \"" + convertPath + "\\cadtools\\EntityJsonToObj.js\" -i \"" + dirs[i] + "\"";
                    ExecuteShellAsync(fileName, cmd).Wait();

                    // The parent's errorLog.error and stop flag are checked after every
                    // subfolder's script, so one failure or a StopConvert on the parent name ends
                    // the whole batch.
                    if (CheckError(modelId, fileName, errorLog, ConvertType.eDwg, exportType))
                    {
                        return false;
                    }

                    var folder = Path.GetFileName(dirs[i]);
                    // A subfolder whose name already has a task entry keeps its EntityJsonToObj
                    // result but is not tiled, so an existing task of that name is never replaced
                    // here.
                    if (_taskMap.ContainsKey(folder))
                    {
                    }
                    else
                    {
                        // ProcessObj reads and writes _taskMap under the folder name, so each
                        // subfolder gets a temporary entry; its tiling processes register under
                        // that name, so StopConvert needs the folder name to kill them.
                        ConvertTask convertTask = new ConvertTask();
                        convertTask.FilePath = dirs[i];
                        convertTask.ConvertPath = convertPath;
                        convertTask.Type = ConvertType.eDwg;
                        convertTask.ExportType = exportType;
                        _taskMap[folder] = convertTask;

                        // The parent's config.json is copied in so the subfolder has a config.json
                        // of its own when it is tiled alone.
                        Tools.CopyFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\config.json", convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + folder + "\\config.json");
                        // ProcessObj builds every path as input\<projectId>\<name>, so the
                        // subfolder is lifted to that level: with parent "site" and subfolder "t1"
                        // in project 7, input\7\site\t1 is copied to input\7\t1 and the nested
                        // copy is removed.
                        Tools.CopyDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + folder, convertPath + "\\input\\" + projectId.ToString() + "\\" + folder);

                        Tools.RemoveDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + folder);

                        // On failure the temporary entry is removed before returning, so later
                        // runs with a subfolder of that name are not skipped by the ContainsKey
                        // test above.
                        if (!ProcessObj(projectId, modelId, folder, convertPath, ConvertType.eDwg, exportType, outputFileSize))
                        {
                            _taskMap.TryRemove(folder, out _);
                            return false;
                        }

                        var targetPath = dirs[i];
                        // The tiled result goes back to its earlier place, input\7\site\t1 in the
                        // example, so the parent folder holds every tiled subfolder when
                        // ConvertRoutineAsync moves it.
                        Tools.CopyDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + folder, targetPath);

                        //Processing complete, clean up cache
                        Tools.RemoveDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + folder);
                        // The lifted copy and the temporary entry are both dropped once the result
                        // is back inside the parent.
                        _taskMap.TryRemove(folder, out _);
                    }
                }

                // The parent working directory holds every tiled subfolder and is the output that
                // ConvertRoutineAsync moves.
                return true;
            }
            else if (File.Exists(engineByGisSingleJsonFile))
            {
                // The single marker is deleted before the script runs, so it is not part of the
                // folder that is tiled and moved.
                Tools.RemoveFile(engineByGisSingleJsonFile);

                cmd = "node --max_old_space_size=20480 \"" + convertPath + "\\cadtools\\EntityJsonToObj.js\" -i \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\"";
                ExecuteShellAsync(fileName, cmd).Wait();

                if (CheckError(modelId, fileName, errorLog, ConvertType.eDwg, exportType))
                {
                    return false;
                }

                return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eDwg, exportType, outputFileSize);
            }
            else
            {
                // Without either marker the pluginEncode script runs over the project's input
                // folder with the file name as input; this branch always ends in false.
                arguments = $"--input||{fileName}||--glzipInputDir||{Path.Combine(convertPath, "input", projectId.ToString())}";
                cmd = $"node \"{convertPath}\\pluginEncode\\pluginEncode.min.js\" -arguments {DES.EncryptDES(arguments)}";
                ExecuteShellAsync(fileName, cmd).Wait();

                // The return value is not used; the call still sets Progress to -1 and queues the
                // failure status when an error log exists or the task was stopped.
                CheckError(modelId, fileName, errorLog, ConvertType.eDwg, exportType);
            }
            // Only the no-marker branch reaches this; the two marker branches return on their own.
            return false;
        }


        /// <summary>
        /// Processing Dxf files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">dxf file path</param>
        /// <returns></returns>
        public static bool ProcessDxf(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            string path = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName;

            // Follows ProcessDwg step for step with the dxf type: the same CadIOTranscoding
            // extractor, the same marker files, the same per-subfolder batch with temporary task
            // entries, and false when no marker is present.
            GlobalSettings.Logger.Info($"Starting Dxf file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");
            string cmd;
            string arguments = "-i||" + filePath + "||-o||" + Path.Combine(convertPath, "input", projectId.ToString(), fileName);
            cmd = "\"" + convertPath + "\\cadtools\\CadIOTranscoding.exe\" -arguments " + DES.EncryptDES(arguments);
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eDxf, exportType))
            {
                return false;
            }

            var engineByGisJsonFile = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "EngineByGis.json";
            var engineByGisSingleJsonFile = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "EngineByGisSingle.json";

            //If a Json file exists, call this program for batch processing
            if (File.Exists(engineByGisJsonFile))
            {
                List<String> dirs = new List<string>();
                Tools.GetAllDirs(path, dirs);
                for (var i = 0; i < dirs.Count; i++)
                {
                    cmd = "node --max_old_space_size=20480 \"" + convertPath + "\\cadtools\\EntityJsonToObj.js\" -i \"" + dirs[i] + "\"";
                    ExecuteShellAsync(fileName, cmd).Wait();

                    if (CheckError(modelId, fileName, errorLog, ConvertType.eDxf, exportType))
                    {
                        return false;
                    }

                    var folder = Path.GetFileName(dirs[i]);
                    if (_taskMap.ContainsKey(folder))
                    {
                    }
                    else
                    {
                        ConvertTask convertTask = new ConvertTask();
                        convertTask.FilePath = dirs[i];
                        convertTask.ConvertPath = convertPath;
                        convertTask.Type = ConvertType.eDxf;
                        convertTask.ExportType = exportType;
                        _taskMap[folder] = convertTask;
                        Tools.CopyFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\config.json", convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + folder + "\\config.json");
                        Tools.CopyDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + folder, convertPath + "\\input\\" + projectId.ToString() + "\\" + folder);

                        Tools.RemoveDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + folder);

                        if (!ProcessObj(projectId, modelId, folder, convertPath, ConvertType.eDxf, exportType, outputFileSize))
                        {
                            _taskMap.TryRemove(folder, out _);
                            return false;
                        }

                        var targetPath = dirs[i];
                        Tools.CopyDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + folder, targetPath);
                        Tools.RemoveDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + folder);
                        _taskMap.TryRemove(folder, out _);
                    }
                }

                // The batch succeeded; ConvertRoutineAsync moves the parent folder, which holds
                // every tiled subfolder.
                return true;
            }
            // Processed at outer layer
            else if (File.Exists(engineByGisSingleJsonFile))
            {
                Tools.RemoveFile(engineByGisSingleJsonFile);

                // As in ProcessDwg, the whole working folder is tiled once when only the single
                // marker was written.
                cmd = "node --max_old_space_size=20480 \"" + convertPath + "\\cadtools\\EntityJsonToObj.js\" -i \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\"";
                ExecuteShellAsync(fileName, cmd).Wait();

                if (CheckError(modelId, fileName, errorLog, ConvertType.eDxf, exportType))
                {
                    return false;
                }

                return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eDxf, exportType, outputFileSize);
            }
            else
            {
                arguments = $"--input||{fileName}||--glzipInputDir||{Path.Combine(convertPath, "input", projectId.ToString())}";
                cmd = $"node \"{convertPath}\\pluginEncode\\pluginEncode.min.js\" --arguments {DES.EncryptDES(arguments)}";
                ExecuteShellAsync(fileName, cmd).Wait();

                CheckError(modelId, fileName, errorLog, ConvertType.eDxf, exportType);
            }

            return false;

        }


        /// <summary>
        /// Processing dae files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">dae file path</param>
        /// <returns></returns>
        public static bool ProcessDae(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eGlzip, double outputFileSize = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";
            GlobalSettings.Logger.Info($"Starting Dae file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            string cmd;
            // ConvertScene takes plain quoted flags rather than an encoded argument string, with
            // -e carrying the source extension; <name>.fbx is then looked for in the working
            // folder.
            string arguments = $"-i \"{filePath}\" -o \"{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}\" -t 0 -e .dae";
            cmd = "\"" + convertPath + "\\objto3dtile\\ConvertScene\\ConvertScene.exe\" " + arguments;
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eDae, exportType))
            {
                return false;
            }

            var fbxPath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, fileName + ".fbx");
            // The fbx has the same base name, so ProcessFbx uses the same working folder and task
            // key; failures from here on are reported with the fbx type.
            return ProcessFbx(projectId, modelId, fbxPath, convertPath, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing 3ds files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">3ds file path</param>
        /// <param name="exportType">Export type</param>
        /// <param name="outputFileSize">Output file size</param>
        /// <returns></returns>
        public static bool Process3ds(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            GlobalSettings.Logger.Info($"Starting 3ds file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            string cmd;
            // The same ConvertScene call as ProcessDae with .3ds as the extension; the rest of the
            // chain is the fbx path.
            string arguments = $"-i \"{filePath}\" -o \"{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}\" -t 0 -e .3ds";
            cmd = "\"" + convertPath + "\\objto3dtile\\ConvertScene\\ConvertScene.exe\" " + arguments;
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.e3ds, exportType))
            {
                return false;
            }

            var fbxPath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, fileName + ".fbx");
            return ProcessFbx(projectId, modelId, fbxPath, convertPath, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing max files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">max file path</param>
        /// <returns></returns>
        public static bool ProcessMax(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            GlobalSettings.Logger.Info($"Starting Max file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            string cmd;
            // The same ConvertScene call again, with .max as the extension, followed by the fbx
            // path.
            string arguments = $"-i \"{filePath}\" -o \"{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}\" -t 0 -e .max";
            cmd = "\"" + convertPath + "\\objto3dtile\\ConvertScene\\ConvertScene.exe\" " + arguments;
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eMax, exportType))
            {
                return false;
            }

            var fbxPath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, fileName + ".fbx");
            return ProcessFbx(projectId, modelId, fbxPath, convertPath, exportType, outputFileSize);
        }

        /// <summary>
        /// Special handling for skp files: skp file format conversion
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">skp file path</param>
        /// <returns></returns>
        public static bool ProcessGlzip_Skp(int projectId, int modelId, string filePath, string convertPath, OutputType exportType, double outputFileSize)
        {
            //Unzipped contents
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + "errorLog.error";

            GlobalSettings.Logger.Info($"Starting Glzip_Skp file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            string cmd;
            //Json path
            string jsonPath = convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\" + fileName + ".json";
            // MaxJsonToSql reads <name>.json from the unpacked working folder via -db and writes
            // into the same folder; for package a in project 7 that is input\7\a\a.json. Failures
            // are reported with the skp type.
            cmd = "\"" + convertPath + "\\MaxJsonToSql\\MaxJsonToSql.exe\" -db \"" + jsonPath + "\" \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\"";
            ExecuteShellAsync(fileName, cmd).Wait();

            if (CheckError(modelId, fileName, errorLog, ConvertType.eSkp, exportType))
            {
                return false;
            }

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eSkp, exportType, outputFileSize);
        }

        /// <summary>
        /// Processing Obj files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="filePath">Obj file path (containing obj file)</param>
        /// <returns></returns>
        public static bool ProcessObjModel(int projectId, int modelId, string filePath, string convertPath, OutputType exportType = OutputType.eGlzip, double outputFileSize = 0)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string errorLog = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "errorLog.error");

            // Only the base name of filePath is used; the obj must already be inside the working
            // folder as <name>.obj, and without it the method returns false without a status
            // entry.
            filePath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, fileName + ".obj");
            if (!File.Exists(filePath))
            {
                return false;
            }

            // tempObj plus the name, e.g. tempObja for a, placed beside the working folder under
            // input\<projectId>.
            string tempPath = "tempObj" + fileName;

            GlobalSettings.Logger.Info($"Starting ObjModel file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            // A temp folder left by an earlier failed run is removed first, because Directory.Move
            // fails when the target exists.
            Tools.RemoveDir(Path.Combine(convertPath, "input", projectId.ToString(), tempPath));
            // For convenience of obj copying file operations
            Directory.Move(Path.Combine(convertPath, "input", projectId.ToString(), fileName), Path.Combine(convertPath, "input", projectId.ToString(), tempPath));

            // ObjConvertGis reads from the temp folder and writes the working folder afresh, so
            // source and result never share a folder.
            string cmd = $"\"{Path.Combine(convertPath, "ObjConvertGis", "ObjConvertGis.exe")}\" -i \"{Path.Combine(convertPath, "input", projectId.ToString(), tempPath)}\" -o \"{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}\"";
            ExecuteShellAsync(fileName, cmd).Wait();

            // The error log path points into the rebuilt working folder, so only errors from
            // ObjConvertGis or later count; the indexer needs the <name> entry made by StartTrans.
            if (File.Exists(errorLog) || _taskMap[fileName].Stop)
            {
                _taskMap[fileName].Progress = -1;
                return false;
            }

            //Copy config.json file without rules
            Tools.CopyFile(Path.Combine(convertPath, "input", projectId.ToString(), tempPath, "config.json"), Path.Combine(convertPath, "input", projectId.ToString(), fileName, "config.json"));

            // SplitObj runs over the rebuilt folder with a fixed numeric argument, and its result
            // is judged by the same error-log and stop test.
            cmd = $"\"{Path.Combine(convertPath, "MaxSplitObj", "SplitObj.exe")}\" \"{Path.Combine(convertPath, "input", projectId.ToString(), fileName)}\" 1000000000";
            ExecuteShellAsync(fileName, cmd).Wait();

            if (File.Exists(errorLog) || _taskMap[fileName].Stop)
            {
                _taskMap[fileName].Progress = -1;
                return false;
            }

            // The temp folder is removed only after both steps pass; on failure it stays until the
            // removal at the start of the next run for that name.
            Tools.RemoveDir(Path.Combine(convertPath, "input", projectId.ToString(), tempPath));

            return ProcessObj(projectId, modelId, fileName, convertPath, ConvertType.eObj, exportType, outputFileSize);
        }


        /// <summary>
        /// Processing Obj files
        /// </summary>
        /// <param name="convertPath">conversion tool path</param>
        /// <param name="fileName">Name of the directory containing the obj files</param>
        /// <returns></returns>
        public static bool ProcessObj(int projectId, int modelId, String fileName, string convertPath, ConvertType convertType, OutputType exportType, double outputFileSize)
        {

            string errorLog = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "errorLog.error");
            string path = Path.Combine(convertPath, "input", projectId.ToString(), fileName);

            // The shared tiling chain for the working folder fileName, which is also the task key:
            // UpdateObj, ConstructObjLevel, obj23dtiles --tileset and obj23dtiles combineconverter
            // run in that order on the same folder, each followed by the short error check, with
            // progress 60, 70, 80 and 90 queued between them.
            GlobalSettings.Logger.Info($"Starting Obj file processing: ProjectID={projectId}, ModelID={modelId}, File={fileName}");

            try
            {
                // Delete model material type file, recalculate and create after LOD creation
                string materialTypeJsonPath = Path.Combine(convertPath, "input", projectId.ToString(), fileName, "materialType.json");
                if (File.Exists(materialTypeJsonPath))
                {
                    Tools.RemoveFile(materialTypeJsonPath);
                }

                string cmd = "";

                cmd = "\"" + convertPath + "\\objto3dtile\\GisUpdateObj\\UpdateObj.exe\" -i \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\"";
                ExecuteShellAsync(fileName, cmd).Wait();

                // Only Progress -1 is set on failure here; the false result travels back through
                // the format handler to ConvertRoutineAsync, which queues the failure status.
                if (CheckError(fileName, errorLog))
                {
                    return false;
                }

                //Update conversion progress
                DbQueue.Enqueue("updateprogress", modelId, 60, convertType, exportType);

                //Data layering
                cmd = "node --max_old_space_size=20480 \"" + convertPath + "\\objto3dtile\\ConstructObjLevel\\ConstructObjLevel.js\" -i \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\"";
                // --max_old_space_size=20480 raises node's old-generation heap limit to 20480 MB
                // for each node step in this chain.
                ExecuteShellAsync(fileName, cmd).Wait();

                if (CheckError(fileName, errorLog))
                {
                    return false;
                }

                //Update conversion progress
                DbQueue.Enqueue("updateprogress", modelId, 70, convertType, exportType);

                //Process LOD layers
                cmd = "node --max_old_space_size=20480 \"" + convertPath + "\\objto3dtile\\obj23dtiles.js\" --tileset -i \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\" --softwareVersion TellavexConverter";
                ExecuteShellAsync(fileName, cmd).Wait();

                if (CheckError(fileName, errorLog))
                {
                    return false;
                }

                //Update conversion progress
                DbQueue.Enqueue("updateprogress", modelId, 80, convertType, exportType);

                //Process temporarily
                cmd = "node --max_old_space_size=20480 \"" + convertPath + "\\objto3dtile\\obj23dtiles.js\" combineconverter -i \"" + convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\" --softwareVersion TellavexConverter";
                // combineconverter is the last tool run; after it only file removal remains before
                // success is returned.
                ExecuteShellAsync(fileName, cmd).Wait();

                if (CheckError(fileName, errorLog))
                {
                    return false;
                }

                //Update conversion progress
                DbQueue.Enqueue("updateprogress", modelId, 90, convertType, exportType);

                //Note: remove unnecessary files
                HashSet<string> extlist = new HashSet<string>{
                    ".obj",
                    ".mtl",
                    ".lineObj"
                };
                // After tiling, files with these extensions are removed from the working folder,
                // along with the drawing and textures folders, so they are not moved to the output
                // location.
                Tools.RemoveFiles(path, extlist);

                //Delete obj generation intermediate file
                Tools.RemoveDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\drawing");

                //Delete obj generation intermediate file
                Tools.RemoveDir(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\textures");

                // For eOcean exports metadata files are removed as well, the same names ProcessOpt
                // removes minus its last five.
                if (exportType == OutputType.eOcean)
                {
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\centerPosition.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\config.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\materialType.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\convertInfo.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\gidInfo.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\glzipfile.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\glzipfile_skp.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\glzipfile_nx.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\glzipfile_creo.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\glzipfile_sw.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\glzipfile_inventer.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\glzipfile_autocad.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\sourceFileHashCode.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\viewIds.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\parameter.json");//Delete internal product description parameter file
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\GridJson.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\instanceMatrix.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\lightFixtures.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\idsBox.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\octree.json");
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\plugindataout.json");//ifc-generated file
                    Tools.RemoveFile(convertPath + "\\input\\" + projectId.ToString() + "\\" + fileName + "\\thumbnail.bmp");//Delete thumbnail
                }
                return true;
            }
            catch
            {
                // Any exception, including KeyNotFoundException from CheckError when no task entry
                // exists, becomes false without being logged.
                return false;
            }
        }

        /// <summary>
        /// Runs the probe matching the format against a source file or folder and reads the
        /// testEnvironment.json it leaves, returning true only when "result" reads "1". Keys are
        /// matched case-insensitively, and the result file is deleted after parsing so a later
        /// check cannot read an old result. Types other than rvt, rfa, dgn, cel, dwg and dxf return
        /// false at once; info is written only on a non-1 result.
        /// </summary>
        public static bool CheckSoftWare(string filePath, string convertPath, ConvertType type, ref string info)
        {
            switch (type)
            {
                case ConvertType.eRvt:
                case ConvertType.eRfa:
                    {
                        //Execute command line
                        string cmd = "\"" + convertPath + "\\Revit2ObjNew\\testEnvironmentRevit.exe\" -i \"" + filePath + "\"";
                        // The probe's exit result is ignored; the verdict comes only from the
                        // result file written beside the source file.
                        ExecuteShellAsync(cmd).Wait();
                        //Read execution result file to get output info
                        string path = Path.Combine(Path.GetDirectoryName(filePath), "testEnvironment.json");
                        if (!File.Exists(path))
                        {
                            return false;
                        }

                        string content = File.ReadAllText(path);
                        bool result = false;

                        JObject jObject = JsonConvert.DeserializeObject<JObject>(content);
                        // JValue.ToString gives "1" both for the number 1 and for the string "1",
                        // so either form in the file counts as success.
                        if (jObject.TryGetValue("result", StringComparison.OrdinalIgnoreCase, out JToken? value))
                        {
                            result = (value.ToString() == "1");
                            // On a non-1 result info takes the fileVersion value when present; an
                            // absent result key leaves result false and info unchanged.
                            if (!result == true && jObject.TryGetValue("fileVersion", StringComparison.OrdinalIgnoreCase, out JToken? infoValue))
                            {
                                info = infoValue.ToString();
                            }
                        }
                        File.Delete(path);
                        return result;
                    }
                case ConvertType.eDgn:
                case ConvertType.eCel:
                    {
                        // Here filePath is used as a folder: it is passed with -o and the result
                        // file is read from inside it, not from beside it.
                        string cmd = "\"" + convertPath + "\\BentleyExporter\\testEnvironmentBentley.exe\" -o \"" + filePath + "\"";
                        ExecuteShellAsync(cmd).Wait();
                        string path = Path.Combine(filePath, "testEnvironment.json");
                        if (!File.Exists(path))
                        {
                            return false;
                        }

                        string content = File.ReadAllText(path);
                        bool result = false;

                        JObject jObject = JsonConvert.DeserializeObject<JObject>(content);
                        if (jObject.TryGetValue("result", StringComparison.OrdinalIgnoreCase, out JToken? value))
                        {
                            result = (value.ToString() == "1");
                            // For this probe a failed result fills info from softwareVersion
                            // rather than fileVersion.
                            if (!result == true && jObject.TryGetValue("softwareVersion", StringComparison.OrdinalIgnoreCase, out JToken? infoValue))
                            {
                                info = infoValue.ToString();
                            }
                        }
                        File.Delete(path);
                        return result;
                    }
                case ConvertType.eDwg:
                case ConvertType.eDxf:
                    {
                        string cmd = "\"" + convertPath + "\\cadtools\\testEnvironmentAutoCad.exe\" -i \"" + filePath + "\"";
                        ExecuteShellAsync(cmd).Wait();

                        // As for rvt, the result file is read from the source file's folder.
                        string path = Path.Combine(Path.GetDirectoryName(filePath), "testEnvironment.json");
                        if (!File.Exists(path))
                        {
                            return false;
                        }

                        string content = File.ReadAllText(path);
                        JObject jObject = JsonConvert.DeserializeObject<JObject>(content);
                        // This case sets info only when the result is not 1.
                        if (jObject.TryGetValue("result", StringComparison.OrdinalIgnoreCase, out JToken? value))
                        {
                            // For this probe a failed result fills info from the "info" key.
                            if (value.ToString() != "1")
                            {
                                if (jObject.TryGetValue("info", StringComparison.OrdinalIgnoreCase, out JToken? infoValue))
                                {
                                    info = infoValue.ToString();
                                }
                            }
                        }
                        File.Delete(path);
                        // value is null when the key is absent, so value?.ToString() is null and
                        // the comparison yields false.
                        return value?.ToString() == "1";
                    }
            }
            // Reached for every type without a probe, before any command runs; info keeps the
            // value passed in.
            return false;
        }

        #endregion
    }


}
