using DocumentFormat.OpenXml.Drawing;
using System;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using Hangfire.Annotations;
using System.Security.AccessControl;
using Org.BouncyCastle.Ocsp;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {

        /// <summary>
        /// Loads the permission, document permission, email alert, task and API trigger rows of the
        /// source step, one query each on FlowTemplateStepId. Any list is empty when the step has
        /// no rows of that kind.
        /// </summary>
        async Task ProcessTemplateClone(int sourceId, int targetId)
        {

            var sourcePermissionsOnFlowSteps = await _dmsDB.DmsMetadataPermissionsOnFlowSteps.Where(x => x.FlowTemplateStepId == sourceId).ToListAsync();

            var sourceDocumentPermissionsOnFlowSteps = await _dmsDB.DmsDocumentsPermissionsOnFlowSteps.Where(x => x.FlowTemplateStepId == sourceId).ToListAsync();

            var sourceDocumentAlerts = await _dmsDB.DmsFlowStepEmailAlerts.Where(x => x.FlowTemplateStepId == sourceId).ToListAsync();

            var sourceFlowTasks = await _dmsDB.DmsFlowStepTasks.Where(x => x.FlowTemplateStepId == sourceId).ToListAsync();

            var sourceApiTriggers = await _dmsDB.DmsFlowStepApiTriggers.Where(x => x.FlowTemplateStepId == sourceId).ToListAsync();

        }

        /// <summary>
        /// Returns the id of the new root copy, or 0 on any failure. Folders from the first loop
        /// are saved one by one as they are made, but link changes from the second loop are saved
        /// only at the end, so a 0 returned there leaves the new folders in place and the links
        /// unsaved.
        /// </summary>
        async Task<int> ForceSaveBackupFolderForSource(int sourceSystemRootId, string newFolderName, List<int> deliverableFileFolderIds)
        {
            // Go through source root folder. create a hierrarchy of folders
            await _updateServices.UpdateDmsFilesFolderTreePaths();

            // Stays equal to the source root id if no folder goes through the root branch below.
            int newRootId = sourceSystemRootId;

            // Ids of the folders made so far, passed to the path helpers so each new folder's
            // paths are built from the copies and not from the source ids.
            var newTransformationsIdSets = new List<int?>();

            // A missing root returns 0 before anything is written.
            var sourceRootFolder = await _dmsDB.DmsFilesFolders.FirstOrDefaultAsync(x => x.FolderId == sourceSystemRootId);

            if (sourceRootFolder == null)
            {
                return 0;
            }

            string rootFolderName = sourceRootFolder.Name;

            // Matches the root itself ("0/<root>/") and every folder whose path holds "/<root>/".
            // Sorting by the path string puts parents first, since a parent's path is a prefix of
            // its child's: "0/5/" sorts before "0/5/9/".
            List<SyviTecDB.Models.ContextGeneral.DmsFilesFolder> sourceFoldersInOrder = await _dmsDB.DmsFilesFolders
                .Where(x => x.TreePath.Contains("/" + sourceSystemRootId + "/") || x.TreePath == "0/" + sourceSystemRootId + "/")
            .OrderBy(x => x.TreePath).ToListAsync();

            var destinationNewAdded = new List<SyviTecDB.Models.ContextGeneral.DmsFilesFolder>();

            // Source folder id to the copy made for it.
            var sourceToDestination = new Dictionary<int, SyviTecDB.Models.ContextGeneral.DmsFilesFolder>();

            // Basically use this loop to create a clone (without files) of the entire folder structure of the thing. just remember to correlate folders in source vs folders in destination [id and treepath]
            // deal with folders and backup folder tree only

            DateTime rootFolderCreatedDt = DateTime.Now;

            foreach (var sourceFolder in sourceFoldersInOrder)
            {
                // Same value on every pass; it is the root's own path when the root sits at the
                // top level.
                var treePathPostRootFolder = "0/" + sourceSystemRootId + "/";

                // False only for a folder other than the root whose TreePath equals "0/<root>/".
                var shouldCreate = sourceFolder.FolderId == sourceSystemRootId || sourceFolder.TreePath != treePathPostRootFolder;

                // Such a folder is skipped unless it is in the deliverable list.
                var folderShouldNotBeCreated = !deliverableFileFolderIds.Contains(sourceFolder.FolderId) && !shouldCreate;

                if (folderShouldNotBeCreated == true)
                {
                    continue;
                }

                var sourceFlowStepFolder = await _dmsDB.DmsFlowStepTaskCreateFolders.FirstOrDefaultAsync(x => x.DmsFolderId == sourceFolder.FolderId);
                var sourceWorkFlowCreateFolder = await _dmsDB.DmsWorkflowInstanceCreateFolders.FirstOrDefaultAsync(x => x.DmsFolderId == sourceFolder.FolderId);

                // just to condense the picture.. so that you don't have folders within backup folder with absurd [ think redundant ids in their hierarchies etc] 
                string truncatedTreePath = GetCreateFolderTractionHierarchyString(newTransformationsIdSets, treePathPostRootFolder, rootFolderName);

                // This branch gives the folder the new name and a dated description rather than
                // the source name.
                if(sourceFolder.FolderId == sourceSystemRootId)
                {
                    // just for display purposes
                    string rootFolderDisplayName = GetFormattedDateInString() + " · " + newFolderName;

                    SyviTecDB.Models.ContextGeneral.DmsFilesFolder folderToAdd = new SyviTecDB.Models.ContextGeneral.DmsFilesFolder()
                    { Name = newFolderName, Description = rootFolderDisplayName, ParentFolderId = sourceFolder.ParentFolderId, TreePath = "0/", Readable = sourceFolder.Readable, Writable = sourceFolder.Writable, ShowInUi = sourceFolder.ShowInUi, IsBaseFolder = false, WriteLocked = false, CanCreateSubfolders = sourceFolder.CanCreateSubfolders, CreatedByUserId = 1, CreationDate = rootFolderCreatedDt,
                    //Updated dynamically after a save so that it's only the difference in path that is there
                    TruncatedTreePath = newFolderName}; 

                    await _dmsDB.DmsFilesFolders.AddAsync(folderToAdd);

                    // Saving first assigns FolderId, which the tree path update and the reload
                    // below need.
                    await _dmsDB.SaveChangesAsync();

                    //Go and update tree paths so you can now use treepath as an indicator of hierarchy 
                    await _updateServices.UpdateDmsFilesFolderTreePaths();

                    // Reloaded so the TreePath written by the tree update is the one passed on.
                    SyviTecDB.Models.ContextGeneral.DmsFilesFolder folderCreated = await _dmsDB.DmsFilesFolders.Where(x => x.FolderId == folderToAdd.FolderId).FirstOrDefaultAsync();

                    newRootId = folderCreated.FolderId;

                    var info = new[] { new { FolderId = folderCreated.FolderId, folderCreated.TreePath } };

                    // The true flag marks this entry as the root copy.
                    newTransformationsIdSets = await UpdateLiveNodeIdList(info, newTransformationsIdSets, rootFolderName, rootFolderCreatedDt, true, deliverableFileFolderIds, treePathPostRootFolder);

                    destinationNewAdded.Add(folderCreated);
                    sourceToDestination[sourceFolder.FolderId] = folderCreated;
                }
                else
                {

                    // done so that once we update the tree paths, truncated tree paths are still in sync
                    string fullTransformedTreePath = TransformListDistinctPathIntoClonedString(newTransformationsIdSets, treePathPostRootFolder);

                    // Subfolder copies never allow new subfolders and are never base or write
                    // locked, whatever the source says.
                    SyviTecDB.Models.ContextGeneral.DmsFilesFolder folderToAdd = new SyviTecDB.Models.ContextGeneral.DmsFilesFolder()
                    {
                        Name = sourceFolder.Name,
                        Description = sourceFolder.Description,
                        ParentFolderId = sourceFolder.ParentFolderId,
                        TreePath = fullTransformedTreePath,
                        Readable = sourceFolder.Readable,
                        Writable = sourceFolder.Writable,
                        ShowInUi = sourceFolder.ShowInUi,
                        IsBaseFolder = false,
                        WriteLocked = false,
                        CanCreateSubfolders = false,
                        CreatedByUserId = 1,
                        CreationDate = rootFolderCreatedDt,
                        //Updated dynamically after a save so that it's only the difference in path that is there
                        TruncatedTreePath = truncatedTreePath
                    };

                    await _dmsDB.DmsFilesFolders.AddAsync(folderToAdd);
                    await _dmsDB.SaveChangesAsync();

                    // Only this folder's path is refreshed here, not the whole tree.
                    await _updateServices.UpdateTreePathForSingleFolder(folderToAdd);

                    SyviTecDB.Models.ContextGeneral.DmsFilesFolder folderCreated = await _dmsDB.DmsFilesFolders.Where(x => x.FolderId == folderToAdd.FolderId).FirstOrDefaultAsync();

                    var info = new[] { new { FolderId = folderCreated.FolderId, folderCreated.TreePath } };

                    newTransformationsIdSets = await UpdateLiveNodeIdList(info, newTransformationsIdSets, rootFolderName, rootFolderCreatedDt, false, deliverableFileFolderIds, treePathPostRootFolder);

                    destinationNewAdded.Add(folderCreated);
                    sourceToDestination[sourceFolder.FolderId] = folderCreated;
                }

            }

            //Task UPDATE SOURCE to point to create

            foreach (var sourceFolder in sourceFoldersInOrder)
            {
                // Only the root and the deliverable folders are linked to copies.
                if (!deliverableFileFolderIds.Contains(sourceFolder.FolderId) && sourceFolder.FolderId != sourceSystemRootId)
                {
                    //Move on, this folder is definitely not a deliverable file
                    continue;
                }

                var sourceFlowStepFolder = await _dmsDB.DmsFlowStepTaskCreateFolders.FirstOrDefaultAsync(x => x.DmsFolderId == sourceFolder.FolderId);
                var sourceWorkFlowCreateFolder = await _dmsDB.DmsWorkflowInstanceCreateFolders.FirstOrDefaultAsync(x => x.DmsFolderId == sourceFolder.FolderId);
                SyviTecDB.Models.ContextGeneral.DmsFilesFolder? destinationFolder = null;

                if (sourceFolder.FolderId == sourceSystemRootId)
                {
                    // The root maps to the last folder made in the root branch.
                    destinationFolder = destinationNewAdded.FirstOrDefault(x => x.FolderId == newRootId);
                }
                else
                {
                    // pretend you are checking for dest parents..
                    int? correctIdToCheckForParent = sourceFolder.ParentFolderId;

                    SyviTecDB.Models.ContextGeneral.DmsFilesFolder? destinationsFolderParent = null;

                    if (correctIdToCheckForParent != null)
                    {
                        var sourceParent = await _dmsDB.DmsFilesFolders.FirstOrDefaultAsync(x => x.FolderId == correctIdToCheckForParent);
                        // A parent id that points to no folder stops with 0.
                        if (sourceParent == null) { return 0; } // fail

                        // Returns 0 unless a copy was made for the source parent.
                        destinationsFolderParent = sourceToDestination.GetValueOrDefault(sourceParent.FolderId);
                        if (destinationsFolderParent == null) { return 0; } // fail

                        destinationFolder = sourceToDestination.GetValueOrDefault(sourceFolder.FolderId);
                        if (destinationFolder == null) { return 0; } // fail

                        // Reparents the copy, so the tree paths are rebuilt after the final save.
                        destinationFolder.ParentFolderId = destinationsFolderParent.FolderId;
                    }
                }

                    // update source folder to have the links to the new folder 

                    // just check that db has no conflicts 
                    if (sourceFolder != null)
                    {
                        // A folder already linked to a tracking folder other than itself stops the
                        // run with 0; an empty link, or a link to itself, is overwritten.
                        if (sourceFolder.CreatedFolderForDeliverableTracking != null && sourceFolder.CreatedFolderForDeliverableTracking != sourceFolder.FolderId)
                        {
                            System.Console.WriteLine("madness factor 1:   wip came across a source folder for which tracking folder dia heavy rain ");
                            return 0;
                        }
                        else
                        {
                            // give the source a backup ref.. incase we ever get a clone request in the future
                            sourceFolder.CreatedFolderForDeliverableTracking = destinationFolder.FolderId;
                        }
                    }

                    if (sourceFlowStepFolder != null)
                    {
                        // An existing flow step create folder row that already points to the
                        // destination folder stops the run with 0; otherwise it is pointed there.
                        if (sourceFlowStepFolder.RootFolderId == destinationFolder.FolderId)
                        {
                            System.Console.WriteLine("madness factor 2:   wip came across an inconsistent flow step create folder root folder id ");
                            return 0;
                        }
                        else
                        {
                            sourceFlowStepFolder.RootFolderId = destinationFolder.FolderId;
                        }
                    }

                    if (sourceWorkFlowCreateFolder != null)
                    {
                        // Same rule for the workflow instance create folder row.
                        if (sourceWorkFlowCreateFolder.RootFolderId == destinationFolder.FolderId)
                        {
                            System.Console.WriteLine("madness factor 3:   wip came across an inconsistent workflow instance create folder root folder idid");
                            return 0;
                        }
                        else
                        {
                            sourceWorkFlowCreateFolder.RootFolderId = destinationFolder.FolderId;
                        }
                    }

                    //workflows ID
                    if (sourceFolder.WorkFlowTemplateId != null)
                    {
                        // A folder that names a workflow template requires that template to exist,
                        // or the run stops with 0.
                        DmsWorkflowTemplate? template = await _dmsDB.DmsWorkflowTemplates.Where(x => x.WorkFlowTemplateId == sourceFolder.WorkFlowTemplateId).FirstOrDefaultAsync();

                        if (template == null)
                        {
                            System.Console.WriteLine("madness factor 9:   wip source folder has unavailable working flow template [ template not found ]  ");
                            return 0;
                        }
                    }

            }

            // submit everything
            await _dmsDB.SaveChangesAsync();

            // Rebuilds every path after the parent changes saved just above.
            await _updateServices.UpdateDmsFilesFolderTreePaths();

            return newRootId;
        }

    }
}
