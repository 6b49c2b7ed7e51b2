/*
 * StringEnumConverter writes and reads the EnumMember strings, so CreateTask travels as
 * "create-task". Renaming a C# member leaves its JSON value unchanged, but editing a Value string
 * changes what is accepted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace TelvoLia.SDK.DTO.Tasks
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TaskDefinitionPermissions
    {
        [EnumMember(Value = "create-task")]
        CreateTask,
        [EnumMember(Value = "assign-to")]
        AssignTo,
        [EnumMember(Value = "assign-to-me")]
        AssignToMe,
        [EnumMember(Value = "unassign")]
        Unassign,
        [EnumMember(Value = "edit-due-date")]
        EditDueDate,
        [EnumMember(Value = "modify-closed-task")]
        ModifyClosedTask
    }
}
