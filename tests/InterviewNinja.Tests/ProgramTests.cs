/*
 * Runs the program in-process with the console captured, then checks its exit code, its error
 * message and the JSON it prints, which holds extracted text and JPEG data-URL previews. Every
 * input is made at run time as a temporary file: PDFs built with PdfPig, a large PNG drawn with
 * SkiaSharp, and a hand-made bitmap header. The tests cover reading a picture, OCR of an
 * image-only PDF page, and the limits on file size, pixel count, page count, preview count and
 * text length.
 */
using System.Text.Json;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace InterviewNinja.Tests;

// One class, so that no two tests swap the console at once.
public class ProgramTests
{
    /// <summary>
    /// A picture whose OCR text includes "Kestrel harbour lantern"; it must sit beside the test
    /// assembly.
    /// </summary>
    private static readonly string Words = Path.Combine(AppContext.BaseDirectory, "words.png");

    /// <summary>
    /// Console writers are swapped and never restored, and Main's task is awaited by blocking on
    /// Result. Error output loses its trailing newline, so whole tuples such as (1, "", message)
    /// compare exactly.
    /// </summary>
    private static (int, string, string) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        return (Program.Main(args).Result, output.ToString(), error.ToString().TrimEnd());
    }

    /// <summary>
    /// Fails the test unless the run exits with 0, and only then parses standard output as JSON.
    /// </summary>
    private static JsonElement Read(string path)
    {
        var (code, output, _) = Run(path);
        Assert.Equal(0, code);
        return JsonDocument.Parse(output).RootElement;
    }

    /// <summary>
    /// The prefix "data:image/jpeg;base64," is 23 characters long, so url[23..] is the bare base64.
    /// DecodeBounds reads only the header to get the size.
    /// </summary>
    private static SKSizeI Preview(JsonElement json, int index)
    {
        var url = json.GetProperty("images")[index].GetString()!;
        Assert.StartsWith("data:image/jpeg;base64,/9j/", url);
        return SKBitmap.DecodeBounds(Convert.FromBase64String(url[23..])).Size;
    }

    /// <summary>
    /// A GUID name keeps runs from colliding; the files are left behind in the temp folder.
    /// </summary>
    private static string Temp(string extension, byte[] bytes)
    {
        var path = Path.GetTempPath() + Guid.NewGuid() + extension;
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Each text page reads "{words} {i}", counting from 1. When scanned is set, one extra page
    /// holds only the picture, so a call with pages set to 2 yields 3 pages.
    /// </summary>
    private static string Pdf(int pages, string words, bool scanned = false)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        for (var i = 1; i <= pages; i++) builder.AddPage(PageSize.Letter).AddText($"{words} {i}", 12, new PdfPoint(50, 700), font);
        if (scanned) builder.AddPage(PageSize.Letter).AddPng(File.ReadAllBytes(Words), new PdfRectangle(20, 600, 580, 680));
        return Temp(".pdf", builder.Build());
    }

    [Fact]
    public void RefusesBeforeReadingAnyFile()
    {
        // With no arguments the run fails before any file is touched.
        Assert.Equal((1, "", "Could not read context: Choose a context file."), Run());
        // One byte over 5 × 1024 × 1024 is refused by size alone; the zero bytes are never
        // decoded.
        Assert.Equal((1, "", "Could not read context: Context file exceeds 5 MB."), Run(Temp(".png", new byte[5 * 1024 * 1024 + 1])));
    }

    [Fact]
    public void ReadsWordsFromAPicture()
    {
        var json = Read(Words);
        Assert.Contains("Kestrel harbour lantern", json.GetProperty("text").GetString());
        Assert.Equal(1, json.GetProperty("images").GetArrayLength());
        Assert.Equal(new SKSizeI(560, 80), Preview(json, 0));
    }

    [Fact]
    public void ShrinksLargePicturesAndRefusesHugeOnes()
    {
        using var large = new SKBitmap(4000, 3000);
        // 4000×3000 comes back as 1600×1200, a factor of 0.4 that keeps the 4:3 shape.
        Assert.Equal(new SKSizeI(1600, 1200), Preview(Read(Temp(".png", large.Encode(SKEncodedImageFormat.Png, 100).ToArray())), 0));
        // A bitmap header that claims 10000×8001 pixels and holds none.
        byte[] huge = [.. "BM"u8, .. new[] { 54, 0, 54, 40, 10_000, 8_001, 0x18_0001, 0, 0, 0, 0, 0, 0 }.SelectMany(BitConverter.GetBytes)];
        // 10,000 × 8,001 is 80,010,000 pixels, which is refused from the header with no pixel data
        // present.
        Assert.Equal((1, "", "Could not read context: Image dimensions are too large."), Run(Temp(".bmp", huge)));
    }

    [Fact]
    public void ReadsTextPagesAndOcrsScannedPages()
    {
        var json = Read(Pdf(2, "Meadow", scanned: true));
        var text = json.GetProperty("text").GetString()!;
        Assert.Contains("[Page 1]\nMeadow 1", text);
        Assert.Contains("[Page 2]\nMeadow 2", text);
        Assert.Contains("[Page 3]\nKestrel harbour lantern", text);
        // A Letter page is 612×792 points, and every preview is twice that, text page and scanned
        // page alike.
        Assert.All(Enumerable.Range(0, 3), i => Assert.Equal(new SKSizeI(1224, 1584), Preview(json, i)));
        Assert.Equal(3, json.GetProperty("images").GetArrayLength());
    }

    [Fact]
    public void LimitsPreviewsTextAndPages()
    {
        // Ten pages of about 22,002 characters each come to over 220,000, so the text stops at
        // exactly 200,000, and only 8 of the 10 pages get a preview.
        var json = Read(Pdf(10, new string('x', 22_000)));
        Assert.Equal(8, json.GetProperty("images").GetArrayLength());
        Assert.Equal(200_000, json.GetProperty("text").GetString()!.Length);
        // 81 pages is one past the 80-page limit, so the run fails with no output.
        Assert.Equal((1, "", "Could not read context: Please split PDFs longer than 80 pages before importing."), Run(Pdf(81, "Page")));
    }
}
