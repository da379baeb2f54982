// Stand-in for the SqlSugarCore package (not served here), written from this program's callers:
// the query, insert, update and delete chains, and the translation of their lambdas to SQL.
// A lambda is translated when it is passed in, on the caller's thread: every part of it that does not
// read the row (locals, fields, text box contents, static settings) is read then and sent as a
// parameter. The Execute…/First/ToList calls also take the entity values then, so the async forms only
// run the SQL on the thread pool.
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar
{
    public interface ISugarQueryable<T>
    {
        ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
        ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
        /// <summary>
        /// Groups by the columns of <c>x => new { x.A, x.B }</c>; each group gives one row, with
        /// SQLite's values for the other columns.
        /// </summary>
        ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression);
        /// <summary>
        /// One value per row, e.g. <c>p => p.Id</c>.
        /// </summary>
        ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression);
        /// <summary>
        /// The rows as <typeparamref name="TResult"/>: each column fills the same-named property.
        /// </summary>
        ISugarQueryable<TResult> Select<TResult>();
        /// <summary>
        /// The row with this primary key, or null.
        /// </summary>
        T InSingle(object pkValue);
        /// <summary>
        /// The first row, or null when there is none.
        /// </summary>
        T First();
        Task<T> FirstAsync();
        Task<T> FirstAsync(Expression<Func<T, bool>> expression);
        List<T> ToList();
        Task<List<T>> ToListAsync();
    }

    public interface IInsertable<T>
    {
        /// <returns>The number of rows inserted.</returns>
        int ExecuteCommand();
        Task<int> ExecuteCommandAsync();
        /// <returns>The identity of the (last) inserted row; the entity itself is not changed.</returns>
        Task<int> ExecuteReturnIdentityAsync();
    }

    public interface IUpdateable<T>
    {
        /// <summary>
        /// <c>it => it.Column == value</c> sets Column to value; call again for more columns.
        /// </summary>
        IUpdateable<T> SetColumns(Expression<Func<T, bool>> columns);
        IUpdateable<T> Where(Expression<Func<T, bool>> expression);
        /// <returns>The number of rows changed.</returns>
        int ExecuteCommand();
        Task<int> ExecuteCommandAsync();
        /// <returns>Whether any row changed.</returns>
        Task<bool> ExecuteCommandHasChangeAsync();
    }

    public interface IDeleteable<T>
    {
        /// <returns>Whether any row was deleted.</returns>
        Task<bool> ExecuteCommandHasChangeAsync();
    }

    internal class SugarQueryable<T> : ISugarQueryable<T>
    {
        private readonly SqlSugarClient _db;
        private readonly string _table, _select;
        private readonly List<object> _args;
        private readonly List<string> _where, _orderBy;
        private string _groupBy;

        public SugarQueryable(SqlSugarClient db, string table) : this(db, table, "*", new(), new(), new(), null)
        {
        }

        private SugarQueryable(SqlSugarClient db, string table, string select, List<object> args, List<string> where, List<string> orderBy, string groupBy)
        {
            (_db, _table, _select, _args, _where, _orderBy, _groupBy) = (db, table, select, args, where, orderBy, groupBy);
        }

        public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
        {
            _where.Add(SugarExpression.Sql(expression.Body, _args));
            return this;
        }

        public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc)
        {
            _orderBy.Add(SugarExpression.Sql(expression.Body, _args) + (type == OrderByType.Desc ? " DESC" : " ASC"));
            return this;
        }

        public ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression)
        {
            // The body must be an anonymous-type construction such as x => new { x.A, x.B }; a
            // single column such as x => x.A arrives as a member or Convert node and fails this
            // cast with InvalidCastException, whereas SqlSugar also accepts a single column.
            _groupBy = string.Join(", ", ((NewExpression)expression.Body).Arguments.Select(a => SugarExpression.Sql(a, _args)));
            return this;
        }

        /// <summary>
        /// The lambda body becomes the single SELECT item, so only one value per row comes back; a
        /// projection such as p =&gt; new { p.A, p.B } is a NewExpression that Sql rejects with
        /// NotSupportedException, whereas SqlSugar builds such objects.
        /// </summary>
        public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression) =>
            new SugarQueryable<TResult>(_db, _table, SugarExpression.Sql(expression.Body, _args), _args, _where, _orderBy, _groupBy);

        public ISugarQueryable<TResult> Select<TResult>() =>
            new SugarQueryable<TResult>(_db, _table, _select, _args, _where, _orderBy, _groupBy);

        public T InSingle(object pkValue)
        {
            _args.Add(pkValue);
            _where.Add($"{SqlSugarClient.Quote(EntityInfo.Of(typeof(T)).Key("InSingle").Name)} = @p{_args.Count - 1}");
            return First();
        }

        public T First() => Prepare(true)().FirstOrDefault();

        public Task<T> FirstAsync()
        {
            var query = Prepare(true);
            return Task.Run(() => query().FirstOrDefault());
        }

        public Task<T> FirstAsync(Expression<Func<T, bool>> expression) => Where(expression).FirstAsync();

        public List<T> ToList() => Prepare(false)();

        public Task<List<T>> ToListAsync() => Task.Run(Prepare(false));

        private Func<List<T>> Prepare(bool firstOnly)
        {
            var sql = $"SELECT {_select} FROM {SqlSugarClient.Quote(_table)}"
                + (_where.Count > 0 ? " WHERE " + string.Join(" AND ", _where) : "")
                + (_groupBy != null ? " GROUP BY " + _groupBy : "")
                + (_orderBy.Count > 0 ? " ORDER BY " + string.Join(", ", _orderBy) : "")
                + (firstOnly ? " LIMIT 1" : "");
            var args = _args.ToList();
            return () => _db.Query<T>(sql, args);
        }
    }

    internal class SugarInsertable<T> : IInsertable<T> where T : class, new()
    {
        private readonly SqlSugarClient _db;
        private readonly List<T> _items;

        public SugarInsertable(SqlSugarClient db, List<T> items)
        {
            (_db, _items) = (db, items);
        }

        public int ExecuteCommand() => Prepare(false)();
        public Task<int> ExecuteCommandAsync() => Task.Run(Prepare(false));
        public Task<int> ExecuteReturnIdentityAsync() => Task.Run(Prepare(true));

        private Func<int> Prepare(bool returnIdentity)
        {
            var info = EntityInfo.Of(typeof(T));
            var columns = info.Columns.Where(c => !c.IsIdentity).ToList();
            var sql = $"INSERT INTO {SqlSugarClient.Quote(info.Table)} ({string.Join(", ", columns.Select(c => SqlSugarClient.Quote(c.Name)))})"
                + $" VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
            var rows = _items.Select(item => columns.Select(c => c.Property.GetValue(item)).ToList()).ToList();
            return () => _db.Run(connection =>
            {
                using var transaction = connection.BeginTransaction();
                int result = 0;
                foreach (var row in rows)
                {
                    using var command = SqlSugarClient.Command(connection, sql, row);
                    result += command.ExecuteNonQuery();
                }
                if (returnIdentity)
                {
                    using var command = SqlSugarClient.Command(connection, "SELECT last_insert_rowid()", []);
                    result = Convert.ToInt32(command.ExecuteScalar());
                }
                transaction.Commit();
                return result;
            });
        }
    }

    internal class SugarUpdateable<T> : IUpdateable<T> where T : class, new()
    {
        private readonly SqlSugarClient _db;
        private readonly T _entity;
        private readonly List<object> _args = new();
        private readonly List<string> _sets = new(), _where = new();

        public SugarUpdateable(SqlSugarClient db, T entity)
        {
            (_db, _entity) = (db, entity);
        }

        public IUpdateable<T> SetColumns(Expression<Func<T, bool>> columns)
        {
            if (columns.Body is not BinaryExpression { NodeType: ExpressionType.Equal } set)
            {
                throw new NotSupportedException("SetColumns takes it => it.Column == value, not " + columns);
            }
            _sets.Add($"{SugarExpression.Sql(set.Left, _args)} = {SugarExpression.Sql(set.Right, _args)}");
            return this;
        }

        public IUpdateable<T> Where(Expression<Func<T, bool>> expression)
        {
            _where.Add(SugarExpression.Sql(expression.Body, _args));
            return this;
        }

        public int ExecuteCommand() => Prepare()();
        public Task<int> ExecuteCommandAsync() => Task.Run(Prepare());
        public async Task<bool> ExecuteCommandHasChangeAsync() => await ExecuteCommandAsync().ConfigureAwait(false) > 0;

        private Func<int> Prepare()
        {
            var info = EntityInfo.Of(typeof(T));
            var args = _args.ToList();
            var sets = _sets;
            var where = _where;
            if (_entity != null)
            {
                // Every column but the key, for the row with the entity's key.
                var key = info.Key("Updateable(entity)");
                sets = new List<string>();
                foreach (var column in info.Columns.Where(c => !c.IsPrimaryKey))
                {
                    args.Add(column.Property.GetValue(_entity));
                    sets.Add($"{SqlSugarClient.Quote(column.Name)} = @p{args.Count - 1}");
                }
                args.Add(key.Property.GetValue(_entity));
                where = new List<string> { $"{SqlSugarClient.Quote(key.Name)} = @p{args.Count - 1}" };
            }
            var sql = $"UPDATE {SqlSugarClient.Quote(info.Table)} SET {string.Join(", ", sets)}"
                + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "");
            return () => _db.Execute(sql, args);
        }
    }

    internal class SugarDeleteable<T> : IDeleteable<T> where T : class, new()
    {
        private readonly SqlSugarClient _db;
        private readonly object _key;

        public SugarDeleteable(SqlSugarClient db, object key)
        {
            (_db, _key) = (db, key);
        }

        public async Task<bool> ExecuteCommandHasChangeAsync() => await Task.Run(Prepare()).ConfigureAwait(false) > 0;

        private Func<int> Prepare()
        {
            var info = EntityInfo.Of(typeof(T));
            var sql = $"DELETE FROM {SqlSugarClient.Quote(info.Table)} WHERE {SqlSugarClient.Quote(info.Key("Deleteable<T>(id)").Name)} = @p0";
            var args = new List<object> { _key };
            return () => _db.Execute(sql, args);
        }
    }

    /// <summary>
    /// Turns a lambda body into SQL: the row's properties are columns; comparisons, &&, ||,
    /// string.Contains (LIKE), list.Contains (IN json_each), ToString (CAST AS TEXT) and ToLower are
    /// translated; comparing with null gives IS [NOT] NULL.
    /// </summary>
    internal static class SugarExpression
    {
        /// <summary>
        /// Only these six operators are translated; a row-reading expression that uses &gt;, &lt;=,
        /// !, arithmetic or any other operator reaches the NotSupportedException at the end of Sql,
        /// whereas SqlSugar translates those operators too.
        /// </summary>
        private static readonly Dictionary<ExpressionType, string> Operators = new()
        {
            [ExpressionType.AndAlso] = "AND",
            [ExpressionType.OrElse] = "OR",
            [ExpressionType.Equal] = "=",
            [ExpressionType.NotEqual] = "<>",
            [ExpressionType.LessThan] = "<",
            [ExpressionType.GreaterThanOrEqual] = ">=",
        };

        /// <summary>
        /// The SQL of <paramref name="e"/>; the values it reads are added to <paramref name="args"/>
        /// and named @p + their index there.
        /// </summary>
        public static string Sql(Expression e, List<object> args)
        {
            if (!ReadsRow(e))
            {
                return Parameter(Evaluate(e), args);
            }
            switch (e)
            {
                case UnaryExpression { NodeType: ExpressionType.Convert } convert:
                    return Sql(convert.Operand, args);
                case MemberExpression { Expression: ParameterExpression } column:
                    return SqlSugarClient.Quote(column.Member.Name);
                case BinaryExpression binary when Operators.TryGetValue(binary.NodeType, out var op):
                    string left = Sql(binary.Left, args), right = Sql(binary.Right, args);
                    if (op is "=" or "<>" && (left == "NULL" || right == "NULL"))
                    {
                        return $"({(left == "NULL" ? right : left)} IS {(op == "=" ? "" : "NOT ")}NULL)";
                    }
                    return $"({left} {op} {right})";
                case MethodCallExpression call:
                    // Only ToLower, ToString and the two Contains forms are recognised here; other
                    // calls that read the row, such as StartsWith or string.IsNullOrEmpty on a
                    // column, fall through to the NotSupportedException below, whereas SqlSugar
                    // translates them.
                    switch (call.Method.Name)
                    {
                        case "ToLower" when call.Arguments.Count == 0:
                            return $"LOWER({Sql(call.Object, args)})";
                        case "ToString" when call.Arguments.Count == 0:
                            return $"CAST({Sql(call.Object, args)} AS TEXT)";
                        case "Contains" when call.Object?.Type == typeof(string) && !ReadsRow(call.Arguments[0]):
                            var part = (string)Evaluate(call.Arguments[0]);
                            var pattern = "%" + part.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
                            return $"({Sql(call.Object, args)} LIKE {Parameter(pattern, args)} ESCAPE '\\')";
                        case "Contains" when call.Object == null ? !ReadsRow(call.Arguments[0]) : !ReadsRow(call.Object):
                            var (list, item) = call.Object == null ? (call.Arguments[0], call.Arguments[1]) : (call.Object, call.Arguments[0]);
                            // One JSON array parameter: a list longer than SQLite's 32766 variables still binds.
                            var values = ((IEnumerable)Evaluate(list)).Cast<object>();
                            return $"({Sql(item, args)} IN (SELECT value FROM json_each({Parameter(System.Text.Json.JsonSerializer.Serialize(values), args)})))";
                    }
                    break;
            }
            throw new NotSupportedException("The SqlSugar stand-in cannot translate " + e);
        }

        private static string Parameter(object value, List<object> args)
        {
            if (value == null) return "NULL";
            args.Add(value);
            return "@p" + (args.Count - 1);
        }

        private static bool ReadsRow(Expression e)
        {
            var finder = new ParameterFinder();
            finder.Visit(e);
            return finder.Found;
        }

        private static object Evaluate(Expression e) => e switch
        {
            ConstantExpression constant => constant.Value,
            MemberExpression { Member: FieldInfo field } member => field.GetValue(member.Expression == null ? null : Evaluate(member.Expression)),
            MemberExpression { Member: PropertyInfo property } member => property.GetValue(member.Expression == null ? null : Evaluate(member.Expression)),
            _ => Expression.Lambda(e).Compile().DynamicInvoke()
        };

        private class ParameterFinder : ExpressionVisitor
        {
            public bool Found;

            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found = true;
                return node;
            }
        }
    }
}
