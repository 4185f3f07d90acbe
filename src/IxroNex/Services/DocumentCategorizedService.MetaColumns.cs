/*
 * Builds grid rows, folder listings, folder trees and meta column lists for a categorized document
 * store. Most public methods first turn the caller's token into a user id, an admin flag and
 * department and group id lists, then use them to filter files or folders through
 * DmsFilesPermissions rows or template ownership. GetAsync composes one filtered id query and
 * reuses it as a subquery for version counts, sums, steps, tags and extra values, then joins
 * everything into FilesDto rows for the DevExtreme loader. GetMetaTreeAsync walks folders through
 * the recursive LoadChildrenAsync, and BuildPermsMapAsync merges permission rows into per-id
 * flags.
 */
using System.Linq.Expressions;
using System.Text.Json;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using DevExtreme.AspNet.Mvc;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using SyviTecDB.Models.ContextAdmin;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Emails;
using LandeLor.Column;
using LandeLor.Interfaces;


namespace IxroNex.Services
{
    internal partial class DocumentCategorizedService : IDocumentCategorizedService
    {
        /// <summary>
        /// Returns grid rows for the "document-management-system" category, with per-file rights,
        /// tags, workflow-step flags, extra field values and column totals. All database work here
        /// runs synchronously through ToList, ToDictionary and FirstOrDefault.
        /// </summary>
        public async Task<DataSourceLoadResult> GetAsync(DataSourceLoadOptionsBase rulesDto, IEnumerable<Filters> filters, UserInfoToken userInfoToken)
        {
            
               // Passed on to DxApplyFilters below.
               int languageId = userInfoToken.LanguageId;

               // Yields 0 when no category has this system name, and every category filter below
               // then compares against 0.
               var categoryId = _context.DmsCategories
                    .Where(c => c.SystemName == "document-management-system")
                    .Select(c => c.Id)
                    .FirstOrDefault();
                        

                var userId   = userInfoToken.Id;
                var unitId   = userInfoToken.Unit;
                // Admins skip the permission lookup entirely and get a null userAccess, so their
                // rows carry no Rights object.
                var isAdmin  = AccessChecker.HasAccess(userInfoToken, Rights.AdmAdministrator);

                // The ids are cast to int? so that Contains can be compared with the nullable
                // DepartmentId on permission rows.
                var userDepartmentIds = _directoryContext.DirectoryUserDepartments
                    .Where(x => x.UserId == userId)
                    .Select(x => (int?)x.DepartmentId)
                    .ToList();

                // Group ids are cast to int? for the same reason, to match the nullable GroupId on
                // permission rows.
                var userGroupIds = _directoryContext.DirectoryUserGroups
                    .Where(x => x.UserId == userId)
                    .Select(x => (int?)x.GroupId)
                    .ToList();

                // Takes the first folder named "Registratura" in the category, or 0 when there is
                // none.
                var rootFoldersForSystem = _context.DmsFiles
                    .Where(x => x.Name == "Registratura" && x.IsFolder == true && x.CategoryId == categoryId)
                    .Select(x => x.Id)
                    .FirstOrDefault();
                // Only direct children of that folder are collected, not deeper descendants. The
                // set is used later to blank the OriginalFolder name.
                var systemIds = _context.DmsFiles
                       .Where(x => x.ParentId == rootFoldersForSystem)
                       .Select(x => x.Id)
                       .ToHashSet();


                // Each non-folder item (IsFolder false or null) is paired with a single permission
                // row: among rows granted to all users, to the user, or to one of the user's
                // departments or groups, the one ranked highest by CanDelete, then CanAddVersions,
                // CanModify and so on. Non-admins see an item only if such a row exists and the
                // item has both a last-version file name and content type. The matching row does
                // not need to grant preview.
                var queryDocs =
                    from f in _context.DmsFiles
                    where f.CategoryId == categoryId && (f.IsFolder == false || f.IsFolder == null)
                    let userAccess = isAdmin
                        ? (DmsFilesPermission?)null
                        : _context.DmsFilesPermissions
                            .Where(p =>
                                (
                                    p.AllUsersAdded == true || p.UserId == userId

                                    || (p.DepartmentId != null && userDepartmentIds.Contains(p.DepartmentId))

                                    || (p.GroupId != null && userGroupIds.Contains(p.GroupId))
                                 ) && p.FileFolderId == f.Id)
                            .OrderByDescending(p => p.CanDelete == true)
                            .ThenByDescending(p => p.CanAddVersions == true)
                            .ThenByDescending(p => p.CanModify == true)
                            .ThenByDescending(p => p.CanDownload == true)
                            .ThenByDescending(p => p.CanShareExtern  == true)
                            .ThenByDescending(p => p.CanPreview == true)
                            .ThenByDescending(p => p.CanViewVersions == true)
                            .ThenByDescending(p => p.CanOpenExternally == true)
                            .ThenByDescending(p => p.CanConnect == true)
                            .ThenByDescending(p => p.CanSendToWorkflow == true)
                            .ThenByDescending(p => p.AuthorizedToSign == true)
                        .FirstOrDefault()
                    where
                        isAdmin ||
                        (userAccess != null 
                        && f.LastVersionFileName != null 
                        && f.LastVersionContentType != null)
                    select new { f, userAccess };

                // Without any filters the query is left as built. Counting enumerates the
                // sequence, so filters should not be a single-pass enumerable.
                if (filters.Count() > 0)
                {
                    // Repeats the folder exclusion before the supplied filters are applied.
                    queryDocs = queryDocs.Where(e => e.f.IsFolder != true);
                    // Applies the grid filters in the caller's language through DxApplyFilters.
                    queryDocs = queryDocs.DxApplyFilters(filters, languageId);

                }


                // Still an unexecuted query: the version, sum, step and tag queries below embed it
                // as a subquery, so each one re-evaluates the permission filter on the server.
                // Distinct removes duplicates from the join.
                var filteredIdsQuery = queryDocs
                    .Select(x => x.f.Id)
                    .Where(id => _context.DmsFiles.Any(f => f.Id == id))
                    .Distinct();

                // Runs the id query once, to get a fixed list for the extra-values lookup.
                var materializedIds = filteredIdsQuery.ToList();

                // Counts version rows per file. Files with no versions are absent here and get 0
                // in the projection.
                var versionsById = _context.DmsFilesVersions
                    .Where(v => filteredIdsQuery.Contains(v.FileId))
                    .GroupBy(v => v.FileId)
                    .ToDictionary(g => g.Key, g => g.Count());

                // Every meta column is read, and only then are the summable numeric ones kept in
                // memory: type codes 2, 3 or 9 with SumEnabled true, the same set IsNumericType
                // tests.
                var numericColumns = _context.MetaColumns.AsNoTracking()
                    .Select(c => new MetaColumnDto
                    {
                        Id         = c.Id,
                        DataField  = c.DataField,
                        Name       = c.Name,
                        TypeCode   = c.TypeCode,
                        SumEnabled = c.SumEnabled
                    })
                    .ToList()
                    .Where(m => (m.TypeCode == 2 || m.TypeCode == 3 || m.TypeCode == 9) && m.SumEnabled == true)
                    .ToList();

                // A hash set of these column ids, sent to the database as an IN list in the sum
                // query.
                var numericColumnIds = numericColumns
                    .Select(c => c.Id)
                    .ToHashSet();

                // Totals each summable column over the filtered files. Summing nullable values
                // yields null when a group has only nulls, and that null is coalesced to 0. For
                // example, IntValue 5, null and 7 give SumInt 12.
                var sumsById = _context.MetaRecordValues
                    .Where(v => filteredIdsQuery.Contains(v.FileFolderId)
                             && v.ColumnId != null
                             && numericColumnIds.Contains(v.ColumnId.Value))
                    .GroupBy(v => v.ColumnId.Value)
                    .Select(gg => new
                    {
                        ExtraFieldId = gg.Key,
                        SumInt = gg.Sum(x => (long?)x.IntValue) ?? 0,
                        SumNumber = gg.Sum(x => (decimal?)x.NumberValue) ?? 0m
                    })
                    .ToDictionary(x => x.ExtraFieldId, x => x);

                // One total per summable column, in the order the columns were read. Type code 2
                // reports the long integer sum and the other two codes report the decimal sum.
                var sums = numericColumns
                    .Select(def =>
                    {
                        // When a column has no values in the filtered set, TryGetValue leaves sum
                        // null and the ?? fallbacks below give 0L or 0m.
                        sumsById.TryGetValue(def.Id, out var sum);
                        // The same list is attached to every row, so each row carries the totals
                        // for the whole filtered set, not for itself.
                        return new
                        {
                            def.DataField,
                            def.Name,
                            Sum = def.TypeCode == 2 ? (object)(sum?.SumInt ?? 0L) : (object)(sum?.SumNumber ?? 0m)
                        };
                    })
                    .ToList();


                // A copy of the materialized ids, used as an in-memory Contains list in the
                // extra-values query.
                var numericIds = materializedIds.ToList();
                // For each file with workflow steps: StartedAt is the earliest step EntryDate;
                // IsStarted is set if any step is "In Clarifications"; IsCanceled is set if any
                // step is "Canceled", "Cancelled" or "Anulat"; and StatusStep is set if any step
                // is "In Progress". The flags are independent, so one file can have several set.
                var stepsById = _context.DmsFilesSteps
                    .Where(s => filteredIdsQuery.Contains(s.FileFolderId))
                    .GroupBy(s => s.FileFolderId)
                    .ToDictionary(g => g.Key, g => new
                    {
                        StartedAt  = g.Min(s => s.EntryDate),
                        IsStarted  = g.Any(s => s.Status == "In Clarifications"),
                        IsCanceled = g.Any(s => s.Status == "Canceled" || s.Status == "Cancelled" || s.Status == "Anulat"),
                        StatusStep = g.Any(s => s.Status == "In Progress")
                    });


                // The inner join with MetaTags drops tag values whose tag row is missing. Grouping
                // by file happens in memory after ToList.
                var tagsRaw = _context.DmsFilesMetaTagValues
                    .Where(t => filteredIdsQuery.Contains(t.FileFolderId))
                    .Join(_context.MetaTags, x => x.MetaTagId, t => t.Id, (x, t) => new {
                        x.FileFolderId, t.Id, t.Text, t.Color
                    })
                    .ToList();

                // Keeps every joined tag row, so a tag assigned twice to a file appears twice in
                // its Tags list.
                var tagsByFileId = tagsRaw
                .GroupBy(t => t.FileFolderId)
                .ToDictionary(g => g.Key, g => g.Select(x => new { x.Id, x.Text, x.Color }).ToList());


                // Counts distinct tag ids per file without the MetaTags join. A file with tag 4
                // assigned twice therefore gets TagCount 1, while its Tags list holds two entries.
                var tagCounts = _context.DmsFilesMetaTagValues
                    .Where(t => filteredIdsQuery.Contains(t.FileFolderId))
                    .GroupBy(t => t.FileFolderId)
                    .Select(g => new { FileFolderId = g.Key, DistinctTags = g.Select(x => x.MetaTagId).Distinct().Count() })
                    .ToList();

                // Files without tags are absent here and get TagCount 0 in the projection.
                var tagCountsById = tagCounts.ToDictionary(x => x.FileFolderId, x => x.DistinctTags);

                // Loads the extra values of the visible files whose column exists and has a type
                // code other than 4. The cast widens IntValue to long? so that it boxes
                // consistently later.
                var extraValues = _context.MetaRecordValues
                .Where(v => numericIds.Contains(v.FileFolderId)
                         && v.ColumnId != null
                         && _context.MetaColumns.Any(c => c.Id == v.ColumnId && c.TypeCode != 4))
                .Select(v => new {
                        v.FileFolderId,
                        ExtraFieldId = v.ColumnId,
                        v.StringValue,
                        v.NumberValue,
                        v.DateTimeValue,
                        v.BooleanValue,
                        IntValue = (long?)v.IntValue
                        })
                .ToList();

                // Nests the values by file id and then by column id. Each cell is the first
                // non-null of StringValue, NumberValue, DateTimeValue, BooleanValue and IntValue,
                // in that order, taken from the first row when a column has several values. For
                // example, a row with a null string and NumberValue 3.5 gives a boxed 3.5.
                var extraByFileTyped = extraValues
                .GroupBy(x => x.FileFolderId)
                .ToDictionary(
                    g => g.Key,
                    g => g
                        .GroupBy(x => x.ExtraFieldId)
                        .ToDictionary(
                            gg => gg.Key,
                            gg => gg.Select(x => x.StringValue ?? (object?)x.NumberValue ?? x.DateTimeValue ?? x.BooleanValue ?? x.IntValue)
                                    .FirstOrDefault())
                );


                // Left joins supply the owner user, the version row matching LastVersion and the
                // user who added that version, and each may be null. The inner join with queryDocs
                // keeps only permitted items and brings their chosen permission row along. The
                // in-memory dictionaries built above are read inside the final projection, and
                // rows are ordered newest AddedDate first.
                var query =
                    from f in _context.DmsFiles.AsNoTracking()
                    join au in _context.DmsUsers.AsNoTracking() on f.AddedBy equals au.UserId into gau
                    from au in gau.DefaultIfEmpty()

                    join fv in _context.DmsFilesVersions.AsNoTracking() on f.LastVersion equals fv.LastVersion into gfv
                    from fv in gfv.DefaultIfEmpty()

                    join mu in _context.DmsUsers.AsNoTracking() on fv.AddedBy equals mu.UserId into gmu
                    from mu in gmu.DefaultIfEmpty()

                    where
                        f.CategoryId == categoryId &&
                        (f.IsFolder == false || f.IsFolder == null)

                    join join0 in queryDocs  on f.Id equals join0.f.Id

                    orderby f.AddedDate descending
                     select new FilesDto
                        {
                            // SourceFileId is the newest "FId" value recorded in DmsFilesExtras
                            // for this file. OriginalFolder is a single space when the parent is a
                            // direct child of the "Registratura" folder, and otherwise the
                            // parent's name.
                            Id   = f.Id,
                            RuleNumber =  f.RuleNumber,
                            RuleYear = f.RuleYear, 
                            SourceNumber = f.SourceNumber, 
                            SourceYear = f.SourceYear,
                            RuleSubnumber = f.RuleSubnumber,
                            SourceFileId  = _context.DmsFilesExtras
                                .Where(x => x.CreatedFileId == f.Id && x.FieldName == "FId")
                                .OrderByDescending(x => x.CreatedDate)
                                .Select(x => x.Value)
                                .FirstOrDefault(),
                            AttachedPages = f.AttachedPages == true,
                            SecondaryRegister = f.SecondaryRegister == true,
                            Name          = f.Name,
                            OwnerUser    = au == null ? null : new
                            {
                                userId    = au.UserId,
                                userName  = au.UserName,
                                firstName = au.FirstName,
                                lastName  = au.LastName
                            },

                            ExpirationDate = f.ExpirationDate,
                            Description    = f.Description,
                            IsFolder       = f.IsFolder == true,
                            AddedDate      = f.AddedDate,
                            AddedBy        = f.AddedBy,
                            CategoryId     = f.CategoryId,
                            VersionNumber  = fv != null ? fv.VersionNumber : (int?)null,

                            ModifiedByUser = mu == null ? null : new
                            {
                                userId    = mu.UserId,
                                userName  = mu.UserName,
                                firstName = mu.FirstName,
                                lastName  = mu.LastName
                            },

                            Rights = join0.userAccess != null ? new
                            {
                                canPreview              = join0.userAccess.CanPreview,
                                canOpenExtern   = join0.userAccess.CanOpenExternally,
                                canDownload             = join0.userAccess.CanDownload,
                                canAddVersion           = join0.userAccess.CanAddVersions,
                                canEdit                 = join0.userAccess.CanModify,
                                canDelete               = join0.userAccess.CanDelete,
                                canViewVersions         = join0.userAccess.CanViewVersions,
                                canSendWorkflow         = join0.userAccess.CanSendToWorkflow,
                                canSign                 = join0.userAccess.AuthorizedToSign,
                                canShareExtern          = join0.userAccess.CanShareExtern,
                                canConnect              = join0.userAccess.CanConnect,
                            } : null,

                            LastVersionFileName    = f.LastVersionFileName,
                            LastVersionContentType = f.LastVersionContentType,

                            OriginalFolder =
                                f.ParentId != null && systemIds.Contains(f.ParentId.Value)
                                ? " "
                                : _context.DmsFiles
                                    .Where(df => df.Id == f.ParentId)
                                    .Select(df => df.Name)
                                    .FirstOrDefault(),
                            StartedAt = stepsById.ContainsKey(f.Id) ? stepsById[f.Id].StartedAt : (DateTime?)null,
                            IsStarted = stepsById.ContainsKey(f.Id) && stepsById[f.Id].IsStarted,
                            IsCanceled = stepsById.ContainsKey(f.Id) && stepsById[f.Id].IsCanceled,
                            StatusStep = stepsById.ContainsKey(f.Id) && stepsById[f.Id].StatusStep,
                             Versions = versionsById.ContainsKey(f.Id) ? versionsById[f.Id] : 0,
                             Sums = sums,
                             Tags = tagsByFileId.ContainsKey(f.Id) ? tagsByFileId[f.Id] : new List<object>(),
                             TagCount = tagCountsById.ContainsKey(f.Id) ? tagCountsById[f.Id] : 0,
                             Extras = extraByFileTyped.ContainsKey(f.Id) ? extraByFileTyped[f.Id] : null
                        };


                // Paging, sorting, filtering and summaries requested in rulesDto are applied by
                // DevExtreme to the composed query.
                return  DataSourceLoader.Load(query, rulesDto);
        }

        /// <summary>
        /// Lists the folders of a category the caller may display, each with its rights, extern
        /// e-mails and register links. The result wraps an unexecuted query that runs only when the
        /// response is serialized.
        /// </summary>
        public async Task<IActionResult> GetContentsByCategoryAsync(string categoryName, UserInfoToken userInfoToken)
        {

            int languageId = userInfoToken.LanguageId;
                    
            // FirstOrDefaultAsync yields 0 for an unknown system name, which the next check turns
            // into a bad request.
            var categoryId = await _context.DmsCategories
                .Where(c => c.SystemName == categoryName)
                .Select(c => c.Id)
                .FirstOrDefaultAsync();

            if (categoryId == 0)
                return new BadRequestObjectResult($"Invalid module: {categoryName}");


            var userId   = userInfoToken.Id;
            var unitId   = userInfoToken.Unit;
            // Admins bypass the permission lookup and see every folder in the category.
            var isAdmin  = AccessChecker.HasAccess(userInfoToken, Rights.AdmAdministrator);

            // Cast to int? so that Contains matches the nullable DepartmentId on permission rows.
            var userDepartmentIds = _directoryContext.DirectoryUserDepartments
                .Where(x => x.UserId == userId)
                .Select(x => (int?)x.DepartmentId)
                .ToList();

            var userGroupIds = _directoryContext.DirectoryUserGroups
                .Where(x => x.UserId == userId)
                .Select(x => (int?)x.GroupId)
                .ToList();


            // As in GetAsync, each folder is paired with one top-ranked permission row, but the
            // ranking starts with CanOpenExternally. A non-admin sees a folder only when that
            // single chosen row has CanDisplayContents true; a lower-ranked row that grants
            // display is not considered. Results are sorted by folder name.
            var queryFolders =
                from f in _context.DmsFiles
                where f.CategoryId == categoryId && f.IsFolder == true

                let userAccess = isAdmin
                    ? (DmsFilesPermission?)null
                    : _context.DmsFilesPermissions
                        .Where(p =>
                            (p.AllUsersAdded == true || p.UserId == userId ||
                            (p.DepartmentId != null && userDepartmentIds.Contains(p.DepartmentId)) ||
                            (p.GroupId != null && userGroupIds.Contains(p.GroupId)))
                            && p.FileFolderId == f.Id
                        )
                        .OrderByDescending(p => p.CanOpenExternally == true)
                        .ThenByDescending(p => p.CanDelete == true)
                        .ThenByDescending(p => p.CanModify == true)
                        .ThenByDescending(p => p.CanAddVersions == true)
                        .ThenByDescending(p => p.CanDownload == true)
                        
                        .ThenByDescending(p => p.CanShareExtern == true)
                        .ThenByDescending(p => p.CanPreview == true)
                        .ThenByDescending(p => p.CanViewVersions  == true)
                        .ThenByDescending(p => p.CanSendToWorkflow == true)
                        .ThenByDescending(p => p.CanConnect == true)
                        .ThenByDescending(p => p.AuthorizedToSign == true)
                        .FirstOrDefault()
                where isAdmin || userAccess != null && userAccess.CanDisplayContents == true
                orderby f.Name
                select new { f, userAccess };

            // A non-admin with no visible folder gets a 200 response carrying a message instead of
            // an empty list.
            if (!isAdmin && !await queryFolders.AnyAsync())
                return new OkObjectResult(new { message = $"User {userId} does not have access to any file in module '{categoryName}'." });

            // Resolves the "Registratura" folder of the category that is not in the trash, or 0
            // when there is none.
            var registraturaId = await _context.DmsFiles
                    .Where(x => x.CategoryId == categoryId 
                            && x.IsFolder == true 
                            && x.Name == "Registratura"
                            && (x.FileIsInTrash == false || x.FileIsInTrash == null))
                    .Select(x => x.Id)
                    .FirstOrDefaultAsync();
            

            // All attached-page ids are loaded into memory and matched with Contains in the
            // projection below.
            var pageIds = _context.DmsFilesAttachedPages
                            .Select(x => x.FileFolderId)        
                            .ToList();

            // Likewise, all secondary-register ids are loaded into memory for a Contains check.
            var secondaryRegisterIds = _context.DmsFilesSecondaryRegisters
                            .Select(x => x.FileFolderId)        
                            .ToList();

            // ExternEmails gathers addresses whose FileId or FolderId equals the folder.
            // SourcefileName is the name of the item pointed to by RuleRegisterId, but only when
            // FileIsInTrash is exactly false, so a null flag yields no name. VersionNumber comes
            // from the version row sharing the folder's LastVersion value, and is null when
            // LastVersion is null.
            var query = 
                queryFolders.Select(item => new FilesDto
                {
                    Id                  = item.f.Id,
                    RuleNumber          = item.f.RuleNumber,
                    RuleYear            = item.f.RuleYear,
                    SourceNumber        = item.f.SourceNumber,
                    SourceYear          = item.f.SourceYear,
                    ExternEmails        = _context.DmsExternsEmails
                                            .Where(e => (e.FileId == item.f.Id || e.FolderId == item.f.Id))
                                            .Select(e => e.ExternEmail)
                                            .ToList(),
                    SourceFileId        = _context.DmsFilesExtras
                                .Where(x => x.CreatedFileId == item.f.Id && x.FieldName == "FId")
                                .OrderByDescending(x => x.CreatedDate)
                                .Select(x => x.Value)
                                .FirstOrDefault(),
                    SourcefileName        = _context.DmsFiles
                                .Where(x => x.Id == item.f.RuleRegisterId && x.FileIsInTrash == false)
                                .Select(x => x.Name)
                                .FirstOrDefault(),
                    AttachedPages       = pageIds.Contains(item.f.Id),
                    SecondaryRegister   = secondaryRegisterIds.Contains(item.f.Id),
                    Name                = item.f.Name,
                    Description         = item.f.Description,
                    IsFolder            = item.f.IsFolder == true,
                    AddedDate           = item.f.AddedDate,
                    AddedBy             = item.f.AddedBy,
                    CategoryId          = item.f.CategoryId,
                    VersionNumber       = item.f.LastVersion != null
                                            ? _context.DmsFilesVersions
                                                .Where(fv => fv.LastVersion == item.f.LastVersion)
                                                .Select(fv => (int?) fv.VersionNumber)
                                                .FirstOrDefault()
                                            : null,

                        Rights = item.userAccess != null ? new
                        {
                            canPreview = item.userAccess!.CanPreview,
                            canOpenExtern = item.userAccess!.CanOpenExternally,
                            canDownload = item.userAccess!.CanDownload,
                            canAddVersion = item.userAccess!.CanAddVersions,
                            canEdit = item.userAccess!.CanModify,
                            canDelete = item.userAccess!.CanDelete,
                            canViewVersions = item.userAccess!.CanViewVersions,
                            canSendWorkflow = item.userAccess!.CanSendToWorkflow,
                            canSign = item.userAccess!.AuthorizedToSign,
                            canShareExtern = item.userAccess!.CanShareExtern,
                            canConnect = item.userAccess!.CanConnect
                        } : null,
                            LastVersionFileName      = item.f.LastVersionFileName,
                            LastVersionContentType   = item.f.LastVersionContentType
                });


            // The query is not executed here; it runs when the response is written.
            return new OkObjectResult(query);
        }
     

        /// <summary>
        /// Returns a category's folder tree as nested FilesDto nodes, with text set to each node's
        /// name. FirstAsync throws InvalidOperationException when no category has the name or when
        /// the category has no folders.
        /// </summary>
        public async Task<IActionResult> GetMetaTreeAsync(string categoryName, UserInfoToken userInfoToken)
        {
            var categoryId = await _context.DmsCategories
                .Where(c => c.SystemName == categoryName)
                .Select(c => c.Id)
                .FirstAsync();


            // The root is the first folder after ordering by ParentId, so on SQL Server a folder
            // with a null ParentId sorts ahead of any child. The user join serves only as a
            // tie-breaking sort key.
            var rootNode = await
                (from f in _context.DmsFiles.AsNoTracking()
                where f.CategoryId == categoryId && f.IsFolder == true
                    join p in _context.DmsUsers.AsNoTracking() on f.AddedBy equals p.UserId into gp
                    from p in gp.DefaultIfEmpty()
                orderby f.ParentId, p.Id, f.AddedDate descending
                select new FilesDto
                {
                   Id            = f.Id,
                    Name          = f.Name,
                    Description   = f.Description,
                    IsFolder      = f.IsFolder == true,
                    AddedDate     = f.AddedDate,
                    AddedBy       = f.AddedBy,
                    CategoryId    = f.CategoryId
                }).FirstAsync();

            // Starts empty and is passed down unchanged through the recursion.
            var folderIdToUserName = new Dictionary<int, string>();

            // The text property is filled with the name, both here and for each child, to label
            // tree nodes.
            rootNode.text = rootNode.Name;
            // Fills the tree depth-first, starting from the root.
            await LoadChildrenAsync(rootNode, _context, folderIdToUserName);

            return new OkObjectResult(rootNode);
        }

        /// <summary>
        /// Loads the direct children of a folder, both files and folders, appends them to items and
        /// recurses into each one. It issues one synchronous query per node, so a tree of n items
        /// costs n queries. Children are not filtered by category, trash state or permission.
        /// </summary>
        private async Task LoadChildrenAsync(FilesDto folder, MyDocuments2Context context, Dictionary<int, string> folderIdToUserName)
        {
            // Keeps existing items and only creates the list when it is missing, so calling this
            // twice on one node appends the children again.
            if (folder.items == null)
            {
                folder.items = new List<FilesDto>();
            }

            // Children are ordered by ParentId, then by the adding user's Id, then newest
            // AddedDate first.
            var children =
                (from f in context.DmsFiles
                where f.ParentId == folder.Id
                    join p in context.DmsUsers on f.AddedBy equals p.UserId into gp
                    from p in gp.DefaultIfEmpty()
                orderby f.ParentId, p.Id, f.AddedDate descending
                select new FilesDto
                {

                    // VersionNumber is looked up through the version row sharing LastVersion, and
                    // is null when LastVersion is null.
                    Id            = f.Id,
                    RuleNumber    = f.RuleNumber,
                    Name          = f.Name,
                    Description   = f.Description,
                    IsFolder      = f.IsFolder == true,
                    AddedDate     = f.AddedDate,
                    AddedBy       = f.AddedBy,
                    CategoryId    = f.CategoryId,
                    VersionNumber = f.LastVersion != null 
                        ? context.DmsFilesVersions
                            .Where(fv => fv.LastVersion == f.LastVersion)
                            .Select(fv => (int?)fv.VersionNumber)
                            .FirstOrDefault()
                        : null,
                    LastVersionFileName    = f.LastVersionFileName,
                    LastVersionContentType = f.LastVersionContentType
                    
                })
                .ToList();

            foreach (var child in children)
            {
                child.text = child.Name;
                folder.items.Add(child);
                // Files recurse as well; their query simply returns no children.
                await LoadChildrenAsync(child, context, folderIdToUserName); 

            }
        }
 
        /// <summary>
        /// Returns the meta columns of templates the caller may use, with names in the caller's
        /// language. Admins get every column linked to any template.
        /// </summary>
        public async Task<IActionResult> GetMetaColumnsAsync(UserInfoToken userInfoToken)
        {
            int languageId = userInfoToken.LanguageId;

            // Hard-wired to the "document-management-system" category, and 0 when it is missing.
            var categoryId = _context.DmsCategories
                .Where(c => c.SystemName == "document-management-system")
                .Select(c => c.Id)
                .FirstOrDefault();
                    

            var userId   = userInfoToken.Id;
            var unitId   = userInfoToken.Unit;
            var isAdmin  = AccessChecker.HasAccess(userInfoToken, Rights.AdmAdministrator);

            var userDepartmentIds = _directoryContext.DirectoryUserDepartments
                .Where(x => x.UserId == userId)
                .Select(x => (int?)x.DepartmentId)
                .ToList();

            var userGroupIds = _directoryContext.DirectoryUserGroups
                .Where(x => x.UserId == userId)
                .Select(x => (int?)x.GroupId)
                .ToList();

            // Loads id, parent, name and folder flag for every item in the category in a single
            // query.
            var folders = _context.DmsFiles
                .Where(d => d.CategoryId == categoryId)
                .Select(d => new { d.Id, d.ParentId, d.Name, d.IsFolder })
                .ToList();

            // The system root is the first folder without a parent; without one, an empty list is
            // returned.
            var systemRoot = folders
                .FirstOrDefault(d => d.IsFolder == true && d.ParentId == null);

            if (systemRoot == null)
                return new OkObjectResult(new List<MetaColumnDto>());

            // A "Registratura" folder that sits directly under the system root, or null when there
            // is none.
            var registraturaRootId = folders
                .Where(x => x.IsFolder == true
                         && x.Name == "Registratura"
                         && x.ParentId == systemRoot.Id)
                .Select(x => (int?)x.Id)
                .FirstOrDefault();

            // Empty when no such folder exists. Otherwise every folder of the category is loaded
            // from FilesAdmin and kept when IsInSubtree, evaluated per folder in memory, reports
            // it under systemRoot.Id.
            var registraturaTreeIds = registraturaRootId == null
                ? new HashSet<int>()
                : _context.FilesAdmin
                    .Where(f => f.IsFolder == true && f.CategoryId == categoryId)
                    .ToList()
                    .Where(f => _context.IsInSubtree(f.Id, systemRoot.Id, categoryId))
                    .Select(f => f.Id)
                    .ToHashSet();

            // Composes, without running, the ids of category items whose top-ranked permission row
            // for the caller has CanDisplayContents true. Admins match every item.
            var parentFolderIdsQuery =
                from f in _context.DmsFiles.AsNoTracking()
                where f.CategoryId == categoryId
                let userAccess = isAdmin
                    ? (DmsFilesPermission?)null
                    : _context.DmsFilesPermissions
                        .Where(p =>
                            (p.AllUsersAdded == true || p.UserId == userId ||
                            (p.DepartmentId != null && userDepartmentIds.Contains(p.DepartmentId)) ||
                            (p.GroupId != null && userGroupIds.Contains(p.GroupId)))
                            && p.FileFolderId == f.Id
                        )
                        .OrderByDescending(p => p.CanDelete == true)
                        .ThenByDescending(p => p.CanAddVersions == true)
                        .ThenByDescending(p => p.CanModify == true)
                        .ThenByDescending(p => p.CanDownload == true)
                        .ThenByDescending(p => p.CanOpenExternally == true)
                        .ThenByDescending(p => p.CanShareExtern == true)
                        .ThenByDescending(p => p.CanPreview == true)
                        .ThenByDescending(p => p.CanViewVersions == true)
                        .ThenByDescending(p => p.CanSendToWorkflow == true)
                        .ThenByDescending(p => p.CanConnect == true)
                        .ThenByDescending(p => p.AuthorizedToSign == true)
                        .FirstOrDefault()
                where
                    isAdmin ||
                    (userAccess != null && (userAccess.CanDisplayContents == true))
                select f.Id;

              // All attached-page ids are loaded into memory.
              var pageIds =  _context.DmsFilesAttachedPages
                .Select(x => x.FileFolderId)
                .ToList();
                        
              // All secondary-register ids are loaded into memory.
              var secondaryRegisterIds =  _context.DmsFilesSecondaryRegisters
                .Select(x => x.FileFolderId)
                .ToList();


            // A column qualifies only if some template links to it. For non-admins, the first
            // template linked to the column must have an id above 12, have no owner at all, or be
            // owned by one of the user's departments or groups or by the user. Results are sorted
            // by descending column id and made distinct.
            var metaColumns = await
                (from c in _context.MetaColumns.AsNoTracking()
                where 
                    _context.MetaTemplateColumns.Any(tc => tc.ColumnId == c.Id) &&
                    (
                        isAdmin ||
                        _context.MetaTemplates.Any(t =>
                            t.Id == _context.MetaTemplateColumns
                                            .Where(tc => tc.ColumnId == c.Id)
                                            .Select(tc => tc.TemplateId)
                                            .FirstOrDefault() &&
                            (
                                t.Id > 12 ||          
                                (t.OwnerDepartmentId == null && t.OwnerGroupId == null && t.OwnerUserId == null) ||
                                (t.OwnerDepartmentId != null && userDepartmentIds.Contains(t.OwnerDepartmentId)) ||
                                (t.OwnerGroupId != null && userGroupIds.Contains(t.OwnerGroupId)) ||
                                t.OwnerUserId == userId
                            )
                        )
                    )
                orderby c.Id descending
                select new MetaColumnDto
                {
                    // Language 2 reads Name2 and language 3 reads Name3; any other language reads
                    // Name, and a null name becomes an empty string.
                    Id            = c.Id,
                    ColumnCaption = c.ColumnCaption,
                    DataField     = c.DataField,
                    EditorType    = c.EditorType,
                    TypeCode      = c.TypeCode,
                    ServilverColumn = c.ServilverColumn,
                    Name = languageId == 2 ? c.Name2 ?? ""
                         : languageId == 3 ? c.Name3 ?? ""
                         : c.Name ?? "",
                    SumEnabled    = c.SumEnabled,
                    LanguageId    = c.LogLanguageId,
                    SearchCode = c.SearchCode
                })
                .Distinct()
                .ToListAsync();

            return new OkObjectResult(metaColumns);
        }
        
        /// <summary>
        /// Returns the meta columns that have values on one folder, chosen by how the folder's
        /// template relates to the "attachment", "atasamente" and "Meta Tags" templates of its
        /// category.
        /// </summary>
        public async Task<IActionResult> GetMetaColumnsByFolderIdAsync(int folderId, UserInfoToken userInfoToken)
        {
            var languageId = userInfoToken.LanguageId;
            // Yields 0 when the id is missing or is not a folder, and the next check then returns
            // an empty list.
            var categoryId = await _context.DmsFiles
                .Where(f => f.Id == folderId && f.IsFolder == true)
                .Select(f => f.CategoryId)
                .FirstOrDefaultAsync();


            if (categoryId == 0)
                return new OkObjectResult(new List<MetaColumnDto>());

            // Each of the three named templates is looked up within the folder's category and is
            // null when absent.
            var memTid = _context.MetaTemplates
                .Where(t => t.Name == "Meta Tags" && t.CategoryId == categoryId)
                .Select(t => (int?)t.Id)
                .FirstOrDefault();


            var mtid = _context.MetaTemplates
                .Where(t => t.Name == "attachment" && t.CategoryId == categoryId)
                .Select(t => (int?)t.Id)
                .FirstOrDefault();


            var odjid = _context.MetaTemplates
                .Where(t => t.Name == "atasamente" && t.CategoryId == categoryId)
                .Select(t => (int?)t.Id)
                .FirstOrDefault();


            // Besides the template id, it records whether the folder uses the "attachment"
            // template.
            var folderDetailsBase =
                (from f in _context.DmsFiles.AsNoTracking()
                where f.Id == folderId && f.CategoryId == categoryId && f.IsFolder == true
                select new
                {
                    f.Id,
                    f.MetaTemplateId,
                    isAttachment = mtid != null &&  f.MetaTemplateId == mtid
                }).FirstOrDefault();

            if (folderDetailsBase == null)
                return new OkObjectResult(new List<MetaColumnDto>());


            // When the folder has a template and the "atasamente" template exists, links between
            // the two are collected in both directions and merged without duplicates.
            List<int> linkOdjTemplateIds = new();
            if (folderDetailsBase.MetaTemplateId.HasValue && odjid.HasValue)
            {
                var currentTemplateId = folderDetailsBase.MetaTemplateId.Value;

                // Finds links from the current template to "atasamente", keeping the "atasamente"
                // id.
                var targetIds = await _context.MetaTemplateLinks.AsNoTracking()
                    .Where(tl => tl.TemplateId1 == currentTemplateId && tl.TemplateId2 == odjid.Value)
                    .Select(tl => tl.TemplateId2)
                    .ToListAsync();

                // Finds links from "atasamente" to the current template, keeping the "atasamente"
                // id again.
                var sourceIds = await _context.MetaTemplateLinks.AsNoTracking()
                    .Where(tl => tl.TemplateId2 == currentTemplateId && tl.TemplateId1 == odjid.Value)
                    .Select(tl => tl.TemplateId1)
                    .ToListAsync();

                linkOdjTemplateIds = targetIds.Concat(sourceIds).Distinct().ToList();
            }
            // Joins the folder's values to their columns and skips columns with ServilverColumn
            // set. Every column passes when the folder uses "attachment". Otherwise a column must
            // be split from a column of a related template: for a "Meta Tags" folder, from
            // "attachment", "atasamente" or the folder's own template; for an "atasamente" folder,
            // from "attachment" when the folder is an attachment, or from its own template; and in
            // general from the folder's own template. There is one row per matching value, so a
            // column with several values appears several times.
            var rawRows = await (
                from f in _context.DmsFiles.AsNoTracking()
                join mtv in _context.MetaRecordValues.AsNoTracking()
                    on f.Id equals mtv.FileFolderId
                join c in _context.MetaColumns.AsNoTracking()
                    on mtv.ColumnId equals (int?)c.Id
                where f.Id == folderId
                    && f.CategoryId == categoryId
                    && f.IsFolder == true
                    && c.ServilverColumn != true
                    && (
                        (f.MetaTemplateId == mtid) ||

                        (
                            (f.MetaTemplateId == memTid
                            && _context.MetaColumns.Any(mc => mc.Id == c.SplitFromColumnId
                                    && ((mtid.HasValue && mc.TemplateId == mtid.Value)
                                            || (odjid.HasValue && mc.TemplateId == odjid.Value)
                                            || mc.TemplateId == folderDetailsBase!.MetaTemplateId)))
                            ||

                            (
                                f.MetaTemplateId == folderDetailsBase.MetaTemplateId
                                && _context.MetaColumns.Any(mc => mc.Id == c.SplitFromColumnId && mc.TemplateId == folderDetailsBase!.MetaTemplateId))
                        ) 

                        ||

                        (
                            odjid.HasValue
                            && f.MetaTemplateId == odjid.Value
                            && (
                                    (folderDetailsBase.isAttachment
                                    && _context.MetaColumns.Any(mc => mc.Id == c.SplitFromColumnId  && mc.TemplateId == mtid))
                                    || 
                                    (_context.MetaColumns.Any(mc => mc.Id == c.SplitFromColumnId && mc.TemplateId == folderDetailsBase.MetaTemplateId))
                                )
                        )
                        
                        ||

                        (
                            memTid.HasValue 
                            && f.MetaTemplateId == memTid.Value
                            && (
                                (mtid.HasValue && _context.MetaColumns.Any(mc => mc.Id == c.SplitFromColumnId && mc.TemplateId == mtid))
                                ||
                                (odjid.HasValue && _context.MetaColumns.Any(mc => mc.Id == c.SplitFromColumnId && mc.TemplateId == odjid))
                            )
                        )


                    )

                select new MetaColumnDto
                {
                    // The null-forgiving operators only silence warnings; a null localized name
                    // stays null.
                    Id              = c.Id,
                    LanguageId      = c.LogLanguageId,
                    ColumnCaption   = c.ColumnCaption,
                    Name            = languageId == 2 ? c.Name2! : languageId == 3 ? c.Name3! : c.Name!,
                    ColumnName      = c.ColumnName,
                    DataField       = c.DataField,
                    EditorType      = c.EditorType,
                    TypeCode        = c.TypeCode,
                    LookupKind      = c.LookupKind,
                    QueryName       = c.QueryName,
                    ValueExpr       = c.ValueExpr,
                    DisplayExpr     = c.DisplayExpr,
                    SqlValue        = c.SqlValue,
                    SumEnabled      = c.SumEnabled
                }
            )
            .ToListAsync();


            // Copies the rows into fresh DTOs without LanguageId. The Select is lazy and runs when
            // the result is serialized.
            var raw  = rawRows.Select(c => new MetaColumnDto
            {
                Id              = c.Id,
                ColumnCaption   = c.ColumnCaption,
                Name            = c.Name,
                ColumnName      = c.ColumnName,
                DataField       = c.DataField,
                EditorType      = c.EditorType,
                TypeCode        = c.TypeCode,
                LookupKind      = c.LookupKind,
                QueryName       = c.QueryName,
                ValueExpr       = c.ValueExpr,
                DisplayExpr     = c.DisplayExpr,
                SqlValue        = c.SqlValue,
                SumEnabled      = c.SumEnabled
            }
           );


            return new OkObjectResult(raw);
        }

        /// <summary>
        /// Returns the columns of a category in the caller's language, each with a Column summary
        /// and, for lookup columns, an Options list. The category id is compared as a string, and
        /// fileId narrows aggregator options.
        /// </summary>
        public async Task<IActionResult> GetMetaColumnsByCategoryIdAsync(string categoryId, UserInfoToken userIfoToken, int fileId = 0)
        {

            int languageId = userIfoToken.LanguageId;

            // Columns are loaded first; all lookup work below then runs per column in memory, with
            // its own database queries.
            var data = (from m in _context.MetaColumns.AsNoTracking()
                        where m.CategoryId == categoryId && m.LogLanguageId == (byte)languageId
                        select new MetaColumnDto
                        {
                            Id = m.Id,
                            ColumnName = m.ColumnName,
                            Caption = m.ColumnCaption,
                            Name = m.Name ?? "No Name",
                            DataType = m.TypeCode.ToString(),
                            EditorType = m.EditorType,
                            Lookup = m.QueryName,
                            ValueExpr = m.ValueExpr,
                            DisplayExpr = m.DisplayExpr
                        })
              .ToList()
              .Select(m =>
              {
                  // A failure anywhere in one column's processing is caught below, so the other
                  // columns are still returned.
                  try
                  {
                      int valueType = 1;
                      // Any exception while reading the type from sys.columns leaves valueType at
                      // 1.
                      try
                      {
                          valueType = _meta.Database.SqlQuery<int>($"select isnull(TYPE_ID,1) as Value from sys.columns where object_id = object_id({m.Lookup}) and column_id =1").FirstOrDefault();
                      }
                      catch
                      {
                          valueType = 1;
                      }

                      // ColumnExists is true only when the validation result is valid and its
                      // value is true.
                      var columnExists = DynamicQueryValidator.RunValidation(m.Lookup);

                      m.Column = new MetaColumnDto
                      {
                          Id = m.Id,
                          Name = m.Name,
                          DataType = m.DataType,
                          EditorType = m.EditorType,
                          Lookup = m.Lookup,
                          ValueExpr = m.ValueExpr,
                          DisplayExpr = m.DisplayExpr,
                          ValueType = valueType,
                          ColumnExists = columnExists.IsValid && columnExists.Value
                      };

                      // Four lookup names have dedicated option sources; any other lookup is
                      // treated as SQL text or a table name.
                      if (m.Lookup == "DmsAggregators")
                      {
                          if (userIfoToken != null)
                          {
                              // Aggregators with a zero or null FileFolderId are never offered.
                              var query = _meta.DmsAggregators.AsNoTracking()
                                  .Where(a => a.FileFolderId != 0 && a.FileFolderId != null);

                              // A fileId of 0 leaves the options unrestricted by file.
                              if (fileId != 0)
                              {
                                  query = query.Where(a => a.FileFolderId == fileId);
                              }

                              
                              var file = _meta.DmsFiles.AsNoTracking().FirstOrDefault(f => f.Id == fileId);

                              // Link-based exclusions apply only when fileId names a folder.
                              if (file != null && file.IsFolder == true)
                              {
                                  // Collects the distinct column data fields that have values on
                                  // the folder's descendants, as returned by DmsFilesGetKids.
                                  var sqlMRV = $"select distinct c.[DATA_FIELD] as value from dbo.MetaRecordValues v inner join dbo.MetaColumns c on c.Id = v.ColumnId where v.FileFolderId in (SELECT Id FROM dbo.DmsFilesGetKids({fileId}, NULL, NULL, NULL))";
                                  var columnsFromMrv = _meta.Database.SqlQueryRaw<string>(sqlMRV).ToList();

                                  // Any of the three named fields selects the "agg" links. The
                                  // "att" links are used only when none of them is present and
                                  // "TIP_ATASAMENT" is.
                                  var hasLegacyColumn = columnsFromMrv.Any(c =>
                                      c.Equals("NR_INREGISTRARE", StringComparison.OrdinalIgnoreCase) ||
                                      c.Equals("NR_INTRARE", StringComparison.OrdinalIgnoreCase) ||
                                      c.Equals("NR_ORDINE", StringComparison.OrdinalIgnoreCase)
                                  );
                                  var hasAttachmentColumn = columnsFromMrv.Any(c => c.Equals("TIP_ATASAMENT", StringComparison.OrdinalIgnoreCase));

                                  
                                  if (hasLegacyColumn)
                                  {
                                      // Record links from this folder of type "agg" mark
                                      // aggregator rows to exclude.
                                      var deleted = _meta.RecordLinks
                                          .Where(rl => rl.SourceFileFolderId == fileId && rl.LinkTypeId == "agg")
                                          .ToList();

                                      if (deleted.Any())
                                      {
                                          // Each link adds its own Where, and the foreach variable
                                          // is fresh on each pass, so every filter keeps its own
                                          // link.
                                          foreach (var rl in deleted)
                                          {
                                              // A row is kept if it points at another folder, or
                                              // if its IdRand is set and differs. For example,
                                              // with a link to folder 40 and IdRand "x", row
                                              // 40/"x" is removed, row 40/"y" is kept, and row 40
                                              // with a null IdRand is removed.
                                              query = query.Where(a =>
                                                  a.FileFolderId != rl.TargetFileFolderId ||
                                                  (a.IdRand != null && a.IdRand != rl.TargetIdRand)
                                              );
                                          }
                                      }
                                  }
                                  else if (hasAttachmentColumn)
                                  {
                                      // The same exclusion is built from links of type "att".
                                      var deleted = _meta.RecordLinks
                                          .Where(rl => rl.SourceFileFolderId == fileId && rl.LinkTypeId == "att")
                                          .ToList();

                                      if (deleted.Any())
                                      {
                                          foreach (var rl in deleted)
                                          {
                                              // The same keep rule as for "agg" links, with a null
                                              // IdRand on the target folder removing the row.
                                              query = query.Where(a =>
                                                  a.FileFolderId != rl.TargetFileFolderId ||
                                                  (a.IdRand != null && a.IdRand != rl.TargetIdRand)
                                              );
                                          }
                                      }
                                  }
                              }

                              // The cast to int throws if FileFolderId is null, but rows with a
                              // null FileFolderId were already filtered out above.
                              m.Options = query.Select(a => new MetaColumnValueDto
                              {
                                  Value = (int)a.FileFolderId,
                                  Text = a.AggregatorName,
                                  IdRand = a.IdRand
                              }).ToList();
                          }
                      }
                    else if (m.Lookup == "SysUsers")
                    {
                        if (userIfoToken != null)
                        {

                            // Every user is offered, with the id as Value and the name as Text.
                            m.Options = _meta.SysUsers.AsNoTracking()
                                .Select(a => new MetaColumnValueDto
                                {
                                    Value = (int)a.Id,
                                    Text = a.Name
                                })
                                .ToList();
                        }
                    }
                    else if (m.Lookup == "DmsDepartments")
                    {
                        if (userIfoToken != null)
                        {


                            // Every department is offered, with the id as Value and the name as
                            // Text.
                            var query = _meta.DmsDepartments.AsNoTracking()
                                .Select(a => new MetaColumnValueDto
                                {
                                    Value = (int)a.DepartmentId,
                                    Text = a.DepartmentName
                                });


                            m.Options = query.ToList();
                        }

                    }
                    else if (m.Lookup == "DmsOrgs")
                    {
                        if (userIfoToken != null)
                        {


                            // Every organisation is offered, with IdOrg as Value and Org as Text.
                            var query = _meta.DmsOrgs.AsNoTracking()
                                .Select(a => new MetaColumnValueDto
                                {
                                    Value = (int)a.IdOrg,
                                    Text = a.Org
                                });


                            m.Options = query.ToList();
                        }

                    }

                    else
                    {
                            string itemsQuery;
                            // A lookup starting with SELECT, in any case, is treated as a query; a
                            // null lookup throws here and is handled by the catch.
                            if (m.Lookup.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                            {
                                // Trailing semicolons are trimmed so the query can be wrapped as
                                // the derived table t.
                                itemsQuery = $"SELECT * FROM ({m.Lookup.Trim().TrimEnd(';')}) t";
                            }
                            else
                            {
                                // Anything else is treated as a table name in brackets, with each
                                // closing bracket doubled.
                                itemsQuery = $"Select * from [{m.Lookup.Replace("]", "]]")}]";
                            }
                                // Value is the ValueExpr column unboxed to int, so a non-int value
                                // throws and lands in the catch. Text is read from the DisplayExpr
                                // column.
                                var items = _meta.Database.SqlQueryRaw(itemsQuery)
                              .Select(r => new MetaColumnValueDto
                              {
                                  Value = (int)r.Get<object>(m.ValueExpr),
                                  Text = r.Get<string>(m.DisplayExpr)
                              })
                              .ToList();

                          m.Options = items;
                    }
                  }
                  catch (Exception ex)
                  {
                      Console.WriteLine($"Adding  {m.Lookup} failed: {ex.Message}");
                      // The rebuilt summary lacks ValueType and ColumnExists, and Options keeps
                      // whatever it had before the failure.
                      m.Column = new MetaColumnDto
                      {
                          Id = m.Id,
                          Name = m.Name,
                          DataType = m.DataType,
                          EditorType = m.EditorType,
                          Lookup = m.Lookup
                      };
                  }
                  return m;
              })
              .ToList();


            // The list is fully built before it is returned.
            return new OkObjectResult(data);
        }


        /// <summary>
        /// Lists a category's columns, except those with the "UWorkflow" editor, in SortOrder
        /// order. The integer category id is compared as a string.
        /// </summary>
        public async Task<IActionResult> GetMetaColumnsForWorkflowList(int categoryId, UserInfoToken userInfoToken)
        {
            int languageId = userInfoToken.LanguageId;
            var columns = await (
                from c in _context.MetaColumns.AsNoTracking()
                where 
                   c.EditorType != "UWorkflow" &&
                    
                        c.CategoryId == categoryId.ToString()
                orderby c.SortOrder
                select new MetaColumnDto
                {
                    // ColumnName carries the unlocalized Name, while Name follows the caller's
                    // language with an empty-string fallback.
                    Id            = c.Id,
                    ColumnCaption = c.ColumnCaption,
                    DataField     = c.DataField,
                    EditorType    = c.EditorType,
                    TypeCode      = c.TypeCode,
                    SumEnabled    = c.SumEnabled,
                    ColumnName    = c.Name ?? "",
                    Name = languageId == 2 ? c.Name2 ?? ""
                         : languageId == 3 ? c.Name3 ?? ""
                         : c.Name  ?? ""
                })
                .Distinct()
                .ToListAsync();


            return new OkObjectResult(columns);
        }

        /// <summary>
        /// True for type codes 2, 3 and 9, the numeric codes that the sum logic in this class
        /// totals.
        /// </summary>
        private static bool IsNumericType(int? tc)
        => tc == 2 || tc == 3 || tc == 9;

        /// <summary>
        /// Builds a permission map for the given ids by ORing every matching permission row per id.
        /// This differs from the single top-ranked row used by the queries above. Department and
        /// group ids are matched as strings.
        /// </summary>
        private async Task<Dictionary<int, DocumentCategorizedService.MyPermsDto>> BuildPermsMapAsync(List<int> ids, int userId, string? userDept, List<string>? userGroups)
        {
            // Rows match when granted to all users, to userId, to the department whose id text
            // equals userDept, or to a group whose id text is in userGroups. A null userDept or a
            // null userGroups list disables that branch.
            var queryPerms =
                from p in _context.DmsFilesPermissions.AsNoTracking()
                where ids.Contains(p.FileFolderId)
                where
                    p.AllUsersAdded == true ||
                    p.UserId == userId ||
                    (userDept != null && p.DepartmentId.ToString() == userDept) ||
                    (userGroups != null && userGroups.Contains(p.GroupId.ToString()))
                select new
                {
                    // CanOpenExternally is normalized to bool here, while the other flags are
                    // compared with true when grouped.
                    FileId            = p.FileFolderId,
                    p.CanPreview,
                    CanOpenExternally = p.CanOpenExternally == true,
                    p.CanDownload,
                    CanAddVersion     = p.CanAddVersions,
                    CanEdit           = p.CanModify,
                    p.CanDelete,
                    p.CanViewVersions,
                    p.CanSendToWorkflow,
                    CanSign           = p.AuthorizedToSign,
                    p.CanShareExtern,
                    p.CanConnect
                };

            var perms = await queryPerms.ToListAsync();

            // A flag is true when any matching row for the id sets it. For example, one row with
            // CanPreview and another with CanDownload give both flags.
            var permsGrouped = perms
                .GroupBy(x => x.FileId)
                .ToDictionary(g => g.Key, g => new MyPermsDto
                {
                    CanPreview        = g.Any(v => v.CanPreview == true),
                    CanOpenExternally = g.Any(v => v.CanOpenExternally),
                    CanDownload       = g.Any(v => v.CanDownload == true),
                    CanAddVersion     = g.Any(v => v.CanAddVersion == true),
                    CanEdit           = g.Any(v => v.CanEdit == true),
                    CanDelete         = g.Any(v => v.CanDelete == true),
                    CanViewVersion    = g.Any(v => v.CanViewVersions == true),
                    CanSendWorkflow   = g.Any(v => v.CanSendToWorkflow == true),
                    CanSign           = g.Any(v => v.CanSign == true),
                    CanShareExtern    = g.Any(v => v.CanShareExtern == true),
                    CanConnect        = g.Any(v => v.CanConnect == true)
                });

            // Pre-sized to the id count; a duplicate id just overwrites its own entry.
            var dict = new Dictionary<int, MyPermsDto>(ids.Count);

            foreach (var i in ids)
            {
                // Ids without any matching row get a default MyPermsDto, so every requested id is
                // present in the map.
                dict[i] = permsGrouped.ContainsKey(i) ? permsGrouped[i] : new MyPermsDto();
            }

            return dict;
        }

    }
}
