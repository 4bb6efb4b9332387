// Stand-in for the Windows Runtime's Windows.Data.Pdf off Windows: page sizes and rendering through PDFtoImage (PDFium).
using System.Drawing;
using PDFtoImage;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public class PdfDocument
{
    private byte[] bytes = [];
    private IList<SizeF> sizes = [];
    public uint PageCount => (uint)sizes.Count;

    public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file)
    {
        var bytes = await File.ReadAllBytesAsync(file.Path);
        return new PdfDocument { bytes = bytes, sizes = Conversion.GetPageSizes(bytes) };
    }

    public PdfPage GetPage(uint index) => new(bytes, (int)index, sizes[(int)index]);
}

// Size is in points.
public sealed class PdfPage(byte[] pdf, int index, SizeF size) : IDisposable
{
    public SizeF Size => size;

    public Task RenderToStreamAsync(IRandomAccessStream stream, PdfPageRenderOptions options)
    {
        // Always writes PNG at the requested size; the Windows Runtime options also carry an
        // encoder choice, a source rectangle and a background colour, which this stub lacks.
        Conversion.SavePng((Stream)stream, pdf, index, options: new RenderOptions { Width = (int)options.DestinationWidth, Height = (int)options.DestinationHeight });
        return Task.CompletedTask;
    }

    public void Dispose() { }
}

public class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
}
