/*
 * Tests PDF anonymisation for unit 2. Pdf builds a one-page PDF with PdfSharpCore, optionally with
 * a 40×40 image. Form wraps it as a multipart "file" upload, and Text requires success before
 * extracting the returned PDF's text with PdfPig. The test expects a refusal before the unit has
 * OCR settings, then saves settings pointing at the external hosts. It checks that harmless text
 * survives, that an e-mail and a personal code are removed, that the page image carries some
 * low-red pixel, and that an OCR usage row was written.
 */
using System.Net;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class WorkflowSideTestsAnonymization(AppFixture app)
{
    private static byte[] Pdf(string text, bool withImage)
    {
        using var doc = new PdfSharpCore.Pdf.PdfDocument();
        var page = doc.AddPage();
        using (var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page))
        {
            gfx.DrawString(text, new PdfSharpCore.Drawing.XFont("Arial", 12), PdfSharpCore.Drawing.XBrushes.Black, 72, 100);
            if (withImage)
            {
                using var bitmap = new SkiaSharp.SKBitmap(40, 40);
                // The bitmap is encoded to PNG in memory; the factory passed to XImage.FromStream
                // builds a new MemoryStream on each call, so every read starts at position zero.
                using var png = new MemoryStream(bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
                gfx.DrawImage(PdfSharpCore.Drawing.XImage.FromStream(() => new MemoryStream(png.ToArray())), 72, 200, 40, 40);
            }
        }
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    private static async Task<string> Text(HttpResponseMessage response)
    {
        // The response body becomes the assertion message, so a failure shows the server's error
        // text.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
        // Page texts are joined with spaces so a phrase can be searched over the whole document.
        return string.Join(" ", pdf.GetPages().Select(p => p.Text));
    }

    private static MultipartFormDataContent Form(byte[] pdf)
    {
        var file = new ByteArrayContent(pdf);
        file.Headers.ContentType = new("application/pdf");
        return new MultipartFormDataContent { { file, "file", "document.pdf" } };
    }

    [Fact]
    public async Task A_pdf_is_anonymised_with_the_units_ocr_and_refused_without_it()
    {
        var client = await app.SignInAsync("ion.ionescu", "parola123");
        // Without OCR settings for the unit the request is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/WorkflowSide/anonymize", Form(Pdf("Petitie", false)))).StatusCode);

        // The OCR endpoint is set to the external hosts so anonymisation can run inside the test.
        using (var scope = app.Factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IKeysSettingsService>().SaveAsync(2, 3, new SaveUnitAiSettingsRequest
            { AzureOcrEnabled = true, AzureOcrUseOcr = true, AzureOcrEndpoint = app.HostsAddress, AzureOcrKey = "cheie-ocr", AzureOcrPricePer1000PagesUsd = 1.5m });

        // Text without personal data is expected back unchanged.
        Assert.Contains("Catre Primaria Comunei Exemplu, Obiectul cererii: certificat de urbanism", await Text(await client.PostAsync("/api/WorkflowSide/anonymize", Form(Pdf("Catre Primaria Comunei Exemplu, Obiectul cererii: certificat de urbanism", false)))));
        var response = await client.PostAsync("/api/WorkflowSide/anonymize", Form(Pdf("Ion Popescu, ion.ionescu@consiliu.example, CNP 1850101223341, 0722123456", true)));
        var anonymised = await Text(response);
        Assert.DoesNotContain("ion.ionescu@consiliu.example", anonymised);
        Assert.DoesNotContain("1850101223341", anonymised);
        // The result must hold exactly one image on its first page; Single fails otherwise, and
        // the decoded bitmap must contain at least one pixel whose red channel is below 100.
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(await response.Content.ReadAsByteArrayAsync()))
        using (var page = SkiaSharp.SKBitmap.Decode(pdf.GetPage(1).GetImages().Single().RawBytes.ToArray()))
            Assert.Contains(page.Pixels, p => p.Red < 100);

        using var check = app.Factory.Services.CreateScope();
        // The OCR call is expected to be logged as usage for unit 2 under this operation name.
        Assert.True(await check.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsOcrUsages.AnyAsync(u => u.UnitId == 2 && u.Operation == "public-document-anonymization"));
    }
}
