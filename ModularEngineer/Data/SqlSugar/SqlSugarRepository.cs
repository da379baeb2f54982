/*
 * Wraps a SqlSugar client for entity T and exposes query, insert, update and delete calls on it.
 * The client comes from the shared AppDbContext scope's "master" connection when the repository is
 * built, so building one throws until startup has set that scope. Insert, InsertAsync,
 * InsertRangeAsync and Update count success as more than zero affected rows.
 */
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ModularEngineer.Data.SqlSugar
{
    /// <summary>
    /// Generic repository of one entity on the shared scope's "master" connection.
    /// </summary>
    public class SqlSugarRepository<T> where T : class, new()
    {
        public ISqlSugarClient Context { get; }

        public SqlSugarRepository()
        {
            // The connection is fetched once here and kept in Context for every later call.
            Context = (AppDbContext.Scope ?? throw new InvalidOperationException("数据库未初始化，请检查 App.OnStartup")).GetConnection("master");
        }

        /// <summary>
        /// The query is not run yet, so callers can add conditions or ordering first.
        /// </summary>
        public ISugarQueryable<T> AsQueryable() => Context.Queryable<T>();

        public List<T> GetList() => Context.Queryable<T>().ToList();

        /// <summary>
        /// The row whose primary key is id, or null.
        /// </summary>
        public T GetById(int id) => Context.Queryable<T>().InSingle(id);

        public bool Insert(T entity) => Context.Insertable(entity).ExecuteCommand() > 0;

        public async Task<bool> InsertAsync(T entity) => await Context.Insertable(entity).ExecuteCommandAsync() > 0;

        public async Task<bool> InsertRangeAsync(List<T> entities) => await Context.Insertable(entities).ExecuteCommandAsync() > 0;

        /// <summary>
        /// Yields the key the database generated rather than a success flag.
        /// </summary>
        public Task<int> InsertReturnIdentityAsync(T entity) => Context.Insertable(entity).ExecuteReturnIdentityAsync();

        public bool Update(T entity) => Context.Updateable(entity).ExecuteCommand() > 0;

        public Task<bool> UpdateAsync(T entity) => Context.Updateable(entity).ExecuteCommandHasChangeAsync();

        public Task<bool> DeleteByIdAsync(int id) => Context.Deleteable<T>(id).ExecuteCommandHasChangeAsync();
    }
}
