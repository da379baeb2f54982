/*
 * Runs the data layer's repositories against real SQLite files in a fresh temp folder for each
 * test. Each test first calls InitDB, which sets up the program database and stores the scope in
 * the static AppDbContext.Scope; only after that are repositories built. ModelDatabase writes a
 * converted model's separate Tower.db, which ModelRepository reads, while custom properties and
 * custom trees are inserted into the program database. The Database collection keeps these tests
 * from running in parallel, since they share that static scope.
 */
using Microsoft.Data.Sqlite;
using ModularEngineer.Data;
using ModularEngineer.Data.Entity;
using ModularEngineer.Data.Models;
using ModularEngineer.Data.SqlSugar;
using SqlSugar;
using Xunit;

namespace ModularEngineer.Tests;

/// <summary>
/// The data layer on a SQLite file in a temp folder, set up as App.InitDB does it.
/// </summary>
[Collection("Database")]
public class DataLayerTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder and its own
    /// database files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// App.InitDB's steps: one "master" Sqlite config with both flags, a scope over it, the setup,
    /// then the global scope.
    /// </summary>
    private SqlSugarScope InitDB()
    {
        var dbConfigs = new List<DbConnectionConfig>
        {
            new DbConnectionConfig()
            {
                // The SqlSugar client used here drops the password, so the file is opened as plain
                // SQLite.
                ConfigId = "master",
                ConnectionString = $"Data Source={Path.Combine(_dir, "OptFileGenerator.db")};password=DB_PASSWORD_PLACEHOLDER;",
                DbType = SqlSugar.DbType.Sqlite,
                EnableInitDb = true,
                EnableInitSeed = true
            },
        };
        // Cast needs every DbConnectionConfig to be a ConnectionConfig; the empty action is called
        // once per client and does nothing.
        var sqlSugarScope = new SqlSugarScope(dbConfigs.Cast<ConnectionConfig>().ToList(), client => { });
        foreach (var dbConfig in dbConfigs)
        {
            // With EnableInitDb and EnableInitSeed set, this step is expected to create the tables
            // and add the seed rows the tests read.
            SqlSugarSetup.InitDatabase(sqlSugarScope, dbConfig);
        }
        // Set before any repository is made; calling InitDB a second time replaces it with a new
        // scope over the same file.
        AppDbContext.Scope = sqlSugarScope;
        return sqlSugarScope;
    }

    /// <summary>A converted model's own database (Tower.db) made by the given SQL.</summary>
    private string ModelDatabase(string sql)
    {
        string dbPath = Path.Combine(_dir, "Tower.db");
        // Pooling=False makes disposing close the file instead of keeping the connection in the
        // pool, so no handle stays open on Tower.db.
        using var connection = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Runs every statement of the script, so one call builds the whole model database.
        command.ExecuteNonQuery();
        return dbPath;
    }

    /// <summary>App.GetConfiguration's dictionary (it throws on a duplicate key).</summary>
    private static Dictionary<string, string> GetConfiguration() =>
        new SqlSugarRepository<SystemConfiguration>().GetList()
            .ToDictionary(x => x.Key, x => x.Value ?? string.Empty, StringComparer.OrdinalIgnoreCase);

    [Fact]
    public async Task InitDatabase_SeedsTheRowsAppReads_AndASecondSetupKeepsRowsAlreadyThere()
    {
        InitDB();
        var config = GetConfiguration();
        // These are the eight seeded keys and their starting values; the theme is only checked not
        // to be light.
        Assert.Equal("", config["Language"]);
        Assert.NotEqual("light", config["Theme"]);
        Assert.Equal("http://127.0.0.1:5180/", config["InterfaceAddress"]);
        Assert.Equal("http://127.0.0.1:5180/", config["StationAddress"]);
        Assert.Equal("", config["AuthorizationCode"]);
        Assert.Equal("", config["OemCode"]);
        Assert.Equal("5", config["Accuracy"]);
        Assert.Equal("3", config["LocationType"]);

        var repository = new SqlSugarRepository<SystemConfiguration>();
        var language = repository.GetList().Single(c => c.Key == "Language");
        // Changes one seeded row and deletes another, to see what a second setup does with each of
        // them.
        language.Value = "de";
        repository.Update(language);
        var accuracy = repository.GetList().Single(c => c.Key == "Accuracy");
        await repository.DeleteByIdAsync(accuracy.Id);

        // Second setup on the same file: the edited Language keeps "de", the deleted Accuracy
        // comes back as "5", and a count of 8 shows nothing was seeded twice.
        InitDB();
        config = GetConfiguration();
        Assert.Equal("de", config["Language"]);
        Assert.Equal("5", config["Accuracy"]);
        Assert.Equal(8, config.Count);
    }

    [Fact]
    public async Task ConfigurationRows_AreReadAndWrittenBackByIdAsTheProgramDoes()
    {
        InitDB();
        var repository = new SqlSugarRepository<SystemConfiguration>();
        // GetConfiguration's id map, then PreferenceSetting's GetById + Update.
        var idMap = repository.GetList().ToDictionary(x => x.Key, x => x.Id, StringComparer.OrdinalIgnoreCase);
        // GetById followed by Update writes the row back by its key; OriginToOrigin is stored as
        // its number and read back as "1".
        var row = repository.GetById(idMap["LocationType"]);
        row.Value = ((int)ExportFileLocationTypeEnum.OriginToOrigin).ToString();
        repository.Update(row);
        Assert.Equal("1", GetConfiguration()["LocationType"]);
        // A missing id gives null, not an exception.
        Assert.Null(repository.GetById(-1));

        // App's EULA check: no row at first, then inserted, then found.
        Assert.Null(await repository.AsQueryable().FirstAsync(p => p.Key == "EulaAcceptedVersion"));
        repository.Insert(new SystemConfiguration { Key = "EulaAcceptedVersion", Value = "1.1" });
        Assert.Equal("1.1", (await repository.AsQueryable().FirstAsync(p => p.Key == "EulaAcceptedVersion")).Value);
    }

    [Fact]
    public async Task ModelExportRepository_AddsUpdatesDeletesAndLists()
    {
        InitDB();
        var models = new ProjectModelRepository();
        // AddAsync returns the new row's id, which the exports below use as their ModelId.
        int tower = await models.AddAsync(new ProjectModel { ProjectId = 1, ModelName = "Tower.rvt" });
        await models.AddAsync(new ProjectModel { ProjectId = 1, ModelName = "Bridge.rvt" });

        var exports = new ModelExportRepository();
        int first = await exports.AddAsync(new ModelExport { ProjectId = 1, ModelId = tower, Status = 0, ExportType = "eOutOpt" });
        // Keeps the second row's CreateTime later than the first's, so the lists that put second
        // ahead of first do not tie.
        await Task.Delay(20);
        int second = await exports.AddAsync(new ModelExport { ProjectId = 1, ModelId = tower, Status = 100 });
        int other = await exports.AddAsync(new ModelExport { ProjectId = 2, ModelId = 99, Status = 0 });

        var stored = exports.GetById(first);
        Assert.Equal("eOutOpt", stored.ExportType);
        // CreateTime is filled in on add, since the test never sets it.
        Assert.NotNull(stored.CreateTime);
        Assert.Equal(first, (await exports.GetByIdAsync(first)).Id);
        Assert.Null(exports.GetById(12345));

        stored.ErrMsg = "failed";
        stored.Status = -1;
        Assert.True(await exports.UpdateAsync(stored));
        // A ModelExport with the default Id matches no row, so the update reports false.
        Assert.False(await exports.UpdateAsync(new ModelExport()));
        Assert.Equal("failed", exports.GetById(first).ErrMsg);
        // The update also stamps LastModificationTime.
        Assert.NotNull(exports.GetById(first).LastModificationTime);

        Assert.Equal(new[] { second, first }, exports.GetByProjectId(1).Select(e => e.Id));
        Assert.Equal(new[] { second, first }, exports.GetByModelId(tower).Select(e => e.Id));
        // first was set to status -1 above, so only other still has status 0.
        Assert.Equal(new[] { other }, exports.GetByStatus([0]).Select(e => e.Id));
        // "Tow" finds the exports of Tower.rvt in project 1; Bridge has no exports, and project
        // 2's only export is for model 99.
        Assert.Equal(new[] { second, first }, (await exports.GetByModelNameAsync("Tow", 1)).Select(e => e.Id));
        Assert.Empty(await exports.GetByModelNameAsync("Bridge", 1));
        Assert.Empty(await exports.GetByModelNameAsync("Tower", 2));

        // Only the named row changes, so first stays unpaid.
        Assert.True(await exports.UpdateIsPayAsync(second, true));
        Assert.True(exports.GetById(second).IsPay);
        Assert.False(exports.GetById(first).IsPay);

        Assert.True(await exports.DeleteAsync(first));
        // Deleting an id that is already gone reports false.
        Assert.False(await exports.DeleteAsync(first));
        // Sorted with Order() because the order GetAll returns is not checked.
        Assert.Equal(new[] { second, other }, exports.GetAll().Select(e => e.Id).Order());
    }

    [Fact]
    public async Task ProjectModelRepository_AddsUpdatesDeletesAndLists()
    {
        InitDB();
        var repository = new ProjectModelRepository();
        var now = DateTime.Now;
        int older = await repository.AddAsync(new ProjectModel { ProjectId = 1, OriginalName = "A.rvt", ModelName = "A.rvt", UploadTime = now.AddHours(-1), Status = 0, ModelSize = 1.5, LightweightType = 2 });
        int newer = await repository.AddAsync(new ProjectModel { ProjectId = 1, OriginalName = "B.ifc", ModelName = "B.ifc", UploadTime = now, Status = 100 });
        // Same name as older but in project 2, and no LightweightType set.
        int elsewhere = await repository.AddAsync(new ProjectModel { ProjectId = 2, OriginalName = "A.rvt", UploadTime = now, Status = 0 });

        // Project 2's row is left out, and newer is listed ahead of older.
        Assert.Equal(new[] { newer, older }, repository.GetByProjectId(1).Select(m => m.Id));
        Assert.Equal(new[] { older, elsewhere }, repository.GetByStatus([0]).Select(m => m.Id).Order());
        // The waiting local models ModelScanService converts: a row added without a type, as ImportModel adds it.
        Assert.Equal(new[] { elsewhere }, repository.GetByStatus([0]).Where(m => m.LightweightType == 1).Select(m => m.Id));
        // The name match is limited to the project: elsewhere has the same name but sits in
        // project 2.
        Assert.Equal(new[] { older }, repository.GetEqualToOriginalNameData("A.rvt", 1).Select(m => m.Id));
        Assert.Equal(3, repository.GetAll().Count);

        // GetByIdAsync returns a DTO that carries the size and the lightweight type.
        var dto = await repository.GetByIdAsync(older);
        Assert.Equal(1.5, dto.ModelSize);
        Assert.Equal(2, dto.LightweightType);
        Assert.Null(await repository.GetByIdAsync(12345));

        dto.ShowCount = 3;
        await repository.UpdateShowCountAsync(dto);
        var entity = repository.GetById(older);
        Assert.Equal(3, entity.ShowCount);

        entity.Status = -1;
        entity.ErrMsg = "{\"code\":\"-100\"}";
        // entity was read after the show-count update, so this full update keeps ShowCount at 3.
        Assert.True(await repository.UpdateAsync(entity));
        Assert.Equal(-1, repository.GetById(older).Status);
        Assert.Equal(3, repository.GetById(older).ShowCount);

        Assert.True(await repository.DeleteAsync(older));
        Assert.Null(repository.GetById(older));
    }

    [Fact]
    public async Task ModelRepository_ReadsTheTreesPropertiesAndSchedulesOfAModelDatabase()
    {
        InitDB();
        // Tree: node 1 "Level 1" under 0; 2 "Walls" and 3 "Slab" (E1) under 1; 4 "Wall" (E2) under
        // 2. The group nodes carry externalId '0'.
        string dbPath = ModelDatabase("""
                CREATE TABLE ModelTree (glid TEXT, pGlid TEXT, name TEXT, externalId TEXT);
                CREATE TABLE ModelType (glid TEXT, pGlid TEXT, name TEXT, externalId TEXT);
                CREATE TABLE ModelProperty (externalId TEXT, propertySetName TEXT, propertyname TEXT, value TEXT);
                CREATE TABLE ModelSchedule (id INTEGER, name TEXT, fileName TEXT);
                INSERT INTO ModelTree VALUES ('1','0','Level 1','0'), ('2','1','Walls','0'), ('3','1','Slab','E1'), ('4','2','Wall','E2');
                INSERT INTO ModelType VALUES ('1','0','Walls','0'), ('2','1','Wall','E2');
                INSERT INTO ModelProperty VALUES ('E1','Pset','Material','Concrete'), ('E2','Pset','Material','Steel'), ('E2','Pset','Width','20');
                INSERT INTO ModelSchedule VALUES (1,'Doors','doors.csv');
                """);
        var custom = new SqlSugarRepository<ModelCustomProperty>();
        await custom.InsertAsync(new ModelCustomProperty { ModelId = 7, externalId = "E1", propertyTypeName = "properties", propertySetName = "Install", propertyname = "Year", value = "2024" });
        // The same property for model 8, so queries for model 7 must leave it out.
        await custom.InsertAsync(new ModelCustomProperty { ModelId = 8, externalId = "E2", propertyTypeName = "properties", propertySetName = "Install", propertyname = "Year", value = "2024" });

        var repository = new ModelRepository(dbPath);
        Assert.Equal(new[] { "Level 1" }, repository.GetModelTree("0").Select(t => t.name));
        Assert.Equal(new[] { "2", "3" }, repository.GetModelTree("1").Select(t => t.glid));
        Assert.Equal(new[] { "E2" }, repository.GetModelType("1").Select(t => t.externalId));
        // These are the descendants of node 1 that have a component: E1 through node 3, and E2
        // through 2 then 4. Each is prefixed with model id 7 and ^, and the '0' nodes are left
        // out.
        Assert.Equal(new[] { "7^E1", "7^E2" }, repository.GetModelTreeAllExternalIdsByPglid("1", "7").Order());
        Assert.Equal(new[] { "7^E2" }, repository.GetModelTypeAllExternalIdsByPglid("1", "7"));
        // With "-1" and type 1, every component of the tree comes back.
        Assert.Equal(new[] { "E1", "E2" }, repository.GetExternalIds("-1", 1, 7).Order());

        Assert.Equal(new[] { "Material", "Width" }, repository.GetModelProperty("E2").Select(p => p.propertyname));
        // Only model 7's custom row for E1 is returned, because E2's custom row belongs to model
        // 8.
        var own = Assert.Single(repository.GetCustomModelProperty("E1", 7));
        Assert.Equal(custom.GetList().First().id, own.id);
        Assert.Empty(repository.GetCustomModelProperty("E2", 7));
        Assert.Equal(new[] { "E1" }, repository.GetCustomizeTreeExtId("Year", "2024", 7));
        // The file's three ModelProperty rows plus model 7's one custom row make 4.
        Assert.Equal(4, repository.GetOtherModelProperty(7).Count);
        // This matches the two distinct Pset names, Material and Width, as type 1, and model 7's
        // custom Year as type 2.
        Assert.Equal(new[] { 1, 1, 2 }, repository.GetPropertySetNameList(7).Select(p => p.DataType));

        // Node 2 "Walls" holds only "Wall", so its components are just E2 and its properties are
        // those of E2.
        var group = repository.GetGroupProperty("2", 1, 7);
        Assert.Equal(new[] { "E2" }, group.externalIds);
        Assert.Equal(new[] { "Material", "Width" }, group.propertys.Select(p => p.propertyname));
        var values = repository.GetPropertyList(new[] { new GroupPropertyDto { propertySetName = "Pset", propertyname = "Width" } }, 7, new List<string> { "E1", "E2" });
        // Of the two ids, only E2 has a Pset Width, so the result is one value, 20.
        Assert.Equal("E2:20", Assert.Single(values.Select(v => v.externalId + ":" + v.value)));

        var schedule = Assert.Single(repository.GetSchedule());
        Assert.Equal(("Doors", "doors.csv"), (schedule.name, schedule.fileName));
    }

    [Fact]
    public async Task ModelRepository_CustomTreeNodeHoldsTheComponentsOfItsValueWithinItsAncestors()
    {
        InitDB();
        // E1 is level 1 and steel; E2 is level 2 and steel; E3 is level 1 with no material.
        string dbPath = ModelDatabase("""
                CREATE TABLE ModelProperty (externalId TEXT, propertySetName TEXT, propertyname TEXT, value TEXT);
                INSERT INTO ModelProperty VALUES ('E1','Pset','Level','1'), ('E1','Pset','Material','Steel'),
                    ('E2','Pset','Level','2'), ('E2','Pset','Material','Steel'), ('E3','Pset','Level','1');
                """);
        var trees = new SqlSugarRepository<CustomTreeEntity>();
        // InsertReturnIdentityAsync gives the new id, which becomes the next node's ParentId.
        int root = await trees.InsertReturnIdentityAsync(new CustomTreeEntity { ParentId = 0, ProjectModelId = 7, Type = 1 });
        int level1 = await trees.InsertReturnIdentityAsync(new CustomTreeEntity { ParentId = root, Level = 1, ProjectModelId = 7, Type = 1, PropertyName = "Level", PropertyValue = "1" });
        int steel = await trees.InsertReturnIdentityAsync(new CustomTreeEntity { ParentId = level1, Level = 2, ProjectModelId = 7, Type = 1, PropertyName = "Material", PropertyValue = "Steel" });
        // A type 2 node with no property; its component E3 is listed in CustomTreePart.
        int untitled = await trees.InsertReturnIdentityAsync(new CustomTreeEntity { ParentId = level1, Level = 2, ProjectModelId = 7, Type = 2, Name = "Untitled" });
        await new SqlSugarRepository<CustomTreePart>().InsertRangeAsync(new List<CustomTreePart> { new CustomTreePart { CustomTreeId = untitled, ExternalId = "E3" } });

        var repository = new ModelRepository(dbPath);
        // The root node has no property, so it covers all three components.
        Assert.Equal(new[] { "E1", "E2", "E3" }, repository.GetExternalIds(root.ToString(), 3, 7).Order());
        // The Steel node under Level 1 needs both values: E2 is steel but level 2, and E3 has no
        // material.
        Assert.Equal(new[] { "E1" }, repository.GetExternalIds(steel.ToString(), 3, 7));
        // The untitled node gives only its listed part, E3.
        Assert.Equal(new[] { "E3" }, repository.GetExternalIds(untitled.ToString(), 3, 7));
    }
}
