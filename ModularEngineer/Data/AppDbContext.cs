using ModularEngineer;
using SqlSugar;
using ModularEngineer.Data;
namespace ModularEngineer.Data
{
    /// <summary>
    /// Connection settings with two flags that let initialisation of the schema and of seed data be
    /// switched off.
    /// </summary>
    public sealed class DbConnectionConfig : ConnectionConfig
    {
        /// <summary>
        /// Both flags default to true, so they must be set false explicitly to skip initialisation.
        /// </summary>
        public bool EnableInitDb { get; set; } = true;
        public bool EnableInitSeed { get; set; } = true;
    }

    /// <summary>
    /// Global access point to the database: App.InitDB sets the scope once at startup, and the
    /// repositories read it.
    /// </summary>
    public static class AppDbContext
    {
        public static SqlSugarScope Scope { get; set; }
    }
}

namespace ModularEngineer.Data.Models
{
    /// <summary>
    /// 模型导出任务
    /// </summary>
    public class ModelExportTask
    {
        /// <summary>
        /// 项目模型
        /// </summary>
        public ProjectModelDto ProjectModel { get; set; }
        /// <summary>
        /// 项目模型导出
        /// </summary>
        public ModelExport ExportRecord { get; set; }
    }
}
