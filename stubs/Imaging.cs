// Stand-in for the Windows Runtime's Windows.Graphics.Imaging off Windows: decoding, scaling and JPEG encoding through SkiaSharp.
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>
/// Each enum holds only the one member the program uses, while the Windows Runtime enums offer
/// several more.
/// </summary>
public enum BitmapPixelFormat { Bgra8 }
public enum BitmapAlphaMode { Ignore }
public enum ExifOrientationMode { RespectExifOrientation }
public enum ColorManagementMode { ColorManageToSRgb }

public class BitmapTransform
{
    public uint ScaledWidth { get; set; }
    public uint ScaledHeight { get; set; }
}

public sealed class SoftwareBitmap(SKBitmap pixels) : IDisposable
{
    internal SKBitmap Pixels => pixels;
    public void Dispose() => pixels.Dispose();
}

public class BitmapDecoder
{
    private SKData data = null!;
    private SKCodec codec = null!;
    public uint PixelWidth => (uint)codec.Info.Width;
    public uint PixelHeight => (uint)codec.Info.Height;

    // Decodes no pixel: SKCodec reads the header.
    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        var data = SKData.Create((Stream)stream);
        return Task.FromResult(new BitmapDecoder { data = data, codec = SKCodec.Create(data) ?? throw new IOException("The file is not an image.") });
    }

    // The transform's size is before the EXIF turn, which SKImage makes.
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha, BitmapTransform transform, ExifOrientationMode orientation, ColorManagementMode colors)
    {
        var turned = codec.EncodedOrigin >= SKEncodedOrigin.LeftTop;
        var (width, height) = turned ? (transform.ScaledHeight, transform.ScaledWidth) : (transform.ScaledWidth, transform.ScaledHeight);
        using var image = SKImage.FromEncodedData(data);
        // Always Bgra8888, opaque and sRGB, whatever format, alpha and colour arguments come in;
        // the Windows Runtime decoder honours the requested pixel format and alpha mode.
        var pixels = new SKBitmap(new SKImageInfo((int)width, (int)height, SKColorType.Bgra8888, SKAlphaType.Opaque, SKColorSpace.CreateSrgb()));
        image.ScalePixels(pixels.PeekPixels(), new SKSamplingOptions(SKCubicResampler.Mitchell));
        return Task.FromResult(new SoftwareBitmap(pixels));
    }
}

public class BitmapEncoder
{
    private SKEncodedImageFormat format;
    private IRandomAccessStream stream = null!;
    private SKBitmap pixels = null!;
    public static SKEncodedImageFormat JpegEncoderId => SKEncodedImageFormat.Jpeg;

    public static Task<BitmapEncoder> CreateAsync(SKEncodedImageFormat encoderId, IRandomAccessStream stream) => Task.FromResult(new BitmapEncoder { format = encoderId, stream = stream });

    public void SetSoftwareBitmap(SoftwareBitmap bitmap) => pixels = bitmap.Pixels;

    public Task FlushAsync()
    {
        pixels.Encode((Stream)stream, format, 90);
        return Task.CompletedTask;
    }
}
