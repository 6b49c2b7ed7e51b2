/*
 * Maps one row of responses_answers, pairing a response's offline id with its answers text and
 * giving a compressing view of that text.
 */
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Newtonsoft.Json;
using TelvoLia.SDK.DTO.Extensions;

namespace TelvoLia.SDK.DTO.Entities.Forms
{
    [Dapper.Contrib.Extensions.Table("responses_answers")]
    public class ResponseAnswers : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public string? OfflineId { get; set; }
        public string? Answers { get; set; }

        /// <summary>
        /// Computed keeps Dapper.Contrib from writing this property; reading it returns Decompress
        /// applied to Answers, and setting it stores Compress of the given value into Answers.
        /// </summary>
        [Dapper.Contrib.Extensions.Computed]
        public string? CompressedAnswers
        {
            get => Answers.Decompress();
            set => Answers = value.Compress();
        }
    }
}
