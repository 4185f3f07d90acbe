/*
 * Registers a document and starts a workflow on a named copy of it, and copies or lists folder
 * trees. RegisterAndStartFlowAsync checks the template against the document's category and unit
 * and freezes the template graph in its own transaction. It then hands off to
 * RegisterAndStartFrozenFlowAsync, which assigns register numbers, clones the document into a new
 * flow root, records deliverables, initiates the flow and registers the file. CloneFolderRecursive
 * and DuplicateFileAndAttachToFolder rebuild a subtree by creating folder rows and re-uploading
 * each file's bytes, carrying extra field values and tags. All steps share the _dmsDB context, so
 * each SaveChangesAsync also writes whatever earlier steps left pending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Authenticator;
using Microsoft.Extensions.Configuration;


namespace LandeLor.Services
{
	public partial class WorkFlowService : LandeLor.Interfaces.IWorkFlowService
	{
		private readonly IApplicationDbContext _dmsDB;
		private readonly LandeLor.Authenticator.IDmsAuthDirectory _authDirectory;
		private readonly LandeLor.Interfaces.IAzureBlobService _azureBlobService;
		private readonly LandeLor.Interfaces.IDocumentManagementServices _documentManagementServices;
		private readonly LandeLor.Interfaces.IRegistrationService _registrationService;
		private readonly LandeLor.Interfaces.IPublicDocumentManagementService _publicDocumentManagementService;
		private readonly LandeLor.Workflow.IWorkflowStepTaskService _workflowStepTaskService;
		private readonly LandeLor.Interfaces.IWorkflowEmailAlertService _workflowEmailAlertService;
		private readonly LandeLor.Interfaces.IWorkflowApiTriggerService _workflowApiTriggerService;
		private readonly LandeLor.Interfaces.IPermissionsService _permissionsService;
		private readonly PELVAVIOPelrelin.Authenticator.Client.IUserService _authUserService;
		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly LandeLor.Interfaces.IMessagingService _messagingService;
		// The external signer acts without a user account.
		private const int _publicActorUserId = 0;
		private bool _completingExternalSigning;

		public WorkFlowService(IApplicationDbContext dmsDB, LandeLor.Authenticator.IDmsAuthDirectory authDirectory, LandeLor.Interfaces.IAzureBlobService azureBlobService,
			LandeLor.Interfaces.IDocumentManagementServices documentManagementServices, LandeLor.Interfaces.IRegistrationService registrationService,
			LandeLor.Interfaces.IPublicDocumentManagementService publicDocumentManagementService, LandeLor.Workflow.IWorkflowStepTaskService workflowStepTaskService,
			LandeLor.Interfaces.IWorkflowEmailAlertService workflowEmailAlertService, LandeLor.Interfaces.IWorkflowApiTriggerService workflowApiTriggerService,
			LandeLor.Interfaces.IPermissionsService permissionsService, PELVAVIOPelrelin.Authenticator.Client.IUserService authUserService, IHttpContextAccessor httpContextAccessor,
			LandeLor.Interfaces.IMessagingService messagingService)
		{
			_dmsDB = dmsDB;
			_authDirectory = authDirectory;
			_azureBlobService = azureBlobService;
			_documentManagementServices = documentManagementServices;
			_registrationService = registrationService;
			_publicDocumentManagementService = publicDocumentManagementService;
			_workflowStepTaskService = workflowStepTaskService;
			_workflowEmailAlertService = workflowEmailAlertService;
			_workflowApiTriggerService = workflowApiTriggerService;
			_permissionsService = permissionsService;
			_authUserService = authUserService;
			_httpContextAccessor = httpContextAccessor;
			_messagingService = messagingService;
		}
		/// <summary>
		/// Reads the original file's bytes from blob storage and uploads them again as a new file
		/// under parentId, then copies the extra field values and tags onto the new row. It throws
		/// if the source file row is missing, the blob returns null, the unit is not positive, or
		/// the upload yields no file-folder id.
		/// </summary>
		private async Task<int> DuplicateFileAndAttachToFolder(DmsFilesFolder original, int parentId, int? copyingUserId = null)
		{
			int? newFileFolderId;
			DmsFile file = await _dmsDB.DmsFiles.FirstOrDefaultAsync(f => f.Id == original.FileId);
			if (file == null)
				throw new Exception("Fișierul sursă nu a fost găsit.");
			byte[] bytes = await _azureBlobService.ReadBlobInByteArray(file.Url);
			if (bytes == null)
				throw new Exception("Fișierul nu a putut fi citit din blob.");
			// A missing unit becomes 0 and is rejected, so every copy has a real unit.
			int unitId = original.UnitId ?? 0;
			if (unitId <= 0)
				throw new Exception("Unitatea fișierului sursă nu este validă.");
			// The explicit copier wins, then the original owner, else 0. For example,
			// copyingUserId null and original.UserId null gives 0, which sends the copy through
			// the public upload with the source unit.
			int effectiveUserId = copyingUserId ?? original.UserId ?? 0;
			bool isPublicOrigin = effectiveUserId <= 0;
			var formFile = new IxroNex.Models.DocumentManageement.FormFileLikeDTO
			{
				FileBytes = bytes,
				ContentType = file.Type,
				FileName = file.Name,
				Name = file.Name,
				Length = bytes.Length,
				Exists = true
			};
			int? newFileId;
			if (isPublicOrigin)
			{
				var (fileId, folderId) = await _publicDocumentManagementService.UploadFilesToAzureForPublicAsync(
					parentId, unitId, new List<IxroNex.Models.DocumentManageement.FormFileLikeDTO> { formFile },
					original.CategoryId, null);
				newFileId = fileId;
				newFileFolderId = folderId;
			}
			else
			{
				var (fileId, folderId) = await _documentManagementServices.UploadFilesToAzure(
					parentId, effectiveUserId, new List<IxroNex.Models.DocumentManageement.FormFileLikeDTO> { formFile },
					original.CategoryId, null, false, false);
				newFileId = fileId;
				newFileFolderId = folderId;
			}
			// The returned file-folder id anchors all copied metadata, so nothing is copied
			// without it.
			if (!newFileFolderId.HasValue)
				throw new Exception("Copierea fișierului a eșuat.");
			// Only the extra field values already loaded on original are copied;
			// CloneFolderRecursive includes them in its query.
			foreach (DmsExtraFieldValue ef in original.DmsExtraFieldValues)
			{
				_dmsDB.DmsExtraFieldValues.Add(new DmsExtraFieldValue
				{
					FileFolderId = newFileFolderId.Value,
					ExtraFieldId = ef.ExtraFieldId,
					StringValue = ef.StringValue,
					NumberValue = ef.NumberValue,
					DateTimeValue = ef.DateTimeValue,
					BooleanValue = ef.BooleanValue,
					IntValue = ef.IntValue,
					UnitId = ef.UnitId
				});
			}
			// Reloaded with Tags so the tag links can be added; FirstAsync throws if the upload's
			// row cannot be found.
			DmsFilesFolder newFileFolder = await _dmsDB.DmsFilesFolders
				.Include(ff => ff.Tags)
				.FirstAsync(ff => ff.Id == newFileFolderId.Value);
			// The same tag entities are linked to the copy, not duplicated.
			foreach (DmsFileTag tag in original.Tags)
				newFileFolder.Tags.Add(tag);
			// One save writes both the new extra field rows and the tag links.
			await _dmsDB.Instance.SaveChangesAsync();
			return newFileFolderId.Value;
		}
		/// <summary>
		/// Copies the current-version, non-deleted contents of sourceFolderId under targetParentId
		/// depth first; the source folder itself is not copied. Folders become new rows with the
		/// same name, owner and category, and files go through DuplicateFileAndAttachToFolder.
		/// </summary>
		private async Task CloneFolderRecursive(int sourceFolderId, int targetParentId)
		{
			List<DmsFilesFolder> children = await _dmsDB.DmsFilesFolders
				.Include(f => f.File)
				.Include(f => f.DmsExtraFieldValues)
				.Include(f => f.Tags)
				.Where(f => f.ParentId == sourceFolderId && f.DeletedDate == null && f.IsCurrentVersion == true)
				.ToListAsync();
			foreach (DmsFilesFolder child in children)
			{
				if (child.IsFolder == true)
				{
					var newFolder = new DmsFilesFolder
					{
						Name = child.Name,
						IsFolder = true,
						ParentId = targetParentId,
						UnitId = child.UnitId,
						UserId = child.UserId,
						IsPublic = child.IsPublic,
						EntryDate = OraRomaniei(),
						LastWriteTime = OraRomaniei(),
						IsCurrentVersion = true,
						CategoryId = child.CategoryId
					};
					_dmsDB.DmsFilesFolders.Add(newFolder);
					// Saved at once so newFolder.Id exists before the extra field rows reference
					// it.
					await _dmsDB.Instance.SaveChangesAsync();
					foreach (DmsExtraFieldValue ef in child.DmsExtraFieldValues)
					{
						_dmsDB.DmsExtraFieldValues.Add(new DmsExtraFieldValue
						{
							FileFolderId = newFolder.Id,
							ExtraFieldId = ef.ExtraFieldId,
							StringValue = ef.StringValue,
							NumberValue = ef.NumberValue,
							DateTimeValue = ef.DateTimeValue,
							BooleanValue = ef.BooleanValue,
							IntValue = ef.IntValue,
							UnitId = ef.UnitId
						});
					}
					foreach (DmsFileTag tag in child.Tags)
						newFolder.Tags.Add(tag);
					await _dmsDB.Instance.SaveChangesAsync();
					// Recurses only after the second save, so the child's contents land under a
					// folder that already has its tags and fields.
					await CloneFolderRecursive(child.Id, newFolder.Id);
				}
				else
				{
					// No copying user is passed, so each file's own owner decides between the
					// public and the user upload.
					await DuplicateFileAndAttachToFolder(child, targetParentId);
				}
			}
		}
		/// <summary>
		/// Returns null when the id is missing, is not a folder, or is deleted; otherwise a tree
		/// holding folders only.
		/// </summary>
		public async Task<TreeNodeDTO> GetFolderTreeAsync(int rootFolderId)
		{
			DmsFilesFolder root = await _dmsDB.DmsFilesFolders
				.Where(f => f.Id == rootFolderId && f.IsFolder == true && f.DeletedDate == null)
				.FirstOrDefaultAsync();
			if (root == null) return null;
			var rootNode = new TreeNodeDTO { Id = root.Id, Name = root.Name, IsFolder = true };
			await PopulateChildrenRecursive(rootNode);
			return rootNode;
		}
		/// <summary>
		/// Runs one query per folder. Children with IsFolder null or false are skipped, so files
		/// never appear in the tree.
		/// </summary>
		private async Task PopulateChildrenRecursive(TreeNodeDTO parentNode)
		{
			List<DmsFilesFolder> children = await _dmsDB.DmsFilesFolders
				.Where(f => f.ParentId == parentNode.Id && f.DeletedDate == null && f.IsCurrentVersion == true)
				.ToListAsync();
			foreach (DmsFilesFolder child in children)
			{
				if (!child.IsFolder.HasValue || child.IsFolder.Value == false)
				{
					continue;
				}
				var childNode = new TreeNodeDTO
				{
					Id = child.Id,
					Name = child.Name,
					IsFolder = true
				};
				await PopulateChildrenRecursive(childNode);
				// Each child is added after its own subtree is filled.
				parentNode.Children.Add(childNode);
			}
		}
		/// <summary>
		/// Works in two phases: template checks and freezing in one transaction, then registration
		/// and flow start in a separate one.
		/// </summary>
		public async Task<RegisterAndStartFlowResult> RegisterAndStartFlowAsync(int fileFolderId, int flowTemplateId, int userId, PetentDataDTO PetentData)
		{
			// This transaction may be null, so each use is guarded.
			IDbContextTransaction transaction = await BeginTemplateVersionTransactionAsync();
			try
			{
				// SingleAsync throws when fileFolderId does not exist, before any change is made.
				int? unitId = await _dmsDB.DmsFilesFolders.Where(f => f.Id == fileFolderId).Select(f => f.UnitId).SingleAsync();
				int? documentCategoryId = await _dmsDB.DmsFilesFolders.Where(f => f.Id == fileFolderId).Select(f => f.CategoryId).SingleAsync();
				// Checked only when the document has a category; the template may name it as its
				// CategoryId or inside CategoryIds.
				if (documentCategoryId.HasValue && !await _dmsDB.DmsFlowTamplates.AnyAsync(t => t.Id == flowTemplateId && (t.CategoryId == documentCategoryId || t.CategoryIds.Contains(documentCategoryId.Value))))
					throw new ArgumentException("Șablonul nu este disponibil pentru categoria documentului.");
				// Always checked: the template's category must belong to the same unit as the
				// document.
				if (!await _dmsDB.DmsFlowTamplates.AnyAsync(t => t.Id == flowTemplateId && t.Category != null && t.Category.UnitId == unitId))
					throw new ArgumentException("Șablonul nu aparține unității documentului.");
				await PreserveLegacyDocumentsAsync(null, unitId);
				// From here on flowTemplateId is the id returned by the freeze, and that id is
				// what the flow is started with.
				flowTemplateId = await FreezeTemplateGraphAsync(flowTemplateId);
				if (transaction != null) await transaction.CommitAsync();
			}
			finally
			{
				// Disposing without a commit rolls back the checks' side effects when an exception
				// escapes.
				if (transaction != null) await transaction.DisposeAsync();
			}
			// The first transaction is already disposed, so the next method finds none active and
			// opens its own serializable one.
			return await RegisterAndStartFrozenFlowAsync(fileFolderId, flowTemplateId, userId, PetentData);
		}

		/// <summary>
		/// Validates petitioner data, then builds the flow root and starts the flow; failures
		/// surface as exceptions, and a returned result always has Success true.
		/// </summary>
		private async Task<RegisterAndStartFlowResult> RegisterAndStartFrozenFlowAsync(int fileFolderId, int flowTemplateId, int userId, PetentDataDTO PetentData)
		{
			// Opens a serializable transaction only when none is active. With an outer
			// transaction, the commit and the job enqueue are left to the caller, and the first
			// step's tasks are created at once instead of after the commit.
			IDbContextTransaction transaction = _dmsDB.Instance.Database.CurrentTransaction == null
				? await _dmsDB.Instance.Database.BeginTransactionAsync(IsolationLevel.Serializable)
				: null;
			try
			{
				int? documentUnitId = await _dmsDB.DmsFilesFolders
					.Where(x => x.Id == fileFolderId)
					.Select(x => x.UnitId)
					.SingleAsync();
				// The petitioner directory is loaded for the document's unit and validation runs
				// before any write.
				PetentDirectory petentDirectory = await PetentDirectory.LoadAsync(_authDirectory, documentUnitId);
				petentDirectory.Validate(PetentData);
				List<DmsFilesFolder> groupedFiles = await SendToStepOpenFlow(fileFolderId, userId, PetentData);
				DmsFilesFolder? fileFolder = await _dmsDB.DmsFilesFolders
					.Include(f => f.Category)
					.FirstOrDefaultAsync(f => f.Id == fileFolderId);
				if (fileFolder == null || fileFolder.Category == null)
					throw new Exception("Fișierul sau folderul nu există sau nu are categorie.");
				// A category without abbreviation still yields a register number, using "N/A".
				string categoryAbbr = fileFolder.Category.Abbreviation ?? "N/A";
				// Throws if the document has no unit.
				int unitId = fileFolder.UnitId.Value;
				var (mainNumber, mainFormatted) = await _registrationService.GetNextRegisterNumber(unitId, null, categoryAbbr);
				int? secondaryNo = null;
				string secondaryFormatted = "";
				// Only an active secondary register of this category is used; without one,
				// secondaryNo stays null and the secondary number is an empty string.
				var secondaryRegister = await _dmsDB.DmsSecondaryRegisters
					.FirstOrDefaultAsync(r => r.CategoryId == fileFolder.Category.Id && r.IsActive);
				if (secondaryRegister != null)
				{
					var (secNumber, secFormatted) = await _registrationService
						.GetNextRegisterNumber(unitId, secondaryRegister.Id, categoryAbbr);
					secondaryNo = secNumber;
					secondaryFormatted = secFormatted;
				}
				string baseName = BuildRegisterFolderName(mainNumber, OraRomaniei(), categoryAbbr, secondaryNo);
				var flowName = await _dmsDB.DmsFlowTamplates
					.Where(t => t.Id == flowTemplateId)
					.Select(t => t.Name)
					.FirstOrDefaultAsync();
				// Uses the petitioner found by type and id, falling back to the representative
				// looked up as a person.
				var petentOrRepName = petentDirectory.Resolve(PetentData?.PetentType, PetentData?.PetentId)?.Name
									  ?? petentDirectory.Resolve("person", PetentData?.PetentRepresentativeId)?.Name;
				string customName = BuildUnderscoreName(new[] { baseName, flowName, petentOrRepName });
				// The clone under the custom name becomes the flow root that receives the grouped
				// files, deliverables and registration.
				int systemFolderId = await CloneWithCustomNameAsync(fileFolder, customName);
				await AttachGroupedFilesAsync(systemFolderId, userId, groupedFiles);
				var templateDeliverableIds = await _dmsDB.DmsFlowTemplateDeliverables
					.Where(d => d.FlowTemplateId == flowTemplateId)
					.Select(d => d.CategoryId)
					.ToListAsync();
				// Template and request ids are merged, non-positive ids dropped and duplicates
				// removed. For example, template [3, 5] and request [5, 0, 7] give [3, 5, 7].
				var fromRequest = (PetentData?.DeliverableCategoryIds ?? Array.Empty<int>()).Where(cid => cid > 0);
				var finalDeliverableIds = templateDeliverableIds.Concat(fromRequest).Where(cid => cid > 0).Distinct().ToList();
				if (finalDeliverableIds.Count > 0)
				{
					var rows = finalDeliverableIds.Select(cid => new DmsFlowDeliverable
					{
						FileFolderId = systemFolderId,
						CategoryId = cid,
						CreatedAt = OraRomaniei()
					}).ToList();
					_dmsDB.DmsFlowDeliverables.AddRange(rows);
					await _dmsDB.Instance.SaveChangesAsync();
				}
				// The list is handed on only when this method owns the transaction, so those
				// actions wait until after the commit.
				List<Func<Task>> postCommitActions = new List<Func<Task>>();
				await InitiateFlowAsync(systemFolderId, flowTemplateId, userId, transaction != null ? postCommitActions : null);
				await _registrationService.RegisterFileAsync(systemFolderId, PetentData, false, false);
				// Flushes the registration writes so the commit below includes them.
				await _dmsDB.Instance.SaveChangesAsync();
				if (transaction != null) await transaction.CommitAsync();
				// Read here and passed into the job, because the background job does not run
				// inside the current request.
				string clientPublicBaseUrl = ResolveClientPublicBaseUrl();
				if (transaction != null)
				{
					// Enqueued after the commit so the job reads committed rows.
					BackgroundJob.Enqueue<WorkFlowService>(service => service.ProcessStartedFlowPostCommitAsync(systemFolderId, userId, false, clientPublicBaseUrl));
				}
				if (transaction != null) await transaction.DisposeAsync();
				if (transaction != null)
				{
					// Run only after the commit and dispose, in the order InitiateFlowAsync added
					// them.
					foreach (Func<Task> action in postCommitActions)
						await action();
				}
				return new RegisterAndStartFlowResult
				{
					Success = true,
					MainRegisterNumber = mainFormatted,
					SecondaryRegisterNumber = secondaryFormatted,
					FlowRootFileFolderId = systemFolderId,
					RegistrationLabel = await _registrationService.GetRegistrationLabelAsync(systemFolderId)
				};
			}
			finally
			{
				// On an exception before the commit, disposing rolls back every write of this
				// phase.
				transaction?.Dispose();
			}
		}
	}
}
