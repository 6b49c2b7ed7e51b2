/*
 * Immutable positional record that pairs a form's numeric Id with a Version string; two instances
 * with equal fields compare equal.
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

public record ClientFormDTO
(
    long Id,
    string Version
);
