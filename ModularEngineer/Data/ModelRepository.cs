using Microsoft.Data.Sqlite;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.Models;
using ModularEngineer.Data.SqlSugar;
using ModularEngineer.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModularEngineer.Data
{
    /// <summary>
    /// Reads the database a conversion writes next to a model's tiles
    /// (&lt;ModelOutputPath&gt;/&lt;ProjectId&gt;/&lt;name&gt;/&lt;name&gt;.db). Its tables:
    ///
    ///   ModelTree     (glid TEXT, pGlid TEXT, name TEXT, externalId TEXT)   the tree by floor
    ///   ModelType     (glid TEXT, pGlid TEXT, name TEXT, externalId TEXT)   the tree by type
    ///   ModelProperty (externalId TEXT, propertySetName TEXT, propertyname TEXT, value TEXT)
    ///   ModelSchedule (id INTEGER, name TEXT, fileName TEXT)                files in &lt;name&gt;/schedule
    ///
    /// In both trees pGlid "0" marks a root, externalId "0" a group node and any other externalId
    /// a component. A tree node id of "-1" stands for the whole model. The custom properties of a
    /// model (ModelCustomProperty) and the custom trees live in the project database and are read
    /// from there; rows of the model's own properties have DataType 1, custom ones DataType 2.
    /// </summary>
    public class ModelRepository
    {
        private const int ModelData = 1;
        private const int CustomData = 2;
        private readonly string _connectionString;

        public ModelRepository(string dbPath)
        {
            // No pooling, so the file is not held open after a read and the model folder can be
            // deleted.
            _connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString();
        }

        /// <summary>
        /// 楼层树子节点
        /// </summary>
        public IEnumerable<ModelTree> GetModelTree(string pglid)
        {
            return Query("SELECT glid, pGlid, name, externalId FROM ModelTree WHERE pGlid = @p0 ORDER BY rowid",
                r => new ModelTree { glid = r.GetString(0), pGlid = r.GetString(1), name = Text(r, 2), externalId = r.GetString(3) }, pglid);
        }

        /// <summary>
        /// 类型树子节点
        /// </summary>
        public IEnumerable<ModelType> GetModelType(string pglid)
        {
            return Query("SELECT glid, pGlid, name, externalId FROM ModelType WHERE pGlid = @p0 ORDER BY rowid",
                r => new ModelType { glid = r.GetString(0), pGlid = r.GetString(1), name = Text(r, 2), externalId = r.GetString(3) }, pglid);
        }

        /// <summary>
        /// 楼层树节点下全部构件，形如 "modelId^externalId"
        /// </summary>
        public IEnumerable<string> GetModelTreeAllExternalIdsByPglid(string pglid, string modelId)
        {
            return ComponentsUnder("ModelTree", pglid).Select(p => modelId + "^" + p).ToList();
        }

        /// <summary>
        /// 类型树节点下全部构件，形如 "modelId^externalId"
        /// </summary>
        public IEnumerable<string> GetModelTypeAllExternalIdsByPglid(string pglid, string modelId)
        {
            return ComponentsUnder("ModelType", pglid).Select(p => modelId + "^" + p).ToList();
        }

        /// <summary>
        /// 属性名称和值都相同的构件（含自定义属性）
        /// </summary>
        public List<string> GetCustomizeTreeExtId(string propertyName, string propertyValue, int modelId)
        {
            var ids = Query("SELECT DISTINCT externalId FROM ModelProperty WHERE propertyname = @p0 AND value = @p1",
                r => r.GetString(0), propertyName, propertyValue);
            ids.AddRange(CustomProperties(modelId)
                .Where(p => p.propertyname == propertyName && p.value == propertyValue)
                .Select(p => p.externalId));
            return ids.Distinct().ToList();
        }

        /// <summary>
        /// 构件属性
        /// </summary>
        public IEnumerable<ModelPropertyListDto> GetModelProperty(string externalId)
        {
            return Query("SELECT externalId, propertySetName, propertyname, value FROM ModelProperty WHERE externalId = @p0 ORDER BY rowid",
                ReadProperty, externalId);
        }

        /// <summary>
        /// 构件的自定义属性（id 为 ModelCustomProperty.id）
        /// </summary>
        public IEnumerable<ModelPropertyListDto> GetCustomModelProperty(string externalId, int modelId)
        {
            return CustomProperties(modelId).Where(p => p.externalId == externalId).ToList();
        }

        /// <summary>
        /// 树节点（type 1 楼层树，2 类型树，3 自定义树）下全部构件ID
        /// </summary>
        public List<string> GetExternalIds(string childId, int type, int modelId)
        {
            if (type == 3 && childId != "-1")
            {
                return CustomTreeComponents(int.Parse(childId), modelId);
            }
            return ComponentsUnder(type == 2 ? "ModelType" : "ModelTree", childId);
        }

        /// <summary>
        /// 全部属性分组和名称（含自定义属性）
        /// </summary>
        public List<PropertySetNameDto> GetPropertySetNameList(int modelId)
        {
            var list = Query("SELECT DISTINCT propertySetName, propertyname FROM ModelProperty",
                r => new PropertySetNameDto { propertySetName = Text(r, 0), propertyname = Text(r, 1), DataType = ModelData });
            list.AddRange(CustomProperties(modelId)
                .Select(p => (p.propertySetName, p.propertyname)).Distinct()
                .Select(p => new PropertySetNameDto { propertySetName = p.propertySetName, propertyname = p.propertyname, DataType = CustomData }));
            return list;
        }

        /// <summary>
        /// 模型全部属性（含自定义属性）
        /// </summary>
        public List<ModelPropertyListDto> GetOtherModelProperty(int modelId)
        {
            var list = Query("SELECT externalId, propertySetName, propertyname, value FROM ModelProperty ORDER BY rowid", ReadProperty);
            list.AddRange(CustomProperties(modelId));
            return list;
        }

        /// <summary>
        /// 树节点下构件的属性分组和名称，以及这些构件ID
        /// </summary>
        public GroupPropertyResult GetGroupProperty(string childId, int type, int modelId)
        {
            var externalIds = GetExternalIds(childId, type, modelId);
            var propertys = PropertiesOf(externalIds, modelId)
                .Select(p => (p.propertySetName, p.propertyname)).Distinct()
                .Select(p => new GroupPropertyDto { propertySetName = p.propertySetName, propertyname = p.propertyname })
                .ToList();
            return new GroupPropertyResult { propertys = propertys, externalIds = externalIds };
        }

        /// <summary>
        /// 构件的所选属性值
        /// </summary>
        public IEnumerable<ModelPropertyListDto> GetPropertyList(IEnumerable<GroupPropertyDto> selected, int modelId, List<string> externalIds)
        {
            var keys = selected.Select(p => (p.propertySetName, p.propertyname)).ToHashSet();
            return PropertiesOf(externalIds, modelId)
                .Where(p => keys.Contains((p.propertySetName, p.propertyname)))
                .ToList();
        }

        /// <summary>
        /// 明细表
        /// </summary>
        public List<ModelScheduleDto> GetSchedule()
        {
            return Query("SELECT id, name, fileName FROM ModelSchedule ORDER BY id",
                r => new ModelScheduleDto { id = r.GetInt32(0), name = Text(r, 1), fileName = Text(r, 2) });
        }

        /// <summary>
        /// Components (externalId other than "0") of the node and of everything below it; "-1"
        /// gives every component of the tree.
        /// </summary>
        private List<string> ComponentsUnder(string table, string glid)
        {
            if (glid == "-1")
            {
                return Query($"SELECT DISTINCT externalId FROM {table} WHERE externalId <> '0'", r => r.GetString(0));
            }
            return Query($@"WITH RECURSIVE sub(glid, externalId) AS (
                    SELECT glid, externalId FROM {table} WHERE glid = @p0
                    UNION SELECT t.glid, t.externalId FROM {table} t JOIN sub ON t.pGlid = sub.glid)
                SELECT DISTINCT externalId FROM sub WHERE externalId <> '0'", r => r.GetString(0), glid);
        }

        /// <summary>
        /// Components of a custom tree node: the stored parts of an "Untitled" node (Type 2), else
        /// those carrying the node's property value and those of every ancestor; the root holds
        /// every component that has a property.
        /// </summary>
        private List<string> CustomTreeComponents(int nodeId, int modelId)
        {
            var node = new SqlSugarRepository<CustomTreeEntity>().GetById(nodeId);
            if (node == null)
            {
                return new List<string>();
            }
            if (node.Type == 2)
            {
                return new SqlSugarRepository<CustomTreePart>().AsQueryable()
                    .Where(p => p.CustomTreeId == nodeId).ToList()
                    .Select(p => p.ExternalId).ToList();
            }
            if (node.ParentId == 0)
            {
                return GetOtherModelProperty(modelId).Select(p => p.externalId).Distinct().ToList();
            }
            var ids = GetCustomizeTreeExtId(node.PropertyName, node.PropertyValue, modelId);
            var parentIds = CustomTreeComponents(node.ParentId, modelId).ToHashSet();
            return ids.Where(parentIds.Contains).ToList();
        }

        /// <summary>
        /// Property rows (own and custom) of the given components, read in chunks of parameters.
        /// </summary>
        private List<ModelPropertyListDto> PropertiesOf(List<string> externalIds, int modelId)
        {
            var list = new List<ModelPropertyListDto>();
            foreach (var chunk in externalIds.Distinct().Chunk(500))
            {
                var names = string.Join(",", chunk.Select((_, i) => "@p" + i));
                list.AddRange(Query($"SELECT externalId, propertySetName, propertyname, value FROM ModelProperty WHERE externalId IN ({names}) ORDER BY rowid",
                    ReadProperty, chunk));
            }
            var idSet = externalIds.ToHashSet();
            list.AddRange(CustomProperties(modelId).Where(p => idSet.Contains(p.externalId)));
            return list;
        }

        /// <summary>
        /// The model's custom properties from the project database.
        /// </summary>
        private List<ModelPropertyListDto> CustomProperties(int modelId)
        {
            return new SqlSugarRepository<ModelCustomProperty>().AsQueryable()
                .Where(p => p.ModelId == modelId).ToList()
                .Select(p => new ModelPropertyListDto
                {
                    id = p.id,
                    externalId = p.externalId,
                    propertyTypeName = p.propertyTypeName,
                    propertySetName = p.propertySetName,
                    propertyname = p.propertyname,
                    value = p.value,
                    DataType = CustomData
                }).ToList();
        }

        private static ModelPropertyListDto ReadProperty(SqliteDataReader reader)
        {
            return new ModelPropertyListDto
            {
                externalId = reader.GetString(0),
                propertySetName = Text(reader, 1),
                propertyname = Text(reader, 2),
                value = Text(reader, 3),
                DataType = ModelData
            };
        }

        private static string Text(SqliteDataReader reader, int column) => reader.IsDBNull(column) ? null : reader.GetString(column);

        private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params string[] args)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, (object)args[i] ?? DBNull.Value);
            }
            var list = new List<T>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                list.Add(read(reader));
            }
            return list;
        }
    }
}
