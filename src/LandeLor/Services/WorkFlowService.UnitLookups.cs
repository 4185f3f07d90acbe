/*
 * Serves unit-scoped lookups for the workflow service. Contact persons and users come from the
 * auth directory and are filtered and joined in memory, while categories, persons and groups are
 * queried from the DMS database with an optional trimmed substring search. Each lookup that takes
 * a unit id filters on it again, even for data already fetched per unit. The workflow file list is
 * loaded whole and then paged, sorted and filtered by DevExtreme under clamped options. Template
 * updates run inside an optional transaction that commits only when the core update reports
 * success.
 */
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService:IWorkFlowService
    {
        public async Task<IEnumerable<CompanyContactPersonDto>> GetAllCompanyContactPersonsAsync(int unitId)
        {
            var contactRecords = await _authDirectory.GetCompanyContactPeopleAsync(unitId);
            var allPersons = await _authDirectory.GetPersonsAsync(unitId);

            // Keeps only contact records whose person exists in the same unit, and treats a null
            // IsInactive as active.
            var query =
                from ccp in contactRecords
                join p in allPersons on ccp.PersonId equals p.Id
                where ccp.UnitId == unitId
                      && p.UnitId == unitId
                      && (ccp.IsInactive == null || ccp.IsInactive == false)
                select new CompanyContactPersonDto
                {
                    Id = p.Id,
                    CompanyId = ccp.CompanyId,
                    FullName = (p.FirstName + " " + p.LastName).Trim(),
                    Email = p.EmailAddress,
                    Phone = p.PhoneNumber,
                    PersonalIdentificationNumber = p.PersonalIdentificationNumber
                };

            return query.Distinct().OrderBy(x => x.FullName).ToList();
        }
public async Task<int?> GetInternalDocumentPetentAsync(int categoryId, int userId, int unitId)
        {
            // A category counts as internal when its document type name, trimmed and lowercased,
            // equals "intern"; " Intern " matches.
            bool isInternal = await _dmsDB.DmsCategories
                .AnyAsync(c => c.Id == categoryId
                            && c.UnitId == unitId
                            && c.DocumentTypes != null
                            && c.DocumentTypes.Name != null
                            && c.DocumentTypes.Name.Trim().ToLower() == "intern");
            if (!isInternal) return null;

            var users = await _authDirectory.GetUsersAsync(unitId);

            var personId = users
                .Where(u => u.Id == userId && u.UnitId == unitId)
                .Select(u => (int?)u.PersonId)
                .FirstOrDefault();

            if (!personId.HasValue) return null;

            // The person id is returned only if that person also exists in the unit's
            // PersonsViews; otherwise the result is null.
            return await _dmsDB.PersonsViews
                .AnyAsync(p => p.Id == personId.Value && p.UnitId == unitId) == false
                ? null
                : personId;
        }


public async Task<IEnumerable<PersonsView>> GetRealPersonsForUnit(int unitId, string search = null)
{
    IQueryable<PersonsView> query = _dmsDB.PersonsViews
        .Where(p => p.UnitId == unitId);

    if (!string.IsNullOrWhiteSpace(search))
    {
        string searchTerm = search.Trim();

        query = query.Where(p =>
            (p.FirstName != null && p.FirstName.Contains(searchTerm)) ||
            (p.LastName != null && p.LastName.Contains(searchTerm)) ||
            ((p.FirstName ?? "") + " " + (p.LastName ?? "")).Contains(searchTerm) ||
            (p.EmailAddress != null && p.EmailAddress.Contains(searchTerm)) ||
            (p.PhoneNumber != null && p.PhoneNumber.Contains(searchTerm)) ||
            (p.PersonalIdentificationNumber != null && p.PersonalIdentificationNumber.Contains(searchTerm))
        );
    }

    return await query.ToListAsync();
}


public async Task<IEnumerable<GroupsView>> GetGroupsForUnit(int unitId, string search = null)
{
    IQueryable<GroupsView> query = _dmsDB.GroupsViews
        .Where(g => g.UnitId == unitId);

    if (!string.IsNullOrWhiteSpace(search))
    {
        string searchTerm = search.Trim();

        query = query.Where(g =>
            g.Name != null && g.Name.Contains(searchTerm)
        );
    }

    return await query.ToListAsync();
}	


public async Task<DevExtreme.AspNet.Data.ResponseModel.LoadResult> GetFilesInWorkflowDxAsync(int currentUserId, string scope, DataSourceLoadOptionsBase loadOptions)
{
    // Caps a page at 200 rows and raises a negative skip to 0; StringToLower makes string
    // filtering compare lowercased values.
    if (loadOptions.Take > 200) loadOptions.Take = 200;
    if (loadOptions.Skip < 0) loadOptions.Skip = 0;
    loadOptions.StringToLower = true;

    var list = await GetFilesInWorkflowAsync(currentUserId, scope);
    // Paging, sorting and filtering run in memory over the full list fetched above.
    return DataSourceLoader.Load(list.AsQueryable(), loadOptions);
}

public async Task<bool> UpdateFlowTemplateAsync(int id, CreateFlowTemplateRequest request)
{
    // The transaction may be null, in which case the update runs without one.
    var tx = await BeginTemplateVersionTransactionAsync();

    try
    {
        var result = await UpdateFlowTemplateCoreAsync(id, request);

        // Without a commit, disposing the transaction discards the changes made through it.
        if (result && tx != null)
            await tx.CommitAsync();

        return result;
    }
    finally
    {
        if (tx != null)
            await tx.DisposeAsync();
    }
}

	}
}
