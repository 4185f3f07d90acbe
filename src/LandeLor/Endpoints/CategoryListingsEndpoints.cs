/*
 * Maps the category listing routes: the documents and registratura folders of a category, each
 * with a totals variant, plus two lists of configured categories. Every route requires a signed-in
 * user. The user's unit and id are forwarded, together with the DevExtreme load options, to
 * IDocumentCategorizedService.
 */
using DevExtreme.AspNet.Mvc;
using LandeLor.Interfaces;

namespace LandeLor.Endpoints
{
    public static class CategoryListingsEndpoints
    {
        /// <summary>Category listings: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapCategoryListingsEndpoints(this IEndpointRouteBuilder app)
        {
            var g = app.MapGroup("/api/category-listings").RequireDmsUser();
            // An absent tagIds array becomes a null list, and absent isMobile and onlyMine values
            // become false.
            g.MapGet("/documents/{categoryId:int}", (HttpContext h, IDocumentCategorizedService s, int categoryId, DataSourceLoadOptions loadOptions, bool? isMobile, int[]? tagIds, bool? onlyMine) =>
                s.GetDocumentsByCategoryAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, categoryId, loadOptions, isMobile ?? false, tagIds?.ToList(), onlyMine ?? false));
            g.MapGet("/documents-sums/{categoryId:int}", (HttpContext h, IDocumentCategorizedService s, int categoryId, DataSourceLoadOptions loadOptions, bool? onlyMine) =>
                s.GetDocumentsByCategorySumsAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, categoryId, loadOptions, onlyMine ?? false));
            g.MapGet("/registratura/{categoryId:int}", (HttpContext h, IDocumentCategorizedService s, int categoryId, DataSourceLoadOptions loadOptions) =>
                s.GetRegistraturaFoldersByCategoryAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, categoryId, loadOptions));
            // The registratura routes take no tag or onlyMine filter. The sums route mirrors the
            // inputs of the list route above it.
            g.MapGet("/registratura-sums/{categoryId:int}", (HttpContext h, IDocumentCategorizedService s, int categoryId, DataSourceLoadOptions loadOptions) =>
                s.GetRegistraturaFoldersByCategorySumsAsync(h.DmsUser()!.UnitId, h.DmsUser()!.Id, categoryId, loadOptions));
            // These two lists use nothing from the caller.
            g.MapGet("/configured-agreement-categories", (IDocumentCategorizedService s) => s.GetConfiguredAgreementCategoriesAsync());
            g.MapGet("/configured-reports-categories", (IDocumentCategorizedService s) => s.GetConfiguredReportsCategoriesAsync());
            return app;
        }
    }
}
