/*
 * Carries three hardware identifier strings for JSON, stored under short keys unlike the property
 * names; each defaults to empty.
 */
using Newtonsoft.Json;

namespace ModularEngineer.Common.Auth;

public class HardwareModel
{
    [JsonProperty("9tvNbX")]
    public string MotherboardSN { get; set; } = string.Empty;

    [JsonProperty("qtZqDw")]
    public string CPUId { get; set; } = string.Empty;

    [JsonProperty("5J7lYM")]
    public string HardDiskSN { get; set; } = string.Empty;

}
