using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Retrieves all flow templates including only: Id, Name, CategoryId, CategoryIds, NextFlowTemplateId
        /// StepCount is returned as 0 and CategoryName as null
        /// Ordered by Name
        /// </summary>
        public async Task<List<FlowTemplateDTO>> GetAvailableNextFlowTemplatesAsync(int currentTemplateId, int? categoryId = null)
        {
            // Fetch all category + flow mappings
            var flowCategoryRawList = await _dmsDB.DmsFlowTamplates
                .Where(t => t.IsDeleted != true && t.IsArchived == false)
                .Select(t => new
                {
                    t.Id,
                    t.Name,
                    t.CategoryId,
                    t.CategoryIds,
                    t.NextFlowTemplateId
                })
                .ToListAsync();

            // Category filtering runs in memory on the loaded list, so every non-deleted,
            // non-archived template is fetched even when categoryId is given.
            var flowCategoryList = flowCategoryRawList;

            // filter by category if provided
            if (categoryId.HasValue)
                flowCategoryList = flowCategoryList.Where(x => x.CategoryId == categoryId.Value).ToList();

            // Build next-template graph
            var graph = await GetWorkFlowMapping();

            // Return final template info
            var templates = flowCategoryList
                .Where(t => t.NextFlowTemplateId == null || !graph.TryGetValue(t.Id, out var nextList) || nextList.Count == 0)
                .Where(t => currentTemplateId == 0 || t.NextFlowTemplateId.HasValue)
                .OrderBy(t => t.Name)
                .Select(t => new FlowTemplateDTO
                {
                    Id = t.Id,
                    Name = t.Name,
                    CategoryId = t.CategoryId,
                    CategoryIds = t.CategoryIds.ToArray(),
                    NextFlowTemplateId = t.NextFlowTemplateId,

                    StepCount = 0,         // Placeholder
                    CategoryName = null    // Placeholder
                })
                .ToList();

            // When currentTemplateId is non-zero, only templates that have a NextFlowTemplateId
            // are kept, and they must also have no entry (or an empty entry) in the graph; when it
            // is 0, that second condition is not applied.
            return templates;
        }

        /// <summary>
        /// Computes the complete list of file and folder ids that should be included when flow history permissions are computed.
        /// <para>
        /// Rules implemented:
        /// 1) If the DmsFilesFolder has no related FileId (meta version) only that folder id is returned.
        /// 2) If the folder has a FileId, the version id is read from the DmsFileVersion row of that folder.
        ///    All folders whose DmsFileVersion rows share that VersionId are collected.
        /// 3) If no versionId found returns [fileFolderId].
        /// </para>
        /// </summary>
        /// <param name="fileFolderId">The DmsFilesFolder id to start the expansion from.</param>
        /// <returns>List of folder ids that should be used when retrieving DmsFlowHistory entries.</returns>
        public async Task<List<int>> GetAllRelatedFilesFoldersIdsAsync(int fileFolderId)
        {
            // load the folder row to check FileId
            var folder = await _dmsDB.DmsFilesFolders
                .Where(ff => ff.Id == fileFolderId)
                .Select(ff => new { ff.Id, ff.FileId })
                .FirstOrDefaultAsync();

            // An unknown id gives an empty list rather than [fileFolderId], so callers must handle
            // an empty result.
            if (folder == null)
            {
                // nothing found — return empty list
                return new List<int>();
            } // if

            // case 1: folder is a meta version (no FileId) — return the folder only
            if (!folder.FileId.HasValue)
            {
                // folder.Id equals fileFolderId here, because the row was looked up by that id.
                return new List<int> { folder.Id };
            } // if

            // case 2: folder has a FileId — determine version id from the file version row of this folder
            var versionId = await _dmsDB.DmsFileVersions
                .Where(v => v.FileFolderId == fileFolderId)
                .Select(v => v.VersionId) // may be null
                .FirstOrDefaultAsync();

            // With no version row at all, FirstOrDefaultAsync yields null as well, so a missing
            // row and a row with a null VersionId both end here.
            if (!versionId.HasValue)
            {
                // no selected version id — fall back to the folder id only
                return new List<int> { fileFolderId };
            } // if

            // Now find all folder ids whose version rows share the same VersionId.
            var relatedFolderIds = await _dmsDB.DmsFileVersions
                .Where(v => v.VersionId == versionId && v.FileFolderId.HasValue)
                .Select(v => v.FileFolderId.Value)
                .ToListAsync();

            // Reached when the version row's FileFolderId is null, because the query above only
            // keeps rows that have a FileFolderId; the caller then still gets the starting id.
            if (relatedFolderIds.Count == 0)
            {
                // safety fallback: return the original folder id
                return new List<int> { fileFolderId };
            } // if

            // The result can hold duplicates when several version rows point at the same folder,
            // and it includes fileFolderId only if one of those rows refers to it.
            return relatedFolderIds;
        } // function GetAllRelatedFilesFoldersIdsAsync

    } // class
} // namespace
