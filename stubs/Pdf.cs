// Stand-in for the Windows Runtime's Windows.Data.Pdf off Windows: page sizes and rendering through PDFtoImage (PDFium).
using System.Drawing;
using PDFtoImage;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public class PdfDocument
{
    private byte[] bytes = [];
    public uint PageCount { get; private init; }

    public static async Task<PdfDocument> LoadFromFileAsync(StorageFile file)
    {
        var bytes = await File.ReadAllBytesAsync(file.Path);
        return new PdfDocument { bytes = bytes, PageCount = (uint)Conversion.GetPageCount(bytes) };
    }

    public PdfPage GetPage(uint index) => new(bytes, (int)index);
}

public sealed class PdfPage(byte[] pdf, int index) : IDisposable
{
    // In points.
    public SizeF Size { get; } = Conversion.GetPageSize(pdf, index);

    public Task RenderToStreamAsync(IRandomAccessStream stream, PdfPageRenderOptions options)
    {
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
