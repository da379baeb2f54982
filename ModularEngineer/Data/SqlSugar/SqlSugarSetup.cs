using ModularEngineer.Data.Entity;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModularEngineer.Data.SqlSugar
{
    /// <summary>
    /// Prepares one configured database at startup: its tables (EnableInitDb) and the
    /// configuration rows the program reads (EnableInitSeed).
    /// </summary>
    public static class SqlSugarSetup
    {
        /// <summary>
        /// Entities stored in the project database.
        /// </summary>
        private static readonly Type[] EntityTypes =
        {
            typeof(SystemConfiguration), typeof(ProjectModel), typeof(ModelExport),
            typeof(CustomTreeEntity), typeof(CustomTreePart), typeof(ModelCustomProperty)
        };

        /// <summary>
        /// Configuration rows and their first values. Language stays empty so that App takes it
        /// from --language (or en); both addresses point at this machine.
        /// </summary>
        public static readonly (string Key, string Value)[] Seed =
        {
            ("Theme", "dark"),
            ("Language", ""),
            ("InterfaceAddress", "http://127.0.0.1:5180/"),
            ("StationAddress", "http://127.0.0.1:5180/"),
            ("AuthorizationCode", ""),
            ("OemCode", ""),
            ("Accuracy", "5"),
            ("LocationType", "3"),
        };

        public static void InitDatabase(SqlSugarScope scope, DbConnectionConfig config)
        {
            var db = scope.GetConnection(config.ConfigId);
            if (config.EnableInitDb)
            {
                db.CodeFirst.InitTables(EntityTypes);
            }
            if (config.EnableInitSeed)
            {
                // Rows already there keep their values; only missing keys are added.
                var keys = db.Queryable<SystemConfiguration>().ToList()
                    .Select(c => c.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var (key, value) in Seed.Where(s => !keys.Contains(s.Key)))
                {
                    db.Insertable(new SystemConfiguration { Key = key, Value = value }).ExecuteCommand();
                }
            }
        }
    }
}
