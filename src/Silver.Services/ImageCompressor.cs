/*
 * Decodes image bytes with SkiaSharp into an upright RGBA bitmap, draws it onto a canvas of the
 * asked size, and encodes the result as JPEG, PNG or WebP. Every CompressImage overload runs
 * Decode, then Compress, then Encode; they differ in how they treat failure, an image that already
 * fits, and the output format. CaptureVideoThumbnail hands the video bytes to ffmpeg through a
 * temporary file and reads the first frame back from ffmpeg's standard output. The class keeps no
 * state between calls.
 */
using System.ComponentModel;
using System.Diagnostics;
using Silver.Models.Enums;
using SkiaSharp;

namespace Silver.Services;

// IImageCompressor with SkiaSharp: scales an image to a canvas and encodes it (JPEG unless asked otherwise).
// Video thumbnails come from the ffmpeg program, which must be on PATH.
public class ImageCompressor : IImageCompressor
{
    /// <summary>
    /// WaitForExit is bounded by this; past it, the whole ffmpeg process tree is killed and a
    /// TimeoutException is thrown.
    /// </summary>
    private static readonly TimeSpan FfmpegTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Always writes JPEG. With inFailReturnOriginal, any exception from decoding, scaling or
    /// encoding gives back the input array itself; otherwise the exception propagates. A null array
    /// throws either way, since that check sits outside the try.
    /// </summary>
    public byte[] CompressImage(byte[] imageArray, int canvasWidth, int canvasHeight, bool respectRatio = true,
        bool inFailReturnOriginal = false, int quality = 50, ImageCompressPositioning positioning = default)
    {
        ArgumentNullException.ThrowIfNull(imageArray);
        try
        {
            using var image = Decode(imageArray);
            return Compress(image, canvasWidth, canvasHeight, respectRatio, positioning, quality, SKEncodedImageFormat.Jpeg);
        }
        catch (Exception) when (inFailReturnOriginal)
        {
            return imageArray;
        }
    }

    /// <summary>
    /// With keepOriginal, an image that fits the canvas comes back as the untouched input bytes in
    /// their own format; a side of zero or less counts as no limit. For example, 800 x 600 against
    /// 1024 x 0 is returned as is, while 1200 x 600 is scaled and re-encoded. Decoding comes first,
    /// so unreadable data throws even with keepOriginal.
    /// </summary>
    public byte[] CompressImage(byte[] imageArray, int canvasWidth, int canvasHeight, bool keepOriginal, bool convertToWebp,
        int quality, ImageCompressPositioning positioning, bool respectRatio = true)
    {
        ArgumentNullException.ThrowIfNull(imageArray);
        using var image = Decode(imageArray);
        if (keepOriginal && Fits(image, canvasWidth, canvasHeight))
            return imageArray;
        return Compress(image, canvasWidth, canvasHeight, respectRatio, positioning, quality,
            convertToWebp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg);
    }

    /// <summary>
    /// Unlike the byte overloads, respectAspectRatio defaults to false here, so by default the
    /// image is stretched to fill the canvas. The stream is read from its current position to its
    /// end and is not disposed.
    /// </summary>
    public byte[] CompressImage(Stream fileStream, int canvasWidth, int canvasHeight, int quality = 50,
        bool respectAspectRatio = false, ImageCompressPositioning positioning = ImageCompressPositioning.Center,
        FileFormat fileFormat = FileFormat.Jpeg)
    {
        ArgumentNullException.ThrowIfNull(fileStream);
        var format = fileFormat switch
        {
            FileFormat.Jpeg => SKEncodedImageFormat.Jpeg,
            FileFormat.Png => SKEncodedImageFormat.Png,
            FileFormat.Webp => SKEncodedImageFormat.Webp,
            _ => throw new ArgumentException($"Images can be written as JPEG, PNG or WebP, not {fileFormat}.", nameof(fileFormat))
        };
        using var image = Decode(fileStream);
        return Compress(image, canvasWidth, canvasHeight, respectAspectRatio, positioning, quality, format);
    }

    /// <summary>
    /// Any format SkiaSharp can decode is accepted, not only WebP, and the EXIF orientation is
    /// applied before the PNG is written.
    /// </summary>
    public byte[] ConvertWebPToPng(byte[] webpData)
    {
        ArgumentNullException.ThrowIfNull(webpData);
        using var image = Decode(webpData);
        return Encode(image, SKEncodedImageFormat.Png, 100);
    }

    public MemoryStream CaptureVideoThumbnail(byte[] videoData)
    {
        ArgumentNullException.ThrowIfNull(videoData);
        var input = Path.Combine(Path.GetTempPath(), "silver-video-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(input, videoData);
            var start = new ProcessStartInfo("ffmpeg")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // The first frame, as PNG on standard output.
            foreach (var argument in new[] { "-v", "error", "-nostdin", "-i", input, "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "pipe:1" })
                start.ArgumentList.Add(argument);

            using var process = StartFfmpeg(start);
            var output = new MemoryStream();
            // Both pipes are drained while ffmpeg runs; a full pipe that nobody reads would block
            // ffmpeg, and the wait below would then hit the timeout.
            var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
            var errors = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(FfmpegTimeout))
            {
                process.Kill(entireProcessTree: true);
                throw new TimeoutException("ffmpeg took too long to take the video thumbnail.");
            }
            copy.Wait();
            if (process.ExitCode != 0 || output.Length == 0)
                throw new InvalidOperationException("ffmpeg could not take a thumbnail of the video: " + errors.Result.Trim());
            output.Position = 0;
            return output;
        }
        finally
        {
            // Runs on every path, including a timeout or a missing ffmpeg, so the video bytes
            // never stay in the temporary folder.
            File.Delete(input);
        }
    }

    /// <summary>
    /// The listed formats come back in a read-only stream over the same array, with no decoding and
    /// no EXIF orientation applied. Any other readable format is decoded, turned upright and
    /// re-encoded as PNG. Data SkiaSharp cannot identify throws ArgumentException.
    /// </summary>
    public MemoryStream GetImageMemoryStream(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var codec = SKCodec.Create(new SKMemoryStream(data)) ?? throw new ArgumentException("The data is no image that can be read.", nameof(data));
        // Formats that browsers show are handed back as they are; others become PNG.
        if (codec.EncodedFormat is SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Png or SKEncodedImageFormat.Gif
            or SKEncodedImageFormat.Webp or SKEncodedImageFormat.Bmp or SKEncodedImageFormat.Ico)
            return new MemoryStream(data, writable: false);
        using var image = Decode(codec);
        return new MemoryStream(Encode(image, SKEncodedImageFormat.Png, 100));
    }

    /// <summary>
    /// With respectRatio, the image is scaled to fit inside the canvas and is never enlarged;
    /// without it, the image is stretched over the whole canvas. Example: a 1000 x 500 image on a
    /// 400 x 300 canvas gets scale min(1, 0.4, 0.6) = 0.4 and is drawn at 400 x 200; centered, it
    /// sits at (0, 50). A 200 x 100 image on that canvas keeps its size and sits at (100, 100).
    /// </summary>
    private static byte[] Compress(SKBitmap image, int canvasWidth, int canvasHeight, bool respectRatio,
        ImageCompressPositioning positioning, int quality, SKEncodedImageFormat format)
    {
        var (width, height) = Canvas(image, canvasWidth, canvasHeight);
        int drawWidth = width, drawHeight = height;
        if (respectRatio)
        {
            // Fit inside the canvas, never enlarged.
            var scale = Math.Min(1.0, Math.Min((double)width / image.Width, (double)height / image.Height));
            drawWidth = Math.Max(1, (int)Math.Round(image.Width * scale));
            drawHeight = Math.Max(1, (int)Math.Round(image.Height * scale));
            // None crops the canvas to the drawn size, so the 400 x 200 case above yields a 400 x
            // 200 output with no bands. Without respectRatio, None changes nothing, because the
            // drawing already fills the canvas.
            if (positioning == ImageCompressPositioning.None)
                (width, height) = (drawWidth, drawHeight);
        }

        // TopLeft and BottomRight pin a corner. Center, None and any other value center the image,
        // and integer division puts an odd leftover pixel on the right or bottom.
        var (x, y) = positioning switch
        {
            ImageCompressPositioning.TopLeft => (0, 0),
            ImageCompressPositioning.BottomRight => (width - drawWidth, height - drawHeight),
            _ => ((width - drawWidth) / 2, (height - drawHeight) / 2)
        };

        using var result = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(result))
        {
            // JPEG has no transparency: what the image or the canvas leaves open becomes white.
            canvas.Clear(format == SKEncodedImageFormat.Jpeg ? SKColors.White : SKColors.Transparent);
            using var source = SKImage.FromBitmap(image);
            canvas.DrawImage(source, new SKRect(x, y, x + drawWidth, y + drawHeight), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        return Encode(result, format, quality);
    }

    // A side of zero or less follows the other side in the image's proportions; both: the image's own size.
    private static (int Width, int Height) Canvas(SKBitmap image, int canvasWidth, int canvasHeight)
    {
        if (canvasWidth <= 0 && canvasHeight <= 0)
            return (image.Width, image.Height);
        // Example: a 1000 x 500 image with a canvas of 0 x 250 gets width round(1000 * 250 / 500)
        // = 500. Math.Max keeps extreme proportions from rounding a side down to zero.
        if (canvasWidth <= 0)
            return (Math.Max(1, (int)Math.Round((double)image.Width * canvasHeight / image.Height)), canvasHeight);
        if (canvasHeight <= 0)
            return (canvasWidth, Math.Max(1, (int)Math.Round((double)image.Height * canvasWidth / image.Width)));
        return (canvasWidth, canvasHeight);
    }

    private static bool Fits(SKBitmap image, int canvasWidth, int canvasHeight) =>
        (canvasWidth <= 0 || image.Width <= canvasWidth) && (canvasHeight <= 0 || image.Height <= canvasHeight);

    private static byte[] Encode(SKBitmap image, SKEncodedImageFormat format, int quality)
    {
        // Quality is clamped to 1..100, so 0 becomes 1 and 150 becomes 100; a null result from
        // SkiaSharp becomes InvalidOperationException.
        using var data = image.Encode(format, Math.Clamp(quality, 1, 100))
            ?? throw new InvalidOperationException($"SkiaSharp could not encode the image as {format}.");
        return data.ToArray();
    }

    private static SKBitmap Decode(byte[] bytes)
    {
        using var codec = SKCodec.Create(new SKMemoryStream(bytes)) ?? throw new ArgumentException("The data is no image that can be read.", nameof(bytes));
        return Decode(codec);
    }

    private static SKBitmap Decode(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return Decode(copy.ToArray());
    }

    // Decodes and turns the pixels upright as the EXIF orientation says.
    private static SKBitmap Decode(SKCodec codec)
    {
        // Pixels are always requested as premultiplied RGBA8888, whatever the source format, so
        // Compress and the orientation step always work on one layout.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var decoded = new SKBitmap(info);
        var result = codec.GetPixels(info, decoded.GetPixels());
        // IncompleteInput is accepted, so a truncated file still yields a bitmap instead of an
        // error; any other result frees the bitmap and throws.
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            decoded.Dispose();
            throw new ArgumentException($"The image could not be decoded ({result}).");
        }
        if (codec.EncodedOrigin == SKEncodedOrigin.TopLeft)
            return decoded;

        using (decoded)
        {
            // The four origins that involve a quarter turn swap the sides, so a 4000 x 3000 decode
            // with RightTop becomes a 3000 x 4000 bitmap.
            var swap = codec.EncodedOrigin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
            int width = swap ? decoded.Height : decoded.Width, height = swap ? decoded.Width : decoded.Height;
            // x' = ScaleX x + SkewX y + TransX, y' = SkewY x + ScaleY y + TransY
            var matrix = codec.EncodedOrigin switch
            {
                SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, width, 0, 1, 0, 0, 0, 1),
                SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, width, 0, -1, height, 0, 0, 1),
                SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, height, 0, 0, 1),
                SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightTop => new SKMatrix(0, -1, width, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, width, -1, 0, height, 0, 0, 1),
                SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, height, 0, 0, 1),
                _ => SKMatrix.Identity
            };
            var upright = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(upright);
            // Worked case for RightTop: x' = width - y and y' = x, so the source corner (0, 0)
            // lands at (width, 0), the top-right of the upright bitmap, which is a quarter turn
            // clockwise. These matrices only flip, turn and shift by whole pixels, so the default
            // sampling adds no blur.
            canvas.SetMatrix(matrix);
            using var source = SKImage.FromBitmap(decoded);
            canvas.DrawImage(source, 0, 0, SKSamplingOptions.Default);
            return upright;
        }
    }

    private static Process StartFfmpeg(ProcessStartInfo start)
    {
        try
        {
            // Process.Start throws Win32Exception when the executable cannot be found. That
            // exception and a null process both become InvalidOperationException, the same type a
            // failed run raises.
            return Process.Start(start) ?? throw new InvalidOperationException("ffmpeg could not be started.");
        }
        catch (Win32Exception error)
        {
            throw new InvalidOperationException("Video thumbnails need the ffmpeg program, which was not found on PATH.", error);
        }
    }
}
