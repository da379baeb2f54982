namespace ModularEngineer.Data.Entity
{
    /// <summary>
    /// A row of the ModelTree table in a converted model's own database. pGlid "0" marks a root;
    /// externalId "0" marks a group node, any other value is the component's id.
    /// </summary>
    public class ModelTree
    {
        public string glid { get; set; }
        public string pGlid { get; set; }
        public string name { get; set; }
        public string externalId { get; set; }
    }

    /// <summary>
    /// A row of the ModelType table (the tree by type) in a converted model's own database; same
    /// shape as ModelTree.
    /// </summary>
    public class ModelType : ModelTree
    {
    }

    /// <summary>
    /// Named by an alias in the attribute panel; nothing reads or writes a member of it.
    /// </summary>
    public class Model
    {
    }

    /// <summary>
    /// 导出文件定位方式（存于配置 LocationType）
    /// </summary>
    public enum ExportFileLocationTypeEnum
    {
        OriginToOrigin = 1,
        CommonOriginCoordinate = 2,
        DatumPointToDatumPoint = 3
    }
}
