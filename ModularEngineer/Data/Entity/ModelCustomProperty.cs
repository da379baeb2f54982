using ModularEngineer.ViewModel;
using SqlSugar;

namespace ModularEngineer.Data.Entity
{
    /// <summary>
    /// 用户为构件添加的自定义属性；专业、分组、名称和值来自 ModelAttributeModel
    /// </summary>
    [SugarTable("ModelCustomProperty")]
    public class ModelCustomProperty : ModelAttributeModel
    {
        /// <summary>
        /// 主键
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnDescription = "主键")]
        public int id { get; set; }

        /// <summary>
        /// 项目模型ID
        /// </summary>
        [SugarColumn(ColumnDescription = "项目模型ID")]
        public int ModelId { get; set; }

        /// <summary>
        /// 构件ID
        /// </summary>
        [SugarColumn(ColumnDescription = "构件ID")]
        public string externalId { get; set; }
    }
}
