/*
 * Detects, records and stops local Node.js services on Windows. Detection combines listening TCP
 * ports 3000–3010, the owning PID parsed from netstat -ano output, and each node process's command
 * line read through WMI, matched against "live-server", "nodeApi" and "server.js". Service ports
 * are saved in service_info.json under a base path, and saving also rewrites baseUrl in the web
 * page's config.json. Every public method catches its own exceptions and reports failure as false,
 * -1, an empty string or a default ServiceInfo.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;

namespace ModularEngineer.Common;

public class WebServiceManager
{
    /// <summary>
    /// Joined with the basePath given to SaveServiceInfo and LoadServiceInfo.
    /// </summary>
    private const string ServiceInfoFile = "service_info.json";
    private static readonly object _lock = new object();

    /// <summary>
    /// Written as-is by Newtonsoft.Json; on save, ApiPort also sets the baseUrl in config.json.
    /// </summary>
    public class ServiceInfo
    {
        public int WebPort { get; set; }
        public int ApiPort { get; set; }
        public DateTime LastStartTime { get; set; }
        public bool WebRunning { get; set; }
        public bool ApiRunning { get; set; }
    }

    /// <summary>
    /// First checks ports 3000–3010 for a listening node process, then falls back to scanning every
    /// node process on any port; returns true at the first match.
    /// </summary>
    public static bool IsLiveServerRunning()
    {
        try
        {
            for (int port = 3000; port <= 3010; port++)
            {
                if (IsPortInUse(port))
                {
                    // netstat runs only for ports that IsPortInUse has already found listening.
                    int pid = GetProcessIdByPort(port);
                    if (pid > 0)
                    {
                        try
                        {
                            Process process = Process.GetProcessById(pid);
                            if (process.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase))
                            {
                                string? cmdLine = GetCommandLine(process);
                                // GetCommandLine returns "" when the command line cannot be read,
                                // and in that case any node process on the port is accepted.
                                if (!string.IsNullOrEmpty(cmdLine))
                                {
                                    // 严格匹配：必须包含 live-server 或 live-server.js
                                    if (cmdLine.Contains("live-server") || cmdLine.Contains("live-server.js"))
                             
                                        return true;
                                }
                                else
                                {
                                    // 如果拿不到命令行，降级为只要是 node 进程且端口匹配就认为是
                                    return true;
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }

            // 全局 node 进程检查
            Process[] nodeProcesses = Process.GetProcessesByName("node");
            if (nodeProcesses.Length == 0) return false;

            foreach (Process p in nodeProcesses)
            {
                try
                {
                    string? cmdLine = GetCommandLine(p);
                    if (!string.IsNullOrEmpty(cmdLine))
                    {
                        if (cmdLine.Contains("live-server") || cmdLine.Contains("live-server.js"))
                            return true;
                    }
                }
                catch (Exception) { continue; }
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs in the reverse order from IsLiveServerRunning: first a global match on "nodeApi", then
    /// a port scan that accepts a node process on 3000–3010 whose command line contains
    /// "server.js".
    /// </summary>
    public static bool IsNodeApiRunning()
    {
        try
        {
            Process[] nodeProcesses = Process.GetProcessesByName("node");
            if (nodeProcesses.Length == 0) return false;

            // 第一轮：全局检查 nodeApi
            foreach (Process p in nodeProcesses)
            {
                try
                {
                    string? cmdLine = GetCommandLine(p);
                    if (!string.IsNullOrEmpty(cmdLine) && cmdLine.Contains("nodeApi")) return true;
                }
                catch (Exception) { continue; }
            }

            // 第二轮：端口兜底
            for (int port = 3000; port <= 3010; port++)
            {
                if (IsPortInUse(port))
                {
                    int pid = GetProcessIdByPort(port);
                    if (pid > 0)
                    {
                        try
                        {
                            Process process = Process.GetProcessById(pid);
                            if (process.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase))
                            {
                                string? cmdLine = GetCommandLine(process);
                                // Unlike the live-server check, an unreadable command line does
                                // not count as a match here.
                                if (!string.IsNullOrEmpty(cmdLine) && cmdLine.Contains("server.js"))
                                { 
                                    return true;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ★ 辅助方法：获取进程的完整命令行
    public static string GetCommandLine(Process process)
    {
        // Tries the Win32_Process CommandLine through WMI first, falls back to Process.StartInfo
        // only if WMI throws, and ends in "" on any other miss.
        try
        {
            try
            {
                // 方式1：WMI查询 (核心方式)
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(
                    $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
                {
                    // The query filters on one process id, so at most one row is expected; a null
                    // or empty CommandLine leads to "".
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        string? cmdLine = obj["CommandLine"]?.ToString();
                        if (!string.IsNullOrEmpty(cmdLine))
                            return cmdLine;
                    }
                }
            }
            catch (Exception)
            {
                // 方式2：尝试从 ProcessStartInfo 获取（可能为空，但在无权限情况下作为备选尝试）
                try
                {
                    // Returns FileName and Arguments joined by one space, and only when Arguments
                    // is non-empty.
                    ProcessStartInfo? startInfo = process.StartInfo;
                    if (startInfo != null && !string.IsNullOrEmpty(startInfo.Arguments))
                    {
                        return startInfo.FileName + " " + startInfo.Arguments;
                    }
                }
                catch { }
            }

            return "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Only TCP listeners count, so a port held just by an outgoing or UDP socket reads as free;
    /// any error also reads as free.
    /// </summary>
    public static bool IsPortInUse(int port)
    {
        try
        {
            System.Net.NetworkInformation.IPGlobalProperties ipGlobalProperties =
                System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            System.Net.IPEndPoint[] activeListeners = ipGlobalProperties.GetActiveTcpListeners();

            foreach (System.Net.IPEndPoint endpoint in activeListeners)
            {
                if (endpoint.Port == port)
                    return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Overwrites the file with indented UTF-8 JSON, then updates config.json. Returns true once
    /// the info file is written, even if the config update fails, because UpdateConfigBaseUrl
    /// catches its own errors.
    /// </summary>
    public static bool SaveServiceInfo(ServiceInfo info, string basePath)
    {
        try
        {
            string infoFile = Path.Combine(basePath, ServiceInfoFile);
            string json = JsonConvert.SerializeObject(info, Formatting.Indented);
            File.WriteAllText(infoFile, json, System.Text.Encoding.UTF8);
            UpdateConfigBaseUrl(basePath, info.ApiPort);
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// 更新 config.json 中的 baseUrl 字段，指向实际 API 服务端口
    /// </summary>
    public static void UpdateConfigBaseUrl(string basePath, int apiPort)
    {
        try
        {
            // The path is fixed under basePath; when the file is absent nothing is created and
            // only a warning is printed.
            string configPath = Path.Combine(basePath, "Lightweight", "WebPage", "static", "config.json");
            if (!File.Exists(configPath))
            {
                Console.WriteLine($"⚠ config.json 不存在: {configPath}");
                return;
            }

            var json = File.ReadAllText(configPath, System.Text.Encoding.UTF8);
            // Parsed as a dynamic object so that all other fields survive the rewrite; e.g.
            // apiPort 3001 sets baseUrl to localhost on port 3001.
            dynamic? config = JsonConvert.DeserializeObject(json);
            config.baseUrl = $"http://localhost:{apiPort}";

            string updatedJson = JsonConvert.SerializeObject(config, Formatting.Indented);
            File.WriteAllText(configPath, updatedJson, System.Text.Encoding.UTF8);
            Console.WriteLine($"✓ config.json 已更新，baseUrl = http://localhost:{apiPort}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"⚠ 更新 config.json 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns a default ServiceInfo (ports 0, flags false) when the file is missing, unreadable or
    /// invalid, or deserializes to null.
    /// </summary>
    public static ServiceInfo LoadServiceInfo(string basePath)
    {
        try
        {
            string infoFile = Path.Combine(basePath, ServiceInfoFile);
            if (File.Exists(infoFile))
            {
                string json = File.ReadAllText(infoFile, System.Text.Encoding.UTF8);
                return JsonConvert.DeserializeObject<ServiceInfo>(json) ?? new ServiceInfo();
            }
        }
        catch (Exception ex)
        {
        }
        return new ServiceInfo();
    }

    public static int GetProcessIdByPort(int port)
    {
        try
        {
            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "netstat",
                    Arguments = "-ano",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                }
            };

            // Output is read to the end before WaitForExit so that a full redirected pipe cannot
            // stall netstat.
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Splitting on '\n' leaves a trailing '\r' on each line, which Trim removes before the
            // split on spaces.
            string[] lines = output.Split('\n');
            foreach (string line in lines)
            {
                if (line.Contains($":{port} ") && line.Contains("LISTENING"))
                {
                    string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 5 && int.TryParse(parts[parts.Length - 1], out int pid))
                    {
                        return pid;
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        // -1 means no listening row was found, or netstat could not be run or parsed.
        return -1;
    }

    /// <summary>
    /// Kills only a node process; when another program owns the port, that program is left running
    /// and the result is false.
    /// </summary>
    public static bool StopServiceByPort(int port)
    {
        try
        {
            int pid = GetProcessIdByPort(port);
            if (pid > 0)
            {
                Process process = Process.GetProcessById(pid);
                if (!process.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase))
                    return false;

                process.Kill();
                // Waits up to three seconds, but returns true whether or not the process has
                // exited by then.
                process.WaitForExit(3000);
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Kills every node process whose command line names live-server, server.js or nodeApi,
    /// whatever port it uses; a process whose command line cannot be read is left alone.
    /// </summary>
    public static void StopAllServices()
    {
        try
        {
            Process[] nodeProcesses = Process.GetProcessesByName("node");
            foreach (Process p in nodeProcesses)
            {
                try
                {
                    string? cmdLine = GetCommandLine(p);
                    if (!string.IsNullOrEmpty(cmdLine))
                    {
                        // 扩展关键字，覆盖我们自己启动的所有服务
                        bool isOurService = cmdLine.Contains("live-server") ||
                                            cmdLine.Contains("live-server.js") ||
                                            cmdLine.Contains("server.js") ||
                                            cmdLine.Contains("nodeApi");
                        // Each kill waits up to three seconds, and a failure on one process is
                        // ignored so the loop goes on.
                        if (isOurService)
                        {
                            p.Kill();
                            p.WaitForExit(3000);
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
