using SqlSugar;
using System;

namespace ModularEngineer
{
    /// <summary>
    /// 项目模型（导入或上传的模型）
    /// </summary>
    [SugarTable("ProjectModel")]
    public class ProjectModel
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
        /// 目录ID
        /// </summary>
        [SugarColumn(ColumnDescription = "目录ID")]
        public int DirectoryId { get; set; }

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
        /// 原始文件路径
        /// </summary>
        [SugarColumn(ColumnDescription = "原始文件路径")]
        public string OriginalFilePath { get; set; } = string.Empty;

        /// <summary>
        /// 模型大小（MB）
        /// </summary>
        [SugarColumn(ColumnDescription = "模型大小")]
        public double ModelSize { get; set; }

        /// <summary>
        /// 上传时间
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "上传时间")]
        public DateTime? UploadTime { get; set; }

        /// <summary>
        /// 文件的SHA256哈希
        /// </summary>
        [SugarColumn(ColumnDescription = "模型文件哈希")]
        public string ModelId { get; set; } = string.Empty;

        /// <summary>
        /// 状态：0 等待，100 完成，小于0 失败
        /// </summary>
        [SugarColumn(ColumnDescription = "状态")]
        public int Status { get; set; }

        /// <summary>
        /// 轻量化进度
        /// </summary>
        [SugarColumn(ColumnDescription = "轻量化进度")]
        public double LightweightProgress { get; set; }

        /// <summary>
        /// 文件后缀
        /// </summary>
        [SugarColumn(ColumnDescription = "文件后缀")]
        public string Suffix { get; set; } = string.Empty;

        /// <summary>
        /// 转换类型（ConvertType 枚举名）
        /// </summary>
        [SugarColumn(ColumnDescription = "转换类型")]
        public string ConvertType { get; set; } = string.Empty;

        /// <summary>
        /// 模型类型：CAD / BIM
        /// </summary>
        [SugarColumn(ColumnDescription = "模型类型")]
        public string ModelType { get; set; } = string.Empty;

        /// <summary>
        /// 转换配置
        /// </summary>
        [SugarColumn(ColumnDescription = "ConfigJson")]
        public string ConfigJson { get; set; } = string.Empty;

        /// <summary>
        /// 失败错误信息
        /// </summary>
        [SugarColumn(ColumnDescription = "失败错误信息")]
        public string ErrMsg { get; set; } = string.Empty;

        /// <summary>
        /// 轻量化名称（上传到转换站后的名称）
        /// </summary>
        [SugarColumn(ColumnDescription = "轻量化名称")]
        public string LightweightName { get; set; } = string.Empty;

        /// <summary>
        /// 轻量化类型：1 本地转换，2 上传到转换站. A row starts local: ImportModel leaves it
        /// unset, and ModelScanService converts only waiting rows of type 1.
        /// </summary>
        [SugarColumn(ColumnDescription = "轻量化类型")]
        public int LightweightType { get; set; } = 1;

        /// <summary>
        /// 是否已付费
        /// </summary>
        [SugarColumn(ColumnDescription = "是否已付费")]
        public bool IsPay { get; set; }

        /// <summary>
        /// 展示次数
        /// </summary>
        [SugarColumn(ColumnDescription = "展示次数")]
        public int ShowCount { get; set; }

        /// <summary>
        /// 最后修改时间
        /// </summary>
        [SugarColumn(IsNullable = true, ColumnDescription = "最后修改时间")]
        public DateTime? LastModificationTime { get; set; }
    }
}
