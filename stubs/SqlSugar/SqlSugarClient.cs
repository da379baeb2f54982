// Stand-in for the SqlSugarCore package (not served here), written from this program's callers.
// It keeps the rows in the SQLite file named by the connection string, through Microsoft.Data.Sqlite.
// The connection string's "password=" is ignored: plain SQLite has no encryption, so the file is
// opened (and created) unencrypted.
// Calls may come from several threads at once: every call opens its own connection and holds a lock
// kept per database file, so calls on one file run one after another. The async methods run on the
// thread pool and never need the caller's synchronization context.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SqlSugar
{
    /// <summary>
    /// Reads and writes the tables of one database. Entities are classes with a parameterless
    /// constructor whose public settable properties of a simple type (int, double, bool, string,
    /// DateTime, and their nullable forms) are the columns.
    /// </summary>
    public interface ISqlSugarClient
    {
        ICodeFirst CodeFirst { get; }
        ISugarQueryable<T> Queryable<T>() where T : class, new();
        IInsertable<T> Insertable<T>(T insertObj) where T : class, new();
        IInsertable<T> Insertable<T>(List<T> insertObjs) where T : class, new();
        /// <summary>
        /// Writes every column of <paramref name="updateObj"/> to the row with its primary key.
        /// </summary>
        IUpdateable<T> Updateable<T>(T updateObj) where T : class, new();
        /// <summary>
        /// Writes the columns named by SetColumns to the rows chosen by Where.
        /// </summary>
        IUpdateable<T> Updateable<T>() where T : class, new();
        IDeleteable<T> Deleteable<T>(object primaryKeyValue) where T : class, new();
    }

    public interface ICodeFirst
    {
        /// <summary>
        /// Creates the table of each entity type if it is missing, and adds the columns a table
        /// lacks (added columns allow NULL).
        /// </summary>
        void InitTables(params Type[] entityTypes);
    }

    /// <summary>
    /// One SQLite database.
    /// </summary>
    public class SqlSugarClient : ISqlSugarClient, ICodeFirst
    {
        private static readonly ConcurrentDictionary<string, object> FileLocks = new(StringComparer.OrdinalIgnoreCase);
        private readonly string _connectionString;
        private readonly object _fileLock;

        public SqlSugarClient(ConnectionConfig config)
        {
            var builder = new SqliteConnectionStringBuilder(config.ConnectionString);
            builder.Remove("Password");
            _connectionString = builder.ToString();
            _fileLock = FileLocks.GetOrAdd(Path.GetFullPath(builder.DataSource), _ => new object());
        }

        public ICodeFirst CodeFirst => this;

        public ISugarQueryable<T> Queryable<T>() where T : class, new() => new SugarQueryable<T>(this, EntityInfo.Of(typeof(T)).Table);

        public IInsertable<T> Insertable<T>(T insertObj) where T : class, new() => new SugarInsertable<T>(this, new List<T> { insertObj });

        public IInsertable<T> Insertable<T>(List<T> insertObjs) where T : class, new() => new SugarInsertable<T>(this, insertObjs);

        public IUpdateable<T> Updateable<T>(T updateObj) where T : class, new() => new SugarUpdateable<T>(this, updateObj);

        public IUpdateable<T> Updateable<T>() where T : class, new() => new SugarUpdateable<T>(this, null);

        public IDeleteable<T> Deleteable<T>(object primaryKeyValue) where T : class, new() => new SugarDeleteable<T>(this, primaryKeyValue);

        void ICodeFirst.InitTables(params Type[] entityTypes)
        {
            Run(connection =>
            {
                foreach (var info in entityTypes.Select(EntityInfo.Of))
                {
                    var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (var command = Command(connection, $"PRAGMA table_info({Quote(info.Table)})", []))
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read()) existing.Add(reader.GetString(1));
                    }
                    var sql = existing.Count == 0
                        ? $"CREATE TABLE {Quote(info.Table)} (\n  {string.Join(",\n  ", info.Columns.Select(c => c.Definition(true)))}\n)"
                        : string.Concat(info.Columns.Where(c => !existing.Contains(c.Name))
                            .Select(c => $"ALTER TABLE {Quote(info.Table)} ADD COLUMN {c.Definition(false)};\n"));
                    if (sql.Length > 0)
                    {
                        using var command = Command(connection, sql, []);
                        command.ExecuteNonQuery();
                    }
                }
                return 0;
            });
        }

        internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        internal T Run<T>(Func<SqliteConnection, T> work)
        {
            lock (_fileLock)
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                return work(connection);
            }
        }

        /// <summary>
        /// A command whose values are bound as @p0, @p1, … in order.
        /// </summary>
        internal static SqliteCommand Command(SqliteConnection connection, string sql, IEnumerable<object> args)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var value in args) command.Parameters.AddWithValue("@p" + command.Parameters.Count, value ?? DBNull.Value);
            return command;
        }

        internal int Execute(string sql, List<object> args) => Run(connection =>
        {
            using var command = Command(connection, sql, args);
            return command.ExecuteNonQuery();
        });

        internal List<TResult> Query<TResult>(string sql, List<object> args) => Run(connection =>
        {
            using var command = Command(connection, sql, args);
            using var reader = command.ExecuteReader();
            var result = new List<TResult>();
            var scalar = EntityInfo.IsSimple(typeof(TResult));
            var setters = Enumerable.Range(0, reader.FieldCount).Select(i => EntityInfo.Setter(typeof(TResult), reader.GetName(i))).ToArray();
            while (reader.Read())
            {
                if (scalar)
                {
                    result.Add((TResult)EntityInfo.FromDb(reader.GetValue(0), typeof(TResult)));
                    continue;
                }
                var item = Activator.CreateInstance<TResult>();
                for (int i = 0; i < setters.Length; i++)
                {
                    setters[i]?.SetValue(item, EntityInfo.FromDb(reader.GetValue(i), setters[i].PropertyType));
                }
                result.Add(item);
            }
            return result;
        });
    }

    /// <summary>
    /// Several databases, each fetched by its ConfigId.
    /// </summary>
    public class SqlSugarScope
    {
        private readonly Dictionary<string, SqlSugarClient> _clients = new();

        /// <param name="configAction">Called once with each database's client.</param>
        public SqlSugarScope(List<ConnectionConfig> configs, Action<SqlSugarClient> configAction = null)
        {
            foreach (var config in configs)
            {
                var client = new SqlSugarClient(config);
                configAction?.Invoke(client);
                _clients[Convert.ToString(config.ConfigId, CultureInfo.InvariantCulture)] = client;
            }
        }

        public SqlSugarClient GetConnection(object configId) => _clients[Convert.ToString(configId, CultureInfo.InvariantCulture)];
    }

    /// <summary>
    /// How an entity type maps to its table.
    /// </summary>
    internal class EntityInfo
    {
        private static readonly ConcurrentDictionary<Type, EntityInfo> Cache = new();
        private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> Setters = new();

        public string Table;
        public List<EntityColumn> Columns;

        public static EntityInfo Of(Type type) => Cache.GetOrAdd(type, t => new EntityInfo
        {
            Table = t.GetCustomAttribute<SugarTable>()?.TableName ?? t.Name,
            Columns = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && IsSimple(p.PropertyType))
                .Select(p => new EntityColumn(p)).ToList()
        });

        public EntityColumn Key(string use) =>
            Columns.SingleOrDefault(c => c.IsPrimaryKey)
            ?? throw new InvalidOperationException($"{use} needs a [SugarColumn(IsPrimaryKey = true)] property on the entity of table {Table}");

        /// <summary>
        /// The settable property a result column fills (names match without regard to case), or null.
        /// </summary>
        public static PropertyInfo Setter(Type type, string column) =>
            Setters.GetOrAdd(type, t =>
            {
                var map = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && IsSimple(p.PropertyType)))
                    map.TryAdd(p.Name, p);
                return map;
            }).GetValueOrDefault(column);

        /// <summary>
        /// The SQLite column type of a property type, or null when it is not a column.
        /// </summary>
        public static string SqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Boolean or TypeCode.Int32 => "INTEGER",
                TypeCode.Double => "REAL",
                TypeCode.DateTime => "DATETIME",
                TypeCode.String => "TEXT",
                _ => null
            };
        }

        public static bool IsSimple(Type type) => SqlType(type) != null;

        public static object FromDb(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value is null or DBNull) return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            if (target == typeof(bool)) return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            if (target == typeof(DateTime) && value is string text) return DateTime.Parse(text, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    internal class EntityColumn
    {
        public readonly PropertyInfo Property;
        public readonly string Name;
        public readonly bool IsPrimaryKey, IsIdentity;
        private readonly bool _isNullable;
        private readonly string _description;

        public EntityColumn(PropertyInfo property)
        {
            var attribute = property.GetCustomAttribute<SugarColumn>();
            Property = property;
            Name = property.Name;
            IsPrimaryKey = attribute?.IsPrimaryKey == true || attribute?.IsIdentity == true;
            IsIdentity = attribute?.IsIdentity == true;
            // Strings may hold null; value types only when nullable or marked IsNullable.
            _isNullable = attribute?.IsNullable == true || !property.PropertyType.IsValueType
                || Nullable.GetUnderlyingType(property.PropertyType) != null;
            _description = attribute?.ColumnDescription;
        }

        public string Definition(bool creating)
        {
            var sql = SqlSugarClient.Quote(Name) + " "
                + (IsIdentity ? "INTEGER PRIMARY KEY AUTOINCREMENT"
                    : EntityInfo.SqlType(Property.PropertyType) + (creating && IsPrimaryKey ? " PRIMARY KEY" : "")
                      + (creating && !_isNullable ? " NOT NULL" : ""));
            return _description == null ? sql : $"{sql} /* {_description.Replace("*/", "* /")} */";
        }
    }
}
