using SqlSugar;

namespace ModularEngineer.Data.Entity
{
    /// <summary>
    /// 自定义树节点
    /// </summary>
    [SugarTable("CustomTree")]
    public class CustomTreeEntity
    {
        /// <summary>
        /// 主键
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnDescription = "主键")]
        public int Id { get; set; }

        /// <summary>
        /// 父节点ID，0 为根
        /// </summary>
        [SugarColumn(ColumnDescription = "父节点ID")]
        public int ParentId { get; set; }

        /// <summary>
        /// 层级
        /// </summary>
        [SugarColumn(ColumnDescription = "层级")]
        public int Level { get; set; }

        /// <summary>
        /// 项目模型ID
        /// </summary>
        [SugarColumn(ColumnDescription = "项目模型ID")]
        public int ProjectModelId { get; set; }

        /// <summary>
        /// 项目ID
        /// </summary>
        [SugarColumn(ColumnDescription = "项目ID")]
        public int ProjectId { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "名称")]
        public string Name { get; set; }

        /// <summary>
        /// 构件数量
        /// </summary>
        [SugarColumn(ColumnDescription = "构件数量")]
        public int ExtCount { get; set; }

        /// <summary>
        /// 1 按属性值分组，2 未归类构件（构件存于 CustomTreePart）
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "类型")]
        public int? Type { get; set; }

        /// <summary>
        /// 属性名称
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "属性名称")]
        public string PropertyName { get; set; }

        /// <summary>
        /// 属性值
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "属性值")]
        public string PropertyValue { get; set; }
    }
}
