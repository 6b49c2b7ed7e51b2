/*
 * WPF bitmap helpers for an image editor: re-rendering at a set DPI, cropping, applying
 * transforms, drawing ink strokes onto images, and converting between bitmaps, encoded bytes and
 * MIME types. Most helpers that return a BitmapImage follow one pattern. They encode a frame into
 * a memory stream, rewind it, and load a BitmapImage with OnLoad caching so the stream can be
 * disposed on return. CropStrokes and MergeMarkup bring ink drawn on a rotated or scaled canvas
 * into crop coordinates and merge it over the cropped image. Rotation uses an external jpegtran
 * process for JPEG files and ImageMagick for other formats.
 */
using ImageMagick;
using LanguageExt;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI.Gallery;

namespace TelvoLia.SDK.UI.Utils;

public static class ImageUtils
{
    /// <summary>
    /// Returns the inverse of the transform's matrix, since multiplying by Identity changes
    /// nothing. Cloning leaves the caller's transform untouched, and a non-invertible matrix such
    /// as a zero scale makes Invert throw.
    /// </summary>
    public static Matrix GetMatrixDiff(this Transform currentTransform)
    {
        var moveMatrix = currentTransform.Clone().Value;
        moveMatrix.Invert();
        return moveMatrix * Matrix.Identity;
    }

    /// <summary>
    /// Transform DPI to 96 DPI
    /// </summary>
    /// <see cref="https://stackoverflow.com/a/11668348"/>
    /// <param name="source">Source bitmap for which  we change DPI</param>
    /// <param name="defaultDPI">Target DPI (96 by default)</param>
    /// <returns>Bitmap with 96 DPI</returns>
    public static BitmapImage ConvertTo96Dpi(BitmapSource source, double defaultDPI = Constants.Gallery.DefaultDpi)
    {
        // The source is drawn at its pixel size in device-independent units. With the default 96
        // DPI one unit is one pixel, so a 1000x800 image at 300 DPI comes out as 1000x800 pixels
        // at 96 DPI.
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            // Draw Image
            context.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
            // Closing the context commits the drawing; it has to happen before Render, or the
            // visual would render empty.
            context.Close();

            // Override DPI to target DPI
            var newBitmap = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, defaultDPI, defaultDPI, PixelFormats.Default);
            newBitmap.Render(drawing); // Draw the image to the RenderTargetBitmap object
            var newSource = BitmapFrame.Create(newBitmap);

            //save the image to the all the outstream
            using (var outStream = new MemoryStream())
            {
                var bitmapImage = new BitmapImage();
                var encoder = new PngBitmapEncoder(); // PNG is zero-loss
                encoder.Frames.Add(newSource);
                encoder.Save(outStream);
                // Rewinding lets the decoder read the PNG data from its start.
                outStream.Position = 0;
                // Create BitmapImage from stream
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = outStream;
                // OnLoad decodes everything at EndInit, so the stream can be disposed when the
                // using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                // Return resized image as BitmapImage
                string tempFile = Path.GetTempFileName();
                ImageUtils.WriteBitmapToFile<PngBitmapEncoder>(bitmapImage, tempFile);
                BitmapImage res = ImageUtils.BitmapFromUri(new Uri(tempFile));
                File.Delete(tempFile);
                return res;
            }
        }
    }

    public static void WriteBitmapToFile<T>(BitmapSource bitmapSource, string fileName)
        where T : BitmapEncoder, new()
    {
        BitmapFrame frame = BitmapFrame.Create(bitmapSource);
        // A fresh T is built on every call, so frames never pile up across calls; FileMode.Create
        // truncates any existing file.
        BitmapEncoder encoder = new T();
        encoder.Frames.Add(frame);
        using (var fileStream = new FileStream(fileName, FileMode.Create))
        {
            encoder.Save(fileStream);
        }
    }

    public static BitmapImage BitmapFromUri(Uri source)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file at EndInit, which lets the caller delete it right after this
        // returns.
        bitmap.UriSource = source;
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        return bitmap;
    }

    public static BitmapSource CreateEmptyBitmap(int width, int height, double dpiX, double dpiY)
    {
        // Stride is the bytes per row, rounded up to a whole byte. Pbgra32 uses 32 bits, so width
        // 100 gives (3200+7)/8 = 400 bytes. The zeroed array makes every pixel transparent black.
        int stride = (width * PixelFormats.Pbgra32.BitsPerPixel + 7) / 8;
        byte[] pixels = new byte[stride * height];
        BitmapSource bitmap = BitmapSource.Create(width, height, dpiX, dpiY, PixelFormats.Pbgra32, null, pixels, stride);
        return bitmap;
    }

    public static BitmapSource CropImage(BitmapSource image, Rect currentCropRect)
    {
        // Casting to int truncates each value, so an X of 10.7 becomes 10 and a width of 50.9
        // becomes 50.
        Int32Rect cropRect = new Int32Rect((int)currentCropRect.X, (int)currentCropRect.Y, (int)currentCropRect.Width, (int)currentCropRect.Height);
        CroppedBitmap cb = new CroppedBitmap(image, cropRect);
        return cb;
    }

    public static BitmapImage CropImage(BitmapSource image, BitmapEncoder encoder, Rect currentCropRect)
    {
        BitmapSource cb = CropImage(image, currentCropRect);

        //save the image to the all the outstream
        using (MemoryStream outStream = new MemoryStream())
        {
            BitmapImage bitmapImage = new BitmapImage();

            // The frame goes into the caller's encoder. A BitmapEncoder can be saved only once, so
            // every call needs a fresh encoder.
            encoder.Frames.Add(BitmapFrame.Create(cb));
            encoder.Save(outStream);
            outStream.Position = 0;

            // Create BitmapImage from stream
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = outStream;
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            return bitmapImage;
        }
    }

    public static BitmapImage ApplyTransform(this BitmapSource image, Transform transform, BitmapEncoder encoder)
    {
        // TransformedBitmap accepts only scales and rotations in 90-degree steps. The result is
        // encoded with the given encoder and reloaded the same way as in CropImage.
        var transformedDoc = new TransformedBitmap();
        transformedDoc.BeginInit();
        transformedDoc.Source = image;
        transformedDoc.Transform = transform;
        transformedDoc.EndInit();

        using (MemoryStream outStream = new MemoryStream())
        {
            BitmapImage bitmapImage = new BitmapImage();

            encoder.Frames.Add(BitmapFrame.Create(transformedDoc));
            encoder.Save(outStream);
            outStream.Position = 0;

            // Create BitmapImage from stream
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = outStream;
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            return bitmapImage;
        }
    }

    public static void CropStrokes(
        Rect     cropRect, 
        RotateTransform    transformRotate, 
        ScaleTransform     scaleTransform, 
        RotateTransform    rotateTransform, 
        double             inkCanvasActualWidth, 
        double             inkCanvasActualHeight, 
        StrokeCollection strokes, 
        bool cropRectIsHorizontal,
        Serilog.ILogger logger)
    {
        // 1. Убираем трансформацию стокоllекции в текущую ориентацию инкВаса
        // 2. Картинка не двигалась и не ротировалась, поэтому корректируем рект на текущий размер масштаба, чтобы стрелки соответствовали прямоугольнику на картинке
        // и обрезаем по полученному

        // Поворот коллекции
        var t1Rotation = new Matrix();
        // The rotation is inverted to take the crop rectangle from the displayed orientation back
        // to the strokes' coordinates, so an angle of 90 turns it by -90. Rect.Transform then
        // yields the bounding box of the turned rectangle.
        t1Rotation.Rotate(transformRotate.Angle);
        t1Rotation.Invert();

        // !!! Обязательно используем отдельный рект, чтобы не трогать стрелки и при чередовании вращения и обрезки не было проблем с сетами
        var cropRectTransformed = Rect.Transform(cropRect, t1Rotation);

        // Корректировка cropRect на текущий размер масштаба
        var t2Scale = new Matrix(
            scaleTransform.Value.M11,
            scaleTransform.Value.M12,
            scaleTransform.Value.M21,
            scaleTransform.Value.M22,
            scaleTransform.Value.OffsetX,
            scaleTransform.Value.OffsetY);
        t2Scale.Invert();
        // Undoing the scale puts the rectangle in stroke units; with a display scale of 2, a
        // rectangle 200 wide becomes 100 wide.
        cropRectTransformed.Transform(t2Scale);

        logger.Debug($"{nameof(IGalleryViewModel)} CropStrokes. Angle: {rotateTransform.Angle}. Matrix: {t2Scale}");

        // Если pdf-страница и inkCanvas не соответствуют по ориентации, меняем местами высоту и ширину
        bool canvasesHasTheSameOrientation = Math.Abs((int)rotateTransform.Angle) % 180 == 0 ?
            cropRectIsHorizontal == false :
            cropRectIsHorizontal == true;

        // Смещаем выделенную область, если она выходит за рамки inkCanvas
        // После смещения свернем ее к левому верхнему углу
        var negXDiff = cropRectTransformed.Y;
        var negYDiff = cropRectTransformed.X;
        // After rotation the box can sit before the origin, and each negative coordinate is
        // shifted by one canvas side, picked by whether the orientations match. For example, a Y
        // of -300 with matching orientation and a canvas width of 800 becomes 500.
        if (negXDiff < 0)
        {
            if (canvasesHasTheSameOrientation)
            {
                cropRectTransformed.Y += inkCanvasActualWidth;
            }
            else
            {
                cropRectTransformed.Y += inkCanvasActualHeight;
            }
        }
        if (negYDiff < 0)
        {
            if (canvasesHasTheSameOrientation)
            {
                cropRectTransformed.X += inkCanvasActualHeight;
            }
            else
            {
                cropRectTransformed.X += inkCanvasActualWidth;
            }
        }

        // Обрезаем стрелки по рамке
        strokes.Clip(cropRectTransformed);
        // Сворачиваем к левому верхнему углу
        TranslateTransform tTranslateRightCorner = new TranslateTransform(cropRectTransformed.X * -1, cropRectTransformed.Y * -1);
        // Clip has already dropped the ink outside the rectangle, in place. This translation moves
        // the rest so the rectangle's corner lands at 0,0: a rectangle at (120, 40) shifts every
        // stroke by (-120, -40). Both steps change the caller's collection.
        strokes.Transform(tTranslateRightCorner.Value, false);
    }

    public static BitmapSource MergeMarkup(
        BitmapImage editingImage,
        BitmapSource markup,
        StrokeCollection strokes,
        Transform transform,
        Rect currentCropRect
    )
    {

        // The cropped markup fixes the size and DPI of the final output.
        BitmapImage bitmapImage = CropImage(markup, new PngBitmapEncoder(), currentCropRect);

        // A transparent background the size of the whole, uncropped markup receives the ink, so
        // strokes are drawn in full-page coordinates before the transform is applied.
        var markupResized = ImageUtils.CreateEmptyBitmap(markup.PixelWidth, markup.PixelHeight, markup.DpiX, markup.DpiY);
        var ratioX = editingImage.DpiX / markupResized.DpiX;
        var ratioY = editingImage.DpiY / markupResized.DpiY;

        var w = editingImage.Width;
        var h = editingImage.Height;
        // Width and Height are in device-independent units, that is pixels*96/DPI. For a markup of
        // 2000 pixels at 192 DPI (1000 wide) and an editing image of 1000 pixels at 96 DPI, ratioX
        // is 0.5 and scaleX = 1000/(1000*0.5) = 2.
        var scaleX = markupResized.Width / (w * ratioX);
        var scaleY = markupResized.Height / (h * ratioY);
        var inkFrame = MergeInk(strokes, markupResized, scaleX, scaleY, editingImage.DpiX, editingImage.DpiY);

        var transformedInk = new TransformedBitmap(); // трансформированная страница
        transformedInk.BeginInit();
        transformedInk.Source = inkFrame;
        // The ink layer gets the page transform, so that transform must be one TransformedBitmap
        // accepts.
        transformedInk.Transform = transform;
        transformedInk.EndInit();

        // РАЗМЕР ИСХОДНОЙ СТРАНИЦЫ
        DrawingVisual visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            // Both layers are drawn into the same rectangle, the cropped image's size, with the
            // ink on top.
            context.DrawImage(bitmapImage, new System.Windows.Rect(0, 0, bitmapImage.Width, bitmapImage.Height));
            context.DrawImage(transformedInk, new System.Windows.Rect(0, 0, bitmapImage.Width, bitmapImage.Height));
            context.Close();
            RenderTargetBitmap target = new RenderTargetBitmap(
                bitmapImage.PixelWidth,
                bitmapImage.PixelHeight,
                bitmapImage.DpiX,
                bitmapImage.DpiY,
                PixelFormats.Default);
            target.Render(visual);

            return System.Windows.Media.Imaging.BitmapFrame.Create(target);
        }
    }

    public static BitmapFrame MergeInk
        (StrokeCollection ink,
        BitmapSource background,
        double scaleX,
        double scaleY,
        double dpiX,
        double dpiY)
    {
        // The strokes are cloned so that scaling leaves the caller's ink alone. Pen size and
        // points scale by the same factors, so a scale of 2 turns a 3-wide pen at (10,10) into a
        // 6-wide pen at (20,20).
        var clone = ink.Clone();
        Matrix scaleMatrix = new Matrix();
        scaleMatrix.Scale(scaleX, scaleY);
        clone.Iter(a =>
        {
            a.DrawingAttributes.Width = a.DrawingAttributes.Width * scaleX;
            a.DrawingAttributes.Height = a.DrawingAttributes.Height * scaleY;

            a.Transform(scaleMatrix, false);
        });
        DrawingVisual visual = new DrawingVisual();

        using (DrawingContext context = visual.RenderOpen())
        {
            // The background is drawn at its size in device-independent units, while the target
            // uses its pixel size at the given DPI.
            context.DrawImage(background, new System.Windows.Rect(0, 0, background.Width, background.Height));

            foreach (var str in clone)
            {
                str.Draw(context);
            }
            context.Close();
            RenderTargetBitmap target = new RenderTargetBitmap(
                background.PixelWidth,
                background.PixelHeight,
                dpiX,
                dpiY,
                PixelFormats.Pbgra32);
            target.Render(visual);

            return System.Windows.Media.Imaging.BitmapFrame.Create(target);
        }

    }

    public static Option<BitmapEncoder> GetEncoderByMimeType(this string mimeType)
    {
        // Only these five strings match, exactly and case-sensitively; anything else, "image/jpg"
        // included, gives None. JPEG uses the top quality level, and each call builds a new
        // encoder that can be saved once.
        return mimeType switch
        {
            "image/bmp" => Prelude.Some<BitmapEncoder>(new BmpBitmapEncoder()),
            "image/gif" => Prelude.Some<BitmapEncoder>(new GifBitmapEncoder()),
            "image/jpeg" => Prelude.Some<BitmapEncoder>(new JpegBitmapEncoder { QualityLevel = 100 }),
            "image/png" => Prelude.Some<BitmapEncoder>(new PngBitmapEncoder()),
            "image/tiff" => Prelude.Some<BitmapEncoder>(new TiffBitmapEncoder()),
            _ => Prelude.None
        };
    }

    public static BitmapImage CreateBitmapImageFromBytes(this byte[] data, bool reduceSize = true)
    {
        using var stream = new MemoryStream(data);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        var size = GetImageSize(data);
        // The shorter side is capped at 1024 during decoding, and the other side follows the
        // aspect ratio, so a 4000x3000 image decodes at about 1365x1024. A failed size lookup
        // gives 0, which leaves the decoder at the natural size.
        if (reduceSize)
        {
            if (size.Width >= size.Height)
                bitmap.DecodePixelHeight = size.Height > 1024d ? 1024 : (int)size.Height;
            else
                bitmap.DecodePixelWidth = size.Width > 1024d ? 1024 : (int)size.Width;
        }
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        // With OnLoad the stream is read fully during EndInit, so disposing it on return does not
        // affect the bitmap.
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        return bitmap;
    }

    public static Size GetImageSize(byte[] imageData)
    {
        try
        {
            // ImageMagick decodes the data to get its dimensions; any failure returns the default
            // 0x0 Size instead of throwing.
            using var image = new MagickImage(imageData);
            return new Size(image.Width, image.Height);
        }
        catch
        {
            return default;
        }
    }

    public static Option<byte[]> BufferFromImage(this BitmapSource imageSource, string mimeType, Action onError)
    {
        // None comes back for an unsupported MIME type, after onError runs. An exception from Save
        // is not caught and propagates to the caller.
        var result = Option<byte[]>.None;
        mimeType.GetEncoderByMimeType()
            .Match(encoder =>
            {
                encoder.Frames.Add(BitmapFrame.Create(imageSource));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                result = Prelude.Some(stream.ToArray());
            }, () => { onError?.Invoke(); });
        return result;
    }
        
    public static Option<byte[]> RotateJPEG(string source, string destination, double angle, Action onError)
    {
        // The rotated file's bytes are read only when jpegtran exits with code 0; any other exit
        // code runs onError and gives None.
        if (JpegTran.Rotate(source, destination, angle))
            return File.ReadAllBytes(destination);

        onError?.Invoke();

        return Option<byte[]>.None;
    }

    public static Option<byte[]> RotateOtherFormats(byte[] source, double angle, Action<string> onError)
    {
        try
        {
            // без этого добавочный график выгружался в gpu при первой ротации страницы
            ImageMagick.OpenCL.IsEnabled = false;
                
            using var image = new MagickImage(source);

            // Any exception from reading, rotating or writing runs onError with its message and
            // returns None.
            image.Rotate(angle);
            return image.ToByteArray();
        }
        catch (Exception exception)
        {
            onError?.Invoke(exception.Message);

            return Option<byte[]>.None;
        }
    }
}

public static class JpegTran
{
    public static string JpegTranPath { get; set; } = "jpegtran.exe";

    /// <summary>
    /// The tool is started directly, without a shell or a window, and the call blocks until it
    /// exits. JpegTranPath is a static that can be changed for every caller.
    /// </summary>
    private static bool Run(string arguments)
    {
        var jpegTran = new Process();
        jpegTran.StartInfo.FileName = JpegTranPath;
        jpegTran.StartInfo.UseShellExecute = false;
        jpegTran.StartInfo.CreateNoWindow = true;
        jpegTran.StartInfo.Arguments = arguments;
        jpegTran.Start();
        jpegTran.WaitForExit();
        return jpegTran.ExitCode == 0;
    }

    public static bool Rotate(string source, string destination, double angle)
    {
        // The angle is truncated to an integer, so 90.9 is passed as 90. Paths are quoted so that
        // spaces in them survive.
        var angleArg = $"-rotate {(int)angle}";
        return Run($"{angleArg} -trim -outfile \"{destination}\" \"{source}\"");
    }

    public static bool Flip(string source, string destination, bool isHorizontal)
    {
        // The flag becomes "-flip horizontal" or "-flip vertical", chosen by isHorizontal.
        var flipArg = "-flip ";
            
        if (isHorizontal) 
            flipArg += "horizontal";
        else
            flipArg += "vertical";

        return Run($"{flipArg} -outfile \"{destination}\" \"{source}\"");
    }
}
