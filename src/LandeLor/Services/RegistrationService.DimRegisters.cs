/*
 * Builds the list of a unit's open registers for one register type, turning each matching DMS
 * register row into a GeneralRegisterItemDTO with its workflow status, actions, options,
 * attachment and page counts and signature state. Batched lookups keyed by the matching file ids
 * run first (distributions, dossier links, email attachments, digital signatures, step codes,
 * security levels, directory sections) and are held in dictionaries. A single pass over the
 * registers then reads from those dictionaries. A file's status is its highest distribution step
 * id, mapped to a step code and then matched by name to a distribution status group. Register
 * types 1 and 2 get different option and action sets, and a copy option is added when neither
 * produced any.
 */
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using LandeLor.Authenticator;
using LandeLor.Extensions;
using LandeLor.Import.ABS;
using LandeLor.Interfaces;
using LandeLor.Models;
using LandeLor.Models.DocumentManageement;
using LandeLor.Models.GeneralSystem;
using LandeLor.Models.PetentDirectory;
using LandeLor.Resources;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class RegistrationService : IRegistrationService
    {
        /// <summary>
        /// A register is returned when its UnitId or its SectorId equals unitId, its RegisterTypeId
        /// equals secondaryRegisterId, IsExported is not true, and both DocumentSerial and
        /// RegisterTypeSerial are null; secondaryRegisterId is also copied into each item's
        /// RegisterType.
        /// </summary>
        public async Task<IEnumerable<GeneralRegisterItemDTO>> GetAllDimRegistersAsync(int unitId, int secondaryRegisterId, int? languageId)
        {
            // Every distribution status is loaded into memory so that the per-file lookups below
            // need no further database calls.
            var registerStatusDTOs = await _context.GetDmsRegisterDistributionStatuses().Select(r => new LandeLor.Models.DocumentManageement.RegisterStatusDTO
            {
                Id = r.Id,
                Name = r.Name,
                SecondaryName = r.SecondaryName,
                GroupName = r.GroupName
            }).ToListAsync();

            var registerStatusMap = registerStatusDTOs.ToDictionary(r => r.Id);
            // Keys are GroupName compared case-insensitively, so a step code such as "readytoseal"
            // still finds the "ReadyToSeal" group; ToDictionary throws if two statuses share a
            // GroupName or a GroupName is null.
            var statusByName = registerStatusDTOs.ToDictionary(r => r.GroupName, StringComparer.OrdinalIgnoreCase);

            // The query stays an unexecuted IQueryable and runs twice, once for ids here and once
            // for full rows with RegisterType in the loop below, so both runs must see the same
            // filter; IsExported != true also lets null count as not exported.
            var registers = _context.DmsRegisters.Include(r => r.RegisterType).Where(
                r => 
                (r.UnitId == unitId || r.SectorId == unitId)
                &&
                r.RegisterTypeId == secondaryRegisterId 
                &&
                r.IsExported != true 
                &&
                !r.DocumentSerial.HasValue &&
                !r.RegisterTypeSerial.HasValue);
            // These ids drive every batched lookup below; each Contains on them is sent to the
            // database as an IN list.
            var fileIds = await registers.Select(r => r.Id).ToListAsync();

            // Only distribution rows with a Status are kept; a file can have several rows and is
            // reduced to one status further down.
            var distributions = await _context.DmsFilesDistributions
                .Where(d => fileIds.Contains(d.FileId) && d.Status != null)
                .Select(d => new
                {
                    d.FileId,
                    d.Status
                }).ToListAsync();

            // Distinct ids of registers that have at least one dossier link; used only when a type
            // 1 register is in the CopyTaken group.
            var registerDossierLinks = await _context.DossierLinks
               .Where(link => fileIds.Contains(link.DocumentId))
               .Select(link => link.DocumentId)
               .Distinct()
               .ToListAsync();

            // With no registers an empty collection is used and the query is skipped; otherwise
            // the non-deleted email attachments of the registers are loaded with their page
            // counts.
            var registersWithAttachments = fileIds.Count == 0
               ? []
               : await _context.DmsEmailAttachments
                   .Where(attachment => attachment.IsDeleted != true && attachment.FileId != null && fileIds.Contains(attachment.FileId.Value))
                   .Select(attachment => new
                   {
                       FileId = attachment.FileId!.Value,
                       Id = attachment.Id,
                       TotalNopages = attachment.TotalNopages
                   })
                   .ToListAsync();

            // Counts all attachment rows per file, including those with no page count, e.g. three
            // rows for file 7 give 3.
            var attachmentsCountByFile = registersWithAttachments
                .GroupBy(attachment => attachment.FileId)
                .ToDictionary(group => group.Key, group => group.Count());

            // Sums pages only over rows with a TotalNopages value; for file 7 with pages 3, null
            // and 5 this gives 8 while the count above stays 3.
            var attachmentsPageCountByFile = registersWithAttachments
                .Where(attachment => attachment.TotalNopages.HasValue)
                .GroupBy(attachment => attachment.FileId)
                .ToDictionary(group => group.Key, group => group.Sum(attachment => attachment.TotalNopages!.Value));

            // For each non-deleted signature, the chosen attachment is the one flagged as final
            // signed first, then the most recently created, and both its id and its page count are
            // read from that same ordering.
            var registerWithDigitalAttachments = fileIds.Count == 0
                ? []
                : await _context.DmsDigitalSignatures
                    .Where(ds => ds.IsDeleted != true && fileIds.Contains(ds.FileId))
                    .Select(ds => new
                    {
                        ds.FileId,
                        DmsAttachmentsId = (int?)ds.DmsDigitalSignatureAttachments
                            .OrderByDescending(da => da.IsFinalSignedAttachment == true)
                            .ThenByDescending(da => da.CreatedAt)
                            .Select(da => (int?)da.AttachmentId)
                            .FirstOrDefault(),
                        DmsAttachmentsTotalNopages = (int?)ds.DmsDigitalSignatureAttachments
                            .OrderByDescending(da => da.IsFinalSignedAttachment == true)
                            .ThenByDescending(da => da.CreatedAt)
                            .Select(da => da.Attachment!.TotalNopages)
                            .FirstOrDefault(),
                        ds.IsSealed
                    }).ToListAsync();

            var latestDigitalSignaturesByFileId = registerWithDigitalAttachments
                .GroupBy(signature => signature.FileId)
                .ToDictionary(group => group.Key, group => group.First());

            // Zero and null statuses are dropped so that only real step ids are looked up.
            var stepIds = distributions.Select(d => d.Status ?? 0).Where(id => id > 0).ToHashSet();
            // Maps step id to step Code, the value later matched against status GroupName.
            var statusIdToCodeMap = await _context.DmsFilesSteps.Where(s => stepIds.Contains(s.Id)).Select(s => new
            {
                s.Id,
                s.Code
            }).ToDictionaryAsync(s => s.Id, s => s.Code);

            var fileStatusCodes = new Dictionary<int, string>();
            // Per file, picks the highest positive status id; statuses 3, 9 and 0 for file 7 give
            // 9, and a file whose statuses are all zero gets 0 and is skipped below.
            var uniqueDistribution = distributions.GroupBy(d => d.FileId).Select(g => (fileId: g.Key, statusId: g.Select(d => d.Status ?? 0)
                    .Where(id => id > 0).OrderByDescending(id => id).FirstOrDefault()
                ));

            foreach (var item in uniqueDistribution) 
            {
                // A file is left without a code when its status id is 0 or no step with that id
                // was found, and it then keeps the NotReadyYet default in the loop.
                if (item.statusId > 0 && statusIdToCodeMap.TryGetValue(item.statusId, out var code))
                {
                    fileStatusCodes[item.fileId] = code;
                }
            }

            // Only activated steps with both a Code and a SecondaryName take part in the id
            // lookups below.
            var steps = await _context.DmsFilesSteps.Where(x => x.Code != null && x.SecondaryName != null && x.IsActivated == true).ToListAsync();

            // Highest step id whose code ends with "Received"; null when there is none.
            var notReceivedStep = steps
                .OrderByDescending(s => s.Id)
                .FirstOrDefault(s => s.Code!.EndsWith("Received"));
            var receivedStep = steps
                .OrderBy(s => s.Id)
                .FirstOrDefault(s => !s.Code!.EndsWith("Received") && s.Code.EndsWith("Step1"));
            // Lowest step id whose code ends with "Step1"; with notReceivedId it decides whether
            // actions are enabled.
            var seenStep = steps
                .OrderBy(s => s.Id)
                .FirstOrDefault(s => s.Code!.EndsWith("Step1"));

            var notReceivedId = notReceivedStep?.Id;
            var receivedId = receivedStep?.Id;
            var seenId = seenStep?.Id;

            // Label for the copy option, taken from the group's SecondaryName, then its Name, then
            // a fixed text when the group is not defined.
            var toCopyLabel = statusByName.TryGetValue(Constants.DmsRegisterDistributionGroups.ToCopyGroup, out var toCopyStep)
                ? toCopyStep.SecondaryName ?? toCopyStep.Name
                : "نسخ";

            var copyToTakenActionLabel = statusByName.TryGetValue(Constants.DmsRegisterDistributionGroups.CopyTaken, out var copyToTakenAction)
                ? copyToTakenAction.SecondaryName ?? copyToTakenAction.Name
                : "نسخ";

            var customerWorkspaceConfigurations = await _petentClient.GetContactCustomerWorkspaceConfigurationsAsync(unitId, CancellationToken.None);

            var managementIds = customerWorkspaceConfigurations?
                .Select(c => c.SectionId).ToHashSet() ?? [];

            var securityLevels = await _context.DmsSecurityLevels.Select(s => new
            {
                s.Id,
                s.Name
            }).ToDictionaryAsync(s => (int?)s.Id, s => s.Name);

            var directory = await _directoryClient.FetchContactStateAsync(CancellationToken.None);

            // Section id to name, type and parent; the directory result is assumed non-null, and a
            // null Sections list gives an empty map so later lookups simply miss.
            Dictionary<int, (string Name, int? Type, int? ParentSectionId)> sectionsInfo = directory!.Sections == null
                ? new Dictionary<int, (string Name, int? Type, int? ParentSectionId)>()
                : directory.Sections.ToDictionary(d => d.Id, d => (d.Name, d.Type, d.ParentSectionId));

            var secondarySectorNames = secondaryRegisterId == 1
                ? directory.Sections?.Where(s => s.Type == 4)!.ToDictionary(s => s.Id, s => s.Name)!
                : (managementIds.Count == 0
                    ? []
                    : new PetentDirectory(directory.Employees!, directory.Contacts!,
                    [.. directory.Sections!.Where(s => s.Type == 4 && managementIds.Contains(s.Id))]).GetTreeFromRoot());

            var result = new List<GeneralRegisterItemDTO>();

            foreach (var item in await registers.ToListAsync())
            {
                // Lists are rebuilt for each register so that no actions or options carry over
                // from one item to the next.
                var optionDefinitions = new List<KeyValuePair<string, IEnumerable<WorkflowActionDTO>>>();
                var openers = new List<WorkflowActionDTO>();
                var responders = new List<WorkflowActionDTO>();
                var associates = new List<WorkflowActionDTO>();
                var actions = new List<WorkflowActionDTO>();
                var changeFileStatusOptions = new List<WorkflowActionDTO>();
                var readyToReviewOptions = new List<WorkflowActionDTO>();
                var readyToReviewOptionIsEnabled = 0;
                var changeStatusOptionsIsEnabled = 0;
                bool hasDigitalSignature = false;
                bool hasAttachments = false;
                // Default status used when the file has no mapped step code or the code matches no
                // group.
                var statusItem = new RegisterStatusDTO
                {
                    Id = Constants.FileStepStatus.NotReadyYet,
                    Name = "غير جاهزة",
                    GroupName = Constants.DmsRegisterDistributionGroups.NotReadyYet
                };
                // OrderRank is parsed with the current culture; text that cannot be parsed gives
                // 0, which later counts as order <= 2.
                var order = double.TryParse(item.OrderRank, out double parsedValue) ? parsedValue : default;

                // Both lookups must succeed, file id to step code and then code to status group,
                // or the default stays; e.g. a file with code "ReadyToSeal" takes that group's
                // status.
                statusItem = fileStatusCodes.TryGetValue(item.Id, out var code) && statusByName.TryGetValue(code, out var map) ? map : statusItem;

                if (statusItem != null)
                {
                    // For type 1, ready-to-review is enabled only while InProgress with
                    // AttachmentForm 1, and status change only in the review, seal and release
                    // groups.
                    if (item.RegisterTypeId == 1)
                    {
                        if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.InProgress && item.AttachmentForm == 1)
                        {
                            readyToReviewOptionIsEnabled = 1;
                        }

                        if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToReview ||
                            statusItem.GroupName == Constants.DmsRegisterDistributionGroups.Underreview ||
                            statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToSeal ||
                            statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToRelease)
                        {
                            changeStatusOptionsIsEnabled = 1;
                        }
                    }

                    // For type 2, ready-to-review is enabled only in ReadyToSeal with
                    // AttachmentForm 1.
                    if (item.RegisterTypeId == 2
                        && statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToSeal
                        && item.AttachmentForm == 1)
                    {
                        readyToReviewOptionIsEnabled = 1;
                    }

                    // Each item gets exactly one status-change entry and one ready-to-review
                    // entry, both carrying the current status and the enabled flags worked out
                    // above.
                    changeFileStatusOptions.Add(new WorkflowActionDTO
                    {
                        Name = statusItem.Name,
                        Status = statusItem.GroupName,
                        Value = statusItem.Id,
                        IsEnabled = changeStatusOptionsIsEnabled == 1
                    });
                    readyToReviewOptions.Add(new WorkflowActionDTO
                    {
                        Status = statusItem.GroupName,
                        Value = statusItem.Id,
                        IsEnabled = readyToReviewOptionIsEnabled == 1
                    });
                }

                if (item.RegisterTypeId == 1)
                {
                    if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToReview ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.RespondingLeaders)
                    {
                        // ReadyToReview and RespondingLeaders offer adding to the registry; the
                        // openers below are hidden when this option exists.
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(Constants.DmsRegisterDistributionGroups.AddToRegistry, []));
                    }

                    if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToReview ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.Underreview ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.RejectedByRespondingLeaders ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.AcceptedByRespondingLeaders ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToSend ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.RespondingLeaders)
                    {
                        // In these review-related groups a RespondingLeaders option is added,
                        // which hides the responder action built below.
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(Constants.DmsRegisterDistributionGroups.RespondingLeaders, []));
                    }
                    else
                    {
                        if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.CopyTaken)
                        {
                            if (!(registerDossierLinks?.Contains(item.Id) == true))
                            optionDefinitions.RemoveAll(o => o.Key == Constants.DmsRegisterDistributionGroups.RespondingLeaders);
                        }
                        else optionDefinitions.RemoveAll(o => o.Key == Constants.DmsRegisterDistributionGroups.RespondingLeaders);
                    }

                    // ReadyToSeal adds four options; the four seal-related associate actions below
                    // are visible only when the Seal option is present.
                    if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToSeal)
                    {
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(Constants.ProcsActions.Seal, []));
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(Constants.ProcsActions.Reject, []));
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(Constants.ProcsActions.RespondingLeaders, []));
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(Constants.ProcsActions.SentToRelease, []));
                    }

                    // Released, AddedToRegistry and Copy offer the copy-taken action under its
                    // configured label.
                    if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.Released ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.AddedToRegistry ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.Copy)
                    {
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(copyToTakenActionLabel, []));
                    }
                        
                }

                // Type 2 adds a ReadyToSeal option only with AttachmentForm 1, and both copy-taken
                // and add-to-registry options in the finished groups.
                if (item.RegisterTypeId == 2)
                {
                    if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToSeal &&
                        item.AttachmentForm == 1)
                    {
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(Constants.DmsRegisterDistributionGroups.ReadyToSeal, []));
                    }

                    if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.AddedToRegistry ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.Copy ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.CopyTaken ||
                        statusItem.GroupName == Constants.DmsRegisterDistributionGroups.Released)
                    {
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(copyToTakenActionLabel, new List<WorkflowActionDTO>()));
                        optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(Constants.DmsRegisterDistributionGroups.AddToRegistry, new List<WorkflowActionDTO>()));
                    }
                }

                if (item.RegisterTypeId == 1)
                {
                    // With nullable ids, notReceivedId <= 2 is false when the id is null, so a
                    // missing step disables the action; SentBy is "2" for order 2.0 or below and
                    // "1" for 3.5.
                    openers.Add(new WorkflowActionDTO
                    {
                        Name = Constants.GeneralRegisterTypes.RegisteryName,
                        Status = Constants.DmsRegisterDistributionGroups.AddToRegistry,
                        IsEnabled = notReceivedId <= 2 && seenId <= 2,
                        IsVisible = !optionDefinitions.Any(o => o.Key == Constants.DmsRegisterDistributionGroups.AddToRegistry),
                        SentBy = order <= 2 ? "2" : "1",
                    });

                    // Responders follow the same rule as openers, visible only when no
                    // RespondingLeaders option was added.
                    responders.Add(new WorkflowActionDTO
                    {
                        Name = Constants.DmsRegisterDistributionGroups.RespondingLeaders,
                        Status = Constants.DmsRegisterDistributionGroups.RespondingLeaders,
                        IsEnabled = notReceivedId <= 2 && seenId <= 2,
                        IsVisible = !optionDefinitions.Any(o => o.Key == Constants.DmsRegisterDistributionGroups.RespondingLeaders),
                        SentBy = order <= 2 ? "2" : "1",
                    });

                    // The four associates share one visibility test on the Seal option, so they
                    // show or hide together.
                    associates.Add(new WorkflowActionDTO
                    {
                        Name = Constants.ProcsActions.Seal,
                        Status = Constants.ProcsActions.Seal,
                        IsEnabled = notReceivedId <= 2 && seenId <= 2,
                        IsVisible = optionDefinitions.Any(o => o.Key == Constants.ProcsActions.Seal)
                    });
                    associates.Add(new WorkflowActionDTO
                    {
                        Name = Constants.ProcsActions.Reject,
                        Status = Constants.ProcsActions.Reject,
                        IsEnabled = notReceivedId <= 2 && seenId <= 2,
                        IsVisible = optionDefinitions.Any(o => o.Key == Constants.ProcsActions.Seal)
                    });
                    associates.Add(new WorkflowActionDTO
                    {
                        Name = Constants.ProcsActions.SendForReapproval,
                        Status = Constants.ProcsActions.RespondingLeaders,
                        IsEnabled = notReceivedId <= 2 && seenId <= 2,
                        IsVisible = optionDefinitions.Any(o => o.Key == Constants.ProcsActions.Seal)
                    });
                    associates.Add(new WorkflowActionDTO
                    {
                        Name = Constants.ProcsActions.SendForRelease,
                        Status = Constants.ProcsActions.SentToRelease,
                        IsEnabled = notReceivedId <= 2 && seenId <= 2,
                        IsVisible = optionDefinitions.Any(o => o.Key == Constants.ProcsActions.Seal)
                    });

                    // Only DocumentForm 1 reads a signature, using the first row for the file; a
                    // missing row or a null IsSealed leaves it false.
                    if (item.DocumentForm == 1)
                       hasDigitalSignature = registerWithDigitalAttachments?.FirstOrDefault(d => d.FileId == item.Id)?.IsSealed == true;

                    // Attachments count only with AttachmentForm 1, when the attachment service
                    // reports files for the register or at least one email attachment exists.
                    hasAttachments = item.AttachmentForm == 1 && (_pelvavioKronosysAttachmentService.AttachmentFiles(item.Id) || attachmentsCountByFile.GetValueOrDefault(item.Id) > 0);

                    // Opener and responder buttons are disabled while attachments exist but the
                    // document is not sealed; every action's Value is the not-received step id.
                    openers.ForEach(o =>
                    {
                        o.Value = notReceivedId;
                        o.IsActionButtonDisabled = hasAttachments && !hasDigitalSignature;
                    });
                    responders.ForEach(o =>
                    {
                        o.Value = notReceivedId;
                        o.IsActionButtonDisabled = hasAttachments && !hasDigitalSignature;
                    });
                    // Associates get the step id but never the disabled flag.
                    associates.ForEach(o => o.Value = notReceivedId);

                    // Actions are ordered openers, then responders, then associates.
                    actions.AddRange(openers);
                    actions.AddRange(responders);
                    actions.AddRange(associates);
                }

                if (item.RegisterTypeId == 2)
                {
                    // Only in ReadyToSeal does a type 2 register get the seal opener and three
                    // associates, all visible only with the ReadyToSeal option.
                    if (statusItem.GroupName == Constants.DmsRegisterDistributionGroups.ReadyToSeal)
                    {
                        openers.Add(new WorkflowActionDTO
                        {
                            Name = Constants.GeneralRegisterTypes.Seal,
                            Status = Constants.DmsRegisterDistributionGroups.ReadyToSeal,
                            IsEnabled = notReceivedId <= 2 && seenId <= 2,
                            IsVisible = optionDefinitions.Any(o => o.Key == Constants.DmsRegisterDistributionGroups.ReadyToSeal),
                        });

                        associates.Add(new WorkflowActionDTO
                        {
                            Name = Constants.ProcsActions.AddToRegistry,
                            Status = Constants.DmsRegisterDistributionGroups.AddedToRegistry,
                            IsEnabled = notReceivedId <= 2 && seenId <= 2,
                            IsVisible = optionDefinitions.Any(o => o.Key == Constants.DmsRegisterDistributionGroups.ReadyToSeal),
                        });
                        associates.Add(new WorkflowActionDTO
                        {
                            Name = Constants.ProcsActions.RespondingLeaders,
                            Status = Constants.ProcsActions.RespondingLeaders,
                            IsEnabled = notReceivedId <= 2 && seenId <= 2,
                            IsVisible = optionDefinitions.Any(o => o.Key == Constants.DmsRegisterDistributionGroups.ReadyToSeal),
                        });
                        associates.Add(new WorkflowActionDTO
                        {
                            Name = Constants.ProcsActions.SendForRelease,
                            Status = Constants.DmsRegisterDistributionGroups.SentForRelease,
                            IsEnabled = notReceivedId <= 2 && seenId <= 2,
                            IsVisible = optionDefinitions.Any(o => o.Key == Constants.DmsRegisterDistributionGroups.ReadyToSeal),
                        });
                    }
                    else
                    {
                        // Outside ReadyToSeal a single RespondingLeaders associate is shown when a
                        // copy-taken, add-to-registry or ReadyToSeal option exists.
                        associates.Add(new WorkflowActionDTO
                        {
                            Name = Constants.ProcsActions.RespondingLeaders,
                            Status = Constants.ProcsActions.RespondingLeaders,
                            IsEnabled = notReceivedId <= 2 && seenId <= 2,
                            IsVisible = optionDefinitions.Any(o => (o.Key == copyToTakenActionLabel ||
                            o.Key == Constants.DmsRegisterDistributionGroups.AddToRegistry) || o.Key == Constants.DmsRegisterDistributionGroups.ReadyToSeal)
                        });
                    }

                    // Same signature and attachment rules as for type 1; type 2 has no responders.
                    if (item.DocumentForm == 1)
                        hasDigitalSignature = registerWithDigitalAttachments?.FirstOrDefault(d => d.FileId == item.Id)?.IsSealed == true;

                    hasAttachments = item.AttachmentForm == 1 && (_pelvavioKronosysAttachmentService.AttachmentFiles(item.Id) || attachmentsCountByFile.GetValueOrDefault(item.Id) > 0);

                    openers.ForEach(o =>
                    {
                        o.Value = notReceivedId;
                        o.IsActionButtonDisabled = hasAttachments && !hasDigitalSignature;
                    });
                    associates.ForEach(o => o.Value = notReceivedId);

                    // Type 2 actions are openers followed by associates.
                    actions.AddRange(openers);
                    actions.AddRange(associates);
                }

                string toReceiverIds = "";
                string toImmediateActionLeaderIds = "";

                // For digital procedures PersonalRecipientId holds "leader,receiver", e.g. "12,34"
                // gives leader "12" and receiver "34"; any other count of parts leaves both empty,
                // which becomes null ids below.
                if (item.OpeningDocumentBasis == Constants.OpeningDocumentBasis.DigitalProcedure)
                {
                    var ids = item.PersonalRecipientId?.Split(',');
                    if (ids?.Length == 2)
                    {
                        toImmediateActionLeaderIds = ids[0];
                        toReceiverIds = ids[1];
                    }
                }

                // Every item ends with at least one option; when none was added, the copy label
                // becomes the only option and a copy action is put first among the associates.
                if (optionDefinitions.Count == 0)
                {
                    optionDefinitions.Add(new KeyValuePair<string, IEnumerable<WorkflowActionDTO>>(toCopyLabel, []));
                    associates.Insert(0, new WorkflowActionDTO
                    {
                        Name = toCopyLabel,
                        Status = Constants.DmsRegisterDistributionGroups.ToCopyGroup,
                        IsEnabled = true,
                        IsVisible = !optionDefinitions.Any(o => o.Key == toCopyLabel)
                    });
                }

                var registerIdValue = item.Id.ToString();

                int? sectionId = item.SectorId;
                // A null SectorId is looked up as 0; on a miss sectionInfo is the default tuple
                // with a null Name, so the delivery method name is used instead.
                sectionsInfo.TryGetValue(sectionId ?? 0, out var sectionInfo);

                // A null SecurityLevel gives no name; an unknown id gives null, and both end as an
                // empty string.
                string? securityLevelName = item.SecurityLevel != null ? securityLevels.GetValueOrDefault(item.SecurityLevel) : null;

                #region HasReceivedCopy
                // Runs one query per register: true when a non-deleted log entry leaves the hook
                // level with a copy-handling action, goes to another level, and is not the current
                // user's own copy-handling entry.
                bool hasReceivedCopy = _context.NewFilesLogs.Any(l => l.FileId == item.Id
                        && l.FromLevelNumber == Constants.GeneralRegisterTypes.NewFilesLogHookLevel
                        && l.Action != null
                        && l.Action.StartsWith(Constants.ProcsActions.HandlingCopyFilePrefix)
                        && !(l.Action.EndsWith($"{Constants.ProcsActions.HandlingCopyFilePrefix}{userId}") && l.FromEmployeeId == userId)
                        && l.LevelNumber != Constants.GeneralRegisterTypes.NewFilesLogHookLevel
                        && l.IsDeleted != true);
                #endregion

                #region file content
                // Another query per register, checking whether any stored content row exists for
                // the file.
                bool dmsFileContentExists = _context.DmsFileContents != null ? _context.DmsFileContents.Any(c => c.FileId == item.Id) : false;
                #endregion

                #region PagesNumber
                // Pages from the attachment service are added to the email attachment pages;
                // service 4 with attachments 8 gives 12, while a null or 0 from the service uses 8
                // alone, and 0 with no attachments.
                decimal? pagesNumber = _pelvavioKronosysAttachmentService.FilePageCounts_v2(item.Id);

                if (!pagesNumber.HasValue || pagesNumber == 0)
                {
                    pagesNumber = attachmentsPageCountByFile.GetValueOrDefault(item.Id);
                }
                else
                {
                    pagesNumber += attachmentsPageCountByFile.GetValueOrDefault(item.Id);
                }
                #endregion

                // AttachmentForm, DocumentForm, CreatedAt, UpdatedAt and HasEditedTextFile are
                // read with .Value, so a null in any of them throws InvalidOperationException and
                // ends the whole call; DocumentSubjectType is 4 for AttachmentForm 1, otherwise
                // DocumentForm plus 1, e.g. 2 gives 3.
                result.Add(new GeneralRegisterItemDTO
                {
                    Id = registerIdValue,
                    GeneralNumber=$"",
                    ResponseNumber=$"",
                    LeaderRank=$"",
                    Source = item.IncomingOperator?.Name ?? Constants.GeneralRegisterTypes.UserSource,
                    SecondarySourceId = int.TryParse(toReceiverIds, out int id1) ? id1 : null,
                    SecondarySourceName =
                        item.IncomingOperator?.Name ??
                        Constants.GeneralRegisterTypes.UserSource,
                    PrimarySourceId = int.TryParse(toImmediateActionLeaderIds, out int id2) ? id2 : null,
                    PrimarySourceName =
                        item.IncomingOperator?.Name ??
                        Constants.GeneralRegisterTypes.UserSource,
                    RegisterType = secondaryRegisterId,
                    DocumentType = item.DocumentType ?? 0,
                    DocumentSubject = item.DocumentSubject ?? "",
                    DocumentReelName = item.IncomingOperator?.Name ?? Constants.GeneralRegisterTypes.UserSource,
                    OutgoingCategoryId = item.OutgoingCategory ?? 0,
                    OutgoingCategory = item.OutgoingCategory?.ToString() ?? "",
                    DocumentReelType = Constants.GeneralRegisterTypes.ReelType1,
                    DeliveryMethodId = item.DeliveryMethodId ?? 0,
                    DeliveryMethodName = sectionId != null && sectionInfo.Name != null ? sectionInfo.Name : item.DeliveryMethod?.DeliveryMethodName,
                    Attachment = item.AttachmentsDate ?? "لا يوجد مرفقات",
                    TotalAttachmentCount = item.OriginalAttachNo ?? 0,
                    AttachmentForm = item.AttachmentForm!.Value,
                    AttachmentPagesCount = pagesNumber ?? 0,
                    DocumentForm = item.DocumentForm!.Value,
                    DocumentLocation = Constants.GeneralRegisterTypes.ElectronicPortalDesignationSuffix,
                    WorkflowState = item.Status,
                    WorkflowStatus = Constants.GeneralRegisterTypes.OpenerStatus,
                    Actions = actions,
                    Options = optionDefinitions,
                    SecurityLevelName = securityLevelName ?? "",
                    DocumentSubjectType = (item.AttachmentForm == 1 ? 3 : item.DocumentForm!.Value) + 1,
                    DocumentSubjectCode = item.OrderRank,
                    DocumentBriefSummary = item.BriefSummary ?? "",
                    IsExported = item.IsExported ?? false,
                    EntryDate = item.CreatedAt!.Value.Date.ToString("dd-MM-yyyy"),
                    EntryTime = item.CreatedAt!.Value.ToString("HH:mm"),
                    UpdatedDate = item.UpdatedAt!.Value.Date.ToString("dd-MM-yyyy"),
                    UpdatedTime = item.UpdatedAt!.Value.ToString("HH:mm"),
                    HasEditedTextFile = item.HasEditedTextFile!.Value,
                    FileContentExists = dmsFileContentExists,
                    IncomingEmpId = item.IncomingEmpId,
                    ReadyToReviewCount = item.ReadyToReviewCount ?? 0,
                    DocumentDate = item.DocumentDate ?? "",
                    DocumentDateTime = item.DocumentDateTime ?? "",
                    OriginalDocumentNumber = item.OriginalDocNo ?? 0,
                    OriginalDocumentDate = item.OriginalAttachDate ?? "",
                    OriginalEntrySerial = item.DocumentSerial,
                    OriginalEntryDate = item.DocumentGregorianDate,
                    PreviousRecordNumber = item.PreviousRecordNumber,
                    IncomingTrackingNo = item.IncomingTrackingNo,
                    IncomingCopyId = item.IncomingFileCopyId ?? 0,
                    RegisterTypeId = item.RegisterTypeId,
                    OriginalRecordNo = item.OriginalFileId ?? 0,
                    IsSealed = hasDigitalSignature,
                    HasAttachment = hasAttachments,
                    IsInRemotingMode = isInRemoteSigningMode,
                    IsClosed = false,
                    CopyFromTakenNumberText = hasReceivedCopy ? "1" : "0",
                    ImmediateActionLeaderIds = toImmediateActionLeaderIds,
                    ReceiverIds = toReceiverIds
                });
            }

            // One item per matching register, in the order the database returned them, since the
            // query sets no ordering.
            return result;
        }
    }
}
