/*
 * Exposes a directory of persons, addresses, users, units, companies and related lists through
 * IDmsAuthDirectory. Each GET returns one such list and each POST saves one record. The routes
 * require a signed-in user, but the unit comes from the optional unitId query value rather than
 * from the caller, and it is passed on as given, null included. The petitioner routes first load a
 * PetentDirectory for that unit, then either resolve a recipient or validate a submitted choice
 * against it.
 */
using LandeLor.Authenticator;

namespace LandeLor.Endpoints
{
    public static class DirectoryEndpoints
    {
        /// <summary>Directory (persons, addresses, users, units): routes under /api/...</summary>
        public static IEndpointRouteBuilder MapDirectoryEndpoints(this IEndpointRouteBuilder app)
        {
            // The group filter answers 401 when HttpContext.Items holds no user; the handlers
            // themselves never read the user.
            var group = app.MapGroup("/api/directory").RequireDmsUser();

            // reads: the sign-in server merged with the local views, or the views alone.
            group.MapGet("/persons", (IDmsAuthDirectory d, int? unitId) => d.GetPersonsAsync(unitId));
            group.MapGet("/addresses", (IDmsAuthDirectory d, int? unitId) => d.GetAddressesAsync(unitId));
            group.MapGet("/users", (IDmsAuthDirectory d, int? unitId) => d.GetUsersAsync(unitId));
            // unit-info is the only read whose unitId is required. A null result becomes 404, and
            // any other result becomes 200 with the object.
            group.MapGet("/unit-info", async (IDmsAuthDirectory d, int unitId) => await d.GetUnitInfoAsync(unitId) is { } info ? Results.Ok(info) : Results.NotFound());
            group.MapGet("/units", (IDmsAuthDirectory d, int? unitId) => d.GetUnitsAsync(unitId));
            group.MapGet("/companies", (IDmsAuthDirectory d, int? unitId) => d.GetCompaniesAsync(unitId));
            group.MapGet("/company-contacts", (IDmsAuthDirectory d, int? unitId) => d.GetCompanyContactPeopleAsync(unitId));
            group.MapGet("/company-locations", (IDmsAuthDirectory d, int? unitId) => d.GetCompanyLocationsAsync(unitId));
            group.MapGet("/user-departments", (IDmsAuthDirectory d, int? unitId) => d.GetUserDepartmentsAsync(unitId));
            group.MapGet("/user-groups", (IDmsAuthDirectory d, int? unitId) => d.GetUserGroupsAsync(unitId));
            group.MapGet("/departments", (IDmsAuthDirectory d, int? unitId) => d.GetDepartmentsAsync(unitId));
            group.MapGet("/groups", (IDmsAuthDirectory d, int? unitId) => d.GetGroupsAsync(unitId));
            group.MapGet("/clients-old", (IDmsAuthDirectory d, int? unitId) => d.GetClientsOldsAsync(unitId));
            group.MapGet("/commun-buildings", (IDmsAuthDirectory d, int? unitId) => d.GetCommunBuildingsAsync(unitId));
            group.MapGet("/netopia-payments", (IDmsAuthDirectory d, int? unitId) => d.GetNetopiaPaymentsAsync(unitId));

            // writes: persons and addresses through the sign-in server, the rest locally; the saved id.
            group.MapPost("/persons", (IDmsAuthDirectory d, DirectoryPerson value, int? unitId) => d.SavePersonAsync(value, unitId));
            group.MapPost("/addresses", (IDmsAuthDirectory d, DirectoryAddress value, int? unitId) => d.SaveAddressAsync(value, unitId));
            group.MapPost("/companies", (IDmsAuthDirectory d, DirectoryCompany value, int? unitId) => d.SaveCompanyAsync(value, unitId));
            group.MapPost("/company-contacts", (IDmsAuthDirectory d, DirectoryCompanyContactPerson value, int? unitId) => d.SaveCompanyContactPersonAsync(value, unitId));
            group.MapPost("/company-locations", (IDmsAuthDirectory d, DirectoryCompanyLocation value, int? unitId) => d.SaveCompanyLocationAsync(value, unitId));

            // petitioners: the contact a petitioner (or its representative) resolves to; a petitioner choice checked.
            group.MapGet("/petent", async (IDmsAuthDirectory d, int? unitId, string? type, int? id, int? representativeId) =>
                (await PetentDirectory.LoadAsync(d, unitId)).Recipient(type, id, representativeId) is { } contact ? Results.Ok(contact) : Results.NotFound());
            // Validate runs on the loaded directory, and the same DTO instance is returned, so the
            // response reflects anything Validate changed on it. An exception from Validate
            // propagates instead of producing this response.
            group.MapPost("/petent/validate", async (IDmsAuthDirectory d, int? unitId, PetentDataDTO data) =>
            {
                (await PetentDirectory.LoadAsync(d, unitId)).Validate(data);
                return data;
            });
            return app;
        }
    }
}
