/*
 * Tests the AI import endpoints end to end. They cover batch jobs and their status, review moves,
 * removal, finalize and cleanup, single-file classification, plugin suggestions and field
 * extraction, system folders, duplicate checks and dossier text. The class also supplies helpers
 * that the dossier tests reuse. Pdf and Docx build small documents in memory, Form builds
 * multipart uploads, and SetUpAsync saves the unit's AI and OCR keys and creates the Facturi and
 * Contracte categories with their fields. ImportAsync starts a two-file job on that setup, and Db
 * reads through a fresh DI scope so each check sees rows the server saved.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class AiTestsImport(AppFixture app)
{
    /// <summary>
    /// The invoice lines carry the values the tests expect back: the Facturi category name, a
    /// supplier, a total of 150.50 and an email address.
    /// </summary>
    internal static readonly string[] Invoice = { "FACTURA FISCALA seria AC nr 12", "Categorie: Facturi", "Furnizor: ACME SRL", "Total: 150.50", "Email: contact@acme.ro" };

    /// <summary>A one-page PDF whose lines are real text (Helvetica), as a scanner-free invoice would be.</summary>
    internal static byte[] Pdf(params string[] lines)
    {
        // Each line is its own text object at x = 50, starting at y = 760 and moving down 18
        // points per line, so the third line (i = 2) sits at 724. Line text goes into the PDF
        // string literal unescaped, so it must not contain unbalanced parentheses or backslashes.
        var content = string.Join("\n", lines.Select((l, i) => $"BT /F1 11 Tf 50 {760 - i * 18} Td ({l} ) Tj ET"));
        // The objects are numbered 1 to 5 in this order: catalog, page tree, page, content stream,
        // font. The references "2 0 R", "3 0 R", "4 0 R" and "5 0 R" depend on this order.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each object's offset is recorded before it is written; because every character is ASCII,
        // the StringBuilder length equals the byte offset.
        for (var i = 0; i < objects.Length; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        // The xref table's offset is taken the same way, so startxref points at the "xref"
        // keyword.
        var xref = pdf.Length;
        // The table has one more entry than there are objects, because entry 0 is the head of the
        // free list; 5 objects give "0 6".
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Offsets are padded to 10 digits so that each entry keeps the fixed 20-byte width: 10 + 1
        // + 5 + 1 + 1 + 1 + 1 for the newline.
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        // /Size matches the entry count in the xref table, and /Root points at object 1, the
        // catalog.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        // ASCII encoding keeps one byte per character, so the offsets counted above stay exact;
        // any non-ASCII character would be written as "?".
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Builds a one-paragraph-per-string DOCX in which each paragraph is a single run with a space
    /// appended.
    /// </summary>
    internal static byte[] Docx(params string[] paragraphs)
    {
        using var ms = new MemoryStream();
        // The package is disposed before ms.ToArray, because disposing writes the document into
        // the stream; reading the stream inside the using block would give an incomplete file.
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(paragraphs.Select(p => new W.Paragraph(new W.Run(new W.Text(p + " "))))));
        return ms.ToArray();
    }

    /// <summary>
    /// Every file goes under the same field name, fileField. Each extra field is sent as text from
    /// value.ToString(), so repeating a key such as CategoryIds sends several values.
    /// </summary>
    internal static MultipartFormDataContent Form(IEnumerable<(string Name, byte[] Bytes)> files, string fileField, params (string Key, object Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, bytes) in files) form.Add(new ByteArrayContent(bytes), fileField, name);
        foreach (var (key, value) in fields) form.Add(new StringContent(value.ToString()!), key);
        return form;
    }

    /// <summary>Keys (AI and OCR on the stand-ins) and the categories Facturi (Furnizor, Total) and Contracte (Partener) of unit 1.</summary>
    internal static async Task<(HttpClient Client, int Facturi, int Contracte)> SetUpAsync(AppFixture app)
    {
        // Signs in as the fixture's default user, whose unit is 1 in the rows below.
        var client = await app.SignInAsync();
        (await client.PostAsJsonAsync("/api/ai-keys/save", new
        {
            openAiEnabled = true, openAiApiKey = "sk-test", azureOcrEnabled = true, azureOcrEndpoint = app.HostsAddress,
            azureOcrKey = "ocr-key", azureOcrUseOcr = true, azureOcrPricePer1000PagesUsd = 1.5m
        })).EnsureSuccessStatusCode();
        // The categories are saved before the fields so that their generated Ids are known for
        // CategoryId.
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var facturi = new DmsCategory { UnitId = 1, Name = "Facturi" };
        var contracte = new DmsCategory { UnitId = 1, Name = "Contracte" };
        db.DmsCategories.AddRange(facturi, contracte);
        await db.SaveChangesAsync();
        // The tests later read Total back as NumberValue and Furnizor and Partener as StringValue.
        db.DmsExtraFields.AddRange(
            new DmsExtraField { UnitId = 1, CategoryId = facturi.Id, Name = "Furnizor", TypeCode = 1, DisplayOrder = 1 },
            new DmsExtraField { UnitId = 1, CategoryId = facturi.Id, Name = "Total", TypeCode = 3, DisplayOrder = 2 },
            new DmsExtraField { UnitId = 1, CategoryId = contracte.Id, Name = "Partener", TypeCode = 1, DisplayOrder = 1 });
        await db.SaveChangesAsync();
        // Each call creates a new pair of categories, so tests that share the database each get
        // their own Facturi and Contracte ids.
        return (client, facturi.Id, contracte.Id);
    }

    private async Task<(HttpClient Client, int Facturi, int Contracte, int Job)> ImportAsync()
    {
        var (client, facturi, contracte) = await SetUpAsync(app);
        // The job gets an invoice PDF, an internal note DOCX that fits neither category, both
        // category ids, and a unique import folder name.
        var form = Form(new[] { ("factura.pdf", Pdf(Invoice)), ("nota.docx", Docx("Nota interna despre programul de lucru al biroului, fara alte detalii.")) }, "files",
            ("CategoryIds", facturi), ("CategoryIds", contracte), ("Prompt", "Documente primite"), ("ImportFolderName", "Import " + Guid.NewGuid().ToString("N")[..6]));
        var started = await client.PostAsync("/api/ai-import/start", form);
        Assert.True(started.IsSuccessStatusCode, await started.Content.ReadAsStringAsync());
        // Nothing waits between start and the status reads that follow, so the tests expect the
        // job's results to be readable as soon as start returns.
        var job = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetInt32();
        return (client, facturi, contracte, job);
    }

    /// <summary>
    /// A new scope gives a new DbContext for each read, so no entity tracked from an earlier read
    /// can hide rows the server has changed.
    /// </summary>
    private T Db<T>(Func<ApplicationDbContext, T> read)
    {
        using var scope = app.Factory.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    [Fact]
    public async Task Batch_import_classifies_uploads_and_fills_fields_then_reports_status()
    {
        var (client, facturi, _, job) = await ImportAsync();

        var status = await client.GetFromJsonAsync<JsonElement>($"/api/ai-import/status/{job}");
        // The job as a whole needs review because the note matches no category.
        Assert.Equal("FinishedNeedsReview", status.GetProperty("status").GetString());
        var files = status.GetProperty("files").EnumerateArray().ToDictionary(f => f.GetProperty("fileName").GetString()!);
        // The full status is printed if the invoice did not finish as "Done".
        Assert.True(files["factura.pdf"].GetProperty("status").GetString() == "Done", status.ToString());
        var invoiceId = files["factura.pdf"].GetProperty("id").GetInt32();
        var uploaded = files["factura.pdf"].GetProperty("dmsFileId").GetInt32();
        Assert.Equal(facturi, Db(db => db.DmsFilesFolders.Single(f => f.Id == uploaded).CategoryId));
        // The import's audit rows keep the raw text for each field name, so the total stays the
        // string "150.50".
        var audit = Db(db => db.DmsAiimportFileMetadata.Where(m => m.ImportFileId == invoiceId).ToDictionary(m => m.FieldName!, m => m.RawValue));
        Assert.Equal("ACME SRL", audit["Furnizor"]);
        Assert.Equal("150.50", audit["Total"]);
        // A usage row with tokens shows that the classify-and-fill call was recorded.
        Assert.True(Db(db => db.DmsAiUsages.Any(u => u.Operation == "ai-import-classify-and-fill" && u.TotalTokens > 0)));
        // Saved values are joined to their ExtraField to get the field name; Total must land as
        // the decimal 150.50 and Furnizor as a string.
        var saved = Db(db => db.DmsExtraFieldValues.Where(v => v.FileFolderId == uploaded).Select(v => new { v.ExtraField!.Name, v.StringValue, v.NumberValue }).ToList());
        Assert.Contains(saved, v => v.Name == "Furnizor" && v.StringValue == "ACME SRL");
        Assert.Contains(saved, v => v.Name == "Total" && v.NumberValue == 150.50m);
        // The uploaded file must also appear in the Facturi listing that is filtered to the
        // signed-in user's documents.
        var listed = await client.GetFromJsonAsync<JsonElement>($"/api/category-listings/documents/{facturi}?onlyMine=true");
        Assert.Contains(listed.GetProperty("data").EnumerateArray(), d => d.GetProperty("id").GetInt32() == uploaded);
    }

    [Fact]
    public async Task Import_that_makes_its_category_saves_the_values_in_its_fields()
    {
        var (client, _, _) = await SetUpAsync(app);
        // With neither category ids nor CreateCategories, the start is refused with the message
        // checked below.
        var onlyFiles = await client.PostAsync("/api/ai-import/start", Form(new[] { ("aviz.pdf", Pdf("AVIZ nr 3")) }, "files"));
        Assert.Equal("Trebuie să selectezi cel puțin o categorie.", (await onlyFiles.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        // With CreateCategories set and no ids, the value on the issuer line must still end up
        // among the file's saved field values.
        var started = await client.PostAsync("/api/ai-import/start", Form(new[] { ("aviz.pdf", Pdf("AVIZ nr 3", "Emitent: Primaria Exemplu")) }, "files", ("CreateCategories", true)));
        Assert.True(started.IsSuccessStatusCode, await started.Content.ReadAsStringAsync());
        var job = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetInt32();
        // The job has one file, so the first entry of its status is that file.
        var file = (await client.GetFromJsonAsync<JsonElement>($"/api/ai-import/status/{job}")).GetProperty("files")[0].GetProperty("dmsFileId").GetInt32();
        Assert.Contains("Primaria Exemplu", Db(db => db.DmsExtraFieldValues.Where(v => v.FileFolderId == file).Select(v => v.StringValue).ToList()));
    }

    [Fact]
    public async Task Decimal_written_with_a_comma_is_saved_as_its_value()
    {
        var (client, facturi, _) = await SetUpAsync(app);
        // The total "1,5" uses a comma as the decimal separator, and the value must be stored as
        // 1.5, not 15.
        var form = Form(new[] { ("bon.pdf", Pdf("BON FISCAL pentru Facturi", "Furnizor: Beta SRL", "Total: 1,5")) }, "files", ("CategoryIds", facturi));
        var job = (await (await client.PostAsync("/api/ai-import/start", form)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetInt32();
        // The job holds a single file, so Single finds its folder row.
        var folder = Db(db => db.DmsAiimportFiles.Single(f => f.JobId == job).FileFolderId);
        Assert.Equal(1.5m, Db(db => db.DmsExtraFieldValues.Single(v => v.FileFolderId == folder && v.ExtraField!.Name == "Total").NumberValue));
    }

    [Fact]
    public async Task File_naming_no_category_goes_to_Necategorisit_for_review()
    {
        var (client, _, _, job) = await ImportAsync();
        var note = Db(db => db.DmsAiimportFiles.Single(f => f.JobId == job && f.OriginalFileName == "nota.docx"));
        // The note, which fits neither offered category, is left for review under the name
        // Necategorisit, and its folder row is filed in a category of that name.
        Assert.Equal("NeedsReview", note.Status);
        Assert.Equal("Necategorisit", note.DetectedCategoryName);
        Assert.Equal("Necategorisit", Db(db => db.DmsFilesFolders.Where(f => f.Id == note.FileFolderId).Select(f => f.Category!.Name).Single()));
    }

    [Fact]
    public async Task Job_of_another_unit_is_refused()
    {
        var (_, _, _, job) = await ImportAsync();
        // A user of another unit gets 403 for an existing job and 404 for an id that matches no
        // job.
        var other = await app.SignInAsync("ion.ionescu", "parola123");
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync($"/api/ai-import/status/{job}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync("/api/ai-import/status/999999")).StatusCode);
    }

    [Fact]
    public async Task File_moved_to_another_category_and_one_removed_then_job_finalized_and_cleaned_up()
    {
        var (client, facturi, contracte, job) = await ImportAsync();
        // Both import rows are read in one scope and returned as a tuple.
        var (invoice, note) = Db(db => (db.DmsAiimportFiles.Single(f => f.JobId == job && f.OriginalFileName == "factura.pdf"),
            db.DmsAiimportFiles.Single(f => f.JobId == job && f.OriginalFileName == "nota.docx")));

        (await client.PostAsJsonAsync($"/api/ai-import/override-category/{job}", new { importFileId = invoice.Id, categoryId = contracte })).EnsureSuccessStatusCode();
        // The override moves the uploaded file to Contracte at once and leaves the import row
        // "Done".
        Assert.Equal(contracte, Db(db => db.DmsFilesFolders.Single(f => f.Id == invoice.FileFolderId).CategoryId));
        Assert.Equal("Done", Db(db => db.DmsAiimportFiles.Single(f => f.Id == invoice.Id).Status));

        (await client.PostAsync($"/api/ai-import/remove-file/{job}/{note.Id}", null)).EnsureSuccessStatusCode();
        // Removing a file deletes its import row.
        Assert.False(Db(db => db.DmsAiimportFiles.Any(f => f.Id == note.Id)));

        (await client.PostAsJsonAsync($"/api/ai-import/finalize/{job}", new { overrides = new[] { new { importFileId = invoice.Id, categoryId = facturi } } })).EnsureSuccessStatusCode();
        // The override passed to finalize moves the invoice back to Facturi.
        Assert.Equal(facturi, Db(db => db.DmsFilesFolders.Single(f => f.Id == invoice.FileFolderId).CategoryId));
        (await client.PostAsync($"/api/ai-import/cleanup/{job}", null)).EnsureSuccessStatusCode();
        // Cleanup keeps the import row but clears its extracted text and deletes its metadata
        // rows.
        var kept = Db(db => db.DmsAiimportFiles.Single(f => f.Id == invoice.Id));
        Assert.Null(kept.ExtractedText);
        Assert.False(Db(db => db.DmsAiimportFileMetadata.Any(m => m.ImportFileId == invoice.Id)));
    }

    [Fact]
    public async Task System_folders_are_made_once_and_an_invoice_imports_into_Facturi()
    {
        var (client, _, _) = await SetUpAsync(app);
        var facturi = await (await client.PostAsync("/api/ai-import/system-folders/facturi", null)).Content.ReadFromJsonAsync<JsonElement>();
        var again = await (await client.PostAsync("/api/ai-import/system-folders/facturi", null)).Content.ReadFromJsonAsync<JsonElement>();
        // Two calls to the facturi endpoint return the same folder id, so the folder is created
        // only once.
        Assert.Equal(facturi.GetProperty("facturiFolderId").GetInt32(), again.GetProperty("facturiFolderId").GetInt32());
        var succesiuni = await (await client.PostAsync("/api/ai-import/system-folders/succesiuni", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The facturi and succesiuni calls report the same parent system folder.
        Assert.Equal(facturi.GetProperty("systemFolderId").GetInt32(), succesiuni.GetProperty("systemFolderId").GetInt32());
        var archive = await (await client.PostAsync("/api/ai-import/system-folders/archive", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The archive call reports the current UTC year.
        Assert.Equal(DateTime.UtcNow.Year, archive.GetProperty("year").GetInt32());
        // Looking up "Succesiuni" by name returns the folder created above.
        Assert.Equal(succesiuni.GetProperty("succesiuniFolderId").GetInt32(), await client.GetFromJsonAsync<int>("/api/ai-import/folder-id?name=Succesiuni"));

        // The bytes travel as JSON, where System.Text.Json writes a byte[] as a base64 string; the
        // file name has no extension.
        var imported = await client.PostAsJsonAsync("/api/ai-import/pdf-bytes", new { fileBytes = Pdf(Invoice), fileName = "factura-email" });
        Assert.True(imported.IsSuccessStatusCode, await imported.Content.ReadAsStringAsync());
        var folder = (await imported.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("fileFolderId").GetInt32();
        // The invoice is filed directly inside the Facturi system folder.
        Assert.Equal(facturi.GetProperty("facturiFolderId").GetInt32(), Db(db => db.DmsFilesFolders.Single(f => f.Id == folder).ParentId));
    }

    [Fact]
    public async Task One_file_is_classified_with_fields_email_and_plugin_suggestions()
    {
        var (client, facturi, contracte) = await SetUpAsync(app);
        var classified = await (await client.PostAsync("/api/ai-import/classify", Form(new[] { ("f.pdf", Pdf(Invoice)) }, "file",
            ("CategoryIds", facturi), ("CategoryIds", contracte)))).Content.ReadFromJsonAsync<JsonElement>();
        // The classifier picks Facturi from the offered pair and reports the invoice's email
        // address and supplier value.
        Assert.Equal(facturi, classified.GetProperty("categoryId").GetInt32());
        Assert.Equal("contact@acme.ro", classified.GetProperty("detectedEmail").GetString());
        Assert.Contains(classified.GetProperty("mappedFields").EnumerateArray(), f => f.GetProperty("value").GetString() == "ACME SRL");

        var suggested = await (await client.PostAsync("/api/ai-import/plugin/suggest-categories", Form(new[] { ("f.pdf", Pdf(Invoice)) }, "file", ("Top", 3))))
            .Content.ReadFromJsonAsync<JsonElement>();
        // Facturi must appear among the candidates returned for Top = 3.
        Assert.Contains(suggested.GetProperty("candidates").EnumerateArray(), c => c.GetProperty("categoryName").GetString() == "Facturi");
        var furnizor = Db(db => db.DmsExtraFields.Single(f => f.CategoryId == facturi && f.Name == "Furnizor").Id);
        // The user supplies Furnizor by id through the indexed keys UserMetadata[0].*, which form
        // model binding reads as the first list element.
        var fields = await (await client.PostAsync("/api/ai-import/plugin/extract-fields", Form(new[] { ("f.docx", Docx(Invoice)) }, "file",
            ("CategoryId", facturi), ("UserMetadata[0].MetadatumId", furnizor), ("UserMetadata[0].Value", "ACME SRL")))).Content.ReadFromJsonAsync<JsonElement>();
        var complete = fields.GetProperty("aiComplete").EnumerateArray().ToDictionary(f => f.GetProperty("metadatumName").GetString()!);
        // Both Facturi fields are allowed. Total is filled from the text as 150.50 and not marked
        // as the user's, while Furnizor keeps the user's value with confidence 1.
        Assert.Equal(2, fields.GetProperty("allowedFields").GetArrayLength());
        Assert.Equal(150.50m, complete["Total"].GetProperty("numberValue").GetDecimal());
        Assert.False(complete["Total"].GetProperty("isFromUser").GetBoolean());
        Assert.True(complete["Furnizor"].GetProperty("isFromUser").GetBoolean());
        Assert.Equal(1m, complete["Furnizor"].GetProperty("confidence").GetDecimal());
    }

    [Fact]
    public async Task Slides_and_drawings_go_to_their_fixed_categories()
    {
        var (client, facturi, _) = await SetUpAsync(app);
        foreach (var (file, category) in new[] { ("s.pptx", "PowerPoint"), ("p.dwg", "Fisiere DWG"), ("p.dxf", "Fisiere DXF") })
        {
            // The content is three arbitrary bytes, so only the extension can decide each fixed
            // category.
            var answer = await (await client.PostAsync("/api/ai-import/classify", Form(new[] { (file, new byte[] { 1, 2, 3 }) }, "file", ("CategoryIds", facturi))))
                .Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(category, answer.GetProperty("detectedCategoryName").GetString());
        }
    }

    [Fact]
    public async Task Pdf_is_classified_against_the_offered_category_codes()
    {
        var (client, facturi, contracte) = await SetUpAsync(app);
        (string, object)[] fields = { ("UnitId", 1), ("AvailableCategories", $"#.{contracte} Contracte"), ("AvailableCategories", $"#.{facturi} Facturi") };
        // Categories are offered as "#.<id> <name>" entries, and the decision returns only the
        // "#.<id>" code.
        var signedIn = await (await client.PostAsync("/api/ai-import/classify-for-category", Form(new[] { ("f.pdf", Pdf(Invoice)) }, "file", fields))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal($"#.{facturi}", signedIn.GetProperty("decision").GetString());
        // The public route gives the same decision to a client that has not signed in.
        var anonymous = await (await app.Client.PostAsync("/api/public/ai-import/classify-for-category", Form(new[] { ("f.pdf", Pdf(Invoice)) }, "file", fields))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal($"#.{facturi}", anonymous.GetProperty("decision").GetString());
        // A one-byte .txt file is refused with the reason checked below, not classified.
        var notPdf = await (await app.Client.PostAsync("/api/public/ai-import/classify-for-category", Form(new[] { ("f.txt", new byte[] { 65 }) }, "file", fields))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Only PDF supported.", notPdf.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task Duplicates_of_an_import_are_found_by_file_name()
    {
        var (client, _, _, job) = await ImportAsync();
        // An unrelated file row named "Factura.PDF" is added, which differs from the import only
        // in letter case.
        Db(db => { db.DmsFilesFolders.Add(new DmsFilesFolder { Name = "Factura.PDF", UnitId = 1, IsFolder = false }); return db.SaveChanges(); });
        var found = await (await client.PostAsJsonAsync("/api/ai-import/check-duplicates", new { jobIds = new[] { job } })).Content.ReadFromJsonAsync<JsonElement>();
        var invoice = Db(db => db.DmsAiimportFiles.Single(f => f.JobId == job && f.OriginalFileName == "factura.pdf"));
        // The match must name the invoice's import row, point at a different folder row, and carry
        // a name equal to "factura.pdf" when case is ignored.
        Assert.Contains(found.EnumerateArray(), d => d.GetProperty("importFileId").GetInt32() == invoice.Id
            && d.GetProperty("existingFileFolderId").GetInt32() != invoice.FileFolderId && d.GetProperty("existingFileName").GetString()!.Equals("factura.pdf", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task Dossier_text_is_read_from_native_pdf_pages_and_docx()
    {
        var (client, _, _) = await SetUpAsync(app);
        // PDF text comes back page by page, marked like "[Pagina 1]", and includes the invoice's
        // supplier value.
        var pdf = await (await client.PostAsync("/api/ai-import/dossier-text", Form(new[] { ("d.pdf", Pdf(Invoice)) }, "file"))).Content.ReadAsStringAsync();
        Assert.Contains("[Pagina 1]", pdf);
        Assert.Contains("ACME SRL", pdf);
        // DOCX text must include the second paragraph as written.
        var docx = await (await client.PostAsync("/api/ai-import/dossier-text", Form(new[] { ("d.docx", Docx("Cerere de informatii", "Petent: Ion")) }, "file"))).Content.ReadAsStringAsync();
        Assert.Contains("Petent: Ion", docx);
    }
}
