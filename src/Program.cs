/*
 * Reads the one PDF or image file named on the command line and writes a JSON object with
 * extracted text and JPEG preview data URIs to standard output. PDFs are opened twice: PdfPig
 * supplies each page's embedded text, and the Windows renderer rasterizes pages that need a
 * preview (the first eight) or have no text, which Tesseract then OCRs. Other files are decoded as
 * one image, previewed and OCRed. Any exception prints a message to standard error and returns
 * exit code 1.
 */
using System.Text;
using System.Text.Json;
using Tesseract;
using UglyToad.PdfPig;
using WData = Windows.Data.Pdf;
using WGraphics = Windows.Graphics.Imaging;
using WStorage = Windows.Storage;
using WStreams = Windows.Storage.Streams;

namespace InterviewNinja;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            if (args.Length != 1) throw new ArgumentException("Choose a context file.");
            var path = Path.GetFullPath(args[0]);
            // The limit is 5 * 1024 * 1024 = 5,242,880 bytes.
            if (new FileInfo(path).Length > 5 * 1024 * 1024) throw new IOException("Context file exceeds 5 MB.");

            var text = new StringBuilder();
            var previews = new List<string>();
            // One engine, reading English data from the tessdata folder beside the executable, is
            // shared by every Ocr call.
            using var ocr = new TesseractEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng", EngineMode.Default);
            var file = await WStorage.StorageFile.GetFileFromPathAsync(path);
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                using var pdf = PdfDocument.Open(path);
                if (pdf.NumberOfPages > 80) throw new IOException("Please split PDFs longer than 80 pages before importing.");
                var rendered = await WData.PdfDocument.LoadFromFileAsync(file);
                for (uint i = 0; i < rendered.PageCount; i++)
                {
                    // PdfPig numbers pages from 1 while the Windows renderer counts from 0, hence
                    // i + 1.
                    var extracted = pdf.GetPage((int)i + 1).Text;
                    // Later pages that already have embedded text are never rendered, so only
                    // previews and textless pages pay for rasterizing.
                    if (i < 8 || string.IsNullOrWhiteSpace(extracted))
                    {
                        using var page = rendered.GetPage(i);
                        using var pageStream = new WStreams.InMemoryRandomAccessStream();
                        // Fits the longer side to 1600 pixels but enlarges at most 2x; a 612x792
                        // page gives 1600/792 ≈ 2.02, capped to 2, so 1224x1584.
                        var scale = Math.Min(2, 1600.0 / Math.Max(page.Size.Width, page.Size.Height));
                        var options = new WData.PdfPageRenderOptions { DestinationWidth = Math.Max(1u, (uint)(page.Size.Width * scale)), DestinationHeight = Math.Max(1u, (uint)(page.Size.Height * scale)) };
                        await page.RenderToStreamAsync(pageStream, options);
                        var bytes = await Jpeg(pageStream);
                        if (i < 8) previews.Add("data:image/jpeg;base64," + Convert.ToBase64String(bytes));
                        if (string.IsNullOrWhiteSpace(extracted)) extracted = Ocr(bytes);
                    }
                    text.AppendLine($"[Page {i + 1}]\n{extracted}");
                    // The check runs after appending, so the builder can pass 200,000 by one page;
                    // the output below trims it to exactly that.
                    if (text.Length > 200_000) break;
                }
            }
            else
            {
                using var stream = await file.OpenReadAsync();
                var bytes = await Jpeg(stream);
                previews.Add("data:image/jpeg;base64," + Convert.ToBase64String(bytes));
                text.Append(Ocr(bytes));
            }
            var output = new
            {
                text = text.ToString(0, Math.Min(text.Length, 200_000)),
                images = previews,
                note = "Windows OCR currently uses English. Original image previews are included for your AI provider. PDF previews are limited to the first 8 pages; extracted text is limited to 200,000 characters."
            };
            Console.WriteLine(JsonSerializer.Serialize(output));
            return 0;

            // Local function capturing the shared engine: loads the JPEG bytes as a Leptonica
            // image and returns the recognized text.
            string Ocr(byte[] jpeg)
            {
                using var image = Pix.LoadFromMemory(jpeg);
                using var result = ocr.Process(image);
                return result.GetText();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Could not read context: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Rejects images over 80 million pixels, shrinks so the longer side is at most 1600 without
    /// ever enlarging, applies EXIF orientation and sRGB, and re-encodes as JPEG; a 4000x3000 photo
    /// gets scale 0.4 and becomes 1600x1200.
    /// </summary>
    private static async Task<byte[]> Jpeg(WStreams.IRandomAccessStream stream)
    {
        // Rendering leaves the stream position at its end, so the decoder needs it rewound.
        stream.Seek(0);
        var decoder = await WGraphics.BitmapDecoder.CreateAsync(stream);
        if ((long)decoder.PixelWidth * decoder.PixelHeight > 80_000_000) throw new IOException("Image dimensions are too large.");
        var scale = Math.Min(1, 1600.0 / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var transform = new WGraphics.BitmapTransform { ScaledWidth = Math.Max(1u, (uint)(decoder.PixelWidth * scale)), ScaledHeight = Math.Max(1u, (uint)(decoder.PixelHeight * scale)) };
        using var bitmap = await decoder.GetSoftwareBitmapAsync(WGraphics.BitmapPixelFormat.Bgra8, WGraphics.BitmapAlphaMode.Ignore, transform, WGraphics.ExifOrientationMode.RespectExifOrientation, WGraphics.ColorManagementMode.ColorManageToSRgb);
        using var output = new WStreams.InMemoryRandomAccessStream();
        var encoder = await WGraphics.BitmapEncoder.CreateAsync(WGraphics.BitmapEncoder.JpegEncoderId, output);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
        output.Seek(0);
        using var reader = new WStreams.DataReader(output);
        await reader.LoadAsync((uint)output.Size);
        var bytes = new byte[(int)output.Size];
        reader.ReadBytes(bytes);
        return bytes;
    }
}
