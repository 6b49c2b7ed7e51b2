/*
 * Serialized as kebab-case strings by StringEnumConverter, which honors EnumMember values, so
 * ResponsibleParty becomes "responsible-party".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace TelvoLia.SDK.DTO.Tasks
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TaskDefinitionPermissionScope
    {
        [EnumMember(Value = "responsible-party")]
        ResponsibleParty,
        [EnumMember(Value = "task-management")]
        TaskManagement
    }
}
