/*
 * Writes timestamped, level-filtered text entries to a per-day file in a Logs folder beside the
 * application, through one lazily created shared instance. The first read of Instance runs
 * Initialize, which creates the folder if needed and fixes the file path from that moment's date.
 * Every public helper builds a message and passes it to Log. Log drops entries below the minimum
 * level, formats them with FormatLogEntry and appends them under the same lock object used to
 * create the instance. Write failures are swallowed, and CleanupOldLogs deletes matching files
 * older than a given number of days.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;

namespace ModularEngineer.Services
{
    public class LoggerService
    {
        /// <summary>
        /// Stays null until the first read of Instance creates it.
        /// </summary>
        private static LoggerService _instance;
        /// <summary>
        /// Guards both singleton creation and every file append, so writes from different threads
        /// are serialized against each other.
        /// </summary>
        private static readonly object _lock = new object();
        private string _logDirectory;
        private string _logFilePath;
        /// <summary>
        /// Log drops any entry whose level compares below this value; Initialize sets it to Info.
        /// </summary>
        private LogLevel _minLogLevel;

        public static LoggerService Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner one stops two threads that both saw null from each building an
                // instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LoggerService();
                        }
                    }
                }
                return _instance;
            }
        }

        private LoggerService()
        {
            Initialize();
        }

        private void Initialize()
        {
            // The folder is resolved against the application's base directory, not the current
            // working directory.
            _logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }

            // 每日日志文件
            string currentDate = DateTime.Now.ToString("yyyy-MM-dd");
            // The date is read only here, so the path stays fixed for the life of the instance.
            _logFilePath = Path.Combine(_logDirectory, $"ModularEngineer_{currentDate}.log");
            _minLogLevel = LogLevel.Info;
        }

        /// <summary>
        /// Changes the filter that every later Log call on the shared instance uses.
        /// </summary>
        public void SetMinLogLevel(LogLevel level)
        {
            _minLogLevel = level;
        }

        /// <summary>
        /// 通用的日志方法，与GlobalSettings.Logger调用方式保持一致
        /// </summary>
        public void Log(LogLevel level, string message, Exception exception = null)
        {
            // The comparison uses the enum's underlying values, so the declared order of LogLevel
            // members decides what is filtered.
            if (level < _minLogLevel)
            {
                return;
            }

            // Any exception from formatting or writing is caught and discarded, so logging never
            // throws to the caller and a lost entry leaves no trace.
            try
            {
                string logEntry = FormatLogEntry(level, message, exception);
                
                // 使用文件锁确保线程安全，但避免不必要的异步操作
                lock (_lock)
                {
                    // AppendAllText opens, appends and closes the file on each call, creating the
                    // file if it is absent.
                    File.AppendAllText(_logFilePath, logEntry);
                }
            }
            catch (Exception)
            {
                // 日志记录失败不应该影响主程序运行
            }
        }

        private string FormatLogEntry(LogLevel level, string message, Exception exception = null)
        {
            var entry = new System.Text.StringBuilder();
            // Header layout is the timestamp to milliseconds, the managed thread id and the
            // upper-cased level, then the message, e.g. "[...] [TID:7] [ERROR] Save failed".
            entry.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ");
            entry.Append($"[TID:{Thread.CurrentThread.ManagedThreadId}] ");
            entry.Append($"[{level.ToString().ToUpper()}] ");
            entry.AppendLine(message);

            if (exception != null)
            {
                entry.AppendLine($"Exception Type: {exception.GetType().Name}");
                entry.AppendLine($"Exception Message: {exception.Message}");
                entry.AppendLine($"Stack Trace: {exception.StackTrace}");

                // Only one level of inner exception is written, with its type and message but no
                // stack trace.
                if (exception.InnerException != null)
                {
                    entry.AppendLine("Inner Exception:");
                    entry.AppendLine($"  Type: {exception.InnerException.GetType().Name}");
                    entry.AppendLine($"  Message: {exception.InnerException.Message}");
                }
            }

            // An 80-dash line closes every entry, with or without exception details.
            entry.AppendLine(new string('-', 80)); // 分隔符

            return entry.ToString();
        }



        // 便捷方法
        public void Debug(string message, Exception exception = null) => Log(LogLevel.Debug, message, exception);
        /// <summary>
        /// Each level helper forwards to Log unchanged, so the same minimum-level filter applies to
        /// all of them.
        /// </summary>
        public void Info(string message, Exception exception = null) => Log(LogLevel.Info, message, exception);
        public void Warning(string message, Exception exception = null) => Log(LogLevel.Warning, message, exception);
        public void Error(string message, Exception exception = null) => Log(LogLevel.Error, message, exception);
        public void Critical(string message, Exception exception = null) => Log(LogLevel.Critical, message, exception);

        /// <summary>
        /// 记录异常（与GlobalSettings.Logger.Exception方法保持一致）
        /// </summary>
        public void Exception(string message, Exception exception)
        {
            // An empty message gives "Exception occurred: <text>", otherwise "<message> - <text>",
            // where text is the exception's message; the entry is always logged at Error.
            string logMessage = string.IsNullOrEmpty(message) 
                ? $"Exception occurred: {exception.Message}" 
                : $"{message} - {exception.Message}";
            Log(LogLevel.Error, logMessage, exception);
        }

        /// <summary>
        /// 记录异常（与GlobalSettings.Logger.Exception方法保持一致）
        /// </summary>
        public void Exception(Exception exception, string message = "")
        {
            // Same formatting as the overload above, with the arguments reversed and the message
            // optional.
            string logMessage = string.IsNullOrEmpty(message) 
                ? $"Exception occurred: {exception.Message}" 
                : $"{message} - {exception.Message}";
            Log(LogLevel.Error, logMessage, exception);
        }

        /// <summary>
        /// 记录异常（与GlobalSettings.Logger.Exception方法保持一致）
        /// </summary>
        public void Exception(Exception exception, string message, string taskId)
        {
            string logMessage = string.IsNullOrEmpty(message) 
                ? $"Exception occurred: {exception.Message}" 
                : $"{message} - {exception.Message}";
            
            // A non-empty task id is prefixed in brackets, e.g. id "T1", message "Load" and
            // exception text "Timeout" give "[T1] Load - Timeout".
            if (!string.IsNullOrEmpty(taskId))
            {
                logMessage = $"[{taskId}] {logMessage}";
            }
            
            Log(LogLevel.Error, logMessage, exception);
        }

        // 任务相关日志方法
        public void TaskStart(string taskName, params object[] parameters)
        {
            string message = $"Task started: {taskName}";
            // The parameters are joined with ", "; a call with none adds nothing to the message.
            if (parameters != null && parameters.Length > 0)
            {
                message += $" Parameters: {string.Join(", ", parameters)}";
            }
            Info(message);
        }

        public void TaskComplete(string taskName, TimeSpan? duration = null)
        {
            string message = $"Task completed: {taskName}";
            if (duration.HasValue)
            {
                // The duration is shown in seconds with two decimals, e.g. 1 minute 30.5 seconds
                // becomes "90.50 seconds".
                message += $" Duration: {duration.Value.TotalSeconds:F2} seconds";
            }
            Info(message);
        }

        public void TaskFailed(string taskName, Exception exception)
        {
            Error($"Task failed: {taskName}", exception);
        }

        /// <summary>
        /// 记录任务日志
        /// </summary>
        public void Task(string taskType, string message, string taskId = "")
        {
            string logMessage = $"[{taskType}] {message}";
            // With a task id, the id follows the type, e.g. type "Export", id "42" and message
            // "done" give "[Export] [42] done".
            if (!string.IsNullOrEmpty(taskId))
            {
                logMessage = $"[{taskType}] [{taskId}] {message}";
            }
            Info(logMessage);
        }
       
        /// <summary>
        /// 清理旧日志文件
        /// </summary>
        public void CleanupOldLogs(int daysToKeep = 30)
        {
            try
            {
                if (!Directory.Exists(_logDirectory))
                {
                    return;
                }

                // Files created before now minus daysToKeep are removed; with the default of 30,
                // that means anything created more than 30 days ago.
                var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
                // The pattern matches only files named in the form Initialize uses.
                var oldLogFiles = Directory.GetFiles(_logDirectory, "ModularEngineer_*.log")
                    .Select(f => new FileInfo(f))
                    .Where(f => f.CreationTime < cutoffDate)
                    .ToList();

                foreach (var file in oldLogFiles)
                {
                    file.Delete();
                }
            }
            catch (Exception ex)
            {
                // A failure, even one partway through the deletes, is logged through this same
                // logger rather than rethrown, and files already deleted stay deleted.
                Error("Failed to clean up old log files: " + ex.Message, ex);
            }
        }


    }
}
