// Stand-in for WPF's System.Windows.Media.Imaging (only what 005's WicImageRasterizer and
// AttachmentExtractor call), for builds off Windows, doing the work with SkiaSharp. A format Skia
// has no codec for (HEIC among them) fails in BitmapDecoder.Create with NotSupportedException, as
// WIC does when no imaging component is installed for it.
using SkiaSharp;

namespace System.Windows.Media.Imaging;

[Flags]
public enum BitmapCreateOptions
{
    None = 0,
    PreservePixelFormat = 1,
    IgnoreColorProfile = 4,
}

public enum BitmapCacheOption
{
    OnLoad = 1,
    None = 2,
}

public abstract class BitmapSource
{
    public abstract int PixelWidth { get; }

    public abstract int PixelHeight { get; }

    /// <summary>Decodes (or draws) the pixels; the caller disposes the bitmap.</summary>
    internal abstract SKBitmap Render();
}

public sealed class BitmapDecoder
{
    private BitmapDecoder(IReadOnlyList<BitmapFrame> frames) => Frames = frames;

    public IReadOnlyList<BitmapFrame> Frames { get; }

    /// <summary>Reads the whole stream (the stand-in holds the encoded bytes whatever the cache option).</summary>
    public static BitmapDecoder Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
    {
        ArgumentNullException.ThrowIfNull(bitmapStream);
        using var copy = new MemoryStream();
        bitmapStream.CopyTo(copy);
        byte[] encoded = copy.ToArray();
        using var codec = SKCodec.Create(new MemoryStream(encoded))
            ?? throw new NotSupportedException("No imaging component suitable to complete this operation was found.");
        int frameCount = Math.Max(1, codec.FrameCount);
        var frames = Enumerable.Range(0, frameCount)
            .Select(i => new BitmapFrame(encoded, i, codec.Info.Width, codec.Info.Height, codec.EncodedOrigin))
            .ToList();
        return new BitmapDecoder(frames);
    }
}

public sealed class BitmapFrame : BitmapSource
{
    private readonly byte[]? _encoded;
    private readonly int _frameIndex;
    private readonly BitmapSource? _source;
    private readonly int _width;
    private readonly int _height;

    internal BitmapFrame(byte[] encoded, int frameIndex, int width, int height, SKEncodedOrigin origin)
    {
        _encoded = encoded;
        _frameIndex = frameIndex;
        _width = width;
        _height = height;
        Metadata = new BitmapMetadata(origin);
    }

    private BitmapFrame(BitmapSource source)
    {
        _source = source;
        _width = source.PixelWidth;
        _height = source.PixelHeight;
    }

    public BitmapMetadata? Metadata { get; }

    public override int PixelWidth => _width;

    public override int PixelHeight => _height;

    public static BitmapFrame Create(BitmapSource source) => new(source);

    /// <summary>Pixels as stored, without applying the orientation tag (as WIC decodes them).</summary>
    internal override SKBitmap Render()
    {
        if (_source is not null)
        {
            return _source.Render();
        }

        using var codec = SKCodec.Create(new MemoryStream(_encoded!))
            ?? throw new NotSupportedException("No imaging component suitable to complete this operation was found.");
        var info = new SKImageInfo(_width, _height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(info);
        var result = codec.GetPixels(info, bitmap.GetPixels(), new SKCodecOptions(_frameIndex));
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            bitmap.Dispose();
            throw new NotSupportedException($"The image could not be decoded ({result}).");
        }

        return bitmap;
    }
}

/// <summary>Answers the EXIF orientation queries; other queries have no value.</summary>
public sealed class BitmapMetadata
{
    private readonly SKEncodedOrigin _origin;

    internal BitmapMetadata(SKEncodedOrigin origin) => _origin = origin;

    public object? GetQuery(string query) => query switch
    {
        "/app1/ifd/{ushort=274}" or "System.Photo.Orientation" => (ushort)_origin,
        _ => null,
    };
}

/// <summary>A source drawn through a transform, placed so its bounds start at (0, 0).</summary>
public sealed class TransformedBitmap : BitmapSource
{
    private readonly BitmapSource _source;
    private readonly SKMatrix _matrix;
    private readonly int _width;
    private readonly int _height;

    public TransformedBitmap(BitmapSource source, Transform newTransform)
    {
        _source = source;
        var matrix = newTransform.Matrix;
        var bounds = matrix.MapRect(SKRect.Create(source.PixelWidth, source.PixelHeight));
        _matrix = SKMatrix.Concat(SKMatrix.CreateTranslation(-bounds.Left, -bounds.Top), matrix);
        _width = Math.Max(1, (int)Math.Round(bounds.Width));
        _height = Math.Max(1, (int)Math.Round(bounds.Height));
    }

    public override int PixelWidth => _width;

    public override int PixelHeight => _height;

    internal override SKBitmap Render()
    {
        using var source = _source.Render();
        using var image = SKImage.FromBitmap(source);
        var target = new SKBitmap(new SKImageInfo(_width, _height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(target);
        canvas.Clear(SKColors.Transparent);
        canvas.SetMatrix(_matrix);
        canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKCubicResampler.Mitchell));
        canvas.Flush();
        return target;
    }
}

public abstract class BitmapEncoder
{
    public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

    private protected abstract SKEncodedImageFormat Format { get; }

    private protected virtual int Quality => 100;

    /// <summary>Encodes the first frame.</summary>
    public void Save(Stream stream)
    {
        if (Frames.Count == 0)
        {
            throw new InvalidOperationException("Cannot save an encoder with no frames.");
        }

        using var bitmap = Frames[0].Render();
        using var data = bitmap.Encode(Format, Quality)
            ?? throw new NotSupportedException($"Encoding to {Format} failed.");
        data.SaveTo(stream);
    }
}

public sealed class PngBitmapEncoder : BitmapEncoder
{
    private protected override SKEncodedImageFormat Format => SKEncodedImageFormat.Png;
}

public sealed class JpegBitmapEncoder : BitmapEncoder
{
    /// <summary>1–100; WPF's default is 75.</summary>
    public int QualityLevel { get; set; } = 75;

    private protected override SKEncodedImageFormat Format => SKEncodedImageFormat.Jpeg;

    private protected override int Quality => QualityLevel;
}
