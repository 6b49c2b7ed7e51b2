/*
 * Answers attachment and barcode requests from the web page hosted by the voting view, replying
 * through NotifyDataModelAsync with the caller's success and failure callback ids. Each method
 * first looks up the stored attachment whose response offline id, question id and answer id all
 * match the request, and takes the first match. When the response or the attachment is missing, it
 * calls _notifyFailure. The attachment methods reply with the given bytes converted by
 * GetStringContent. The barcode methods decode an image with a ZXing reader, compare the decoded
 * text with the attachment's Payload and send the outcome text, including decoding errors, through
 * _notifySuccess.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using System.Drawing;
using Serilog;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.UI.Voting
{
    // ReSharper disable once InconsistentNaming
    public partial class WpfWebView :
        WebEngineBase,
        IVotingManager
    {
        /// <summary>
        /// Looks up attachments by the response offline id alone, then filters the list so that
        /// only an entry for the same question and answer counts. When there are duplicates,
        /// HeadOrNone keeps the first. The found entry only acts as a gate: the reply is built from
        /// the passed bytes.
        /// </summary>
        public async void SendAttachment(string content, byte[] data, string responseOfflineId, long questionId, long answerId, int successCallbackId, int failureCallbackId)
        {
            var response = await _responsesService.GetAttachments(responseOfflineId, default);
            var meta = response.Filter(a =>
                    a.ResponseOfflineId == responseOfflineId && a.QuestionId == questionId && a.AnswerId == answerId)
                .HeadOrNone();

            await meta.Match(async a =>
            {
                // GetStringContent turns the bytes into the text sent to the page. When it yields
                // nothing, the page gets NOT_FOUND through the failure callback, which is the same
                // reply as for a missing attachment, so the two cases look alike to the page.
                var dataString = await GetStringContent(data, true);

                dataString.Match(
                    c => NotifyDataModelAsync("_notifySuccess", c, successCallbackId, failureCallbackId),
                    () => NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId));
            }, async () => NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId));
        }

        /// <summary>
        /// Follows the same steps as SendAttachment: the matching attachment must exist, and the
        /// reply is either the converted bytes or NOT_FOUND.
        /// </summary>
        public async void SendSelfieAttachment(string content, byte[] data, string responseOfflineId, long questionId,
            long answerId, int successCallbackId, int failureCallbackId)
        {
            var response = await _responsesService.GetAttachments(responseOfflineId, default);
            var meta = response.Filter(a =>
                    a.ResponseOfflineId == responseOfflineId && a.QuestionId == questionId && a.AnswerId == answerId)
                .HeadOrNone();

            await meta.Match(async a =>
            {
                var dataString = await GetStringContent(data, true);

                dataString.Match(
                    c => NotifyDataModelAsync("_notifySuccess", c, successCallbackId, failureCallbackId),
                    () => NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId));
            }, async () => NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId));
        }

        /// <summary>
        /// Unlike the attachment methods, this loads the full response for the form first and then
        /// asks for the attachments of that response object. If either lookup comes back empty,
        /// NOT_FOUND goes to the failure callback.
        /// </summary>
        public async Task VerifyBarcode(byte[] data, long formId, string responseOfflineId, long questionId,
            long answerId, int successCallbackId, int failureCallbackId)
        {
            var response = await _responsesService.GetResponseWithAllMetadata(formId, responseOfflineId, default);

            await response.Match(
                async r =>
                {
                    // The filter repeats the offline id check together with the question and
                    // answer ids, and the first match wins.
                    var attachment = (await _responsesService.GetAttachments(r, default))
                        .Filter(a => a.ResponseOfflineId == responseOfflineId
                                     && a.QuestionId == questionId
                                     && a.AnswerId == answerId)
                        .HeadOrNone();

                    await attachment.Match(async a =>
                        {
                            // GetImageContent yields a bitmap together with the reader that
                            // decodes it. If the bytes give no image, the page gets the decoding
                            // error message.
                            var img = await GetImageContent(data);
                            img.Match(imgValue =>
                            {
                                var text = imgValue.BarcodeReader.Decode(imgValue.Bitmap);
                                // Decode returns null when it finds no barcode in the bitmap. This
                                // case is still reported through _notifySuccess, so only a missing
                                // response or attachment reaches _notifyFailure.
                                if (text == null)
                                {
                                    NotifyDataModelAsync("_notifySuccess",
                                        "\"Error occurred while decoding barcode. Please choose another image and try again.\"",
                                        successCallbackId, failureCallbackId);
                                    return;
                                }

                                var payloadString = text.Text;
                                // The stored Payload must equal the decoded text through Equals.
                                // For example, a stored ABC123 against a decoded ABC124 gives the
                                // mismatch message.
                                if (!a.Payload.Equals(payloadString))
                                    NotifyDataModelAsync("_notifySuccess",
                                        "\"Barcode from image does not match intended barcode.\"", successCallbackId,
                                        failureCallbackId);
                                else
                                    NotifyDataModelAsync("_notifySuccess",
                                        "\"Image matches intended barcode! Please continue.\"", successCallbackId,
                                        failureCallbackId);
                            }, () => NotifyDataModelAsync("_notifySuccess",
                                "\"Error occurred while decoding barcode. Please choose another image and try again.\"",
                                successCallbackId, failureCallbackId));
                        },
                        async () => NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId,
                            failureCallbackId));
                },
                async () => NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId, failureCallbackId));
        }

        /// <summary>
        /// Checks the attachment already stored for the answer rather than the uploaded image. The
        /// uploaded bytes are only converted into the text sent back on a match, while recognition
        /// runs on the attachment's local file. A missing response replies No response here, where
        /// VerifyBarcode replies NOT_FOUND.
        /// </summary>
        public async void VerifyBarcodeFromUpload(byte[] data, long formId, string responseOfflineId,
            long questionId,
            long answerId, int successCallbackId, int failureCallbackId)
        {
                var response =
                    await _responsesService.GetResponseWithAllMetadata(formId, responseOfflineId, default);

                await response.Match(
                    async r =>
                    {
                        var attachment = (await _responsesService.GetAttachments(r, default))
                            .Filter(a => a.ResponseOfflineId == responseOfflineId
                                         && a.QuestionId == questionId
                                         && a.AnswerId.Equals(answerId)
                            )
                            .HeadOrNone();
                        // A missing attachment sends NOT_FOUND to the failure callback.
                        await attachment.Match(async a =>
                        {
                            // The page's content is read first, because the first recognition path
                            // replies with it unless the recognized code does not match.
                            var stringContent = await GetStringContent(data, true);

                            // Matches the same attachment again, so f and a refer to the same
                            // entry.
                            await attachment.Match(async f =>
                            {
                                // The Attachment value is read without a check and cast
                                // explicitly. The code requires it to hold a LocalFormAttachment,
                                // because the cast throws for any other type.
                                LocalFormAttachment localFormAttachment =
                                    (LocalFormAttachment) f.Attachment.ValueUnsafe();

                                // EncodeImageRecognition works on the stored local file, and only
                                // the first item of the returned tuple is used below.
                                var encodeImageRecognition =
                                    await EncodeImageRecognition(localFormAttachment.LocalFile);


                                // There are three branches. A recognition value leads to the
                                // payload check, the second branch falls back to decoding the
                                // stored local file through GetImageContent, and the third sends
                                // the decoding error text.
                                encodeImageRecognition.Item1.Match(
                                    async qrCode =>
                                        await qrCode.Match(
                                            qr =>
                                            {
                                                // A mismatch reports the mismatch message; a match
                                                // replies with the page's content.
                                                var payloadString = qr.Payload;
                                                if (!a.Payload.Equals(payloadString))
                                                    NotifyDataModelAsync("_notifySuccess",
                                                        "\"Barcode from image does not match intended barcode.\"",
                                                        successCallbackId, failureCallbackId);
                                                else
                                                    stringContent.Match(
                                                        c => NotifyDataModelAsync("_notifySuccess", c, successCallbackId,
                                                            failureCallbackId),
                                                        () => NotifyDataModelAsync("_notifySuccess",
                                                            "\"Error occurred while decoding barcode. Please choose another image and try again.\"",
                                                            successCallbackId, failureCallbackId));
                                                // Both inner branches do their work synchronously
                                                // and return a completed task so that they fit the
                                                // awaited Match.
                                                return Task.CompletedTask;
                                            },
                                            () =>
                                            {
                                                // When the recognition value holds no code, no
                                                // comparison is made. The page gets the converted
                                                // upload, or the decoding error text if that
                                                // conversion yielded nothing.
                                                stringContent.Match(
                                                    c => NotifyDataModelAsync("_notifySuccess", c, successCallbackId,
                                                        failureCallbackId),
                                                    () => NotifyDataModelAsync("_notifySuccess",
                                                        "\"Error occurred while decoding barcode. Please choose another image and try again.\"",
                                                        successCallbackId, failureCallbackId)
                                                );
                                                return Task.CompletedTask;
                                            }),
                                    async () =>
                                    {
                                        // Decodes the stored local file, not the uploaded bytes,
                                        // using the GetImageContent overload that takes a
                                        // LocalFormAttachment. The null and mismatch handling
                                        // mirrors VerifyBarcode, so on this path a match sends the
                                        // fixed confirmation text instead of the converted upload.
                                        var img = await GetImageContent((LocalFormAttachment) f.Attachment.ValueUnsafe());
                                        img.Match(imgValue =>
                                        {
                                            var text = imgValue.BarcodeReader.Decode(imgValue.Bitmap);
                                            if (text == null)
                                            {
                                                NotifyDataModelAsync("_notifySuccess",
                                                    "\"Error occurred while decoding barcode. Please choose another image and try again.\"",
                                                    successCallbackId, failureCallbackId);
                                                return;
                                            }

                                            var payloadString = text.Text;
                                            // A mismatch here means the stored file's barcode
                                            // differs from the stored Payload, because no uploaded
                                            // image is involved in this comparison.
                                            if (!a.Payload.Equals(payloadString))
                                                NotifyDataModelAsync("_notifySuccess",
                                                    "\"Barcode from image does not match intended barcode.\"",
                                                    successCallbackId,
                                                    failureCallbackId);
                                            else
                                                NotifyDataModelAsync("_notifySuccess",
                                                    "\"Image matches intended barcode! Please continue.\"",
                                                    successCallbackId,
                                                    failureCallbackId);
                                        }, () => NotifyDataModelAsync("_notifySuccess",
                                            "\"Error occurred while decoding barcode. Please choose another image and try again.\"",
                                            successCallbackId, failureCallbackId));
                                    },
                                    () => NotifyDataModelAsync("_notifySuccess",
                                        "\"Error occurred while decoding barcode. Please choose another image and try again.\"",
                                        successCallbackId, failureCallbackId)
                                );
                            }, async () =>
                            {
                                // This branch sends No response through the failure callback.
                                NotifyDataModelAsync("_notifyFailure", "\"No response\"", successCallbackId,
                                    failureCallbackId);
                            });
                        }, async () => NotifyDataModelAsync("_notifyFailure", "\"NOT_FOUND\"", successCallbackId,
                            failureCallbackId));
                    },
                    async () => NotifyDataModelAsync("_notifyFailure", "\"No response\"", successCallbackId, failureCallbackId));
        }
    }
}
