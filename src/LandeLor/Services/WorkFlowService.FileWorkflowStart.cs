/*
 * Starts the next flow in a template chain once a template finishes. It finds the successor
 * template and stops if there is none, if it is deleted, or if it is already in progress on the
 * folder chain. Inside a serializable transaction it clones the registered root folder under a
 * name built from fresh register numbers, the successor template's name and the petitioner's name.
 * It then registers the clone with the petitioner data from the original registration, adds
 * deliverables, links peers and initiates the flow before committing, and notifies the user after
 * the commit.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Authenticator;
using LandeLor.Interfaces;

namespace LandeLor.Services;

public partial class WorkFlowService : IWorkFlowService
{
    public async Task ProcessFileWorkflowStartAsync(int completedTemplateId, int oldSystemRootId, int userId, int? configuredNextTemplateId = null)
	{
		// A configured id wins; otherwise the completed template's NextFlowTemplateId is read,
		// which is null when that template row is not found.
		var nextTemplateId = configuredNextTemplateId ?? await _dmsDB.DmsFlowTamplates
			.Where(t => t.Id == completedTemplateId)
			.Select(t => t.NextFlowTemplateId)
			.FirstOrDefaultAsync();
		// A null, zero or negative successor means the chain ends here.
		if (!nextTemplateId.HasValue || nextTemplateId.Value <= 0) return;

		var templateExists = await _dmsDB.DmsFlowTamplates
			.AnyAsync(t => t.Id == nextTemplateId.Value && t.IsDeleted != true);
		if (!templateExists) return;

		var chainIds = await GetChainFolderIdsAsync(oldSystemRootId);
		// This duplicate guard treats the flow as started if any folder in the chain has an "In
		// Progress" step belonging to the successor template; it runs before the transaction is
		// opened.
		var alreadyStarted = await (
			from fs in _dmsDB.DmsFilesSteps
			join ts in _dmsDB.DmsFlowTamplateSteps on fs.FlowTamplateStepId equals ts.Id
			where chainIds.Contains(fs.FileFolderId)
				   && fs.Status == "In Progress"
				   && ts.FlowTamplateId == nextTemplateId.Value
			select fs
		).AnyAsync();
		if (alreadyStarted) return;

		using var tx = await _dmsDB.Instance.Database.BeginTransactionAsync(IsolationLevel.Serializable);

		// The clone source is the eldest parent of the given folder, not the folder itself.
		var registeredRootId = await GetEldestParentDirectoryIdForAnyFileFolderAsync(oldSystemRootId);

		var oldRoot = await _dmsDB.DmsFilesFolders.Include(f => f.Category)
			.FirstOrDefaultAsync(f => f.Id == registeredRootId);
		if (oldRoot?.UnitId is null) return;

		// Takes the latest primary register entry (no secondary register), with ties on Date
		// broken by the highest Id.
		var origDate = await _dmsDB.DmsRegisters
			.Where(r => r.FileFolderId == registeredRootId && r.SecoundaryRegisterId == null)
			.OrderByDescending(r => r.Date).ThenByDescending(r => r.Id)
			.FirstOrDefaultAsync();
		if (origDate == null) { await tx.RollbackAsync(); return; }

		var petent = new PetentDataDTO
		{
			PetentId = origDate.PetentId,
			PetentType = origDate.PetentType,
			PetentRepresentativeId = origDate.PetentRepresentativeId,
			PetentOutgoingNumber = origDate.PetentOutgoingNumber,
			PageCount = origDate.PageCount,
			DeadlineDays = origDate.DeadlineDays,
			DeadlineDate = origDate.DeadlineDate,
			PetentObservations = origDate.PetentObservations,
			DeliverableCategoryIds = Array.Empty<int>()
		};

		var originalCategoryName = oldRoot.Category?.Abbreviation ?? "N/A";

		var unitId = oldRoot.UnitId.Value;
		var (baseNextRegisterNo, baseLabel) = await _registrationService.GetNextRegisterNumber(
			unitId, null, originalCategoryName);

		// These stay null and empty unless the root's category has an active secondary register,
		// so the notification label can end in a bare space.
		int? secResDocNo = null;
		string secResLabel = "";
		var nextSecResLink = await _dmsDB.DmsSecondaryRegisters
			.FirstOrDefaultAsync(r => r.CategoryId == oldRoot.CategoryId && r.IsActive == true);
		if (nextSecResLink != null)
		{
			var (sNext, sLabel) = await _registrationService.GetNextRegisterNumber(
				unitId, nextSecResLink.Id, originalCategoryName);
			secResDocNo = sNext;
			secResLabel = sLabel;
		}

		var registerFolderName = BuildRegisterFolderName(baseNextRegisterNo, OraRomaniei(), originalCategoryName, secResDocNo);

		var lastTemplate = await _dmsDB.DmsFlowTamplates
			.Where(t => t.Id == nextTemplateId.Value)
			.Select(t => t.Name)
			.FirstOrDefaultAsync();

		var authDir = await PetentDirectory.LoadAsync(_authDirectory, origDate.UnitId);
		authDir.Validate(petent);
		// Falls back to the representative, resolved as a "person", when the petitioner itself
		// does not resolve.
		var nextPetentName = authDir.Resolve(petent.PetentType, petent.PetentId)?.Name
						  ?? authDir.Resolve("person", petent.PetentRepresentativeId)?.Name;

		var nextFolderName = BuildUnderscoreName(
			registerFolderName,
			lastTemplate,
			nextPetentName);
		var newSystemRootId = await CloneWithCustomNameAsync(oldRoot, nextFolderName);
		// A non-positive id from the clone is treated as failure and undoes the transaction.
		if (newSystemRootId <= 0)
		{
			await tx.RollbackAsync();
			return;
		}

		await _registrationService.RegisterFileAsync(newSystemRootId, petent, false, true);

		var nextDeliverableCategoryIds = await _dmsDB.DmsFlowTemplateDeliverables
			.Where(d => d.FlowTemplateId == nextTemplateId.Value)
			.Select(d => d.CategoryId)
			.Distinct()
			.ToListAsync();
		// With no deliverable categories nothing is added and no save is made here.
		if (nextDeliverableCategoryIds.Count > 0)
		{
			var scopedClones = nextDeliverableCategoryIds
				.Select(catId => new DmsFlowDeliverable
				{
					RootFolderId = newSystemRootId,
					CategoryId = catId,
					IsSelectedForFlow = true,
					Submitted = false,
					IsDeleted = false,
					BindedAt = DateTime.Now
				}).ToList();
			_dmsDB.DmsFlowDeliverables.AddRange(scopedClones);
			await _dmsDB.Instance.SaveChangesAsync();
		}

		var peerIds = await GetPeerConnectedIdsAsync(unitId, registeredRootId, "peer");
		// Drops the new root so it is never linked to itself; Distinct below avoids repeated link
		// attempts.
		peerIds.RemoveAll(id => id == newSystemRootId);
		foreach (var peerId in peerIds.Distinct())
			await TryLinkPeerOnceAsync(unitId, peerId, newSystemRootId, userId,
				$"Chain link (auto) la pornire flux următor după finalizarea '{completedTemplateId}'",
				"peer");

		await InitiateFlowAsync(newSystemRootId, nextTemplateId.Value, userId, null);

		await _dmsDB.Instance.SaveChangesAsync();
		await tx.CommitAsync();

		// Sent only after the commit succeeds.
		await NotifyAsync(userId, newSystemRootId, "Flux următor pornit", $"Înregistrare nouă: {baseLabel} {secResLabel}");
	}
}
