/*
 * Registers the minimal-API routes for document categories, their extra (metadata) fields and
 * saved perspectives, plus three anonymous category reads. Each handler binds route, query and
 * body values, fills absent optional values with defaults and passes them to CategoriesService,
 * ExtraFieldsService, ICategoryInfoService, IPerspectiveService or IUnitStorageSettingsProvider,
 * returning what the service yields. The caller's unit, user id and super-admin flag come from the
 * user object that DmsUser reads from HttpContext.Items. Groups wrapped in RequireDmsUser answer
 * 401 before any handler runs when that user is missing, and the null-forgiving reads in Unit and
 * Super depend on this. One route edits an uploaded DOCX in memory and sends it back.
 */
using DevExtreme.AspNet.Mvc;
using DocumentFormat.OpenXml.Packaging;
using IxroNex.Models;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using LandeLor.Services;
using Microsoft.AspNetCore.Mvc;

namespace LandeLor.Endpoints
{
    public static class CategoriesEndpoints
    {
        /// <summary>Categories and metadata: routes under /api/categories, /api/extrafields and /api/public/categories.</summary>
        public static IEndpointRouteBuilder MapCategoriesEndpoints(this IEndpointRouteBuilder app)
        {
            // Static local function, so it captures nothing. Reading UnitId throws
            // NullReferenceException when no user is set, which cannot happen inside a group
            // guarded by RequireDmsUser.
            static int Unit(HttpContext http) => http.DmsUser()!.UnitId;
            // Passes the caller's super-admin status to the empty, delete, hard-delete, clone and
            // metadata-initialize calls, alongside the ids.
            static bool Super(HttpContext http) => http.DmsUser()!.IsSuperAdmin;

            // Every route in this group reaches its handler only with a signed-in user, and most
            // scope their work by the caller's UnitId rather than by a unit in the request.
            var c = app.MapGroup("/api/categories").RequireDmsUser();
            // lists and search
            c.MapGet("/simple", (HttpContext h, CategoriesService s) => s.GetSimpleCategoryList(Unit(h)));
            // skip and take are non-nullable, so a request without them fails binding with 400
            // before the service is called. An absent sortField becomes "name" and an absent
            // sortDesc becomes false (ascending).
            c.MapGet("/config-list", (HttpContext h, CategoriesService s, int skip, int take, string? search, int? languageId, string? filter, string? sortField, bool? sortDesc) =>
                s.GetConfigCategoryList(Unit(h), skip, take, search, languageId, filter, sortField ?? "name", sortDesc ?? false));
            // Takes the same paging inputs as config-list but in a different argument order, with
            // the unit passed after the sort fields. Here an absent sortField stays null instead
            // of defaulting to "name".
            c.MapGet("/dx-lookup", (HttpContext h, CategoriesService s, int skip, int take, string? filter, int? languageId, string? sortField, bool? sortDesc, string? search) =>
                s.GetDmsCategoriesDxLookupAsync(skip, take, filter, languageId, sortField, sortDesc ?? false, Unit(h), search));
            c.MapGet("/by-unit", (HttpContext h, CategoriesService s, string? name, int? languageId) => s.GetCategoriesByUnitIdAsync(Unit(h), name, languageId));
            // name is a required query value, so a request without it fails binding with 400. The
            // by-unit route above accepts a missing name as null.
            c.MapGet("/by-name", (HttpContext h, CategoriesService s, string name, int? languageId) => s.GetConfigCategoryByName(Unit(h), name, languageId));
            c.MapGet("/with-public-view", (HttpContext h, CategoriesService s) => s.GetCategoriesWithPublicViewAsync(Unit(h)));
            c.MapGet("/archive-nomenclatures", (HttpContext h, CategoriesService s) => s.GetAllArchiveNomenclatures(Unit(h)));
            // configuration
            c.MapGet("/{id:int}/configuration", (HttpContext h, CategoriesService s, int id) => s.GetcategoryConfigurationByIdAsync(id, Unit(h)));
            // Calls GetCategoryConfigurationByIdAsync, which is distinct from the lower-case
            // GetcategoryConfigurationByIdAsync above, and passes no unit, so the category is
            // chosen by id alone.
            c.MapGet("/{id:int}/configuration-any-unit", (CategoriesService s, int id) => s.GetCategoryConfigurationByIdAsync(id));
            c.MapGet("/{id:int}/numbering", (HttpContext h, CategoriesService s, int id) => s.GetConfigCategory(id, Unit(h)));
            // translations
            c.MapPost("/translations", (CategoriesService s, CategoryTrDTO dto) => s.InsertCategoryTrans(dto));
            c.MapDelete("/translations/{id:int}", (CategoriesService s, int id) => s.DeleteCategoryTrans(id));
            c.MapGet("/translations/{id:int}", (CategoriesService s, int id) => s.GetCategoryTranslationById(id));
            // The row read goes through GetById, a separate service method from the translation
            // read above, and uses the same route id.
            c.MapGet("/translations/{id:int}/row", (CategoriesService s, int id) => s.GetById(id));
            // Here the route id is the category, not a translation.
            c.MapGet("/{id:int}/translations", (CategoriesService s, int id) => s.GetTranslationsForSelectedCategoryAsync(id));
            // public registry view
            c.MapPost("/public-view", (HttpContext h, CategoriesService s, PublicViewConfigDto dto) => s.UpsertPublicViewAsync(dto, Unit(h), h.DmsUser()!.Id));
            // This is the read side of the upsert above. The upsert passes the caller's unit and
            // user id, while this read passes the category id and the caller's unit.
            c.MapGet("/{id:int}/public-view", (HttpContext h, CategoriesService s, int id) => s.GetPublicViewConfigByCategoryAsync(id, Unit(h)));
            // The grid's filter is read by the service from the "filter" query parameter.
            c.MapPost("/{id:int}/public-preview", (HttpContext h, CategoriesService s, int id, int? skip, int? take, int? languageId, PublicPayloadPreviewRequest req) =>
                s.GetPublicPayloadPreview(Unit(h), id, new DataSourceLoadOptions { Skip = skip ?? 0, Take = take ?? 0, RequireTotalCount = true }, languageId ?? 1, req));
            // lookups
            c.MapGet("/document-types", (CategoriesService s) => s.GetDocumentTypesAsync());
            c.MapGet("/classifications", (CategoriesService s) => s.GetCategoryClassificationsAsync());
            // These lookup routes take nothing from the caller. unit-info takes its unit from the
            // route, not from the signed-in user.
            c.MapGet("/units", (CategoriesService s) => s.GetAllUnitsForSuperAdminAsync());
            c.MapGet("/unit-info/{unitId:int}", (CategoriesService s, int unitId) => s.GetUnitInfoAsync(unitId));
            // payment fees
            c.MapGet("/payment-fees", (HttpContext h, CategoriesService s, bool? onlyActive) => s.GetPaymentFeesAsync(Unit(h), onlyActive ?? true));
            // Creates or updates a fee under the caller's unit. The list route above passes
            // onlyActive as true when the query omits it.
            c.MapPost("/payment-fees", (HttpContext h, CategoriesService s, PaymentFeeDto dto) => s.UpsertPaymentFeeAsync(dto, Unit(h)));
            // Fees are turned off through a POST to disable rather than removed by a DELETE route.
            c.MapPost("/payment-fees/{id:int}/disable", (HttpContext h, CategoriesService s, int id) => s.DisablePaymentFeeAsync(id, Unit(h)));
            // retention and expiry
            c.MapPost("/retention", (CategoriesService s, int? categoryId) => s.ApplyCategoryRetentionPolicy(categoryId));
            // categoryId is required here, while the retention route above takes an optional one
            // and passes it on as null. Neither route passes the caller's unit.
            c.MapPost("/expired-files", (CategoriesService s, int categoryId) => s.DeleteExpiredFilesAsync(categoryId));
            // empty or delete
            c.MapPost("/{id:int}/empty", (HttpContext h, CategoriesService s, int id) => s.EmptyCategoryAsync(id, Super(h)));
            // Both delete routes pass the caller's unit and super-admin flag. The hard variant is
            // a separate service call, HardDeleteCategoryAsync.
            c.MapDelete("/{id:int}", (HttpContext h, CategoriesService s, int id) => s.DeleteCategory(id, Unit(h), Super(h)));
            c.MapDelete("/{id:int}/hard", (HttpContext h, CategoriesService s, int id) => s.HardDeleteCategoryAsync(id, Unit(h), Super(h)));
            // Removes only the template file attached to the category, scoped by the caller's
            // unit.
            c.MapDelete("/{id:int}/template-file", (HttpContext h, CategoriesService s, int id) => s.RemoveTemplateFileFromCategory(id, Unit(h)));
            // clone to another unit (the deep copy)
            c.MapPost("/{id:int}/clone/{targetUnitId:int}", (HttpContext h, CategoriesService s, int id, int targetUnitId) => s.CloneCategoryToUnit(h.DmsUser()!.Id, id, targetUnitId, Super(h)));
            // category info and standard forms
            c.MapGet("/{id:int}/info", (ICategoryInfoService s, int id) => s.GetCategoryInfoAsync(id));
            // Category info is read and saved through ICategoryInfoService rather than
            // CategoriesService, keyed by the category id alone.
            c.MapPut("/{id:int}/info", (ICategoryInfoService s, int id, CategoryInfoDto dto) => s.SaveCategoryInfoAsync(id, dto));
            // Expects a multipart form with a name field and one file. Form-bound minimal-API
            // endpoints are checked for an antiforgery token when the antiforgery middleware runs,
            // so DisableAntiforgery lets clients post without one.
            c.MapPost("/{id:int}/standard-forms", (HttpContext h, ICategoryInfoService s, int id, [FromForm] string name, IFormFile file) =>
                s.AddStandardFormAsync(id, name, file, Unit(h), h.DmsUser()!.Id)).DisableAntiforgery();
            c.MapDelete("/{id:int}/standard-forms/{formId:int}", (ICategoryInfoService s, int id, int formId) => s.DeleteStandardFormAsync(id, formId));
            // storage routing of a unit
            c.MapGet("/unit-storage/{unitId:int}", async (int unitId, IUnitStorageSettingsProvider storage) =>
                new { local = await storage.UsesLocalStorageAsync(unitId), root = storage.GetLocalRoot(unitId) });

            // This group has no RequireDmsUser, so its routes are anonymous. None of its handlers
            // calls DmsUser, so no Unit or Super lookup can fail on a missing user.
            var p = app.MapGroup("/api/public/categories");
            p.MapGet("/{id:int}", (CategoriesService s, int id) => s.GetCategoryByIdPublic(id));
            p.MapGet("/{id:int}/info", (ICategoryInfoService s, int id) => s.GetPublicCategoryInfoAsync(id));
            // The public view is found by its key within the unit given in the route.
            p.MapGet("/{unitId:int}/public-view/{key}", (CategoriesService s, int unitId, string key) => s.GetPublicViewByKeyAsync(key, unitId));

            // Extra fields cover definitions, values on a file or folder, copying between
            // categories, lookups and date alerts, all behind a signed-in user.
            var f = app.MapGroup("/api/extrafields").RequireDmsUser();
            // field definitions
            f.MapGet("/", (HttpContext h, ExtraFieldsService s, int? categoryId, int? languageId, int? skip, int? take, string? sortField, bool? sortDesc, string? filter) =>
                s.GetExtraFieldsAsync(Unit(h), categoryId, languageId, skip ?? 0, take ?? 50, sortField, sortDesc ?? false, filter));
            // A missing fileFolderId is passed on as 0, not null.
            f.MapGet("/by-category/{categoryId:int}", (HttpContext h, ExtraFieldsService s, int categoryId, int? languageId, int? fileFolderId) =>
                s.GetExtraFieldsByCategoryAsync(Unit(h), categoryId, languageId, fileFolderId ?? 0));
            // Creates the listed fields for the category in the route, within the caller's unit.
            f.MapPost("/create-batch/{categoryId:int}", (HttpContext h, ExtraFieldsService s, int categoryId, List<ExtraFieldDTO> list) => s.SaveExtraFieldForCreateBatchAsync(list, Unit(h), categoryId));
            f.MapPost("/update", (HttpContext h, ExtraFieldsService s, ExtraFieldDTO dto) => s.CreateUpdateExtraFieldFromDtoAsync(dto, Unit(h)));
            // allowTemplateFieldDeletion is false unless the query sets it.
            f.MapDelete("/{id:int}", (HttpContext h, ExtraFieldsService s, int id, bool? allowTemplateFieldDeletion) => s.DeleteExtraFieldAsync(id, Unit(h), allowTemplateFieldDeletion ?? false));
            f.MapGet("/for-category", (HttpContext h, ExtraFieldsService s, int? categoryId) => s.GetListExtraFieldForCategoryAsync(Unit(h), categoryId));
            f.MapPost("/values-batch/{fileFolderId:int}", (HttpContext h, ExtraFieldsService s, int fileFolderId, List<ExtraFieldDTO> list) => s.SaveExtraFieldForBatchAsync(fileFolderId, list, Unit(h)));
            // This is the read counterpart of the batch save above. It passes only the file or
            // folder id, with no unit.
            f.MapGet("/values-batch/{fileFolderId:int}", (ExtraFieldsService s, int fileFolderId) => s.GetListExtraFieldForEntityAsync(fileFolderId));
            // values on a document
            f.MapPost("/values/{fileFolderId:int}", (HttpContext h, ExtraFieldsService s, int fileFolderId, List<ExtraFieldDTO> list) => s.ModifyExtraFieldsValues(fileFolderId, list, Unit(h)));
            // Uses the same service method name as the values route above, but the
            // ExtraFieldWorkflowDTO list selects that type's overload at compile time.
            f.MapPost("/workflow-values/{fileFolderId:int}", (HttpContext h, ExtraFieldsService s, int fileFolderId, List<ExtraFieldWorkflowDTO> list) => s.ModifyExtraFieldsValues(fileFolderId, list, Unit(h)));
            // Workflow rules call ModifyExtraFieldsValuesFromWorkflow instead, with the same
            // inputs.
            f.MapPost("/workflow-rule-values/{fileFolderId:int}", (HttpContext h, ExtraFieldsService s, int fileFolderId, List<ExtraFieldWorkflowDTO> list) => s.ModifyExtraFieldsValuesFromWorkflow(fileFolderId, list, Unit(h)));
            f.MapPost("/sync-values/{fileFolderId:int}", (HttpContext h, ExtraFieldsService s, int fileFolderId, List<ExtraFieldWorkflowDTO> list) => s.SyncExtraFieldsValues(fileFolderId, list, Unit(h)));
            // This save passes the caller's user id rather than the unit. fileFolderId comes from
            // the query and may be null.
            f.MapPost("/entity-values", (HttpContext h, ExtraFieldsService s, int? fileFolderId, List<ExtraFieldDTO> list) => s.SaveExtraFieldValuesAsync(list, fileFolderId, h.DmsUser()!.Id));
            // copy metadata between categories and units
            f.MapPost("/initialize", (HttpContext h, ExtraFieldsService s, InitializeCategoryMetadataDTO model, int? languageId) => s.InitializeCategoryMetadataAsync(model, Super(h), languageId));
            // options of data-source fields
            f.MapGet("/lookup/{dataSourceCode:int}", (HttpContext h, ExtraFieldsService s, int dataSourceCode, string? search, int? skip, int? take) =>
                s.GetLookupOptions(Unit(h), dataSourceCode, search, skip ?? 0, take ?? 50));
            // value read from the field's configured API
            f.MapPost("/resolve-api", (HttpContext h, ExtraFieldsService s, ResolveApiExtraFieldValueDTO model) => s.ResolveApiExtraFieldValueAsync(model, Unit(h)));
            // daily date alerts
            f.MapPost("/daily-alerts", (HttpContext h, ExtraFieldsService s) => s.ProcessDailyAlertsAsync(Unit(h)));
            // the table value of a metadata field written into the uploaded DOCX at its <<name>> marker.
            f.MapPost("/insert-table", async (IFormFile file, [FromForm] string name, [FromForm] string value, [FromForm] string configuration) =>
            {
                // The request body is copied into a MemoryStream because
                // WordprocessingDocument.Open in edit mode needs a seekable, writable stream.
                var stream = new MemoryStream(); await file.CopyToAsync(stream);
                // Disposing the document at the end of this using writes the edited parts back
                // into the memory stream, so the using must end before ToArray reads the bytes.
                using (var doc = WordprocessingDocument.Open(stream, true)) ExtendedMetadataDocument.InsertTable(doc.MainDocumentPart!.Document!.Body!, name, value, configuration);
                // ToArray copies the whole buffer regardless of the stream position. The download
                // reuses the uploaded file's name.
                return Results.File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.wordprocessingml.document", file.FileName);
            }).DisableAntiforgery();

            // perspectives (saved file views)
            var v = app.MapGroup("/api/perspectives").RequireDmsUser();
            // Every perspective route carries the caller's user id, and the reads and the update
            // also pass the unit.
            v.MapGet("/", (HttpContext h, IPerspectiveService s) => s.GetPerspectivesForUserAsync(Unit(h), h.DmsUser()!.Id));
            v.MapPost("/", (HttpContext h, IPerspectiveService s, CreatePerspectiveRequest request) => s.CreatePerspectiveAsync(request, Unit(h), h.DmsUser()!.Id));
            v.MapGet("/{id:int}", (HttpContext h, IPerspectiveService s, int id) => s.GetPerspectiveByIdAsync(Unit(h), h.DmsUser()!.Id, id));
            v.MapPut("/{id:int}", (HttpContext h, IPerspectiveService s, int id, UpdatePerspectiveRequest request) => s.UpdatePerspectiveAsync(Unit(h), h.DmsUser()!.Id, id, request));
            // Delete passes the perspective id and the user id, in that order, with no unit.
            v.MapDelete("/{id:int}", (HttpContext h, IPerspectiveService s, int id) => s.DeletePerspectiveAsync(id, h.DmsUser()!.Id));
            // This route and the next return the same perspective's files in two shapes: a tree
            // here and a flat list next.
            v.MapGet("/{id:int}/tree", (HttpContext h, IPerspectiveService s, int id) => s.GetFilesByPerspectiveAsync(Unit(h), h.DmsUser()!.Id, id));
            v.MapGet("/{id:int}/files", (HttpContext h, IPerspectiveService s, int id) => s.GetFilesFlatForPerspectiveAsync(Unit(h), h.DmsUser()!.Id, id));
            // Returning the builder lets the caller chain further Map calls.
            return app;
        }
    }
}
