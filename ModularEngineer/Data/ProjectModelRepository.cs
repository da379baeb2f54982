using ModularEngineer;
using ModularEngineer.Data.Models;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ModularEngineer.Data
{
    /// <summary>
    /// 项目模型仓储类
    /// </summary>
    public class ProjectModelRepository
    {
        /// <summary>
        /// All calls go through the shared scope from AppDbContext, like ModelExportRepository.
        /// </summary>
        private readonly SqlSugarScope _scope;
        public ProjectModelRepository()
        {
            _scope = AppDbContext.Scope ?? throw new InvalidOperationException("数据库未初始化，请检查 App.OnStartup");
        }
        private ISqlSugarClient Db => _scope.GetConnection("master");

        /// <summary>
        /// 添加项目模型
        /// </summary>
        /// <returns>主键ID（model.Id 不会被赋值）</returns>
        public async Task<int> AddAsync(ProjectModel model)
        {
            return await Db.Insertable(model).ExecuteReturnIdentityAsync();
        }

        /// <summary>
        /// 更新项目模型（更新全部列）
        /// </summary>
        public async Task<bool> UpdateAsync(ProjectModel model)
        {
            if (model.Id <= 0)
            {
                return false;
            }
            model.LastModificationTime = DateTime.Now;
            return await Db.Updateable(model).ExecuteCommandHasChangeAsync();
        }

        /// <summary>
        /// 只更新展示次数
        /// </summary>
        public async Task<bool> UpdateShowCountAsync(ProjectModelDto model)
        {
            return await Db.Updateable<ProjectModel>()
                .SetColumns(it => it.ShowCount == model.ShowCount)
                .Where(it => it.Id == model.Id)
                .ExecuteCommandHasChangeAsync();
        }

        /// <summary>
        /// 删除项目模型
        /// </summary>
        public async Task<bool> DeleteAsync(int id)
        {
            return await Db.Deleteable<ProjectModel>(id).ExecuteCommandHasChangeAsync();
        }

        /// <summary>
        /// 根据ID获取项目模型，没有时为 null
        /// </summary>
        public ProjectModel GetById(int id)
        {
            return Db.Queryable<ProjectModel>()
                .Where(p => p.Id == id)
                .First();
        }

        /// <summary>
        /// 根据ID获取项目模型，没有时为 null. The task is returned as the query gives it, without
        /// an await here, since the model list waits for it with .Result on the UI thread.
        /// </summary>
        public Task<ProjectModelDto> GetByIdAsync(int id)
        {
            return Db.Queryable<ProjectModel>()
                .Where(p => p.Id == id)
                .Select<ProjectModelDto>()
                .FirstAsync();
        }

        /// <summary>
        /// 根据项目ID获取项目模型列表（上传时间倒序）
        /// </summary>
        public List<ProjectModelDto> GetByProjectId(int projectId)
        {
            return Db.Queryable<ProjectModel>()
                .Where(p => p.ProjectId == projectId)
                .OrderBy(p => p.UploadTime, OrderByType.Desc)
                .Select<ProjectModelDto>()
                .ToList();
        }

        /// <summary>
        /// 根据状态列表获取项目模型
        /// </summary>
        public List<ProjectModelDto> GetByStatus(List<int> statuses)
        {
            return Db.Queryable<ProjectModel>()
                .Where(p => statuses.Contains(p.Status))
                .OrderBy(p => p.UploadTime, OrderByType.Desc)
                .Select<ProjectModelDto>()
                .ToList();
        }

        /// <summary>
        /// 获取项目中原始名称相同的模型
        /// </summary>
        public List<ProjectModel> GetEqualToOriginalNameData(string originalName, int projectId)
        {
            return Db.Queryable<ProjectModel>()
                .Where(p => p.ProjectId == projectId && p.OriginalName == originalName)
                .ToList();
        }

        /// <summary>
        /// 获取所有项目模型
        /// </summary>
        public List<ProjectModel> GetAll()
        {
            return Db.Queryable<ProjectModel>().ToList();
        }
    }
}
