namespace ModularEngineer.Services;
/// <summary>
/// 日志级别枚举
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// 调试级别，用于详细的调试信息
    /// </summary>
    Debug,
    
    /// <summary>
    /// 信息级别，用于常规信息记录
    /// </summary>
    Info,
    
    /// <summary>
    /// 警告级别，用于潜在的问题或异常情况
    /// </summary>
    Warning,
    
    /// <summary>
    /// 错误级别，用于应用程序错误
    /// </summary>
    Error,
    
    /// <summary>
    /// 严重错误级别，用于严重的应用程序错误
    /// </summary>
    Critical
} 
