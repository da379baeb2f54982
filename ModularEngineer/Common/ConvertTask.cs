using System.Threading.Tasks;

namespace ModularEngineer.Common;

/// <summary>
/// 存储：单条转换任务状态和信息
/// </summary>
public record ConvertTask
{
    #region 模型属性
    /// <summary>
    /// 转换项目Id
    /// </summary>
    public int projectId { get; set; }
    /// <summary>
    /// 转换模型Id
    /// </summary>
    public int modelId { get; set; }
    /// <summary>
    /// 模型原文件路径
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// CAD文件转换后的临时文件路径——用于UI显示收集
    /// </summary>
    public string ConvertPath { get; set; } = string.Empty;
    /// <summary>
    /// 转换类型
    /// </summary>
    public ConvertType Type { get; set; }
    /// <summary>
    /// 轻量化类型
    /// </summary>
    public OutputType ExportType { get; set; }=   OutputType.eGlzip;
    /// <summary>
    /// 是否加密
    /// </summary>
    public bool Encrypt { get; set; } = true;
    /// <summary>
    /// 是否停止转换
    /// </summary>
    public bool Stop { get; set; }
    /// <summary>
    /// 快速模式转换进度
    /// </summary>
    public int Progress { get; set; }
    /// <summary>
    /// 线程任务
    /// </summary>
    public Task? Task { get; set; }
    /// <summary>
    /// 转换任务进程，用于强制关闭
    /// </summary>
    public System.Diagnostics.Process? ConvertProcess { get; set; }
    /// <summary>
    /// 转换后轻量化模型文件大小
    /// </summary>
    public double OutputFileSize { get; set; } = 300;
    /// <summary>
    /// 输入文件路径
    /// </summary>
    public string Input { get; set; } = string.Empty;
    /// <summary>
    /// 输出文件路径
    /// </summary>

    public string Output { get; set; } = string.Empty;

    /// <summary>
    /// 密码
    /// </summary>
    public string Pwd { get; set; } = string.Empty;
    #endregion
}
