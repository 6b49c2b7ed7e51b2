/*
 * Renders a JPEG thumbnail from image bytes, shrinks it to the configured thumbnail box,
 * optionally overlays a markup image, and passes the result to storeThumbnail. The returned name
 * is always thumb_ plus the storage id, whether the thumbnail was stored, reused or skipped for
 * lack of data; only an exception switches to the stock icon name from DefaultThumbnailProvider.
 */
using ImageMagick;
using ImageMagick.Formats;
using LanguageExt;
using System;
using System.Threading.Tasks;
using System.IO;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.Synchronization;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.Synchronization.Thumbnails
{
    public class GeneratedThumbnailProvider : IThumbnailProvider
    {
        public async Task<string> GetThumbnail(string filePath, string mimeType, Func<bool> checkThumbnailExistance,
            Func<bool> checkMarkupExistance, Task<Option<byte[]>> getImageData, Task<Option<byte[]>> getMarkupData,
            Func<byte[], Task> storeThumbnail, string storageId, bool forceThumbnailGeneration = false)
        {
            var thumbFilename = $"thumb_{storageId}";
            // An existing thumbnail is reused unless generation is forced.
            if (checkThumbnailExistance() && !forceThumbnailGeneration)
            {
                return Path.GetFileName(thumbFilename);
            }

            try
            {
                var imageData = await getImageData;
                // When the image data is None nothing is stored, yet the thumb_ name is still
                // returned below.
                await imageData.IfSomeAsync(async data =>
                {
                    // OpenCL acceleration is switched off globally before each decode.
                    ImageMagick.OpenCL.IsEnabled = false;
                    using (MagickImage image = new MagickImage(data))
                    {
                        image.Format = MagickFormat.Jpg;
                        var size = new MagickGeometry(Constants.ThumbnailWidth, Constants.ThumbnailHeight);

                        var markupResizeNeeded = false;
                        // Resize keeps the aspect ratio within the box, so only images larger in
                        // either dimension shrink and smaller ones keep their size.
                        if (image.Width > Constants.ThumbnailWidth || image.Height > Constants.ThumbnailHeight)
                        {
                            image.Resize(size);
                            markupResizeNeeded = true;
                        }

                        // When markup exists but its data is None, no thumbnail is stored at all.
                        if (checkMarkupExistance())
                        {
                            await (await getMarkupData).IfSomeAsync(async markupData =>
                            {
                                using (var markup = new MagickImage(markupData))
                                {
                                    if (markupResizeNeeded)
                                    {
                                        // The markup is scaled to the resized image's dimensions
                                        // so the overlay lines up; without a resize it is
                                        // composited at its own size.
                                        markup.Resize(new MagickGeometry(image.Width, image.Height));
                                    }
                                    image.Composite(markup, CompositeOperator.Over);
                                    await storeThumbnail(image.ToByteArray());
                                }
                            });
                        }
                        else
                        {
                            await storeThumbnail(image.ToByteArray());
                        }                                          
                    }
                });
            }
            //If all fails, we fallback to default thumbs
            catch (Exception)
            {
                var defaultThumbnailProvider = new DefaultThumbnailProvider();
                // The fallback passes empty data and a no-op store, so only the extension and the
                // MIME type decide the icon name.
                return await defaultThumbnailProvider.GetThumbnail(filePath, mimeType, checkThumbnailExistance, () => false, Task.FromResult(Some(System.Array.Empty<byte>())), Task.FromResult(Some(System.Array.Empty<byte>())), async data => { }, storageId);
            }

            return Path.GetFileName(thumbFilename);
        }
    }
}
