/*
 * Immutable record that carries a device's UUID and a free-form Info string, both kept as plain
 * text with no parsing or checks.
 */
using System.IO.Compression;
using Dapper.Contrib.Extensions;
using Destructurama.Attributed;
using LanguageExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Linq.Expressions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Forms;
namespace TelvoLia.SDK.DTO.Forms;

public record DeviceInfoDTO
(
    string UUID,
    string Info
);
