/*
 * Wraps ResultDTO items with optional Limit, Offset and Total counts; each count is a nullable
 * long that stays null when not supplied.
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

public record ResultsDTO
(
    ResultDTO[] Items,
    long? Limit,
    long? Offset,
    long? Total
);
