/*
 * Holds license terms (expiry, 3D and GIS capacity limits and usage, hardware code, modules and
 * sync data) as JSON under short keys that differ from the property names. Trial module periods
 * stay as a nested JSON string and are parsed into ModulesContent entries on each read of
 * TrialModules.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ModularEngineer.Common.Auth;

public class LicenseModel
{
    [JsonProperty("Lua25N")]
    public DateTime ExpireDate { get; set; }

    [JsonProperty("4IL3OJ")]
    public double Max3DCapacity { get; set; }

    [JsonProperty("hNNG3N")]
    public double Used3DCapacity { get; set; }

    [JsonProperty("PQweGd")]
    public double MaxGisCapacity { get; set; }

    [JsonProperty("jNG0Bo")]
    public double UsedGisCapacity { get; set; }

    [JsonProperty("Zbt3C7")]
    public string HardwareCode { get; set; } = string.Empty;

    [JsonProperty("2DMvuF")]
    public bool LockClient { get; set; }

    [JsonProperty("YI9eGW")]
    public string Modules { get; set; } = string.Empty;

    /// <summary>
    /// Starts at 1 when the JSON lacks this key; virtual so a subclass can override it.
    /// </summary>
    [JsonProperty("Gy4rF9")]
    public virtual int FreeCounts { get; set; } = 1;

    [JsonProperty("AZAlLF")]
    public long EventId { get; set; }

    [JsonProperty("MuYKVP")]
    public long LastSyncTime { get; set; }

    [JsonProperty("r5Hr2T")]
    public string TrialModulesJson { get; set; } = string.Empty;

    // 解析后的模块期限列表
    [JsonIgnore]
    public List<ModulesContent> TrialModules
    {
        get
        {
            if (string.IsNullOrWhiteSpace(TrialModulesJson))
                return new List<ModulesContent>();

            // Malformed JSON yields an empty list instead of an exception; each read parses
            // afresh, so edits to a returned list are not kept.
            try
            {
                return JsonConvert.DeserializeObject<List<ModulesContent>>(TrialModulesJson);
            }
            catch
            {
                return new List<ModulesContent>();
            }
        }
    }
}

public class ModulesContent
{
    public string Number { get; set; } // 号段
    public DateTime EndTime { get; set; } // 到期时间
}
