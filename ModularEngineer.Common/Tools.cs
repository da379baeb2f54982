using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using ModularEngineer.Common.Auth;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ModularEngineer.Common
{
    /// <summary>
    /// All members are static, and the only field is the read-only UnitMap, so calls share no
    /// mutable state inside the class. Shared state lives outside it: Application.Current
    /// resources, the thread cultures, the registry and the processes started here.
    /// </summary>
    public class Tools
    {
        /// <summary>
        /// 切换主题
        /// </summary>
        /// <param name="theme"></param>
        public static void SwitchTheme(string theme = "light")
        {
            // The light dictionary is preset, so any name other than "light" or "dark" (compared
            // after lowercasing) still loads the light theme. A null argument throws
            // NullReferenceException at ToLower.
            string dictionarySource = "Resources/Themes/LightTheme.xaml";

            switch (theme.ToLower())
            {
                case "light":
                    dictionarySource = "Resources/Themes/LightTheme.xaml";
                    break;
                case "dark":
                    dictionarySource = "Resources/Themes/DarkTheme.xaml";
                    break;
            }

            // Each call appends another merged dictionary and keeps the earlier ones. WPF looks up
            // merged dictionaries from the last added backward, so the newest theme supplies every
            // key it defines.
            var themeDictionary = new ResourceDictionary() { Source = new Uri(dictionarySource, UriKind.Relative) };
            Application.Current.Resources.MergedDictionaries.Add(themeDictionary);

            // The service is found by resource key, so if no resource named LocalizationService
            // exists, or it is another type, the lookup gives null and the refresh is skipped. The
            // refresh runs after the new dictionary is merged, so it sees the new values.
            var localizationService = Application.Current.TryFindResource("LocalizationService") as LocalizationService;
            localizationService?.Refresh();
        }
        /// <summary>
        /// 切换语言
        /// </summary>
        /// <param name="language"></param>
        public static void SwitchLanguage(string language = "zh")
        {
            // zh-CN is preset for both the dictionary and the culture, so an unmatched code falls
            // back to Simplified Chinese. For example, "en-US" is not one of the short codes
            // matched below, so it loads zh-CN rather than English.
            string dictionarySource = "/Resources/Language/zh-CN.xaml";
            string cultureName = "zh-CN";
            switch(language.ToLower())
            {
                case "zh":
                    dictionarySource = "/Resources/Language/zh-CN.xaml";
                    cultureName = "zh-CN";
                    break;
                case "en":
                    dictionarySource = "/Resources/Language/en-US.xaml";
                    cultureName = "en-US";
                    break;
                case "fr":
                    dictionarySource = "/Resources/Language/fr-FR.xaml";
                    cultureName = "fr-FR";
                    break;
                // The keys are short codes, not culture names: "tw" selects zh-TW, and "zh"
                // selects zh-CN.
                case "tw":
                    dictionarySource = "/Resources/Language/zh-TW.xaml";
                    cultureName = "zh-TW";
                    break;
                case "ja":
                    dictionarySource = "/Resources/Language/ja-JP.xaml";
                    cultureName = "ja-JP";
                    break;
                case "de":
                    dictionarySource = "/Resources/Language/de-DE.xaml";
                    cultureName = "de-DE";
                    break;
            }
            
            // The culture is set on the current thread and as the default for threads created
            // later. This changes separators in FormatAmount and parsing in ConvertTo from then
            // on: after SwitchLanguage("de"), 1234.5m formats as "1.234,50". GetCultureInfo always
            // gets one of the fixed names above, so it cannot fail on user input.
            var culture = System.Globalization.CultureInfo.GetCultureInfo(cultureName);
            System.Globalization.CultureInfo.CurrentCulture = culture;
            System.Globalization.CultureInfo.CurrentUICulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;

            var languageDictionary = new ResourceDictionary() { Source = new Uri(dictionarySource, UriKind.Relative) };
            Application.Current.Resources.MergedDictionaries.Add(languageDictionary);

            var localizationService = Application.Current.TryFindResource("LocalizationService") as LocalizationService;
            if (localizationService != null)
            {
                // The stored value is the lowercased argument as passed, not the mapped culture.
                // "EN" is stored as "en", and an unmatched "xx" is stored as "xx" even though the
                // zh-CN dictionary was loaded.
                localizationService.CurrentLanguage = language.ToLower();
            }

            // The service is looked up again before Refresh, so Refresh runs after both the new
            // dictionary and CurrentLanguage are in place.
            var localizationService2 = Application.Current.TryFindResource("LocalizationService") as LocalizationService;
            localizationService2?.Refresh();
        }
        /// <summary>
        /// 格式化金额（添加千分位）
        /// </summary>
        public static string FormatAmount(decimal amount, int decimals = 2)
        {
            // The pattern always groups thousands and pads to exactly `decimals` places. For
            // decimals = 2 the format is "#,##0.00", and 1234567.891m becomes "1,234,567.89" under
            // en-US. A negative decimals value makes the string constructor throw
            // ArgumentOutOfRangeException.
            string format = "#,##0." + new string('0', decimals);
            return amount.ToString(format);
        }
        public static string FormatAmount(double amount, int decimals = 2)
        {
            // Casting a double to decimal throws OverflowException for NaN, infinities and
            // magnitudes beyond decimal's range (about 7.9e28), so those inputs never reach the
            // formatting step.
            return FormatAmount((decimal)amount, decimals);
        }
        public static string FormatAmount(long amount)
        {
            // A long has no fraction, so only the thousands grouping of the current culture is
            // applied.
            return amount.ToString("#,##0");
        }


        #region 单位映射表（统一 Key 大写）

        /// <summary>
        /// Lookups ignore case ("kb", "Kb" and "KB" all hit), and every step is a factor of 1024.
        /// The largest entry, EB = 2^60, still fits in a long; one more step would overflow.
        /// </summary>
        private static readonly Dictionary<string, long> UnitMap =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
            {
                ["B"] = 1,
                ["KB"] = 1024L,
                ["MB"] = 1024L * 1024,
                ["GB"] = 1024L * 1024 * 1024,
                ["TB"] = 1024L * 1024 * 1024 * 1024,
                ["PB"] = 1024L * 1024 * 1024 * 1024 * 1024,
                ["EB"] = 1024L * 1024 * 1024 * 1024 * 1024 * 1024,
            };
        #endregion

        /// <summary>
        /// 单例转换方法：把 value 从 fromUnit 转为 toUnit
        /// </summary>
        public static double FileSizeConvert(
            double value,
            string fromUnit,
            string toUnit,
            int decimals = 4)

        {
            // Validation runs in the order value, source unit, target unit, so a negative value
            // with an unknown unit reports the value first. NaN is not less than zero, so it
            // passes and comes back as NaN.
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
            if (!UnitMap.TryGetValue(fromUnit, out var src))
                throw new ArgumentException($"不支持的源单位: {fromUnit}", nameof(fromUnit));
            if (!UnitMap.TryGetValue(toUnit, out var dst))
                throw new ArgumentException($"不支持的目标单位: {toUnit}", nameof(toUnit));

            // The value is first scaled to bytes, then divided by the target size. For example,
            // 1536 KB → MB gives 1536 * 1024 / 1048576 = 1.5. Math.Round accepts decimals only
            // from 0 to 15 and throws ArgumentOutOfRangeException otherwise.
            return Math.Round(value * src / dst, decimals);
        }
        /// <summary>
        /// 获取文件 SHA256 值
        /// </summary>
        public static string GetHash(string filePath, string algorithm = "SHA256")
        {
            // Blank, empty and null paths are rejected first, and a missing file then raises
            // FileNotFoundException. Both checks run before the algorithm name is checked.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("文件路径不能为空", nameof(filePath));

            if (!File.Exists(filePath))
                throw new FileNotFoundException("文件不存在", filePath);

            // The algorithm is created before the file is opened, so an unsupported name throws
            // without touching the file. Both objects are disposed when the method returns.
            using var algo = CreateHashAlgorithm(algorithm);
            using var fs = File.OpenRead(filePath);
            byte[] hash = algo.ComputeHash(fs);

             // The digest is turned into lowercase hex with no separators: 32 characters for MD5,
             // 40 for SHA1, 64 for SHA256 and 128 for SHA512.
             return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }

        // 统一在这里创建哈希算法实例
        private static HashAlgorithm CreateHashAlgorithm(string name)
        {
              // The name is uppercased before matching, so "sha256" and "Sha256" are accepted.
              // Anything outside the four names throws ArgumentException.
              return  name.ToUpper() switch
            {
                "MD5" => MD5.Create(),
                "SHA1" => SHA1.Create(),
                "SHA256" => SHA256.Create(),
                "SHA512" => SHA512.Create(),
                _ => throw new ArgumentException($"不支持的算法: {name}，可选: MD5, SHA1, SHA256, SHA512", nameof(name))
            };
        }
        /// <summary>
        /// 后缀转换文件类型
        /// </summary>
        /// <param name="fileSuffix"></param>
        /// <returns></returns>
        public static ConvertType FileSuffixToConvertType(string fileSuffix)
        {
            // The suffix must include the leading dot, and matching ignores case. A null suffix
            // throws NullReferenceException at ToLower.
            switch (fileSuffix.ToLower())
            {
                case ".glzip":
                    return ConvertType.eGlzip;
                case ".rvt":
                    return ConvertType.eRvt;
                case ".fbx":
                    return ConvertType.eFbx;
                case ".obj":
                    return ConvertType.eObj;
                case ".dae":
                    return ConvertType.eDae;
                case ".ifc":
                    return ConvertType.eIfc;
                case ".3ds":
                    return ConvertType.e3ds;
                case ".max":
                    return ConvertType.eMax;
                case ".tif":
                    return ConvertType.eTif;
                case ".shp":
                    return ConvertType.eShp;
                case ".stp":
                    return ConvertType.eStp;
                case ".step":
                    return ConvertType.eStep;
                case ".rfa":
                    return ConvertType.eRfa;
                case ".skp":
                    return ConvertType.eSkp;
                case ".dgn":
                    return ConvertType.eDgn;
                case ".cel":
                    return ConvertType.eCel;
                case ".gl":
                    return ConvertType.eCatiaV6;
                case ".dwg":
                    return ConvertType.eDwg;
                case ".dxf":
                    return ConvertType.eDxf;
                case ".nwd":
                    return ConvertType.eNwd;
                case ".nwc":
                    return ConvertType.eNwc;
                case ".stl":
                    return ConvertType.eStl;
                case ".iges":
                    return ConvertType.eIges;
                case ".igs":
                    return ConvertType.eIgs;
                case ".gim":
                    return ConvertType.eGim;
                case ".db1":
                    return ConvertType.eDb1;
                case ".3dxml":
                    return ConvertType.e3dxml;
                case ".3dm":
                    return ConvertType.e3dm;
                case ".catpart":
                    return ConvertType.eCatpart;
                case ".catproduct":
                    return ConvertType.eCatproduct;
                // These point-cloud and text-grid extensions all map to one value, eLas. They are
                // the same extensions FileSuffixToDistinguishCategories places in GIS.
                case ".las":
                case ".laz":
                case ".pts":
                case ".ptx":
                case ".txt":
                case ".xyz":
                case ".csv":
                case ".e57":
                case ".ply":
                case ".pcd":
                    return ConvertType.eLas;
                // Unknown suffixes fall back to eGlzip, including a suffix without its dot: "rvt"
                // gives eGlzip, while ".rvt" gives eRvt.
                default:
                    return ConvertType.eGlzip;
            }
        }
        /// <summary>
        /// 文件后缀 区分各种文件分类
        /// 
        /// GIS
        /// CAD
        /// BIM
        /// 
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string FileSuffixToDistinguishCategories(string filePath)
        {
            // 文件名判断
            string fileName = Path.GetFileName(filePath);
            // This is an exact, case-sensitive comparison on the file name alone, so
            // "Metadata.xml" does not match here and goes on to the extension rules. A file named
            // metadata.xml counts as GIS in any folder.
            if(fileName == "metadata.xml")
            {
                return "GIS";
            }

            // GetExtension keeps the dot. A path with no extension gives "", which falls to the
            // default BIM. A null path makes GetExtension return null, and ToLower then throws
            // NullReferenceException.
            string ext = Path.GetExtension(filePath)
                .ToLower();            // 统一小写，避免大小写问题
            switch (ext)
            {
                case ".glzip":
                case ".3dxml":
                case ".rvt":
                case ".fbx":
                case ".obj":
                case ".ifc":
                case ".rfa":
                case ".3ds":
                case ".3dm":

                case ".stp":
                case ".stl":
                case ".skp":
                case ".dgn":
                case ".cel":
                case ".gl":
                case ".dae":
                case ".max":
                case ".step":
                case ".iges":
                case ".igs":
                case ".gim":
                case ".db1":
                case ".nwd":
                case ".nwc":
                    return "BIM";
                // Only .dwg and .dxf are classed as CAD; every other listed format is BIM or GIS.
                case ".dwg":
                case ".dxf":
                    return "CAD";
                case ".las":
                case ".laz":
                case ".pts":
                case ".ptx":
                case ".txt":
                case ".xyz":
                case ".csv":           // CloudCompare 支持 CSV 点云
                case ".e57":           // CloudCompare 支持 E57 点云
                case ".ply":           // 常见点云格式
                case ".pcd":           // PCL 库使用
                // Raster .tif and vector .shp share the GIS result with the point-cloud list.
                // Unlisted extensions, .catpart and .catproduct included, reach the default and
                // are reported as BIM.
                case ".tif":           // GIS 栅格数据（地形）
                case ".shp":           // Shapefile 矢量数据
                    return "GIS";
                default:
                    return "BIM";
            }
        }
        /// <summary>
        /// 路径文件删除
        /// </summary>
        /// <param name="filePath"></param>
        public static void RemoveFile(string filePath)
        {
            // Every exception is swallowed, for example a file locked by another process, so the
            // caller cannot tell whether the file is gone. Checking File.Exists afterward is the
            // only way to know.
            try
            {
                //存在的话删除
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }
            catch
            {
                // 忽略异常
            }
        }
        /// <summary>
        /// 目录删除
        /// </summary>
        /// <param name="dirPath"></param>
        public static void RemoveDir(string dirPath)
        {
            try
            {
                // The deletion is recursive, so the whole subtree goes. A failure partway through,
                // such as an open file or access denied, is swallowed and can leave part of the
                // tree behind.
                if (System.IO.Directory.Exists(dirPath))
                {
                    System.IO.Directory.Delete(dirPath, true);
                }
            }
            catch
            {
                // 忽略异常
            }
        }
        /// <summary>
        /// 获得目录下所有的子目录
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="allSubDirs"></param>
        public static void GetAllDirs(string dir, List<string> allSubDirs)

        {
            // Only the immediate child folders are added, not deeper levels. Entries are appended
            // to the caller's list, so calling twice on the same folder adds them twice.
            allSubDirs.AddRange(Directory.GetDirectories(dir));
        }
        /// <summary>
        /// 获得目录下所有,以及所有子目录的符合要求的文件
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="ext"></param>
        /// <param name="allFiles"></param>
        public static void GetAllFiles(string dir, string ext, List<string> allFiles)
        {
            // The search pattern is "*" plus ext, searched across all levels. With a three-letter
            // extension such as ".htm", Windows pattern matching also returns ".html" files. A
            // null ext gives "*" and returns every file.
            allFiles.AddRange(Directory.GetFiles(dir, "*" + ext, SearchOption.AllDirectories));
        }

        /// <summary>
        /// 获得目录下所有,以及所有子目录的符合要求的文件
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="allFiles"></param>
        public static void GetAllFiles(string dir, List<string> allFiles)
        {
            // Every file at every depth is added, with full paths, appended after whatever the
            // list already holds.
            allFiles.AddRange(Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories));
        }
        /// <summary>
        /// 检查目录下是否有指定扩展名的文件。
        /// </summary>
        public static bool HasFiles(string dir, string ext)
        {
            // The whole tree's file list is built before its length is checked, so a large tree
            // costs a full walk even when the first folder has a match. Pattern matching follows
            // the same rules as GetAllFiles.
            return Directory.GetFiles(dir, "*" + ext, SearchOption.AllDirectories).Length > 0;
        }
        /// <summary>
        /// 删除目录下指定扩展名的文件。
        /// </summary>
        public static void RemoveFiles(string dir, HashSet<string> exts)
        {
            var files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                // The file's extension is lowercased and keeps its dot, so the set must hold
                // lowercase entries such as ".tmp" unless it was built with a case-insensitive
                // comparer. Each deletion goes through RemoveFile, so one locked file does not
                // stop the rest.
                if (exts.Contains(Path.GetExtension(file).ToLower()))
                {
                    RemoveFile(file);
                }
            }
        }
        /// <summary>
        /// 文件夹复制
        /// </summary>
        /// <param name="pSrc"></param>
        /// <param name="pDes"></param>
        public static void CopyDir(string pSrc, string pDes)
        {
            // 确保目标文件夹存在
            if (!Directory.Exists(pDes))
            {
                // CreateDirectory builds any missing parent folders too, so pDes may be several
                // levels deep.
                Directory.CreateDirectory(pDes);
            }

            // 复制文件
            foreach (string file in Directory.GetFiles(pSrc))
            {
                // Existing files in the destination are overwritten, and files already there with
                // other names are kept. A missing pSrc throws DirectoryNotFoundException after
                // pDes has been created.
                File.Copy(file, Path.Combine(pDes, Path.GetFileName(file)), true);
            }

            // 递归复制子文件夹
            foreach (string subDir in Directory.GetDirectories(pSrc))
            {
                // Each recursion first creates its own target, so empty source subfolders are also
                // recreated. Files at a level are copied before its subfolders are descended into.
                CopyDir(subDir, Path.Combine(pDes, Path.GetFileName(subDir)));
            }
        }
        /// <summary>
        /// 文件拷贝
        /// </summary>
        /// <param name="pSrc"></param>
        /// <param name="pDes"></param>
        /// <returns></returns>
        public static int CopyFile(string pSrc, string pDes)
        {
            try
            {
                // The result is 1 on success and 0 on any failure, such as a missing source, a
                // missing target folder or a locked target. The exception itself is dropped.
                File.Copy(pSrc, pDes, true);  // true表示覆盖
                return 1;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// 启动Live Server服务器
        /// </summary>
        /// <param name="htmlFolder">HTML文件夹路径</param>
        /// <param name="port">起始端口号</param>
        /// <returns>服务器启动的端口号和进程</returns>
        public static (int port, Process process) StartLiveServer(string LightweightPath,string htmlFolder, int port)
        {
            // The requested port is only a starting point; the first free port from there is used,
            // and that port is what the caller gets back.
            port = GetAvailablePort(port);
            string liveServerPath = Path.Combine(LightweightPath, @"LiveServer\node_modules\live-server\live-server.js");

            // 配置node.js进程
            var nodeProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(LightweightPath, @"nodejs\node.exe"),
                    Arguments = $"\"{liveServerPath}\" --port={port} \"{htmlFolder}\" --host=0.0.0.0 --no-browser --ignore=OutputModel",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true, // 添加错误流捕获
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = htmlFolder

                }
            };

            // 添加输出监听（可选）
            nodeProcess.OutputDataReceived += (s, e) =>
            {
                // The handlers do nothing with the lines. Reading both redirected streams
                // asynchronously keeps the pipes drained, so the child never blocks because a full
                // output buffer has not been read.
                if (!string.IsNullOrEmpty(e.Data))
                {
                }
            };
            nodeProcess.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                }
            };
            // Start must come before BeginOutputReadLine and BeginErrorReadLine, which need a
            // running process with redirected streams. UseShellExecute = false is required for
            // redirection.
            nodeProcess.Start();

            // 异步读取输出（防止进程挂起）
            nodeProcess.BeginOutputReadLine();
            nodeProcess.BeginErrorReadLine();

            // 等待服务器就绪（检测端口可连接）
            WaitForServerReady(port, TimeSpan.FromSeconds(10));

            // The tuple is the same whether or not the port accepted a connection within 10
            // seconds, because the Boolean from WaitForServerReady is not used here. The caller
            // owns the process and must stop it.
            return (port, nodeProcess);
        }
        /// <summary>
        /// 启动node.js api服务器
        /// </summary>
        /// <param name="port">起始端口号</param>
        /// <returns>服务器启动的端口号和进程</returns>
        public static (int port, Process process) StartNodeApi(string LightweightPath, int port)
        {
            // Same sequence as StartLiveServer: pick a free port, start node with redirected
            // output, drain the streams, wait up to 10 seconds for the port. The script is
            // nodeApi\server.js, and the working directory is the nodeApi folder, so relative
            // paths in the script resolve there.
            port = GetAvailablePort(port);

            // 配置node.js进程
            var nodeProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(LightweightPath, @"nodejs\node.exe"),
                    Arguments = $"\"{Path.Combine(LightweightPath, @"nodeApi\server.js")}\" --port={port}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true, // 添加错误流捕获
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.Combine(LightweightPath, @"nodeApi")
                }
            };

            // 添加输出监听（可选）
            nodeProcess.OutputDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) {}
            };
            nodeProcess.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data)) {}
            };
            nodeProcess.Start();

            // 异步读取输出（防止进程挂起）
            nodeProcess.BeginOutputReadLine();
            nodeProcess.BeginErrorReadLine();

            // 等待服务器就绪（检测端口可连接）
            WaitForServerReady(port, TimeSpan.FromSeconds(10));

            // The process is returned running, and the caller is responsible for ending it.
            return (port, nodeProcess);
        }
        /// <summary>
        /// 等待服务器启动（检测端口可连接）
        /// </summary>
        /// <param name="port">端口号</param>
        /// <param name="timeout">超时时间</param>
        /// <returns>true=已启动，false=超时</returns>
        private static bool WaitForServerReady(int port, TimeSpan timeout)
        {
            // Elapsed time is measured with the local wall clock. Each try is a blocking connect,
            // so the total can run past the timeout by one connect attempt.
            DateTime start = DateTime.Now;
            while (DateTime.Now - start < timeout)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        // A refused connection throws SocketException, which the empty catch
                        // absorbs, so the loop moves on to the next try. The probe connection is
                        // closed when the client is disposed.
                        client.Connect("localhost", port);
                        if (client.Connected)
                            return true;
                    }
                }
                catch { }
                // Tries are spaced 500 ms apart, which gives roughly 20 tries within the 10-second
                // limit used by both callers.
                Thread.Sleep(500); // 每500ms检测一次
            }
            return false;
        }
        /// <summary>
        /// 查询本机是否已经被占用的端口
        /// </summary>
        /// <param name="start"></param>
        /// <returns></returns>
        public static int GetAvailablePort(int start = 3000)
        {  
            int port = start;
            // Ports are tried upward to 9999 inclusive. Starting at 3000 with 3000 and 3001 taken
            // returns 3002. If every port through 9999 is taken the loop exits with 10000, and a
            // start above 9999 is returned as is; neither of those values is checked.
            for (; port <= 9999; port++)  
            {  
                if (!PortIsInUse(port))  
                {
                    break;
                }
            }
            return port;  
        }
        public static bool PortIsInUse(int port)
        {
            bool inUse = false;
            // Every call re-reads the system's TCP and UDP tables through GetUsedPorts, so a scan
            // over many taken ports queries them once per candidate.
            foreach (object o in GetUsedPorts())
            {
                if ((int)o == port)
                {
                    inUse = true;
                    break;
                }
            }
            return inUse;
        }
        /// <summary>  
        /// 获取本机所有已占用的端口  
        /// </summary>  
        /// <returns></returns>  
        private static IList GetUsedPorts()
        {
            // TCP listeners, UDP listeners and the local ports of active TCP connections are all
            // counted as used. The same number can appear more than once, which does not affect
            // the membership test in PortIsInUse.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipTcpEndPoints = ipGlobalProperties.GetActiveTcpListeners();
            IPEndPoint[] ipUdpEndPoints = ipGlobalProperties.GetActiveUdpListeners();
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();
            // The list holds boxed ints, which is why PortIsInUse casts each element back to int.
            IList allPorts = new ArrayList();

            foreach (IPEndPoint endPoint in ipTcpEndPoints)
            {
                allPorts.Add(endPoint.Port);
            }
            foreach (IPEndPoint endPoint in ipUdpEndPoints)
            {
                allPorts.Add(endPoint.Port);
            }
            foreach (TcpConnectionInformation tcpInfo in tcpConnInfoArray)
            {
                allPorts.Add(tcpInfo.LocalEndPoint.Port);
            }

            return allPorts;
        }
  
        public static long GetTimestamp10()
        {
            // Whole seconds since the Unix epoch in UTC, which for current dates is a ten-digit
            // number.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
        public static string GetHardwareCode()
        {
            // Four values are collected into a HardwareModel: board serial (or BIOS serial), CPU
            // id and disk serial. Values that are not found stay "" and are still serialized.
            var hardwarePoint = new HardwareModel();
            var motherboardSerial = GetMotherboardSerial();
            if(string.IsNullOrEmpty(motherboardSerial))
            {
                // The BIOS serial is tried only when the board serial is empty or a placeholder.
                // GetBiosSerial has no try/catch, so a WMI failure there propagates out of this
                // method.
                motherboardSerial = GetBiosSerial();
            }
            hardwarePoint.MotherboardSN = motherboardSerial;
            hardwarePoint.CPUId = GetCpuId();
            hardwarePoint.HardDiskSN = GetHardDiskSerial();
            // The model is serialized with Newtonsoft, and the output of DES.LisenceEncrypt_A is
            // returned as the code.
            return DES.LisenceEncrypt_A(JsonConvert.SerializeObject(hardwarePoint));
        }
        /// <summary>
        /// 获取主板序列号（WMI）
        /// 直接获取，无兼容代码，空字符串及无效值返回空。
        /// </summary>
        public static string GetMotherboardSerial()
        {
            try
            {
                // The first board whose trimmed serial is non-empty and not one of the two listed
                // placeholder strings wins. Any WMI error ends in "".
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (var mo in searcher.Get())
                {
                    string? sn = ((ManagementObject)mo)["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(sn) &&
                            sn != "To be filled by O.E.M." &&
                            sn != "Default string")
                            return sn;

                }
            }
            catch 
            { 
            }
            return "";
        }

        /// <summary>
        /// (可选备用）BIOS序列号
        /// </summary>
        /// <returns></returns>
        public static string GetBiosSerial()
        {
            // Same filtering idea as the board serial, but the rejected placeholder here is
            // written "To be filled by OEM" without periods, so the two lists are not identical.
            // Exceptions are not caught.
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            foreach (ManagementObject mo in searcher.Get())
            {
                string? sn = mo["SerialNumber"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(sn) &&
                    sn != "Default string" &&
                    sn != "To be filled by OEM")
                {
                    return sn;
                }
            }
            return "";
        }
        /// <summary>
        /// 获取CPU序列号
        /// </summary>
        public static string GetCpuId()
        {
            try
            {
                // Returns the first processor's non-empty ProcessorId, trimmed; on a multi-socket
                // machine that is whichever processor WMI lists first.
                using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (var mo in searcher.Get())
                {
                    string? sn = ((ManagementObject)mo)["ProcessorId"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(sn))
                        return sn;
                }
            }
            catch 
            {
            }
            return "";
        }
        /// <summary>
        /// 获取硬盘序列号（WMI）
        /// 
        /// OEM忽略已知常见的字符串
        /// </summary>
        public static string GetHardDiskSerial()
        {
            try
            {
                // The first pass only sees drives whose MediaType equals that exact string and
                // returns the first non-empty serial among them.
                using var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'");                     
                foreach (var mo in searcher.Get())
                {
                    string sn = ((ManagementObject)mo)["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(sn))
                    {
                        return sn;
                    }
                }
            }
            catch 
            {
            }
            try
            {
                // If the first pass finds nothing or throws, every disk drive is queried without
                // the media filter, so a removable drive's serial can be returned. "" means
                // neither pass produced a value.
                using var searcher = new ManagementObjectSearcher(
                    "SELECT SerialNumber FROM Win32_DiskDrive");
                foreach (var mo in searcher.Get())
                {
                    var obj = (ManagementObject)mo;
                    string sn = obj["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(sn))
                        return sn;
                }
            }
            catch 
            {
            }
            return "";
        }
        /// <summary>
        /// 强制类型转换
        /// 1. 默认值 default -> default(T)
        /// 2. 可空支持 string? 自动解包。
        /// 3. 异常兜底 捕获所有转换异常，直接返回默认值。
        /// 4. 零专属异常 全部是 System.Exception.
        /// </summary>
        public static T ConvertTo<T>(object? obj, T? defaultValue = default)
        {
            // 空值/DBNull → 默认值
            if (obj == null || obj == DBNull.Value)
                return defaultValue;

            try
            {
                // Null and DBNull have already returned defaultValue before this point. From here,
                // any exception from the cast or ChangeType is caught and also yields
                // defaultValue.
                Type targetType = typeof(T);

                // 自动处理可空类型
                Type? underlying = Nullable.GetUnderlyingType(targetType);
                // For T = int?, the conversion targets int; the result is boxed and then unboxed
                // into int? by the cast. ConvertTo<int?>("42") follows this path: "42" is not an
                // int, so ChangeType parses it to 42.
                if (underlying is not null)
                    targetType = underlying;

                // 如果已经是目标类型，直接返回
                if (targetType.IsInstanceOfType(obj))
                    return (T)obj;

                // 通用转换
                return (T)Convert.ChangeType(obj, targetType);
            }
            catch
            {
                // Failed conversions return the default: ConvertTo<int>("abc", -1) throws
                // FormatException inside ChangeType and gives -1. String parsing in ChangeType
                // uses the current culture, which SwitchLanguage changes.
                return defaultValue;
            }
        }
        /// <summary>
        /// 获取游标值
        /// </summary>
        /// <returns></returns>
        public static long GetSystemEventLastRecordId()
        {
            try
            {
                // Opening the System event log can throw, for example on access rights; that is
                // handled by the catch below.
                using var log = new EventLog("System");
                if (log.Entries == null || log.Entries.Count == 0)
                    return 0;
                // An empty log gives 0. Otherwise the result is the Index of the last entry,
                // reached with ^1 through the collection's Count and indexer.
                return log.Entries[^1].Index;   // 最后一条记录号
            }
            catch(Exception ex)
            {
                // On any failure the current UTC tick count is returned. It is a very large number
                // unrelated to event record indexes.
                return DateTime.UtcNow.Ticks;
            }
        }
        /// <summary>
        /// 检索注册表项，查找特定版本的软件
        /// </summary>
        /// <param name="hive"></param>
        /// <returns></returns>
        public static string GetRegistryValue(string hive, string subKeyPath, string valueName, string defaultValue = "")
        {
            RegistryKey rootKey = null;
            // Hive names are matched after uppercasing and only in full form, such as
            // "HKEY_LOCAL_MACHINE". Short forms like "HKLM" hit the default branch and read from
            // the current user's hive.
            string hiveName = hive.ToUpper();
            switch (hiveName)
            {
                case "HKEY_CLASSES_ROOT":
                    rootKey = Registry.ClassesRoot;
                    break;
                case "HKEY_CURRENT_USER":
                    rootKey = Registry.CurrentUser;
                    break;
                case "HKEY_LOCAL_MACHINE":
                    rootKey = Registry.LocalMachine;
                    break;
                case "HKEY_USERS":
                    rootKey = Registry.Users;
                    break;
                case "HKEY_CURRENT_CONFIG":
                    rootKey = Registry.CurrentConfig;
                    break;
                default:
                    rootKey = Registry.CurrentUser;
                    break;
            }
            try
            {
                // 打开指定的注册表子项
                using (RegistryKey subKey = rootKey.OpenSubKey(subKeyPath))
                {
                    // A missing subkey or value returns defaultValue. A present value of any
                    // registry type is converted with ToString.
                    if (subKey != null)
                    {
                        // 获取指定的注册表值
                        return subKey.GetValue(valueName)?.ToString() ?? defaultValue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read errors such as access denied show a modal message box on the calling thread
                // and then return defaultValue, so the method must be called where UI is allowed.
                MessageBox.Show("读取注册表失败: " + ex.Message);
            }
            return defaultValue;
        }
        /// <summary>
        /// 深拷贝
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T DeepClone<T>(T obj)
        {
            // The copy is a System.Text.Json round trip, so only public properties that
            // System.Text.Json can serialize and set are carried over; fields and read-only
            // properties are not. A null obj serializes to "null" and returns default.
            string json = System.Text.Json.JsonSerializer.Serialize(obj);
            return System.Text.Json.JsonSerializer.Deserialize<T>(json);
        }
        /// <summary>
        /// 是否安装了Navisworks Manage或simulate
        /// </summary>
        /// <param name="navVersion"></param>
        /// <returns></returns>
        public static bool CheckIsNavVersion(string navVersion)
        {
            // Two literal aliases are replaced by fixed braced identifiers; any other argument is
            // used as the key name as given.
            if (navVersion == "MyPar1")
            {
                navVersion = "{7C49D1F4-ED9E-0000-96A0-5C9CCC5C122B}";
            }
            else if (navVersion == "MyPar2")
            {
                navVersion = "{AF06BFE8-E162-0000-B21C-4DAAF9EF319E}";
            }
            string registryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + navVersion;
            // The key is looked for under HKLM's Uninstall list. In a 32-bit process on 64-bit
            // Windows, that HKLM path is redirected to the 32-bit registry view.
            bool navisworksManageInstalled = RegistryKeyExists(Registry.LocalMachine, registryPath);
            if (navisworksManageInstalled)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 是否存在注册表（判断是否安装）
        /// </summary>
        /// <param name="root"></param>
        /// <param name="subKeyPath"></param>
        /// <returns></returns>
        private static bool RegistryKeyExists(RegistryKey root, string subKeyPath)
        {
            try
            {
                // The key is opened read-only and only its existence matters. Access errors are
                // reported as false, the same as a missing key.
                using (RegistryKey key = root.OpenSubKey(subKeyPath))
                {
                    return key != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a Task, so callers can await completion and catch a failed download or extraction.
        /// </summary>
        public static async Task DownloadAndCopy(string downloadUrl, string saveFilePath, string copyFolder)
        {
            // The four steps run strictly in order, and each awaits the previous one. An exception
            // from download, extraction or copy skips the later steps, so the zip and extracted
            // folder are left for the caller to deal with.
            await DownloadFileAsync(downloadUrl, saveFilePath);

            // 创建一个新的 CancellationTokenSource 用于操作
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            // 解压文件到另一个文件夹
            string zipFolder = saveFilePath.Substring(0, saveFilePath.Length - 4);
            // The extraction folder is the save path minus its last four characters, so
            // "C:\t\pkg.zip" extracts to "C:\t\pkg". The token source is local and never exposed,
            // so nothing outside this method can cancel the extraction or the copy.
            await ExtractZipFileWithProgress(saveFilePath, zipFolder, cancellationTokenSource.Token);

            // 复制文件到目标文件夹
            await CopyFolderWithProgress(zipFolder, copyFolder, cancellationTokenSource.Token);

            // 删除原文件
            DeleteOriginalFiles(saveFilePath, zipFolder);
        }
        private static async Task DownloadFileAsync(string url, string savePath)
        {
            // A new HttpClient is created and disposed for each download.
            using (HttpClient client = new HttpClient())
            {
                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // to disk instead of buffered in memory.
                HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                // Non-success status codes throw HttpRequestException here, before any file is
                // created.
                response.EnsureSuccessStatusCode();

                long totalBytes = response.Content.Headers.ContentLength ?? 0;

                // FileMode.Create replaces an existing file at savePath, and FileShare.None blocks
                // other opens while writing.
                using (Stream remoteStream = await response.Content.ReadAsStreamAsync())
                using (FileStream localStream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[8192];
                    int bytesRead;
                    long totalDownloaded = 0;

                    // The body is copied in 8 KB chunks until ReadAsync returns 0, which marks the
                    // end of the stream.
                    while ((bytesRead = await remoteStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await localStream.WriteAsync(buffer, 0, bytesRead);
                        totalDownloaded += bytesRead;
                    }
                }
            }
        }
        // 解压 ZIP 文件到目标文件夹，支持进度报告
        private static async Task ExtractZipFileWithProgress(string zipFilePath, string extractPath, CancellationToken cancellationToken)
        {
            try
            {
                // FileInfo.Length throws FileNotFoundException if the zip is missing, so that
                // failure happens before the target folder is created.
                FileInfo fileInfo = new FileInfo(zipFilePath);
                long fileLength = fileInfo.Length;

                if (!Directory.Exists(extractPath))
                {
                    Directory.CreateDirectory(extractPath);
                }

                // The synchronous archive work runs on a thread-pool thread, so awaiting it does
                // not block a UI caller.
                await Task.Run(() =>
                {
                    string fullExtractPath = Path.GetFullPath(extractPath);
                    // The trailing separator makes the prefix check below exact. Without it, a
                    // base of "C:\out" would also accept "C:\out2\x".
                    if (!Path.EndsInDirectorySeparator(fullExtractPath))
                    {
                        fullExtractPath += Path.DirectorySeparatorChar;
                    }

                    // 打开 ZIP 文件
                    using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
                    {
                        long totalSize = 0;
                        long extractedSize = 0;

                        // 计算压缩包中所有文件的总大小
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // The total uncompressed size is summed in a separate pass over the
                            // entries before anything is written.
                            totalSize += entry.Length;
                        }

                        // 遍历 ZIP 文件中的所有条目（包括文件夹和文件）
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // GetFullPath resolves ".." segments, so an entry named "..\evil.txt"
                            // resolves outside the base and is rejected with IOException before
                            // anything is written for it. Entries extracted earlier stay on disk.
                            string destinationPath = Path.GetFullPath(Path.Combine(fullExtractPath, entry.FullName));
                            if (!destinationPath.StartsWith(fullExtractPath, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IOException($"压缩包条目位于解压目录之外: {entry.FullName}");
                            }

                            // 如果条目是目录，则创建目录
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                // An entry with an empty Name has a FullName ending in a
                                // separator, which marks a folder. Folder entries are created even
                                // when they hold no files.
                                Directory.CreateDirectory(destinationPath);
                            }
                            else
                            {
                                // 确保父目录存在
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                                // 解压文件
                                using (Stream entryStream = entry.Open())
                                using (FileStream fileStream = File.Create(destinationPath))
                                {
                                    // File.Create overwrites an existing file of the same path.
                                    // The token is checked before every 8 KB write, so a cancelled
                                    // run can leave a partly written file.
                                    byte[] buffer = new byte[8192];
                                    int bytesRead;
                                    long entryExtractedSize = 0;

                                    // 逐步写入文件
                                    while ((bytesRead = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        cancellationToken.ThrowIfCancellationRequested();
                                        fileStream.Write(buffer, 0, bytesRead);
                                        entryExtractedSize += bytesRead;
                                        extractedSize += bytesRead;

                                    }
                                }
                            }
                        }
                    }
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }
        // 复制文件夹并报告进度
        private static async Task CopyFolderWithProgress(string sourceFolder, string targetFolder, CancellationToken cancellationToken)
        {
            // 获取所有待复制的文件
            var files = Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                FileInfo fileInfo = new FileInfo(file);
            }

            // 创建目标文件夹结构
            foreach (var dir in Directory.GetDirectories(sourceFolder, "*", SearchOption.AllDirectories))
            {
                // Relative paths are cut at sourceFolder.Length + 1, which assumes sourceFolder
                // has no trailing separator. Source "C:\a\pkg" and folder "C:\a\pkg\x\y" give
                // "x\y". This loop also recreates empty folders.
                string relativeDir = dir.Substring(sourceFolder.Length + 1);
                Directory.CreateDirectory(Path.Combine(targetFolder, relativeDir));
            }


            // 复制每个文件
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The same cut is used for files: "C:\a\pkg\x\f.dat" becomes "x\f.dat", joined
                // under targetFolder.
                string relativeFile = file.Substring(sourceFolder.Length + 1);
                string targetFilePath = Path.Combine(targetFolder, relativeFile);

                // The parent folder is created again here so that a file is never written into a
                // missing folder, whatever the order of the earlier loop.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));

                // 使用异步方式复制文件
                FileInfo fileInfo = new FileInfo(file);
                await CopyFileWithProgress(file, targetFilePath, fileInfo.Length, cancellationToken);
            }
        }
        // 复制单个文件并报告进度
        private static async Task CopyFileWithProgress(string sourceFile, string targetFile, long fileSize, CancellationToken cancellationToken)
        {
            // A 1 MB buffer is used. FileMode.Create replaces any existing target file.
            const int bufferSize = 1024 * 1024; // 1MB缓冲区
            byte[] buffer = new byte[bufferSize];

            using (var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
            using (var destinationStream = new FileStream(targetFile, FileMode.Create, FileAccess.Write))
            {
                int bytesRead;
                long totalBytesWritten = 0;

                // The loop ends when ReadAsync returns 0. Cancellation is checked both by the
                // async calls and explicitly between chunks.
                while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await destinationStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalBytesWritten += bytesRead;
                }
            }
        }
        // 删除原文件（删除 ZIP 文件和解压后的文件夹）
        private static void DeleteOriginalFiles(string zipFilePath, string extractedFolder)
        {
            // Both deletions share one try, so if deleting the zip throws, the folder deletion is
            // skipped. Every exception is swallowed.
            try
            {
                // 删除压缩包文件
                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }

                // 删除解压后的文件夹
                if (Directory.Exists(extractedFolder))
                {
                    Directory.Delete(extractedFolder, true);
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// 解压glzip
        /// </summary>
        public static ExtractZipResult ExtractZip(string glzipFilePath)
        {
            try
            {
                double fileSize = 0;
                string suffix = "";
                string software = "";
                // The metadata is extracted next to the package under "<name>_temp.json":
                // "C:\m\a.glzip" → "C:\m\a_temp.json". An existing file with that name is
                // overwritten.
                string convertInfoJsonPath = Path.Combine(Path.GetDirectoryName(glzipFilePath), Path.GetFileNameWithoutExtension(glzipFilePath) + "_temp.json");

                using (ZipArchive archive = ZipFile.OpenRead(glzipFilePath))
                {
                    // The first entry whose path contains "convertInfo.json" is used,
                    // case-sensitively and in any folder. If none exists, ExtractToFile fails on
                    // the null entry and the outer catch returns code -1.
                    var convertInfoJsonEntry = archive.Entries.FirstOrDefault(p => p.FullName.Contains("convertInfo.json"));
                    convertInfoJsonEntry.ExtractToFile(convertInfoJsonPath, true);
                    string convertInfoJson = File.ReadAllText(convertInfoJsonPath);
                    dynamic jsonToken;

                    try
                    {
                        // ConvertTo<object> hands back the same string, because any string is an
                        // object instance, so jsonToken holds the raw text. Reading .size through
                        // the dynamic binder on a string throws RuntimeBinderException, which
                        // sends control to the catch block below.
                        jsonToken = Tools.ConvertTo<object>(convertInfoJson, null);
                        fileSize = Convert.ToDouble(jsonToken?.size);
                        software = jsonToken?.software;
                        suffix = jsonToken?.suffix;
                    }
                    catch (Exception)
                    {
                        // The fallback lowers every character's code by one before parsing. A
                        // character with code 0 would become -1, which Convert.ToChar rejects with
                        // OverflowException, ending in the outer catch and code -1.
                        int length = convertInfoJson.Length;
                        char[] chars = new char[length];
                        for (int i = 0; i < length; i++)
                        {
                            chars[i] = Convert.ToChar((convertInfoJson[i] - 1)); ;
                        }
                        jsonToken = JsonConvert.DeserializeObject(string.Join("", chars));

                        fileSize = Convert.ToDouble(jsonToken?.size);
                        software = jsonToken?.software;
                        suffix = jsonToken?.suffix;
                    }
                    
                }
                // The temp file is deleted only after the archive is closed and the values are
                // read.
                File.Delete(convertInfoJsonPath);
                return new ExtractZipResult() { fileSize = fileSize, suffix = suffix, software = software, code = 1 };
            }
            catch (Exception ex)
            {
                // Any failure returns code -1 with the other fields at their defaults; success is
                // code 1.
                return new ExtractZipResult() { code = -1 };
            }
        }

        /// <summary>
        /// 将 System.Drawing.Bitmap 转换为 WPF 可用的 ImageSource，而不会锁定文件.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The bitmap is re-encoded as PNG in memory, so the result no longer depends on
                // the bitmap or on any file it was loaded from.
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = ms;
                // OnLoad decodes the whole image during EndInit. That is what lets the using block
                // dispose the stream right after.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // Freezing makes the image read-only, so it can be used from threads other than
                // the one that created it.
                bitmapImage.Freeze(); // 释放文件流，避免锁定

                return bitmapImage;
            }
        }


        /// <summary>
        /// 创建并配置浏览器进程（Chrome优先，Edge回退，全部高性能GPU）
        /// </summary>
        /// <param name="url">要打开的URL</param>
        public static void OpenBrowser(string url)
        {
            // Both browser lookups and the GPU check run before selection, even when only one
            // result is needed.
            string chromePath = FindChrome();
            string edgePath = FindEdge();
            string selectedBrowser = null;
            bool hasDedicatedGPU = HasDedicatedGPU();

            // 优先Chrome，其次Edge
            if (!string.IsNullOrEmpty(chromePath))
            {
                selectedBrowser = chromePath;
                if (hasDedicatedGPU)
                {
                    SetHighPerformanceGPU(chromePath);
                }
            }
            else if (!string.IsNullOrEmpty(edgePath))
            {
                selectedBrowser = edgePath;
                if (hasDedicatedGPU)
                {
                    SetHighPerformanceGPU(edgePath);
                }
            }

            // The first browser found is launched directly with the URL as its argument. When
            // neither is found, the URL itself is shell-executed, so the system's default handler
            // for that URL opens it.
            if (!string.IsNullOrEmpty(selectedBrowser))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = selectedBrowser,
                    Arguments = url,
                    UseShellExecute = false
                });
            }
            else
            {
                // 浏览器都找不到，用系统默认
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }
        /// <summary>
        /// 为指定EXE设置高性能GPU
        /// </summary>
        /// <param name="exePath">浏览器启动文件的绝对路径</param>
        public static void SetHighPerformanceGPU(string exePath)
        {
            try
            {
                // 确保路径存在
                using (RegistryKey pathKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\DirectX\UserGpuPreferences", true))
                {
                    // The first open only makes sure the key exists. If it is missing it is
                    // created, and the writable handle is then taken by the second open.
                    if (pathKey == null)
                        Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\DirectX\UserGpuPreferences");
                }

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\DirectX\UserGpuPreferences", true))
                {
                    if (key != null)
                    {
                        string gpuKey = $"GpuPreference=2;";
                        // The value name is the executable's full path and the data is a string of
                        // the form "GpuPreference=N;". Any earlier setting for that path is
                        // overwritten. Write errors are swallowed.
                        key.SetValue(exePath, gpuKey, RegistryValueKind.String);
                    }
                }
            }
            catch
            {
                // 静默失败，不阻塞启动
            }
        }
        /// <summary>
        /// 查找系统安装的Chrome浏览器路径
        /// </summary>
        /// <returns>浏览器绝对路径，未找到返回null</returns>
        public static string FindChrome()
        {
            // 方式1: 注册表（最准确）
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
            {
                if (key != null)
                {
                    // The App Paths key's default value is the browser's full path. It is returned
                    // only when it exists on disk; a stale entry falls through to the next hive.
                    string path = key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        return path;
                }
            }

            // The per-user registration is checked only after the machine-wide one. null means
            // neither gave an existing file.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
            {
                if (key != null)
                {
                    string path = key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        return path;
                }
            }
            return null;
        }
        /// <summary>
        /// 核显笔记本检测
        /// </summary>
        /// <returns></returns>
        public static bool HasDedicatedGPU()
        {
            try
            {
                // Every video controller is checked in turn, and the first one that passes either
                // test returns true.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");

                foreach (ManagementObject obj in searcher.Get())
                {
                    string name = obj["Name"]?.ToString() ?? "";
                    string adapterRAM = obj["AdapterRAM"]?.ToString() ?? "";

                    // 检测独立显卡厂商
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Names are matched as case-insensitive substrings anywhere in the adapter
                        // name, so any listed word inside a longer name also counts.
                        if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("GeForce", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("GTX", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("RTX", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Quadro", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Tesla", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("ATI", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }

                    // 检测显存大小（独立显卡显存通常>2GB）
                    if (!string.IsNullOrEmpty(adapterRAM) &&
                        long.TryParse(adapterRAM, out long ram))
                    {
                        // AdapterRAM is in bytes: 2147483648 / 1048576 = 2048 MB, which passes.
                        // 1073741824 gives 1024 MB and fails, leaving only the name test.
                        long ramMB = ram / (1024 * 1024);
                        if (ramMB >= 2048) // 2GB以上
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }
        /// <summary>
        /// 获取CPU的详细信息
        /// </summary>
        /// <returns></returns>
        public static CPUInfo GetCPUInfo()
        {
            // The object starts with default values, and only the fields that read and parse are
            // set. A WMI error partway through returns the fields set before it.
            CPUInfo cpuInfo = new CPUInfo();

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");

                foreach (ManagementObject obj in searcher.Get())
                {
                    // 基本信息
                    cpuInfo.Name = obj["Name"]?.ToString();
                    cpuInfo.Manufacturer = obj["Manufacturer"]?.ToString();

                    // 核心和线程数
                    string cores = obj["NumberOfCores"]?.ToString();
                    if (!string.IsNullOrEmpty(cores) && int.TryParse(cores, out int coreCount))
                        cpuInfo.NumberOfCores = coreCount;

                    string logicalCores = obj["NumberOfLogicalProcessors"]?.ToString();
                    if (!string.IsNullOrEmpty(logicalCores) && int.TryParse(logicalCores, out int logicalCount))
                        cpuInfo.NumberOfLogicalProcessors = logicalCount;

                    // 频率信息
                    string maxSpeed = obj["MaxClockSpeed"]?.ToString();
                    if (!string.IsNullOrEmpty(maxSpeed) && uint.TryParse(maxSpeed, out uint maxClock))
                        cpuInfo.MaxClockSpeed = maxClock;

                    string currentSpeed = obj["CurrentClockSpeed"]?.ToString();
                    if (!string.IsNullOrEmpty(currentSpeed) && uint.TryParse(currentSpeed, out uint currentClock))
                        cpuInfo.CurrentClockSpeed = currentClock;

                    // 架构信息
                    cpuInfo.Architecture = obj["Architecture"]?.ToString();
                    cpuInfo.Family = obj["Family"]?.ToString();
                    cpuInfo.Level = obj["Level"]?.ToString();
                    cpuInfo.Revision = obj["Revision"]?.ToString();

                    // 线程数
                    string threads = obj["ThreadCount"]?.ToString();
                    if (!string.IsNullOrEmpty(threads) && uint.TryParse(threads, out uint threadCount))
                        cpuInfo.ThreadCount = threadCount;

                    // 处理器ID
                    cpuInfo.ProcessorId = obj["ProcessorId"]?.ToString();
                    cpuInfo.UniqueId = obj["UniqueId"]?.ToString();
                    cpuInfo.Status = obj["Status"]?.ToString();

                    // Only the first processor WMI returns is read, so on multi-socket machines
                    // the counts describe a single package.
                    break;
                }
            }
            catch
            {
                // 静默失败，返回空对象
            }

            return cpuInfo;
        }
        /// <summary>
        /// 获取内存频率及大小
        /// </summary>
        /// <returns></returns>
        public static MemoryInfo GetMemoryInfo()
        {
            MemoryInfo memoryInfo = new MemoryInfo();

            try
            {
                // 1. 获取物理内存信息
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // 总物理内存（KB转MB）
                        string totalMem = obj["TotalVisibleMemorySize"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(totalMem) && double.TryParse(totalMem, out double totalMemKB))
                        {
                            // WMI reports these four values in KB, and dividing by 1024 gives MB:
                            // 16777216 KB → 16384 MB.
                            memoryInfo.TotalPhysicalMemory = totalMemKB / 1024;
                        }

                        // 可用物理内存
                        string freeMem = obj["FreePhysicalMemory"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(freeMem) && double.TryParse(freeMem, out double freeMemKB))
                        {
                            memoryInfo.AvailablePhysicalMemory = freeMemKB / 1024;
                        }

                        // 虚拟内存
                        string totalVirtual = obj["TotalVirtualMemorySize"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(totalVirtual) && double.TryParse(totalVirtual, out double totalVirtualKB))
                        {
                            memoryInfo.TotalVirtualMemory = totalVirtualKB / 1024;
                        }

                        string freeVirtual = obj["FreeVirtualMemory"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(freeVirtual) && double.TryParse(freeVirtual, out double freeVirtualKB))
                        {
                            memoryInfo.AvailableVirtualMemory = freeVirtualKB / 1024;
                        }

                        break;
                    }
                }

                // 2. 获取内存模组信息
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // 内存大小（字节转MB）
                        string capacity = obj["Capacity"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(capacity) && double.TryParse(capacity, out double capacityBytes))
                        {
                            // Capacity is in bytes: 8589934592 / 1048576 = 8192 MB. It is added
                            // only when it parses, while the four lists below get one entry per
                            // module (0 or "" as placeholders). So only those four are
                            // index-aligned with MemoryModuleCount.
                            double capacityMB = capacityBytes / (1024 * 1024);
                            memoryInfo.MemoryModules.Add(capacityMB);
                        }

                        // 内存频率
                        string speed = obj["Speed"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(speed) && uint.TryParse(speed, out uint speedMHz))
                        {
                            memoryInfo.MemorySpeeds.Add(speedMHz);
                        }
                        else
                        {
                            memoryInfo.MemorySpeeds.Add(0);
                        }

                        // 制造商
                        string manufacturer = obj["Manufacturer"]?.ToString() ?? "";
                        memoryInfo.MemoryManufacturers.Add(manufacturer);

                        // 部件编号
                        string partNumber = obj["PartNumber"]?.ToString() ?? "";
                        memoryInfo.MemoryPartNumbers.Add(partNumber);

                        // 内存类型
                        string memoryType = GetMemoryType(obj["MemoryType"]?.ToString() ?? "");
                        memoryInfo.MemoryTypes.Add(memoryType);

                        // The count grows once per module WMI returns, whether or not its capacity
                        // parsed.
                        memoryInfo.MemoryModuleCount++;
                    }
                }
            }
            catch
            {
                // 静默失败，返回默认值
            }

            return memoryInfo;
        }
        /// <summary>
        /// 根据内存类型代码返回类型名称
        /// </summary>
        /// <param name="memoryTypeCode"></param>
        /// <returns></returns>
        private static string GetMemoryType(string memoryTypeCode)
        {
            if (string.IsNullOrEmpty(memoryTypeCode))
                return "未知";

            // Empty or non-numeric codes give the same "未知" text as code 0.
            if (!ushort.TryParse(memoryTypeCode, out ushort code))
                return "未知";

            // Codes that are in range but not listed, such as 23, give "未知(23)" with the raw code,
            // which tells them apart from a known 0.
            return code switch
            {
                0 => "未知",
                1 => "其他",
                2 => "DRAM",
                3 => "同步DRAM",
                4 => "缓存DRAM",
                5 => "EDO",
                6 => "EDRAM",
                7 => "VRAM",
                8 => "SRAM",
                9 => "RAM",
                10 => "ROM",
                11 => "闪存",
                12 => "EEPROM",
                13 => "FEPROM",
                14 => "EPROM",
                15 => "CDRAM",
                16 => "3DRAM",
                17 => "SDRAM",
                18 => "SGRAM",
                19 => "RDRAM",
                20 => "DDR",
                21 => "DDR2",
                22 => "DDR2 FB-DIMM",
                24 => "DDR3",
                25 => "FBD2",
                26 => "DDR4",
                27 => "LPDDR",
                28 => "LPDDR2",
                29 => "LPDDR3",
                30 => "LPDDR4",
                31 => "逻辑非易失性内存",
                32 => "HBM",
                33 => "HBM2",
                34 => "DDR5",
                35 => "LPDDR5",
                36 => "HBM3",
                _ => $"未知({memoryTypeCode})"
            };
        }

        /// <summary>
        /// 自动查找Edge路径
        /// </summary>
        /// <returns></returns>
        public static string FindEdge()
        {
            // Same two-step lookup as FindChrome, machine-wide first, then per-user, for the
            // msedge.exe App Paths entry.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
            {
                if (key != null)
                {
                    string path = key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        return path;
                }
            }

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
            {
                if (key != null)
                {
                    string path = key.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        return path;
                }
            }
            return null;
        }
        /// <summary>
        /// 检测服务是否运行
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public static bool IsServiceRunning(string keyword)
        {
            try
            {
                // Only processes named "node" are checked, which covers the servers started by
                // StartLiveServer and StartNodeApi. If no node process exists the answer is false
                // without further queries.
                var processes = Process.GetProcessesByName("node");
                if (processes.Length == 0)
                {
                    Console.WriteLine($"  [信息] 未找到 node.exe 进程 (关键字: {keyword})");
                    return false;
                }

                Console.WriteLine($"  [信息] 找到 {processes.Length} 个 node.exe 进程 (关键字: {keyword})");

                foreach (var process in processes)
                {
                    try
                    {
                        string commandLine = GetCommandLine(process);

                        // The keyword is matched as an ordinal, case-sensitive substring of the
                        // full command line, so a script file name such as "server.js" also
                        // matches any other node process whose command line contains it. An error
                        // on one process is logged and the next is tried.
                        if (!string.IsNullOrEmpty(commandLine) && commandLine.Contains(keyword))
                        {
                            Console.WriteLine($"  ✓ 找到匹配的进程 (PID: {process.Id}, 关键字: {keyword})");
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"  [警告] 检查进程 {process.Id} 时出错: {ex.Message}");
                    }
                }

                Console.WriteLine($"  [信息] 未找到匹配 {keyword} 的进程");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  [错误] IsServiceRunning 异常: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// 获取进程命令行
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        public static string GetCommandLine(Process process)
        {
            try
            {
                // 方法1: 使用WMI (最稳定的方法)
                try
                {
                    // The query is built from the numeric process id, so it returns at most the
                    // one matching process, or nothing if it has already exited.
                    using (var searcher = new ManagementObjectSearcher(
                        $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
                    {
                        foreach (ManagementObject mo in searcher.Get())
                        {
                            // A null CommandLine, which WMI can report when the process cannot be
                            // inspected, becomes "" and is logged. An empty result from the query
                            // falls through to the error log and "".
                            string? commandLine = mo["CommandLine"]?.ToString() ?? "";
                            if (string.IsNullOrEmpty(commandLine))
                            {
                                Console.WriteLine($"  [警告] 进程 {process.Id} 的 CommandLine 为空");
                            }
                            return commandLine;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"  [警告] WMI 查询进程 {process.Id} 失败: {ex.Message}");

                    // 方法2: 备用方案 - 通过 StartInfo 获取（某些情况下可用）
                    try
                    {
                        // This fallback only yields text for a Process object whose StartInfo was
                        // filled in by this program. For processes found by name, StartInfo is
                        // empty or throws, and either way the result is "".
                        var startInfo = process.StartInfo;
                        if (startInfo != null && !string.IsNullOrEmpty(startInfo.Arguments))
                        {
                            string commandLine = startInfo.FileName + " " + startInfo.Arguments;
                            Console.WriteLine($"  [信息] 从 StartInfo 获取进程 {process.Id} 的命令行: {commandLine}");
                            return commandLine;
                        }
                    }
                    catch { }
                }

                Console.WriteLine($"  [错误] 无法获取进程 {process.Id} 的命令行");
                return "";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  [错误] GetCommandLine 异常: {ex.Message}");
                return "";
            }
        }
        /// <summary>
        /// Base64安全转图片
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static ImageSource SafeBase64ToImageSource(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            try
            {
                // Input that is null or only whitespace has already returned null. Anything else
                // that fails later, including invalid Base64, is caught and also gives null.
                string data = input.Trim();

                // 处理 data:image/png;base64,
                int comma = data.IndexOf(',');
                // Everything up to and including the first comma is dropped, so
                // "data:image/png;base64,AAAA" keeps only "AAAA". A comma at position 0 is left in
                // place and fails decoding.
                if (comma > 0)
                    data = data.Substring(comma + 1);

                // 清理无效字符
                data = data.Replace("\r", "")
                           .Replace("\n", "")
                           .Replace(" ", "");

                // 替换 Base64 URL 安全字符
                data = data.Replace('-', '+')
                           .Replace('_', '/');

                // 自动补 =
                int mod4 = data.Length % 4;
                // Padding brings the length to a multiple of four: a length of 22 has remainder 2
                // and gets "==". A remainder of 1 cannot be valid Base64 even after padding, so
                // FromBase64String throws.
                if (mod4 > 0)
                    data += new string('=', 4 - mod4);

                byte[] bytes = Convert.FromBase64String(data);

                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(bytes);
                // OnLoad decodes during EndInit, and Freeze makes the image usable from any
                // thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();

                return image;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Base64 转换失败: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// 获取文件夹大小
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static long GetDirectorySize(string path)
        {
            // -1 means the folder does not exist or could not be listed. It is not a size, which
            // is why the recursion below clamps it to zero.
            if (!Directory.Exists(path)) 
                return -1;

            long size = 0;
            try
            {
                // Only this level's files are counted here; deeper levels come from the recursive
                // calls. Each file that cannot be read is skipped on its own.
                foreach (var file in Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly))
                {
                    try { size += new FileInfo(file).Length; }
                    catch { }
                }
                foreach (var subDir in Directory.GetDirectories(path))
                {
                    // A subfolder that fails returns -1 and, like an unreadable file, adds nothing.
                    size += Math.Max(0, GetDirectorySize(subDir));
                }
            }
            catch
            {
                // A failure while listing this folder's own files or subfolders discards the
                // partial sum and returns -1 for the whole folder.
                return -1;
            }
            return size;
        }
        /// <summary>
        /// 获取Api签名
        /// </summary>
        /// <returns></returns>
        public static string GetApiSignature()
        {
            // A d<string, long> is built from the literal "converter" and the current local tick
            // count, serialized with Newtonsoft and passed to DES.APIEncrypt. The tick count
            // changes between calls, so successive signatures differ.
            return DES.APIEncrypt(JsonConvert.SerializeObject(new d<string, long>("converter", DateTime.Now.Ticks)));
        }
        /// <summary>
        /// 优化产能分档基准（单位：个文件 → 折合“标准文件数”）
        /// 
        /// 分档依据：
        /// 1. 轻：中文件（< 100 MB）—— 对应 RVT、IFC、DWG 等常见中小体量 BIM/CAD 文件
        /// 2. 中1：大文件（100 – 300 MB）—— 对应 Navisworks(NWD)、PDMS、Revit 大项目等复合体量 BIM
        /// 3. 中2：超大文件（> 300 MB）—— 对应完整厂区、高速跨海桥模型、点云&网格混合超大模型
        /// 4. 重载：轻量化吞吐量最低的 3 类格式（GIM>DGN>TC），给予 20× 重载系数
        ///
        /// 系数含义：实际文件数 × 系数 = 折合标准文件数（仅用于产能/套餐计算，不影响实际转换）
        /// </summary>
        /// <param name="suffix"></param>
        /// <returns></returns>
        public static double GetOptCapacityMultiplier(string suffix)
        {
            // The suffix is expected without a leading dot. ".rvt" matches none of the checks and
            // gets the default 1.0, while "rvt" matches the first group.
            if (string.IsNullOrEmpty(suffix)) return 1.0;
            // Matching ignores case: "NWD" and "nwd" both give 10. Multiplying by the file count
            // gives the weighted total, so 4 nwd files count as 40 standard files.
            string suf = suffix.ToLower();

            // --- 轻（1x）：中文件 < 100 MB，轻量化瓶颈低，全速吞吐 ≈ 经验基准 ---
            if (suf == "rvt" || suf == "rfa" || suf == "ifc" || suf == "fbx" ||
                suf == "skp" || suf == "stp" || suf == "step" || suf == "stl" ||
                suf == "iges" || suf == "igs" || suf == "3dxml" ||
                suf == "obj" || suf == "dae")
                return 1; 

            // --- 中1（10x）：大文件 100–300 MB，轻量化 80 % 时间耗在此，需“加权 10 体量” ---
            if (suf == "nwd" || suf == "nwc" || suf == "nwf" ||   // Navisworks
                suf == "rvm" || suf == "pdms" ||                 // 大型工厂 BIM
                suf == "sp3d" || suf == "vue" ||                 // 超大 CAD/IMPlant
                suf == "catpart" || suf == "catproduct")         // 复合体量机械 CAD
                return 10;

            // --- 中1 补（3x）：水利/机械大件类，虽然不算“超大”但比普通 BIM 多 3 倍耗时 ---
            if (suf == "dgn" || suf == "cel")  // Bentley 大坝/管线
                return 3;
            // These three suffixes get 2. The dgn and cel weighting above is 3, and gim below is
            // 20.
            if (suf == "tc" || suf == "tekla" || suf == "db1")  // 钢结构节点多 → 小文件慢
                return 2;
            if (suf == "3dm")  // Rhino 复杂曲线曲面
                return 3;

            // --- 超限点云（20x）：网格化极慢，需要“大会员”专属产能 ---
            if (suf == "gim")
                return 20;

            // --- 其余“特殊 CAD / 工程制图”给 2–5x 过渡 ---
            if (suf == "sldprt" || suf == "sldasm")  // SolidWorks 单件/装
                return 3;   // 机械装配 = 多零件 BOM
            if (suf == "ipt" || suf == "iam")  // Inventor
                return 3;
            if (suf == "prt")   // NX/Creo 零件
                return 10;  // 复杂
            if (suf == "asm")   // 装配
                return 10;
            // Drawing files get 5, more than the mid-size mechanical formats at 3 and less than
            // the 10 for large-project formats.
            if (suf == "dwg" || suf == "dxf")  // 单图纸可能数百实体
                return 5;

            // Any suffix not listed, including ones FileSuffixToConvertType knows such as "las" or
            // "glzip", counts as one standard file.
            return 1.0; // 默认基准
        }
    }
}
