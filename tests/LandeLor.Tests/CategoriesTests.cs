using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LandeLor.Serialization;
using Microsoft.AspNetCore.Hosting;

namespace LandeLor.Tests;

[Collection(nameof(AppCollection))]
public class CategoriesTests(AppFixture app)
{
    const string Columns = """[{"name":"Produs","typeCode":1},{"name":"Cantitate","typeCode":3},{"name":"Data","typeCode":4}]""";

    [Fact] // C17
    public async Task Table_metadata_is_written_into_a_docx_at_its_marker()
    {
        var stream = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Lista: <<Produse>>")))));
        var form = new MultipartFormDataContent { { new ByteArrayContent(stream.ToArray()), "file", "a.docx" },
            { new StringContent("Produse"), "name" }, { new StringContent("""[{"Produs":"Mere","Cantitate":"1234.50","Data":"2024-03-05"}]"""), "value" }, { new StringContent(Columns), "configuration" } };
        var response = await (await app.SignInAsync()).PostAsync("/api/extrafields/insert-table", form);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var result = WordprocessingDocument.Open(new MemoryStream(await response.Content.ReadAsByteArrayAsync()), false);
        var body = result.MainDocumentPart!.Document!.Body!;
        var rows = body.Descendants<TableRow>().Select(r => r.Descendants<Text>().Select(t => t.Text).ToArray()).ToList();
        Assert.Equal(["Produs", "Cantitate", "Data"], rows[0]);
        Assert.Equal(["Mere", "1234,5", "05.03.2024"], rows[1]);
        Assert.DoesNotContain("<<", body.InnerText);
    }

    [Fact] // C17: a cell that does not fit its column's type is refused
    public async Task Table_value_not_matching_its_columns_is_refused()
    {
        var stream = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("<<Produse>>")))));
        var form = new MultipartFormDataContent { { new ByteArrayContent(stream.ToArray()), "file", "a.docx" },
            { new StringContent("Produse"), "name" }, { new StringContent("""[{"Cantitate":"multe"}]"""), "value" }, { new StringContent(Columns), "configuration" } };
        var response = await (await app.SignInAsync()).PostAsync("/api/extrafields/insert-table", form);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact] // C19
    public async Task Unit_storage_routes_configured_units_to_their_local_root()
    {
        var signedIn = await app.SignInAsync();
        using var factory = app.Factory.WithWebHostBuilder(b => b.UseSetting("DMS_LOCAL_STORAGE_UNITS", """{"7":"/tmp/unit7"}"""));
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = signedIn.DefaultRequestHeaders.Authorization;

        var local = await client.GetFromJsonAsync<JsonElement>("/api/categories/unit-storage/7");
        var cloud = await client.GetFromJsonAsync<JsonElement>("/api/categories/unit-storage/8");
        Assert.True(local.GetProperty("local").GetBoolean());
        Assert.Equal("/tmp/unit7", local.GetProperty("root").GetString());
        Assert.False(cloud.GetProperty("local").GetBoolean());
        Assert.Equal(JsonValueKind.Null, cloud.GetProperty("root").ValueKind);
    }

    [Fact] // C20 (nothing calls the converter, so it has no endpoint)
    public void Any_json_value_is_read_as_text()
    {
        var options = new JsonSerializerOptions { Converters = { new AnyToStringConverter() } };
        var values = JsonSerializer.Deserialize<Dictionary<string, string?>>("""{"a":[1,2],"b":1.10,"c":true,"d":null,"e":"x"}""", options)!;
        Assert.Equal(["[1,2]", "1.10", "true", null, "x"], values.Values);
    }
}
