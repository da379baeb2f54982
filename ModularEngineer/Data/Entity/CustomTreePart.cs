using SqlSugar;

namespace ModularEngineer.Data.Entity
{
    /// <summary>
    /// 自定义树节点下的构件
    /// </summary>
    [SugarTable("CustomTreePart")]
    public class CustomTreePart
    {
        /// <summary>
        /// 主键
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnDescription = "主键")]
        public int Id { get; set; }

        /// <summary>
        /// 自定义树节点ID
        /// </summary>
        [SugarColumn(ColumnDescription = "自定义树节点ID")]
        public int CustomTreeId { get; set; }

        /// <summary>
        /// 构件ID
        /// </summary>
        [SugarColumn(ColumnDescription = "构件ID")]
        public string ExternalId { get; set; } = string.Empty;
    }
}
