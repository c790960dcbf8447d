using System.IO;
using System.Linq;
using Silver.Models.Enums;

namespace Silver.Services;

/// <summary>
/// Scales images to a canvas and re-encodes them, and takes PNG thumbnails from videos.
/// </summary>
public interface IImageCompressor
{
    /// <summary>
    /// With inFailReturnOriginal set, a failure hands back the input array itself instead of
    /// throwing. quality is a percentage and is clamped to 1..100 when encoding.
    /// </summary>
    byte[] CompressImage(byte[] imageArray, int canvasWidth, int canvasHeight, bool respectRatio = true,
        bool inFailReturnOriginal = false, int quality = 50, ImageCompressPositioning positioning = default);

    // The thumbnail form: keepOriginal returns the bytes unchanged when the image already fits the canvas,
    // convertToWebp writes WebP instead of JPEG.
    byte[] CompressImage(byte[] imageArray, int canvasWidth, int canvasHeight, bool keepOriginal, bool convertToWebp,
        int quality, ImageCompressPositioning positioning, bool respectRatio = true);
    
    /// <summary>
    /// Compresses an image from a stream. Used for large files implementation
    /// </summary>
    /// <param name="fileStream">Input stream</param>
    /// <param name="canvasWidth">Width in pixels</param>
    /// <param name="canvasHeight">Height in pixels</param>
    /// <param name="quality">Compression quality percentage</param>
    /// <param name="respectAspectRatio">If set will compress respecting original image's aspect ratio. This may create a compression with bigger dimensions.</param>
    /// <param name="positioning">Only used in case <paramref name="respectAspectRatio"/> is set to true. Top left center or bottom right positioning of the image</param>
    byte[] CompressImage(Stream fileStream, int canvasWidth, int canvasHeight, int quality = 50,
        bool respectAspectRatio = false, ImageCompressPositioning positioning = ImageCompressPositioning.Center,
        FileFormat fileFormat = FileFormat.Jpeg);
    
    
    /// <summary>
    /// Converts WEBP data  to PNG
    /// </summary>
    /// <param name="webpData">WEBP data</param>
    byte[] ConvertWebPToPng(byte[] webpData);

    /// <summary>
    /// Returns the first video frame as PNG, with the stream already rewound to position 0.
    /// </summary>
    MemoryStream CaptureVideoThumbnail(byte[] videoData);
    /// <summary>
    /// Recognised web image formats are wrapped as they are; any other readable format is converted
    /// to PNG.
    /// </summary>
    MemoryStream GetImageMemoryStream(byte[] data);
}
