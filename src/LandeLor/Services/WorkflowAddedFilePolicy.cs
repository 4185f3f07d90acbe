using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

/// <summary>
/// Resolves the workflow step under which a user adds or edits files, and what that step's
/// permissions allow.
/// </summary>
internal static class WorkflowAddedFilePolicy
{
	internal const string OriginStepProperty = "WorkflowAddedInStepId";

	/// <summary>In-progress, uncompleted steps of the folder, other than external signing steps, that
	/// belong to the user directly or as a group member without a decision yet. Newest first.</summary>
	internal static async Task<List<DmsFilesStep>> WritableStepsAsync(IApplicationDbContext db, int rootId, int userId, int unitId)
	{
		return await db.DmsFilesSteps.AsNoTracking().Include(s => s.FlowTamplateStep)
			.Where(s => s.FileFolderId == rootId
				&& s.FileFolder.UnitId == unitId && s.FileFolder.DeletedDate == null
				&& s.Status == "In Progress" && s.CompletionDate == null
				&& s.FlowTamplateStep.StepType != "Semnare externă"
				&& (s.StepGroupId != null ? db.DmsStepGroupAssignees.Any(a => a.StepGroupId == s.StepGroupId && a.UserId == userId && a.Decision == null) : s.UserId == userId))
			.OrderByDescending(s => s.EntryDate).ThenByDescending(s => s.Id).ToListAsync();
	}

	/// <summary>Walks up from <paramref name="folderId"/> to the nearest live folder that has workflow
	/// steps and returns this user's newest writable step there. Null if that level has none, or if no
	/// level on the chain has workflow steps.</summary>
	internal static async Task<int?> FindUploadStepAsync(IApplicationDbContext db, int folderId, int userId, int unitId)
	{
		var current = (int?)folderId; var seen = new HashSet<int>();
		// seen.Add stops the walk when a folder id repeats, so a cycle in ParentId links ends the
		// loop instead of spinning forever; a cycle yields null.
		while (current.HasValue && seen.Add(current.Value))
		{
			var folder = await db.DmsFilesFolders.AsNoTracking()
				.Where(f => f.Id == current && f.UnitId == unitId && f.DeletedDate == null)
				.Select(f => new { f.Id, f.ParentId }).FirstOrDefaultAsync();
			// A missing, deleted or other-unit folder on the chain ends the search with no step
			// rather than skipping to its parent.
			if (folder == null) return null;
			// The first live folder that owns any steps decides the answer, even when none of them
			// is writable for this user; ancestors above it are never consulted.
			if (await db.DmsFilesSteps.AnyAsync(s => s.FileFolderId == folder.Id))
			{
				var writable = await WritableStepsAsync(db, folder.Id, userId, unitId);
				return writable.FirstOrDefault()?.Id;
			}
			current = folder.ParentId;
		}
		return null;
	}

	/// <summary>Upload/edit ability for adding a file under <paramref name="folderId"/>, derived from
	/// the permission record of the user's step found by <see cref="FindUploadStepAsync"/>: false when
	/// the category is unknown or the record denies viewing or adding/editing. True when there is no
	/// category or no matching permission record. Null when the user has no such step.</summary>
	internal static async Task<bool?> UploadPermissionAsync(IApplicationDbContext db, int folderId, int userId, int unitId, int? categoryId)
	{
		var stepId = await FindUploadStepAsync(db, folderId, userId, unitId);
		if (!stepId.HasValue) return null;

		if (!categoryId.HasValue) return true; // no category to match the per-category permissions → default allow
		// A category that is deleted or belongs to another unit denies outright, before any
		// permission record is read.
		if (!await db.DmsCategories.AnyAsync(c => c.Id == categoryId && c.UnitId == unitId && c.DeletedDate == null))
			return false;
		var templateStepId = await db.DmsFilesSteps.Where(s => s.Id == stepId)
			.Select(s => s.FlowTamplateStepId).SingleAsync();
		var permission = await db.DmsDocumentsPermissionsOnFlowSteps.AsNoTracking()
			.Where(p => p.UnitId == unitId && p.FlowTemplateStepId == templateStepId && p.CategoryId == categoryId)
			.Select(p => (bool?)(p.CanView != false && p.CanAddEdit != false))
			.FirstOrDefaultAsync();
		return permission.GetValueOrDefault(true); // unconfigured upload/edit permissions remain allowed
	}

	/// <summary>True when <paramref name="rootId"/> is <paramref name="folderId"/> itself or one of its
	/// live ancestors.</summary>
	internal static async Task<bool> IsInsideAsync(IApplicationDbContext db, int folderId, int rootId, int unitId)
	{
		var current = (int?)folderId; var seen = new HashSet<int>();
		// Same cycle guard as the upload walk; a repeated id gives false.
		while (current.HasValue && seen.Add(current.Value))
		{
			var folder = await db.DmsFilesFolders.AsNoTracking()
				.Where(f => f.Id == current && f.UnitId == unitId && f.DeletedDate == null)
				.Select(f => new { f.Id, f.ParentId }).FirstOrDefaultAsync();
			// A deleted or foreign folder on the way up breaks the chain, so rootId above it is
			// not reached.
			if (folder == null) return false;
			if (folder.Id == rootId) return true;
			current = folder.ParentId;
		}
		return false;
	}

	/// <summary>Match for "essentially same step": same file folder and the same manual step key, or,
	/// when neither has a manual step key, the same template step.</summary>
	internal static bool SameStep(DmsFilesStep original, DmsFilesStep current) =>
		original.FileFolderId == current.FileFolderId &&
		(original.ManualStepKey != null || current.ManualStepKey != null
			? current.ManualStepKey == original.ManualStepKey
			: current.FlowTamplateStepId == original.FlowTamplateStepId);
	/// <summary>Ids of the file rows directly under <paramref name="folderId"/>, inside the workflow
	/// folder, that the user added since entering the step they now hold there; only those may be
	/// deleted again.</summary>
	internal static async Task<HashSet<int>> DeletableIdsAsync(IApplicationDbContext db, int folderId, int workflowFolderId, int userId, int unitId)
	{
		if (!await IsInsideAsync(db, folderId, workflowFolderId, unitId)) return new HashSet<int>();
		var step = (await WritableStepsAsync(db, workflowFolderId, userId, unitId)).FirstOrDefault();
		if (step?.EntryDate == null) return new HashSet<int>();
		return (await db.DmsFilesFolders.AsNoTracking()
			.Where(f => f.ParentId == folderId && f.UnitId == unitId && f.DeletedDate == null && f.FileId != null
				&& f.UserId == userId && f.EntryDate >= step.EntryDate)
			.Select(f => f.Id).ToListAsync()).ToHashSet();
	}

	internal static async Task<bool> CanDeleteAsync(IApplicationDbContext db, int workflowFolderId, int fileFolderId, int userId, int unitId)
	{
		var parentId = await db.DmsFilesFolders.AsNoTracking().Where(f => f.Id == fileFolderId).Select(f => f.ParentId).FirstOrDefaultAsync();
		return parentId.HasValue && (await DeletableIdsAsync(db, parentId.Value, workflowFolderId, userId, unitId)).Contains(fileFolderId);
	}
}
