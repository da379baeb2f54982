/*
 * Separates lightweight tasks from format-conversion tasks.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace ModularEngineer.Services
{
    /// <summary>
    /// 任务类型
    /// </summary>
    public enum TaskType
    {
        Lightweight,
        FormatConversion
    }
}
