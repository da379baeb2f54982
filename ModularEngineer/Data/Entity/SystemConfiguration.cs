using SqlSugar;

namespace ModularEngineer.Data.Entity
{
    /// <summary>
    /// 系统配置（键值对）
    /// </summary>
    [SugarTable("SystemConfiguration")]
    public class SystemConfiguration
    {
        /// <summary>
        /// 主键
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnDescription = "主键")]
        public int Id { get; set; }

        /// <summary>
        /// 配置键
        /// </summary>
        [SugarColumn(ColumnDescription = "配置键")]
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// 配置值
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "配置值")]
        public string Value { get; set; }
    }
}
