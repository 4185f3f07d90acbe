using DocumentFormat.OpenXml.Packaging;
using LandeLor.Interfaces;
using LandeLor.Services;

namespace LandeLor.Endpoints
{
    public static class CategoriesEndpoints
    {
        /// <summary>Categories and metadata: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapCategoriesEndpoints(this IEndpointRouteBuilder app)
        {
            var categories = app.MapGroup("/api/categories").RequireDmsUser();
            categories.MapGet("/unit-storage/{unitId:int}", async (int unitId, IUnitStorageSettingsProvider storage) =>
                new { local = await storage.UsesLocalStorageAsync(unitId), root = storage.GetLocalRoot(unitId) });

            var fields = app.MapGroup("/api/extrafields").RequireDmsUser();
            // C17: the table value of a metadata field written into the uploaded DOCX at its <<name>> marker.
            fields.MapPost("/insert-table", async (IFormFile file, [Microsoft.AspNetCore.Mvc.FromForm] string name, [Microsoft.AspNetCore.Mvc.FromForm] string value, [Microsoft.AspNetCore.Mvc.FromForm] string configuration) =>
            {
                var stream = new MemoryStream(); await file.CopyToAsync(stream);
                using (var doc = WordprocessingDocument.Open(stream, true)) ExtendedMetadataDocument.InsertTable(doc.MainDocumentPart!.Document!.Body!, name, value, configuration);
                return Results.File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.wordprocessingml.document", file.FileName);
            }).DisableAntiforgery();
            return app;
        }
    }
}
