#nullable enable
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using LandeLor.Utils;
using LandeLor.Authenticator;     // PetentDirectory + DirectoryUser/DirectoryPerson

namespace LandeLor.Services
{
	public partial class WorkflowEmailAlertService : IWorkflowEmailAlertService
	{
		// =================================== PUBLIC ENTRY ===================================

		/// <summary>
		/// Construieste modelul pentru template-ul Email_DocWorkflowAlert.html
		/// - unitId: client/unit (pentru fisiere)
		/// </summary>
		public async Task<EnterStepEmailData?> BuildEnterStepEmailAsync(
			DmsFilesStep step,
			int unitId,
			string folderName)
		{
			// 1) Pasul din template
			var tplStep = await _dmsDB.DmsFlowTamplateSteps
				.Where(s => s.Id == step.FlowTamplateStepId)
				.Select(s => new { s.Id, s.Name, s.Observations })
				.FirstOrDefaultAsync();

			// 2) Data intrarii (ora Romaniei)
			var entryDate = step.EntryDate ?? OraRomaniei();

			// 3) Model initial
			var model = new EnterStepEmailData
			{
				UnitId = unitId,
				FileFolderId = step.FileFolderId,
				FolderName = folderName,
				EntryDate = entryDate,
				Indications = tplStep?.Observations,
				Observations = null
			};

			// 4) Inregistrarea (root.ParentId == null)
			int rootId;
			// If the root lookup throws for any reason, the file's own folder is used as the
			// registration root, so the e-mail is still built.
			try { rootId = await GetRegisteredSystemRootAsync(step.FileFolderId); }
			catch { rootId = step.FileFolderId; }

			// With several registrations on the same root, the one with the highest Id wins.
			var reg = await _dmsDB.DmsRegisters
				.Where(r => r.FileFolderId == rootId)
				.OrderByDescending(r => r.Id)
				.Select(r => new
				{
					r.Id,
					r.RegistrationNumber,
					r.PetentOutgoingNumber,
					r.DeadlineDate,
					r.PetentId,
					r.PetentType,
					r.PetentRepresentativeId,
					r.PetentObservations
				})
				.FirstOrDefaultAsync();

			// 5) Rezolvare Petent
			if (reg != null)
			{
				model.RegisterNumber = reg.RegistrationNumber ?? "-";
				model.OutgoingNumber = reg.PetentOutgoingNumber;
				model.DeadlineDate = reg.DeadlineDate;
				model.Observations = reg.PetentObservations;

				// The petitioner directory is loaded per unit, so names resolve only within the
				// given unitId.
				var dir = await PetentDirectory.LoadAsync(_authDirectory, unitId);
				// The petitioner is looked up by its own type and id; only when PetentId is null
				// does it fall back to the representative, treated as a person.
				var petentNameExact =
					dir.Resolve(reg.PetentType, reg.PetentId)?.Name
					?? (reg.PetentId == null ? dir.Resolve("person", reg.PetentRepresentativeId)?.Name : null);

				// Blank names leave Petent at its default rather than overwriting it.
				if (!string.IsNullOrWhiteSpace(petentNameExact))
					model.Petent = petentNameExact;
			}

			// 6) Initiator: primul user al fisierului (fara SP)
			var initiatorUserId = await GetInitiatorUserIdAsync(step.FileFolderId);
			// Zero or negative ids are treated as no initiator.
			if (initiatorUserId.HasValue && initiatorUserId.Value > 0)
			{
				var users = await _authDirectory.GetUsersAsync(unitId);
				var initUsers = users.Where(u => u.UserId == initiatorUserId.Value);

				var persons = await _authDirectory.GetPersonsAsync(unitId);
				// The name is "FirstName LastName", each trimmed; a missing part leaves no stray
				// space, e.g. "Ana" + null gives "Ana".
				var fullName = initUsers
					.Join(persons,
						u => u.PersonId,
						p => (int?)p.Id,
						(u, p) => $"{(p.FirstName ?? "").Trim()} {(p.LastName ?? "").Trim()}".Trim())
					.FirstOrDefault();

				if (!string.IsNullOrWhiteSpace(fullName))
					model.Initiator = fullName;
			}

			// 7) Comentariu de la pasul anterior
			model.PreviousStepComment = step.Comments;

			// 8) Fisiere atasate din toata ierarhia fisierului
			model.AttachFiles = await GetAllFilesToAttachAsync(step.FileFolderId, unitId);

			return model;
		}

		// =================================== HELPERS ===================================

		/// <summary>
		/// Returneaza lista cu toti ID-urile unitatilor de arhivare dintr-un sistem (inclusiv rootFolderId)
		/// </summary>
		private async Task<List<int>> GetAllArchivingUnitsInSystemAsync(int rootFolderId)
		{
			// Parcurgem arborele si verificam state
			var allUnits = new List<int> { rootFolderId };
			// Iterative depth-first walk with an explicit stack, issuing one query per visited
			// unit.
			var stack = new Stack<int>();
			stack.Push(rootFolderId);

			while (stack.Count > 0)
			{
				var currentUnitId = stack.Pop();

				// Gaseste toti copiii directi ai unitatii curente
				var childrenWithState = await _dmsDB.DmsFilesUnits
					.Where(u => u.ParentId == currentUnitId && u.FilesTypeUnitId == FilesTypeUnitEnum.ARCHIVING)
					.Select(u => new { u.Id, u.State })
					.ToListAsync();

				// A child with State false is skipped along with its whole subtree, even if its
				// descendants are active.
				foreach (var child in childrenWithState)
				{
					// Includem in lista doar daca state == True sau state == null
					if (child.State == true || child.State == null)
					{
						allUnits.Add(child.Id);
						stack.Push(child.Id); // continuam recursiv
					}
					// Daca state == False, nu includem si nu continuam recursiv
				}
			}

			// The root is always first in the list, whatever its own State.
			return allUnits;
		}
	}
}
