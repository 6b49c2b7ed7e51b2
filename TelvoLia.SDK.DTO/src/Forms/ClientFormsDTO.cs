/*
 * Wraps a ClientFormDTO array in one record; record equality compares the array reference, not the
 * elements it holds.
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

public record ClientFormsDTO
(
    ClientFormDTO[] Forms
);
