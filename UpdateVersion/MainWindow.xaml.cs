using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace UpdateVersion;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// Holds only a default; the constructor always overwrites it with args[2] before initLanguage
    /// reads it.
    /// </summary>
    string language = "zh";
    string versionNumber = "";
    /// <summary>
    /// Subkey path under HKEY_LOCAL_MACHINE where Update stores the new "Version" value.
    /// </summary>
    string registryCreateKey = "";
    public MainWindow(string[] args)
    {
        InitializeComponent();
        this.WindowState = WindowState.Normal;
        this.WindowStyle = WindowStyle.SingleBorderWindow;
        // Requires at least five arguments in this fixed order; fewer throw
        // IndexOutOfRangeException before the window is shown.
        string fileName = args[0];
        string parentDirectory = args[1];
        language = args[2];
        versionNumber = args[3];
        registryCreateKey = args[4];
        // Must run after the fields above are set, because it switches on language, and the update
        // itself is later started from the handler it registers.
        initLanguage(fileName, parentDirectory);
    }

    private void initLanguage(string fileName, string parentDirectory)
    {
        CultureInfo culture;
        string languageFile;
        
        // 根据语言代码设置相应的资源文件和文化信息
        switch (language)
        {
            case "zh":
                culture = new CultureInfo("zh-CN");
                languageFile = "/Resources/Language/zh-CN.xaml";
                break;
            case "ar":
                culture = new CultureInfo("ar-SA");
                languageFile = "/Resources/Language/ar-SA.xaml";
                break;
            case "es":
                culture = new CultureInfo("es-ES");
                languageFile = "/Resources/Language/es-ES.xaml";
                break;
            case "fr":
                culture = new CultureInfo("fr-FR");
                languageFile = "/Resources/Language/fr-FR.xaml";
                break;
            case "pt":
                culture = new CultureInfo("pt-PT");
                languageFile = "/Resources/Language/pt-PT.xaml";
                break;
            case "ru":
                culture = new CultureInfo("ru-RU");
                languageFile = "/Resources/Language/ru-RU.xaml";
                break;
            case "ja":
                culture = new CultureInfo("ja-JP");
                languageFile = "/Resources/Language/ja-JP.xaml";
                break;
            case "de":
                culture = new CultureInfo("de-DE");
                languageFile = "/Resources/Language/de-DE.xaml";
                break;
            case "tw":
                culture = new CultureInfo("zh-TW");
                languageFile = "/Resources/Language/zh-TW.xaml";
                break;
            // Any unlisted or empty code, including "en", falls back to en-US.
            default:
                culture = new CultureInfo("en-US");
                languageFile = "/Resources/Language/en-US.xaml";
                break;
        }

        // 设置当前线程的文化信息
        Thread.CurrentThread.CurrentUICulture = culture;
        
        // 确保资源字典已加载
        var resources = new ResourceDictionary
        {
            Source = new Uri(languageFile, UriKind.Relative)
        };
        
        // 清除现有的语言资源
        this.Resources.MergedDictionaries.Clear();
        // Replaces every merged dictionary, so TryFindResource("UpdatingCompleted") and ("Tip")
        // resolve only from this one language file.
        this.Resources.MergedDictionaries.Add(resources);
        // Starting on Loaded lets the window and progress bar appear before the long work begins;
        // Update catches its own exceptions, so none escape this async handler.
        this.Loaded += async (sender, e) =>
        { 
            await Update(fileName, parentDirectory);
        };
    }
    private async Task Update(string fileName, string parentDirectory)
    {
        string sourceZipFile = System.IO.Path.Combine(parentDirectory, "UpdateVersion", "updateFile", fileName);
        string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileName);
        string zipFolder = System.IO.Path.Combine(parentDirectory, "UpdateVersion", "updateFile", fileNameWithoutExtension);
        progressBar.Value = 0;
        try
        {
            cancellationTokenSource = new CancellationTokenSource();
            // Extraction must finish before copying, because the copy reads the folder that
            // extraction fills; an exception in either step skips every later step, leaving the
            // archive and folder in place.
            await ExtractZipFileWithProgress(
                sourceZipFile,
                zipFolder,
                cancellationTokenSource.Token
            );

            await CopyFolderWithProgress(
                zipFolder,
                parentDirectory,
                cancellationTokenSource.Token
            );

            // Failures while deleting are only logged inside DeleteOriginalFiles, so the update
            // still counts as completed.
            DeleteOriginalFiles(sourceZipFile, zipFolder);
            
            // 使用多语言消息
            string updatingCompleted = TryFindResource("UpdatingCompleted")?.ToString();
            // TryFindResource returns null for a missing key, so the ?. yields null text rather
            // than throwing.
            string tip = TryFindResource("Tip")?.ToString();
            MessageBox.Show(updatingCompleted, tip, MessageBoxButton.OK, MessageBoxImage.Information);
            
            // 更新注册表中的版本号
            using (var key = Registry.LocalMachine.CreateSubKey(registryCreateKey))
            {
                // Runs only after the completion message box is closed; a registry exception here
                // goes to the catch below, and the program is then not started.
                if (key != null)
                {
                    key.SetValue("Version", versionNumber);
                }
            }

            string modularEngineer = System.IO.Path.Combine(parentDirectory, "ModularEngineer.exe");

            // 启动应用程序
            System.Diagnostics.Process.Start(modularEngineer);
            this.Close();
            // Closing the window alone may not end the process, so the application is shut down
            // explicitly once the program has been launched.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AddLog("错误: " + ex.Message);
            MessageBox.Show("解压过程中出现错误: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 删除原始文件和解压文件夹
    /// </summary>
    /// <param name="zipFilePath">原始ZIP文件路径</param>
    /// <param name="extractedFolder">解压后的文件夹路径</param>
    private void DeleteOriginalFiles(string zipFilePath, string extractedFolder)
    {
        // Both deletions share one try, so if deleting the archive fails, the folder is not
        // deleted.
        try
        {
            // 删除原始ZIP文件
            if (File.Exists(zipFilePath))
            {
                File.Delete(zipFilePath);
                AddLog($"已删除原始文件: {Path.GetFileName(zipFilePath)}");
            }

            // 删除解压后的文件夹
            if (Directory.Exists(extractedFolder))
            {
                // Passing true removes the whole extracted tree, including files that were just
                // copied from it.
                Directory.Delete(extractedFolder, true); // true表示递归删除
                AddLog($"已删除临时文件夹: {extractedFolder}");
            }
        }
        catch (Exception ex)
        {
            AddLog("删除原文件时出错: " + ex.Message);
        }
    }
    /// <summary>
    /// 解压ZIP文件到指定文件夹并显示进度（异步版本）
    /// </summary>
    /// <param name="zipFilePath">ZIP文件路径</param>
    /// <param name="extractPath">解压目标路径</param>
    /// <param name="cancellationToken">取消令牌</param>
    private async Task ExtractZipFileWithProgress(string zipFilePath, string extractPath, CancellationToken cancellationToken)
    {
        try
        {
            // 获取ZIP文件大小
            FileInfo zipInfo = new FileInfo(zipFilePath);
            long zipFileSize = zipInfo.Length;

            AddLog($"开始解压: {Path.GetFileName(zipFilePath)} (大小: {FormatBytes(zipFileSize)})");

            // 确保目标文件夹存在
            if (!Directory.Exists(extractPath))
            {
                // The directory must exist before entries are written into it; existing contents
                // are kept, and files with the same name are overwritten.
                Directory.CreateDirectory(extractPath);
            }

            // 异步执行解压操作
            await Task.Run(() =>
            {
                // Opening and reading happen inside Task.Run, off the UI thread, which is why
                // progress updates go through Dispatcher.Invoke.
                using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
                {
                    // 计算ZIP文件中所有条目的总大小（未压缩大小）
                    long totalUncompressedSize = 0;
                    foreach (var entry in archive.Entries)
                    {
                        // The denominator is the sum of uncompressed sizes, so progress tracks the
                        // bytes written rather than the archive's size on disk.
                        totalUncompressedSize += entry.Length;
                    }

                    long extractedBytes = 0;

                    string destinationRoot = Path.GetFullPath(extractPath);
                    // The trailing separator keeps the prefix test exact: without it, root
                    // "...\pkg" would also match an entry resolving to "...\pkg2\x".
                    if (!Path.EndsInDirectorySeparator(destinationRoot))
                    {
                        destinationRoot += Path.DirectorySeparatorChar;
                    }

                    // 逐个解压文件
                    foreach (var entry in archive.Entries)
                    {
                        // 检查是否取消
                        cancellationToken.ThrowIfCancellationRequested();

                        // GetFullPath collapses ".." segments, so an entry such as "../x.dll"
                        // resolves outside destinationRoot and is refused; a rooted entry name
                        // likewise fails the prefix test.
                        string entryPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                        if (!entryPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("解压路径超出目标文件夹: " + entry.FullName);
                        }

                        // 如果是目录，创建目录
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(entryPath);
                        }
                        else
                        {
                            // Creates parent folders for entries whose directory has no entry of
                            // its own in the archive.
                            Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                            using (Stream entryStream = entry.Open())
                            {
                                using (FileStream fileStream = File.Create(entryPath))
                                {
                                    byte[] buffer = new byte[8192]; // 8KB缓冲区
                                    int bytesRead;
                                    long entryExtractedBytes = 0;

                                    while ((bytesRead = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        // 再次检查是否取消，确保在文件解压过程中也能响应
                                        cancellationToken.ThrowIfCancellationRequested();

                                        fileStream.Write(buffer, 0, bytesRead);
                                        entryExtractedBytes += bytesRead;
                                        extractedBytes += bytesRead;

                                        // 计算并更新进度（解压阶段占30%）
                                        double progressPercentage = ((double)extractedBytes / totalUncompressedSize) * 30;
                                        this.Dispatcher.Invoke(() =>
                                        {
                                            progressBar.Value = Math.Round(progressPercentage, 4);
                                        });
                                    }
                                }
                            }
                            AddLog("已解压: " + entry.FullName);
                        }
                    }
                }
            }, cancellationToken);

            AddLog("解压完成");
        }
        catch (Exception ex)
        {
            AddLog($"解压失败: " + ex.Message);
            // Rethrows after logging so Update skips copying and cleanup and shows the error box.
            throw;
        }
    }

    /// <summary>
    /// 复制文件夹中的所有文件到目标文件夹并显示进度
    /// </summary>
    /// <param name="sourceFolder">源文件夹路径</param>
    /// <param name="targetFolder">目标文件夹路径</param>
    /// <param name="cancellationToken">取消令牌</param>
    private async Task CopyFolderWithProgress(string sourceFolder, string targetFolder, CancellationToken cancellationToken)
    {
        // A missing source folder aborts the update through Update's catch.
        if (!Directory.Exists(sourceFolder))
        {
            throw new DirectoryNotFoundException("源文件夹不存在: " + sourceFolder);
        }

        // 获取源文件夹中所有文件
        string[] files = Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories);

        // 计算总文件大小
        long totalBytes = 0;
        long copiedBytes = 0;

        foreach (string file in files)
        {
            FileInfo fileInfo = new FileInfo(file);
            totalBytes += fileInfo.Length;
        }
        AddLog($"找到 {files.Length} 个文件，总计 {FormatBytes(totalBytes)}");

        // 创建目标文件夹的子目录结构
        string[] directories = Directory.GetDirectories(sourceFolder, "*", SearchOption.AllDirectories);
        foreach (string dirPath in directories)
        {
            // The +1 skips the separator after the root; this assumes sourceFolder has no trailing
            // separator, as Update passes it. "D:\p\pkg\bin" becomes "bin".
            string relativePath = dirPath.Substring(sourceFolder.Length + 1);
            // Creating every directory first also reproduces empty folders, which the file loop
            // alone would skip.
            Directory.CreateDirectory(Path.Combine(targetFolder, relativePath));
        }

        // 复制文件
        foreach (string sourceFilePath in files)
        {
            // 检查是否取消
            cancellationToken.ThrowIfCancellationRequested();

            string relativePath = sourceFilePath.Substring(sourceFolder.Length + 1);
            string targetFilePath = Path.Combine(targetFolder, relativePath);

            // 确保目标文件夹存在
            Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));

            // 获取文件大小
            FileInfo fileInfo = new FileInfo(sourceFilePath);
            long fileSize = fileInfo.Length;

            // 更新当前复制文件信息
            AddLog("正在复制: " + relativePath);
            // 复制文件并更新进度
            await CopyFileWithProgress(sourceFilePath, targetFilePath, fileSize, (bytesCopied) =>
            {
                // 计算整体进度（复制阶段占70%）
                copiedBytes += bytesCopied;
                // bytesCopied is one chunk, so copiedBytes keeps the running total; 35 MB of 70 MB
                // gives 0.5 × 70 + 30 = 65.
                double progressPercentage = ((double)copiedBytes / totalBytes) * 70 + 30;

                // 更新进度条
                this.Dispatcher.Invoke(() =>
                {
                    progressBar.Value = progressPercentage; // 进度条最大值为100
                });

            }, cancellationToken);
        }

        // Sets the bar to exactly 100 after the loop, including when there are no files and no
        // progress callback ever runs.
        progressBar.Value = 100; // 确保进度条达到最大
    }

    // 添加异步文件复制方法
    private async Task CopyFileWithProgress(
        string sourceFile,
        string targetFile,
        long fileSize,
        Action<long> onProgress,
        CancellationToken cancellationToken)
    {
        // Each chunk read is reported once, so progress is updated at most once per megabyte.
        byte[] buffer = new byte[1024 * 1024]; // 1MB缓冲区
        long totalBytesRead = 0;

        using (FileStream sourceStream = new FileStream(
            sourceFile,
            FileMode.Open,
            FileAccess.Read))
        {
            // FileMode.Create truncates an existing target, so installed files are replaced rather
            // than appended to.
            using (FileStream targetStream = new FileStream(
                targetFile,
                FileMode.Create,
                FileAccess.Write))
            {
                int bytesRead;
                // 使用异步读取
                while ((bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    // 检查是否取消
                    cancellationToken.ThrowIfCancellationRequested();

                    // 使用异步写入
                    await targetStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    totalBytesRead += bytesRead;

                    // 报告进度
                    onProgress.Invoke(bytesRead);
                }
            }
        }
    }
    private void AddLog(string message)
    {
        // Formats each message with a 24-hour timestamp, e.g. "[14:05:09] 解压完成".
        string logEntry = $"[{DateTime.Now:HH:mm:ss}] {message}";
        
    }

    private string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double size = bytes;
        int order = 0;
        // Divides by 1024 until the size drops below 1024 or the unit reaches GB. For example,
        // 1536 gives "1.5 KB", while 5 TB stays in GB as "5120 GB".
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        // "0.##" prints up to two decimals and drops trailing zeros, so 2048 bytes gives "2 KB".
        return $"{size:0.##} {sizes[order]}";
    }
}
