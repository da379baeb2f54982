using SqlSugar;
using System;

namespace ModularEngineer
{
    /// <summary>
    /// 模型导出
    /// </summary>
    [SugarTable("ModelExport")]
    public class ModelExport
    {
        /// <summary>
        /// 主键
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnDescription = "主键")]
        public int Id { get; set; }

        /// <summary>
        /// 项目ID
        /// </summary>
        [SugarColumn(ColumnDescription = "项目ID")]
        public int ProjectId { get; set; }

        /// <summary>
        /// 模型ID
        /// </summary>
        [SugarColumn(ColumnDescription = "模型ID")]
        public int ModelId { get; set; }

        /// <summary>
        /// 模型名称
        /// </summary>
        [SugarColumn(ColumnDescription = "模型名称")]
        public string ModelName { get; set; } = string.Empty;

        /// <summary>
        /// 原始名称
        /// </summary>
        [SugarColumn(ColumnDescription = "原始名称")]
        public string OriginalName { get; set; } = string.Empty;



        /// <summary>
        /// 导出日期
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "导出日期")]
        public DateTime? ExportDate { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        [SugarColumn(ColumnDescription = "状态")]
        public int Status { get; set; }


        /// <summary>
        /// 创建时间
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "创建时间")]
        public DateTime? CreateTime { get; set; }

        /// <summary>
        /// 最后修改时间
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "最后修改时间")]
        public DateTime? LastModificationTime { get; set; }
        /// <summary>
        /// 导出类型
        /// </summary>
        [SugarColumn(ColumnDescription = "导出类型")]
        public string ExportType { get; set; } = string.Empty;
        /// <summary>
        /// 原始格式
        /// </summary>
        [SugarColumn(ColumnDescription = "原始格式")]
        public string OriginalFormat { get; set; } = string.Empty;
        /// <summary>
        /// 转换单位
        /// </summary>
        [SugarColumn(ColumnDescription = "转换单位")]
        public string ConvertUnit { get; set; }=string.Empty;


        /// <summary>
        /// 轻量化类型
        /// </summary>
        [SugarColumn(ColumnDescription = "轻量化类型")]
        public int LightweightType { get; set; }

        /// <summary>
        /// 导出文件路径
        /// </summary>
        [SugarColumn(ColumnDescription = "导出文件路径")]
        public string ExportFilePath { get; set; } = string.Empty;

        /// <summary>
        /// 导出失败错误信息
        /// </summary>
        [SugarColumn(ColumnDescription = "导出失败错误信息")]
        public string ErrMsg { get; set; } = string.Empty;

        /// <summary>
        /// 是否已付费
        /// </summary>
        [SugarColumn(ColumnDescription = "是否已付费")]
        public bool IsPay { get; set; }
        /// <summary>
        /// ConfigJson
        /// </summary>
        [SugarColumn(ColumnDescription = "ConfigJson")]
        public string ConfigJson { get; set; }= string.Empty;
        /// <summary>
        /// 文件后缀
        /// </summary>
        [SugarColumn(ColumnDescription = "文件后缀")]
        public string Suffix { get; set; } = string.Empty;
        /// <summary>
        /// 轻量化名称
        /// </summary>
        [SugarColumn(ColumnDescription = "轻量化名称")]
        public string LightweightName { get; set; } = string.Empty;
    }
}
