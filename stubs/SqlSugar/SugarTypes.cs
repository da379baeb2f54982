// Stand-in for the SqlSugarCore package (not served here), written from this program's callers:
// only the settings, attributes, enums and the list extension they use.
namespace SqlSugar
{
    /// <summary>
    /// The database kinds the program opens; it opens only SQLite files.
    /// </summary>
    public enum DbType
    {
        Sqlite
    }

    public enum OrderByType
    {
        Asc,
        Desc
    }

    /// <summary>
    /// Named by a using alias in the program; none of its members is used.
    /// </summary>
    public enum Operator
    {
    }

    /// <summary>
    /// One database: the key it is fetched by from a <see cref="SqlSugarScope"/>, and how to open it.
    /// </summary>
    public class ConnectionConfig
    {
        public object ConfigId { get; set; }
        public string ConnectionString { get; set; }
        public DbType DbType { get; set; }
    }

    /// <summary>
    /// The table an entity is stored in; without it the class name is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SugarTable : Attribute
    {
        public SugarTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }
    }

    /// <summary>
    /// How a property is stored. The column is named after the property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        /// <summary>
        /// The database numbers the rows: the column is INTEGER PRIMARY KEY AUTOINCREMENT and is
        /// left out of inserts.
        /// </summary>
        public bool IsIdentity { get; set; }
        public bool IsNullable { get; set; }
        /// <summary>
        /// Kept as a comment beside the column in the table's CREATE statement.
        /// </summary>
        public string ColumnDescription { get; set; }
    }

    public static class CommonExtensions
    {
        /// <summary>
        /// Filters by <paramref name="predicate"/> only when <paramref name="isOk"/> is true.
        /// </summary>
        public static IEnumerable<T> WhereIF<T>(this IEnumerable<T> thisValue, bool isOk, Func<T, bool> predicate)
        {
            return isOk ? thisValue.Where(predicate) : thisValue;
        }
    }
}
