/*
 * Builds a per-unit directory of persons, addresses, users, units, companies and related records
 * by combining authenticator service clients with local Entity Framework views. Each public method
 * first resolves the unit through Unit, which checks it against the current user in
 * HttpContext.Items. Reads and person/address saves go through ClientOrViewAsync, which calls the
 * remote client when a bearer token and a matching unit are present and otherwise queries the
 * local views. Client results are copied into local types by a JSON round trip and then overlaid
 * or extended with local-only columns. Other saves go straight to the database through SaveAsync,
 * which checks that the record belongs to the unit first.
 */
using System.Data;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Web;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using DocumentFormat.OpenXml.Office2010.ExcelAc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SendGrid.Helpers.Mail;
using PELVAVIOAuthenticatorDB.Models;
using PELVAVIOAuthenticatorDB.Models.User;
using PELVAVIOAuthService.Models;
using IxroNex.Models.DocumentManageement;
using static Microsoft.AspNetCore.Http.StatusCodes;
using static PELVAVIOAuthService.Models.ResponseCodes;

namespace LandeLor.Authenticator;

public sealed class DmsAuthDirectory(
    DmsAuthViewsContext db,
    IHttpContextAccessor http,
    PELVAVIOPelrelin.Authenticator.Client.IPersonService persons,
    PELVAVIOPelrelin.Authenticator.Client.IAddressService addresses,
    PELVAVIOPelrelin.Authenticator.Client.IUnitService units,
    PELVAVIOPelrelin.Authenticator.Client.IUserService users
) : IDmsAuthDirectory
{
    /// <summary>
    /// Request-abort token of the current HTTP request, or an uncancellable default token when
    /// there is no HttpContext.
    /// </summary>
    private CancellationToken Cancellation => http.HttpContext?.RequestAborted ?? default;
    private static readonly JsonSerializerOptions MappingOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Copies properties by serializing to JSON and reading back as T, matching names
    /// case-insensitively; properties with no counterpart keep their defaults.
    /// </summary>
    private static T Map<T>(object? value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value), MappingOptions)!;
    /// <summary>
    /// The client branch runs only when every condition holds: a UserDTO in Items["User"], a
    /// positive unit, that unit being the user's own or the user being a super admin, and an
    /// Authorization header parsing as Bearer with a non-blank token. Otherwise the view delegate
    /// supplies the result.
    /// </summary>
    private async Task<T?> ClientOrViewAsync<T>(int? unit, Func<UserDTO, Task<T?>> client, Func<Task<T?>> view)
    {
        var context = http.HttpContext;
        if (context?.Items["User"] is UserDTO user
            && unit is > 0
            && (unit == user.UnitId || user.IsSuperAdmin)
            && AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization.ToString(), out var authorization)
            && authorization.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(authorization.Parameter))
        {
            // The requested unit is published on DmsAuthClientHandler.RequestedUnit only for the
            // duration of the client call, and the earlier value is put back in finally even when
            // the call throws.
            var previousUnit = DmsAuthClientHandler.RequestedUnit.Value;
            DmsAuthClientHandler.RequestedUnit.Value = unit;
            try
            {
                return await client(user);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                return await view();
            }
            finally
            {
                DmsAuthClientHandler.RequestedUnit.Value = previousUnit;
            }
        }

        return await view();
    }
    public Task<List<DirectoryPerson>> GetPersonsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        return ClientOrViewAsync(unit, async user =>
        {
            // Rows the service returns for other units are discarded before mapping.
            var result = (await persons.GetAllPersons(user, unit!.Value, Cancellation)).Where(p => p.UnitId == unit)
                .Select(Map<DirectoryPerson>).ToList();
            // IsActive, PaperId and GenderId come from the local view keyed by Id and overwrite
            // the mapped service values, because the local view is where these fields are read
            // from.
            var states = await db.Set<DirectoryPerson>().AsNoTracking()
                .Where(p => p.UnitId == unit).Select(p => new { p.Id, p.IsActive, p.PaperId, p.GenderId }).ToDictionaryAsync(p => p.Id, Cancellation);
            foreach (var item in result)
                if (states.TryGetValue(item.Id, out var state))
                {
                    item.IsActive = state.IsActive;
                    item.PaperId = state.PaperId;
                    item.GenderId = state.GenderId;
                }
            // Adds local rows the service did not return: the unit's own rows plus unit-less
            // inactive ones, skipping any Id already in the result.
            var fallback = await db.Set<DirectoryPerson>().AsNoTracking().Where(p => p.UnitId == unit || (p.UnitId == null && p.IsActive == false)).ToListAsync(Cancellation);
            result.AddRange(fallback.Where(p => result.All(r => r.Id != p.Id)));
            return result;
        }, () => GetPersonsFromViewsAsync(unit));
    }
    public Task<List<DirectoryAddress>> GetAddressesAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        return ClientOrViewAsync(unit, async _ =>
        {
            var all = await addresses.GetAllAddresses(Cancellation);
            // Local address rows of the unit or with no unit, keyed by Id.
            var stairs = await db.Set<DirectoryAddress>().AsNoTracking()
                .Where(a => a.UnitId == unit || a.UnitId == null).Select(a => new { a.Id, a.UnitId, a.Stair })
                .ToDictionaryAsync(a => a.Id, Cancellation);
            // Only service addresses that also exist in that local set are kept, so an address
            // known to the service but not to the view is dropped; UnitId and Stair are then taken
            // from the local row.
            var result = all.Where(a => stairs.ContainsKey(a.Id)).Select(Map<DirectoryAddress>).ToList();
            foreach (var address in result)
                if (stairs.TryGetValue(address.Id, out var state))
                {
                    address.UnitId = state.UnitId;
                    address.Stair = state.Stair;
                }
            return result;
        }, () => GetAddressesFromViewsAsync(unit));
    }
    public async Task<UnitInfoDTO?> GetUnitInfoAsync(int unitId)
    {
        var unit = Unit(unitId);
        return await ClientOrViewAsync(unit, async user =>
        {
            var names = await units.GetAllUnitsNames(user, Cancellation);
            // Looks up unitId in the service's name list; an unknown unit yields null rather than
            // an exception.
            var dto = names.FirstOrDefault(u => u.Id == unitId);
            if (dto is null) return null;
            // The CIF is not taken from the service DTO; it is read from the local company row
            // with the DTO's CompanyId, and a missing company gives an empty string.
            var cif = await db.Set<DirectoryCompany>().AsNoTracking()
                .Where(c => c.Id == dto.CompanyId)
                .Select(c => c.Cif)
                .FirstOrDefaultAsync(Cancellation);
            return new UnitInfoDTO { Id = dto.Id, Name = dto.CompanyName ?? "", Cif = cif ?? "" };
        }, async () =>
        {
            // View path: the first active unit that has a company; null when the unit is inactive
            // or has none.
            var units = await GetUnitsAsync(unit);
            return units.Where(u => u.IsActive == true && u.Company is not null)
                .Select(u => new UnitInfoDTO { Id = u.Id, Name = u.Company?.Name ?? "", Cif = u.Company?.Cif ?? "" })
                .FirstOrDefault();
        });
    }
    public async Task<List<DirectoryUser>> GetUsersAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        return await ClientOrViewAsync(unit, async user =>
        {
            var result = (await users.GetAllUsers(user, unit!.Value, Cancellation)).Where(u => u.UnitId == unit)
                .Select(Map<DirectoryUser>).ToList();

            // Local users with no unit are appended to the service users without de-duplication by
            // Id.
            var local = await db.Set<DirectoryUser>().AsNoTracking().Include(u => u.Person).Where(u => u.UnitId == null)
                .ToListAsync(Cancellation);
            result.AddRange(local);
            return result;
        }, () => GetUsersFromViewsAsync(unit));
    }
    /// <summary>
    /// Passes a null unitId, so the caller's own unit is used. A null Ids list matches every user,
    /// and users whose IsActive is null are kept even when inactive users are excluded.
    /// </summary>
    public async Task<List<DirectoryUser>> GetUsersAsync(DirectoryQuery query) =>
        (await GetUsersAsync(unitId: null)).Where(u => (query.Ids is null || query.Ids.Contains(u.Id)) && (query.IncludeInactive || u.IsActive != false)).ToList();
    /// <summary>
    /// Unlike the default query, this overload also returns inactive users.
    /// </summary>
    public Task<List<DirectoryUser>> GetUsersByIdsAsync(params int[] ids) => GetUsersAsync(new DirectoryQuery { Ids = ids, IncludeInactive = true });
    public async Task<int> SavePersonAsync(DirectoryPerson value, int? unitId = null)
    {
        // An explicit unitId overrides the unit carried on the value; either one is checked by
        // Unit.
        var unit = Unit(unitId ?? value.UnitId);

        var previous = await ValidateSaveAsync(value, unit);
        // A change to a local-only field sends the whole save to the database instead of the
        // service. Example: stored PaperId 3 and incoming PaperId 4 means a local save. For a new
        // person previous is null, so any non-null PaperId or GenderId, or IsActive explicitly
        // false, also counts as a change.
        if (value.PaperId != previous?.PaperId || value.GenderId != previous?.GenderId
            || (previous is null ? value.IsActive == false : value.IsActive != previous.IsActive))
            // Authenticator currently does not persist these local DMS fields for Person clients.
            return await SaveAsync(value, unit);

        return await ClientOrViewAsync(unit, async user =>
        {
            var dto = Map<PersonDTO>(value);
            // New persons (Id 0) are created in the given unit; existing ones are edited by Id.
            var response = value.Id == 0 ? await persons.AddPerson(dto, user, unit!.Value, Cancellation) : await persons.EditPerson(value.Id, dto, user, Cancellation);
            return CompleteSave(value, response);
        }, () => SaveAsync(value, unit));
    }
    public async Task<int> SaveAddressAsync(DirectoryAddress value, int? unitId = null)
    {
        var unit = Unit(unitId ?? value.UnitId);

        var previous = await ValidateSaveAsync(value, unit);
        // A new address with a non-null Stair also counts as changed, because previous is null.
        if (value.Stair != previous?.Stair)
            // Authenticator currently does not persist Stair for Address clients.
            return await SaveAsync(value, unit);

        return await ClientOrViewAsync(unit, async _ =>
        {
            var dto = Map<AddressDTO>(value);
            var response = value.Id == 0 ? await addresses.AddAddress(dto, Cancellation) : await addresses.EditAddress(value.Id, dto, Cancellation);
            return CompleteSave(value, response);
        }, () => SaveAsync(value, unit));
    }

    /// <summary>
    /// Requires a positive unit. For an existing Id it loads the stored row only if it belongs to
    /// that unit, and throws UnauthorizedAccessException otherwise. It then stamps the unit onto
    /// the value and returns the stored row, or null for a new record.
    /// </summary>
    private async Task<T?> ValidateSaveAsync<T>(T value, int? unit)
        where T : class, IDmsAuthWritable
    {
        if (unit is null or <= 0)
            throw new InvalidOperationException("Unitatea este obligatorie pentru salvare.");
        T? previous = null;
        if (value.Id > 0)
            previous = await db.Set<T>().AsNoTracking().SingleOrDefaultAsync(x => x.Id == value.Id && x.UnitId == unit, Cancellation)
                       ?? throw new UnauthorizedAccessException("Înregistrarea nu aparține unității.");

        value.UnitId = unit;
        return previous;
    }

    /// <summary>
    /// Turns the service response into an Id. An Err response throws with the service message. For
    /// a new record the returned Id must be positive and is written back onto the value.
    /// </summary>
    private static int CompleteSave(IDmsAuthWritable value, ResponseDetailDTO response)
    {
        if (response.Err) throw new InvalidOperationException(response.Message);
        if (value.Id == 0)
        {
            if (response.Id <= 0) throw new InvalidOperationException("Authenticator nu a returnat ID-ul înregistrării salvate.");
            value.Id = response.Id;
        }

        return value.Id;
    }

    /// <summary>
    /// Resolves the effective unit against the current user. Example: a user of unit 5 asking for
    /// null gets 5, asking for 7 throws UnauthorizedAccessException, and a super admin asking for 7
    /// gets 7. With no user in context the requested value passes through unchanged, including
    /// null.
    /// </summary>
    private int? Unit(int? requested)
    {
        var user = http.HttpContext?.Items["User"] as UserDTO;
        if (user is null) return requested;
        if (requested is not null && requested != user.UnitId && !user.IsSuperAdmin)
            throw new UnauthorizedAccessException("Unitatea solicitată nu corespunde utilizatorului.");
        return requested ?? user.UnitId;
    }

    private async Task<List<DirectoryPerson>> GetPersonsFromViewsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryPerson> query = db.Set<DirectoryPerson>().AsNoTracking();
        // A null unit, possible only without a user and without a request, leaves the query
        // unfiltered. Otherwise the unit's rows and rows shared with no unit are both returned.
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryCompany>> GetCompaniesAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryCompany> query = db.Set<DirectoryCompany>().AsNoTracking();
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryCompanyContactPerson>> GetCompanyContactPeopleAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryCompanyContactPerson> query = db.Set<DirectoryCompanyContactPerson>().AsNoTracking().Include(x => x.Person);
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryCompanyLocation>> GetCompanyLocationsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryCompanyLocation> query = db.Set<DirectoryCompanyLocation>().AsNoTracking().Include(x => x.Address);
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    private async Task<List<DirectoryAddress>> GetAddressesFromViewsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryAddress> query = db.Set<DirectoryAddress>().AsNoTracking();
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryUnit>> GetUnitsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryUnit> query = db.Set<DirectoryUnit>().AsNoTracking().Include(x => x.Company);
        // Units are filtered by their own Id, not by a UnitId column.
        if (unit is not null) query = query.Where(x => x.Id == unit);
        var key = http.HttpContext?.Request.Query["key"].ToString();
        // With no resolved unit, an optional "key" query-string value selects units by
        // Uniqueidentifier; with neither, every unit is returned.
        if (unit is null && !string.IsNullOrWhiteSpace(key)) query = query.Where(x => x.Uniqueidentifier == key);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    private async Task<List<DirectoryUser>> GetUsersFromViewsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryUser> query = db.Set<DirectoryUser>().AsNoTracking().Include(x => x.Person);
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryUserDepartment>> GetUserDepartmentsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryUserDepartment> query = db.Set<DirectoryUserDepartment>().AsNoTracking().Include(x => x.User).ThenInclude(x => x.Person).Include(x => x.Department);
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryUserGroup>> GetUserGroupsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryUserGroup> query = db.Set<DirectoryUserGroup>().AsNoTracking().Include(x => x.User).ThenInclude(x => x.Person);
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryDepartment>> GetDepartmentsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryDepartment> query = db.Set<DirectoryDepartment>().AsNoTracking();
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryGroup>> GetGroupsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryGroup> query = db.Set<DirectoryGroup>().AsNoTracking();
        // Groups, old clients and common buildings match the exact unit only; rows with no unit
        // are not included.
        if (unit is not null) query = query.Where(x => x.UnitId == unit);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryClientsOld>> GetClientsOldsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryClientsOld> query = db.Set<DirectoryClientsOld>().AsNoTracking().Include(x => x.Company).Include(x => x.Person);
        if (unit is not null) query = query.Where(x => x.UnitId == unit);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryCommunBuilding>> GetCommunBuildingsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryCommunBuilding> query = db.Set<DirectoryCommunBuilding>().AsNoTracking();
        if (unit is not null) query = query.Where(x => x.UnitId == unit);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    public async Task<List<DirectoryNetopiaPayment>> GetNetopiaPaymentsAsync(int? unitId = null)
    {
        var unit = Unit(unitId);
        IQueryable<DirectoryNetopiaPayment> query = db.Set<DirectoryNetopiaPayment>().AsNoTracking();
        if (unit is not null) query = query.Where(x => x.UnitId == unit || x.UnitId == null);
        return await query.ToListAsync(http.HttpContext?.RequestAborted ?? default);
    }

    /// <summary>
    /// Companies carry no service-side copy, so they are saved locally only.
    /// </summary>
    public Task<int> SaveCompanyAsync(DirectoryCompany value, int? unitId = null)
    {
        return SaveAsync(value, Unit(unitId ?? value.UnitId));
    }

    public async Task<int> SaveCompanyContactPersonAsync(DirectoryCompanyContactPerson value, int? unitId = null)
    {
        var unit = Unit(unitId ?? value.UnitId);
        // Both referenced records must already belong to the same unit before the link is saved;
        // otherwise an InvalidOperationException is thrown and nothing is written.
        if (!await db.Set<DirectoryCompany>().AnyAsync(x => x.Id == value.CompanyId && x.UnitId == unit)) throw new InvalidOperationException("Compania nu aparține unității.");
        if (!await db.Set<DirectoryPerson>().AnyAsync(x => x.Id == value.PersonId && x.UnitId == unit)) throw new InvalidOperationException("Persoana nu aparține unității.");
        return await SaveAsync(value, unit);
    }

    public async Task<int> SaveCompanyLocationAsync(DirectoryCompanyLocation value, int? unitId = null)
    {
        var unit = Unit(unitId ?? value.UnitId);
        // Same ownership rule for locations: the company and the address must both belong to the
        // unit.
        if (!await db.Set<DirectoryCompany>().AnyAsync(x => x.Id == value.CompanyId && x.UnitId == unit)) throw new InvalidOperationException("Compania nu aparține unității.");
        if (!await db.Set<DirectoryAddress>().AnyAsync(x => x.Id == value.AddressId && x.UnitId == unit)) throw new InvalidOperationException("Adresa nu aparține unității.");
        return await SaveAsync(value, unit);
    }

    private async Task<int> SaveAsync<T>(T value, int? unitId)
        where T : class, IDmsAuthWritable
    {

        if (unitId is null or <= 0)
            throw new InvalidOperationException("Unitatea este obligatorie pentru salvare.");

        // An existing Id must belong to this unit; it cannot be moved in from another unit because
        // the check runs before UnitId is overwritten.
        if (value.Id > 0 && !await db.Set<T>().AsNoTracking().AnyAsync(x => x.Id == value.Id && x.UnitId == unitId))
            throw new UnauthorizedAccessException("Înregistrarea nu aparține unității.");

        value.UnitId = unitId;
        // Id 0 inserts. Any other Id marks the whole entity as modified, so every mapped column is
        // written from the incoming value.
        if (value.Id == 0) db.Set<T>().Add(value);
        else db.Entry(value).State = EntityState.Modified;

        // After SaveChanges a store-generated key has been set on the value, which is why the Id
        // is read afterwards.
        await db.SaveChangesAsync(http.HttpContext?.RequestAborted ?? default);
        // Detaches everything, so a later save in the same context can attach another instance
        // with the same key without a tracking conflict.
        db.ChangeTracker.Clear();
        return value.Id;
    }
}
