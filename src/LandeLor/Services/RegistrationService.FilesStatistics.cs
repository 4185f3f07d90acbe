/*
 * Computes dashboard counters for one unit's registrations. Root registers (rows with no
 * SecoundaryRegisterId) are loaded first, and their file-folder ids limit every later step query.
 * Sets of folders built from step statuses give the in-progress, finalized, canceled and
 * clarification counts. The overdue count uses the deadline of the highest-id register in each
 * folder. A pass over open steps and their template-step assignees counts the folders with an open
 * step assigned to the current user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LandeLor.Models.DocumentManageement;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using Microsoft.EntityFrameworkCore;

namespace LandeLor.Services;

/// <summary>
/// Serviciu pentru gestionarea înregistrărilor
/// </summary>
public partial class RegistrationService : IRegistrationService
{
	public async Task<RegisterStatsDTO> FilesStatisticsAsync(int? unitId, int currentUserId)
	{
		// Only the date part is kept, so deadline comparisons ignore the time of day.
		var today = OraRomaniei().Date;

		var rootIds = await _dmsDB.DmsRegisters
			.Where(r => r.UnitId == unitId && r.SecoundaryRegisterId == null)
			.Select(r => new { r.Id, r.FileFolderId, r.DeadlineDate })
			.ToListAsync();

		// This counts register rows, not folders, so two root registers that share a folder add
		// two here.
		var registeredCount = rootIds.Count;

		var rootFfIds = rootIds.Select(r => r.FileFolderId).Distinct().ToList();

		var steps = await _dmsDB.DmsFilesSteps
			.Where(s => rootFfIds.Contains(s.FileFolderId))
			.Select(s => new { s.FileFolderId, s.Status, s.UserId, s.StepGroupId })
			.ToListAsync();

		var inProgRoots = steps
			.Where(s => s.Status == "In Progress")
			.Select(s => s.FileFolderId).ToHashSet();

		var clarifRoots = steps
			.Where(s => s.Status == "In Clarifications")
			.Select(s => s.FileFolderId).ToHashSet();

		var canceledRoots = steps
			.Where(s => s.Status == "Canceled" || s.Status == "Cancelled" || s.Status == "Anulat")
			.Select(s => s.FileFolderId).ToHashSet();

		// When a folder has several root registers, the highest Id wins. If registers 5 and 9
		// share a folder and 9 has no deadline, that folder can never count as overdue.
		var lastDeadlines = rootIds
			.GroupBy(r => r.FileFolderId)
			.ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Id).FirstOrDefault()?.DeadlineDate);

		// The deadline must fall strictly before today, so a deadline of today is not overdue.
		var overdueCount = rootFfIds.Count(id => lastDeadlines.TryGetValue(id, out var dl) && dl.HasValue && dl.Value.Date < today);

		var inProgressCount = rootFfIds.Count(id => inProgRoots.Contains(id));

		var clarifSentCount = clarifRoots.Count;

		// A folder with no in-progress or clarification step counts as finalized, even if it is
		// canceled or has no steps at all.
		var finalizedCount = rootFfIds.Count(id => !inProgRoots.Contains(id) && !clarifRoots.Contains(id));

		var canceledCount = canceledRoots.Count;

		// Include loads the template step, so the filters below can read its Status and
		// DeadlineDate in memory.
		var openSteps = await _dmsDB.DmsFilesSteps.Include(fs => fs.FlowTamplateStep)
			.Where(fs => fs.Status == "In Progress" && rootFfIds.Contains(fs.FileFolderId))
			.ToListAsync();

		var allSteps = await _dmsDB.DmsFilesSteps
			.Where(fs => rootFfIds.Contains(fs.FileFolderId))
			.ToListAsync();

		var assignedRaw = allSteps
		.GroupBy(fs => fs.FileFolderId)
		.Select(g => g.OrderBy(fs => fs.EntryDate).First())
		.Where(fs =>
			fs.FlowTamplateStep != null &&
			fs.FlowTamplateStep.Status == "In progress" &&
			(fs.FlowTamplateStep.DeadlineDate == null || fs.FlowTamplateStep.DeadlineDate.Value.Date >= today)
		)
		.Select(fs => fs.FileFolderId)
		.Distinct()
		.ToList();

		var inDelegationRaw =
			openSteps
			.Where(fs =>
				fs.FlowTamplateStep != null &&
				fs.FlowTamplateStep.Status == "In delegation" &&
				(fs.FlowTamplateStep.DeadlineDate == null || fs.FlowTamplateStep.DeadlineDate.Value.Date >= today)
			)
			.Select(fs => fs.FileFolderId)
			.Distinct()
			.ToList();

		var openStepIds = openSteps.Select(s => s.FlowTamplateStepId).Distinct().ToList();

		//Assigned-To-Me 
		var stepIdsAssignedToUser = await _dmsDB.DmsFlowTamplateStepAssignees
		.Where(a => openStepIds.Contains(a.FlowTamplateStepId) && a.PersonId == currentUserId)
		.Select(a => a.FlowTamplateStepId)
		.Distinct()
		.ToListAsync();

		var myVisibleRaw =
			openSteps
			.Where(fs => fs.FlowTamplateStep != null && stepIdsAssignedToUser.Contains(fs.FlowTamplateStepId!.Value))
			.Select(fs => fs.FileFolderId)
			.Distinct()
			.ToList();


		var myVisibleFileFolderIds = assignedRaw.Union(inDelegationRaw).Union(myVisibleRaw).Distinct().ToList();

		// Counts distinct folders, so several assigned open steps in one folder still add one.
		var myAssignedCount = openSteps
			.Where(fs => fs.FlowTamplateStep != null && stepIdsAssignedToUser.Contains(fs.FlowTamplateStepId!.Value))
			.Select(fs => fs.FileFolderId)
			.Distinct()
			.Count();

		return new RegisterStatsDTO
		{
			Registered = registeredCount,
			InProgress = inProgressCount,
			Overdue = overdueCount,
			Finalized = finalizedCount,
			MyInProgress = myAssignedCount,
			Canceled = canceledCount,
			InClarifications = clarifSentCount,
		};
	}
}
