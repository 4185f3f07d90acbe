/*
 * Assembles one list of a unit's registers from six tables: primary, secondary, outgoing, incoming
 * electronic, internal and internal outgoing. Each item carries its status text, a workflow step,
 * the latest action on that step and, for routing actions, a FromDepartmentName.
 * FindRegistersByTextAsync runs six queries that all build on one shared step query filtered by
 * onlyActive, then sends every step id they return to one batched history query, then sends user
 * ids taken from routing actions to one batched name lookup. The mapping loops read three lookups
 * built along the way (statuses by id, latest action by step and names by user id), so each must
 * be filled before the loops run. The other two methods, which read stamp values for a category
 * and count a unit's registers, query on their own and share no state with it.
 */
using System.Linq.Expressions;
using System.Transactions;
using DevExpress.Utils.Extensions;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using LandeLor.Authenticator;
using LandeLor.Models.DMS;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;
using static System.Formats.Asn1.AsnWriter;
using static LandeLor.Authenticator.PetentDirectory;
using RegisterStatus = LandeLor.Models.DocumentManageement.RegisterStatusDTO;

namespace LandeLor.Services
{
    public partial class RegistrationService : Interfaces.IRegistrationService
    {
        /// <summary>
        /// Gets the registers of all types (Incoming, Secondary, Outgoing, Electronic, Internal) of a unit with their latest workflow action.
        /// </summary>
        /// <param name="unitId">Unit whose registers are listed</param>
        /// <param name="onlyActive">Active flag the registers must have</param>
        /// <param name="languageId">Optional: language</param>
        /// <returns>List of matching registers with basic details</returns>

        public async Task<IEnumerable<GeneralRegisterItemDTO>> FindRegistersByTextAsync(int unitId, bool onlyActive, int? languageId)
        {
            // Get statuses
            var Statuses = await GetRegisterStatusesAsync();
            // Every mapping loop below takes StatusText from this lookup by the item's status id,
            // and StatusText stays null when that id is null or has no entry here.
            var StatusesById = Statuses.ToDictionaryOrDefault(x => x.StatusID);
            var StatusesByName = Statuses.ToDictionaryOrDefault(x => x.StatusName);

            // Prepare query for related DmsFilesStep - no need to wait for it to pass to the final query
            var allDmsFilesStep = _dmsDB.DmsFilesSteps.Where(s => s.IsActive == onlyActive);

            // Query 1: primary registers (join with branches)
            var primary = await (from r in _dmsDB.DmsRegisters
                                 from b in _dmsDB.DmsBranches
                                 where r.BranchId == b.BranchId
                                 where b.UnitId == unitId
                                 where r.IsActive == onlyActive
                                 where b.IsActive == onlyActive
                                 orderby r.Income0 descending, r.Income1 descending
                                 select new
                                 {
                                     // FileStepId is the step row with the highest FileStepId for this
                                     // register, of any step kind and finality, or null when there
                                     // is none. RoutingStepId is limited to non-final Routing
                                     // steps and is also null when none exists. A primary register
                                     // with no steps is still listed.
                                     r.RegisterId,
                                     r.Income0,
                                     r.Income1,
                                     r.FullName,
                                     r.StatusId,
                                     r.Comments,
                                     r.Created,
                                     r.UrgencyId,
                                     r.DuesDate,
                                     r.BranchId,
                                     FileStepId = (from s in allDmsFilesStep
                                                   where s.RefTableId == (int)FileType.Register
                                                   where s.RefRowId == r.RegisterId
                                                   orderby s.FileStepId descending
                                                   select s.FileStepId as int?).FirstOrDefault(),
                                     RoutingStepId = (from s in allDmsFilesStep
                                                      where s.RefTableId == (int)FileType.Register
                                                      where s.RefRowId == r.RegisterId
                                                      where s.StepId == (int)FileProcedureType.Routing && s.IsFinal == false
                                                      orderby s.FileStepId descending
                                                      select s.FileStepId as int?).FirstOrDefault()
                                 }).ToListAsync();

            // Query 2: secondary registers (join with secondary branches)
            var secondary = await (from s in _dmsDB.DmsSecondaryRegisters
                                   from sb in _dmsDB.DmsSecondaryBranches
                                   where s.SecondaryBranchId == sb.SecondaryBranchId
                                   where sb.Category.UnitId == unitId
                                   where s.IsActive == onlyActive
                                   where sb.IsActive == onlyActive
                                   orderby s.Income0 descending, s.Income1 descending
                                   select new
                                   {
                                       // The projected secondary rows are joined to their
                                       // non-final Routing steps by a plain from clause, so this
                                       // is an inner join. A secondary register with no such step
                                       // does not appear at all, and one with two such steps
                                       // appears twice, once per step. RegisterStatus is the fixed
                                       // text Regular, which later becomes the DType Secondary
                                       // Regular. onlyActive filters the register, its branch and,
                                       // through allDmsFilesStep, the step too.
                                       s.SecondaryRegisterId,
                                       s.Income0,
                                       s.Income1,
                                       s.CustomersFullName,
                                       s.StatusId,
                                       RegisterStatus = "Regular",
                                       s.Created,
                                       s.UrgencyId,
                                       s.DuesDate,
                                       s.SecondaryBranchId
                                   } into sr
                                   from s2 in allDmsFilesStep
                                   where s2.RefTableId == (int)FileType.SecondaryRegister
                                   where s2.RefRowId == sr.SecondaryRegisterId
                                   where s2.StepId == (int)FileProcedureType.Routing && s2.IsFinal == false
                                   orderby s2.StepId descending
                                   select new
                                   {
                                       // Unlike the primary query, the matched step's FileStepId
                                       // fills both FileStepId and RoutingStepId. The cast to int?
                                       // gives this list the same nullable shape as primary, so
                                       // both can go through the same HasValue filter when step
                                       // ids are gathered; here it is never null. Every matched
                                       // step has the Routing StepId, so the orderby leaves row
                                       // order to the database, and the list is sorted by
                                       // SecondaryRegisterId before mapping in any case.
                                       SecondaryRegisterId = sr.SecondaryRegisterId,
                                       sr.Income0,
                                       sr.Income1,
                                       sr.CustomersFullName,
                                       sr.StatusId,
                                       sr.RegisterStatus,
                                       sr.Created,
                                       sr.UrgencyId,
                                       sr.DuesDate,
                                       sr.SecondaryBranchId,
                                       FileStepId = (int?)s2.FileStepId,
                                       RoutingStepId = (int?)s2.FileStepId
                                   }).ToListAsync();

            // Query 3: outgoing registers
            var outgoing = await (from o in _dmsDB.DmsOutgoingFiles
                                  where o.UnitId == unitId
                                  from s in allDmsFilesStep
                                  where s.RefTableId == (int)FileType.Outgoing
                                  where s.RefRowId == o.OutgoingFileId
                                  where s.StepId == (int)FileProcedureType.Routing && s.IsFinal == false
                                  orderby s.StepId descending
                                  select new
                                  {
                                      // Outgoing files are filtered by unit only, and onlyActive
                                      // reaches them only through the step query. A file is listed
                                      // when it has a non-final Routing step whose IsActive equals
                                      // onlyActive, and it is listed once per such step.
                                      // FileStepId stays a non-nullable int here, which is why the
                                      // step id gathering for this list filters with id > 0 rather
                                      // than HasValue.
                                      OutgoingFileId = o.OutgoingFileId,
                                      o.Income0,
                                      o.Income1,
                                      o.SenderFullName,
                                      o.StatusId,
                                      o.RegisterStatus,
                                      o.Created,
                                      o.UrgencyId,
                                      o.DuesDate,
                                      FileStepId = s.FileStepId,
                                      RoutingStepId = (int?)s.FileStepId
                                  }).ToListAsync();

            // Query 4: incoming electronic
            var incomingElectronic = await (from ie in _dmsDB.DmsIncomingElectronicFiles
                                            join b in _dmsDB.DmsBranches on ie.BranchId equals b.BranchId
                                            from uis in _dmsDB.DmsUnitInSignatures
                                            join u in _dmsDB.DmsUnits on uis.UnitId equals u.UnitId
                                            from s in allDmsFilesStep
                                            where s.RefTableId == (int)FileType.Incoming
                                            where s.RefRowId == ie.IncomingElectronicFileId
                                            where s.FileStepId == uis.FileStepId
                                            where s.StepId == (int)FileProcedureType.Routing
                                            where s.IsFinal == false
                                            where uis.IsActive == true
                                            where uis.UnitInSignatureId == ie.ElectronicRecipientId
                                            where u.IsActive == true
                                            where b.UnitId == unitId
                                            orderby s.StepId descending
                                            select new
                                            {
                                                // An incoming electronic file is listed only when
                                                // all of these links hold together: its branch
                                                // belongs to the unit; its ElectronicRecipientId
                                                // names an active unit-in-signature row whose unit
                                                // is active; that signature row points at a step
                                                // through FileStepId; and that step is a non-final
                                                // Routing step of this file. Only the branch's unit
                                                // is compared with unitId, not the signature row's
                                                // unit. UrgencyId and DuesDate are typed nulls so
                                                // the mapping code can treat this list like the
                                                // others.
                                                IncomingElectronicFileId = ie.IncomingElectronicFileId,
                                                ie.Income0,
                                                ie.Income1,
                                                ie.SaveDate,
                                                ie.FileStatusId,
                                                ie.RecipientName,
                                                DType = "Incoming Electronic",
                                                UrgencyId = (int?)null,
                                                DuesDate = (DateTime?)null,
                                                FileStepId = s.FileStepId,
                                                RoutingStepId = (int?)s.FileStepId
                                            }).ToListAsync();

            // Query 5: internal registers
            var internalregister = await (from ir in _dmsDB.DmsInternalRegisters
                                          from s in allDmsFilesStep
                                          where s.RefTableId == (int)FileType.InternalRegister
                                          where s.RefRowId == ir.InternalRegisterId
                                          where s.StepId == (int)FileProcedureType.Routing
                                          where s.IsFinal == false 
                                          where ir.IsActive == true
                                          where ir.UnitId == unitId
                                          orderby s.StepId descending
                                          select new
                                          {
                                              // Internal registers must be active whatever
                                              // onlyActive says, while their steps still follow
                                              // onlyActive through allDmsFilesStep. FullName is a
                                              // typed null, so items from this list carry no name.
                                              // As with the other step-joined lists, a register
                                              // with several non-final Routing steps gives one row
                                              // per step.
                                              internalregisterId = ir.InternalRegisterId,
                                              ir.Income0,
                                              ir.Income1,
                                              FullName = (string?)null,
                                              ir.StatusId,
                                              DType = "Internal",
                                              ir.Created,
                                              ir.UrgencyId,
                                              ir.DuesDate,
                                              FileStepId = s.FileStepId,
                                              RoutingStepId = (int?)s.FileStepId
                                          }).ToListAsync();

            // Query 6 Internal Outgoing Register
            var internaloutgoingregisters = await (from o in _dmsDB.DmsInternalOutgoingRegisters
                                                   where o.UnitId == unitId
                                                   from s in allDmsFilesStep
                                                   where s.RefTableId == (int)FileType.InternalOutgoingRegister
                                                   where s.RefRowId == o.InternalOutgoingRegisterId
                                                   where s.StepId == (int)FileProcedureType.Routing && s.IsFinal == false
                                                   orderby s.StepId descending
                                                   select new
                                                   {
                                                       // Internal outgoing registers follow the outgoing
                                                       // pattern: the register is filtered by unit only,
                                                       // the step must be a non-final Routing step matching
                                                       // onlyActive, and DType is fixed to
                                                       // InternalOutgoing.
                                                       OutgoingInternalFileId = o.InternalOutgoingRegisterId,
                                                       o.Income0,
                                                       o.Income1,
                                                       o.SenderFullName,
                                                       o.StatusId,
                                                       DType = "InternalOutgoing",
                                                       o.Created,
                                                       o.UrgencyId,
                                                       o.DuesDate,
                                                       FileStepId = s.FileStepId,
                                                       RoutingStepId = (int?)s.FileStepId
                                                   }).ToListAsync();

            // Preload last FileStepHistory action type for registers (join table by StepId)
            // For each distinct StepId from registers and secondary registers, find latest Action by CreateDate
            var distinctStepIds = primary.Select(p => p.FileStepId).Where(id => id.HasValue).Select(id => id.Value).Distinct()
                .Concat(secondary.Select(s => s.FileStepId).Where(id => id.HasValue).Select(id => id.Value)).Distinct().ToList();

            // Distinct OutgoingFileStepIds from outgoing
            var outgoingStepIds = outgoing.Select(o => o.FileStepId).Where(id => id > 0).Distinct().ToList();

            // Distinct IncomingElectronicFileStepIds
            var incomingElectronicStepIds = incomingElectronic.Select(ie => ie.FileStepId).Where(id => id > 0).Distinct().ToList();

            // Distinct InternalRegister
            var internalRegisterStepIds = internalregister.Select(o => o.FileStepId).Where(id => id > 0).Distinct().ToList();

            // Distinct InternalOutgoingRegisters
            var internalOutgoingRegisterStepIds = internaloutgoingregisters.Select(o => o.FileStepId).Where(id => id > 0).Distinct().ToList();

            // Combine all distinct step ids
            var allStepIds = distinctStepIds.Concat(outgoingStepIds).Concat(incomingElectronicStepIds).Concat(internalRegisterStepIds).Concat(internalOutgoingRegisterStepIds).Distinct().ToList();

            // Maps a step id to the newest history action of that step. It is filled once below
            // and then read both by the user id loops and by the item loops, so it must be
            // complete before either runs. A step with no history row has no entry, and its item
            // gets no ActionName, Notes or FromDepartmentName.
            var latestActionsDict = new Dictionary<int, WorkflowActionDTO>();

            // With no step ids at all, the history query is skipped and the dictionary stays
            // empty. Otherwise one query fetches every history row of every collected step, with
            // allStepIds sent as a Contains filter, and the newest row per step is picked in
            // memory.
            if (allStepIds.Any())
            {
                // Preload last history per step for registers
                var rows = await (from h in _dmsDB.DmsFileStepHistories
                                     join at in _dmsDB.DmsWorkflowActionTypes on h.ActionId equals at.ActionId
                                     where allStepIds.Contains(h.StepId)
                                     orderby h.StepId, h.CreateDate descending
                                  select new 
                                     { h.StepId, 
                                         WorkflowActionDTO = new WorkflowActionDTO { ActionId = h.ActionId, ActionName = at.ActionName, CreateDate = h.CreateDate, PetentName = h.PersonName , Notes = h.Notes} 
                                     }).ToListAsync();

                // Pick the first (latest) per StepId
                foreach (var r in rows)
                {
                    // Rows arrive grouped by StepId with the newest CreateDate first, so the first
                    // row seen for a step is its latest action and later rows for that step are
                    // ignored. For example, if step 7 has one entry created at 10:00 and another
                    // at 12:00, only the 12:00 entry is kept. When two entries share the newest
                    // CreateDate, the one kept depends on the order the database returns them in.
                    if (!latestActionsDict.ContainsKey(r.StepId))
                    {
                        latestActionsDict[r.StepId] = r.WorkflowActionDTO;
                    }
                }
            }

            /* Code BEGIN For setting FromDepartmentName */
            // Collect user IDs that need names
            var userIdsForNames = new List<int>();

            // The six loops below pick out the rows whose FromDepartmentName may come from a name
            // lookup. The latest action on the item's step must be a Routing action, and its
            // PetentName must parse as an integer; any other row needs no lookup. Ids are not
            // de-duplicated, so the same user id can be added more than once, and the list is
            // passed on as it is.
            foreach (var row in primary)
            {
                // A primary register with no step has a null FileStepId, and HasValue keeps such
                // rows out of the dictionary lookup.
                if (row.FileStepId.HasValue && latestActionsDict.TryGetValue(row.FileStepId.Value, out var action) && action.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                {
                    // Only a PetentName that int.TryParse accepts, such as 42, is treated as a
                    // user id; text such as a department name is left to be shown as stored.
                    if (int.TryParse(action.PetentName, out var userId))
                    {
                        userIdsForNames.Add(userId);
                    }
                }
            }

            foreach (var row in secondary)
            {
                // Every secondary row comes from a matched step, so HasValue is always true here,
                // and the rest of the check matches the primary loop.
                if (row.FileStepId.HasValue && latestActionsDict.TryGetValue(row.FileStepId.Value, out var action) && action.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                {
                    if (int.TryParse(action.PetentName, out var userId))
                    {
                        userIdsForNames.Add(userId);
                    }
                }
            }

            foreach (var row in outgoing)
            {
                // Outgoing FileStepId is non-nullable, so the lookup runs on it directly; the same
                // holds for the three loops that follow.
                if (latestActionsDict.TryGetValue(row.FileStepId, out var action) && action.ActionId == (int)FileActionType.Routing  && !string.IsNullOrWhiteSpace(action.PetentName))
                {
                    if (int.TryParse(action.PetentName, out var userId))
                    {
                        userIdsForNames.Add(userId);
                    }
                }
            }

            // The step id used here is the step reached through the file's unit-in-signature row.
            foreach (var row in incomingElectronic)
            {
                if (latestActionsDict.TryGetValue(row.FileStepId, out var action) && action.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                {
                    if (int.TryParse(action.PetentName, out var userId))
                    {
                        userIdsForNames.Add(userId);
                    }
                }
            }

            foreach (var row in internalregister)
            {
                if (latestActionsDict.TryGetValue(row.FileStepId, out var action) && action.ActionId == (int)FileActionType.Routing  && !string.IsNullOrWhiteSpace(action.PetentName))
                {
                    if (int.TryParse(action.PetentName, out var userId))
                    {
                        userIdsForNames.Add(userId);
                    }
                }
            }

            foreach (var row in internaloutgoingregisters)
            {
                if (latestActionsDict.TryGetValue(row.FileStepId, out var action) && action.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                {
                    if (int.TryParse(action.PetentName, out var userId))
                    {
                        userIdsForNames.Add(userId);
                    }
                }
            }

            // Fetch real names for these user ids
            var userNamesDict = new Dictionary<int, string>();
            // The authenticator is called only when at least one id was found. If it returns null,
            // an empty dictionary takes its place, so the lookups below never run against null.
            if (userIdsForNames.Any())
            {
                userNamesDict = (await _authenticator.GetUserNamesByIdsAsync(userIdsForNames)) ?? new Dictionary<int, string>();
            }
            /* Code END of setting FromDepartmentName */

            // Build combined result list
            var combined = new List<GeneralRegisterItemDTO>();

            // Sort each list by RegisterId descending
            primary.Sort((p, n) => n.RegisterId.CompareTo(p.RegisterId));
            // As with the primary sort above, each list is sorted on its own id, newest first, and
            // this replaces the Income0/Income1 order from the queries. List.Sort is not stable,
            // so rows that share an id, such as a register listed once per routing step, may end
            // up in any order among themselves.
            secondary.Sort((p, n) => n.SecondaryRegisterId.CompareTo(p.SecondaryRegisterId));
            outgoing.Sort((p, n) => n.OutgoingFileId.CompareTo(p.OutgoingFileId));
            incomingElectronic.Sort((p, n) => n.IncomingElectronicFileId.CompareTo(p.IncomingElectronicFileId));
            internalregister.Sort((p, n) => n.internalregisterId.CompareTo(p.internalregisterId));
            internaloutgoingregisters.Sort((p, n) => n.OutgoingInternalFileId.CompareTo(p.OutgoingInternalFileId));

            // Items are appended list by list, so combined holds all primary items first, then
            // secondary, outgoing, incoming electronic, internal and internal outgoing items; the
            // id order holds only inside each block. RegisterId comes from a different table in
            // each block, so the same number can appear in two blocks, and DType tells them apart.
            foreach (var r in primary)
            {
                // Null Income0 and Income1 become 0, and a register with no open routing step gets
                // RoutingStepId 0. A primary register with no step at all keeps FileStepId null
                // and so gets no action data. Comments are filled only in this block.
                var item = new GeneralRegisterItemDTO
                {
                    RegisterId = r.RegisterId,
                    Income0 = r.Income0 ?? 0,
                    Income1 = r.Income1 ?? 0,
                    FullName = r.FullName,
                    StatusId = r.StatusId,
                    StatusText = r.StatusId.HasValue && StatusesById.TryGetValue(r.StatusId.Value, out var st) ? st.StatusText : null,
                    FileStepId = r.FileStepId,
                    DType = "General",
                    UrgencyId = r.UrgencyId,
                    Created = r.Created,
                    Comments = r.Comments,
                    DuesDate = r.DuesDate,
                    BranchId = r.BranchId,
                    RoutingStepId = r.RoutingStepId ?? 0
                };
                // Items with no step id, or with no history on their step, skip this block and
                // leave ActionName, Notes and FromDepartmentName unset.
                if (item.FileStepId.HasValue && latestActionsDict.TryGetValue(item.FileStepId.Value, out var action))
                {
                    item.ActionName = action.ActionName;
                    // A null Notes on the action leaves the item's Notes null.
                    item.Notes = action?.Notes?.ToString();
                    // FromDepartmentName is set only when the latest action is Routing and
                    // PetentName is not blank; any other action leaves it unset even when
                    // PetentName has a value.
                    if (action?.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                    {
                        // A numeric PetentName found in userNamesDict is replaced by the returned
                        // name. Anything else is shown as stored: a PetentName of 42 with no entry
                        // for 42 shows 42, and a non-numeric PetentName shows its own text.
                        if (int.TryParse(action.PetentName, out var userId) && userNamesDict.ContainsKey(userId))
                        {
                            item.FromDepartmentName = userNamesDict[userId];
                        }
                        else
                        {
                            item.FromDepartmentName = action.PetentName;
                        }
                    }
                }
                combined.Add(item);
            }

            foreach (var s in secondary)
            {
                // DType joins the fixed Regular status into Secondary Regular. BranchId takes the
                // secondary branch id, which comes from the secondary branch table rather than the
                // branch table used by primary items, and Comments is null.
                var item = new GeneralRegisterItemDTO
                {
                    RegisterId = s.SecondaryRegisterId,
                    Income0 = s.Income0 ?? 0,
                    Income1 = s.Income1 ?? 0,
                    FullName = s.CustomersFullName,
                    StatusId = s.StatusId,
                    StatusText = s.StatusId.HasValue && StatusesById.TryGetValue(s.StatusId.Value, out var st) ? st.StatusText : null,
                    FileStepId = s.FileStepId,
                    DType = "Secondary " + s.RegisterStatus,
                    UrgencyId = s.UrgencyId,
                    Created = s.Created,
                    Comments = null,
                    DuesDate = s.DuesDate,
                    BranchId = s.SecondaryBranchId,
                    RoutingStepId = s.RoutingStepId ?? 0
                };
                // The same action and sender rules as in the primary block apply here.
                if (item.FileStepId.HasValue && latestActionsDict.TryGetValue(item.FileStepId.Value, out var action))
                {
                    item.ActionName = action.ActionName;
                    item.Notes = action?.Notes?.ToString();
                    if (action?.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                    {
                        if (int.TryParse(action.PetentName, out var userId) && userNamesDict.ContainsKey(userId))
                        {
                            item.FromDepartmentName = userNamesDict[userId];
                        }
                        else
                        {
                            item.FromDepartmentName = action.PetentName;
                        }
                    }
                }
                combined.Add(item);
            }

            foreach (var o in outgoing)
            {
                // DType appends the outgoing file's RegisterStatus to the word Outgoing; a null
                // RegisterStatus leaves Outgoing followed by a space. BranchId is null in this
                // block and in every block after it.
                var item = new GeneralRegisterItemDTO
                {
                    RegisterId = o.OutgoingFileId,
                    Income0 = o.Income0 ?? 0,
                    Income1 = o.Income1 ?? 0,
                    FullName = o.SenderFullName,
                    StatusId = o.StatusId,
                    StatusText = o.StatusId.HasValue && StatusesById.TryGetValue(o.StatusId.Value, out var st) ? st.StatusText : null,
                    FileStepId = o.FileStepId,
                    DType = "Outgoing " + o.RegisterStatus,
                    UrgencyId = o.UrgencyId,
                    Created = o.Created,
                    Comments = null,
                    DuesDate = o.DuesDate,
                    BranchId = null,
                    RoutingStepId = o.RoutingStepId ?? 0
                };
                // Every outgoing row came from a matched step, so HasValue is always true here,
                // and only a missing history entry skips the action data.
                if (item.FileStepId.HasValue && latestActionsDict.TryGetValue(item.FileStepId.Value, out var action))
                {
                    item.ActionName = action.ActionName;
                    item.Notes = action?.Notes?.ToString();
                    if (action?.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                    {
                        if (int.TryParse(action.PetentName, out var userId) && userNamesDict.ContainsKey(userId))
                        {
                            item.FromDepartmentName = userNamesDict[userId];
                        }
                        else
                        {
                            item.FromDepartmentName = action.PetentName;
                        }
                    }
                }
                combined.Add(item);
            }

            foreach (var ie in incomingElectronic)
            {
                // Created takes the file's SaveDate, StatusId and StatusText come from
                // FileStatusId, and FullName holds the recipient name. UrgencyId and DuesDate are
                // null for every item in this block.
                var item = new GeneralRegisterItemDTO
                {
                    RegisterId = ie.IncomingElectronicFileId,
                    Income0 = ie.Income0 ?? 0,
                    Income1 = ie.Income1 ?? 0,
                    FullName = ie.RecipientName,
                    StatusId = ie.FileStatusId,
                    StatusText = ie.FileStatusId.HasValue && StatusesById.TryGetValue(ie.FileStatusId.Value, out var st) ? st.StatusText : null,
                    FileStepId = ie.FileStepId,
                    DType = ie.DType,
                    UrgencyId = ie.UrgencyId,
                    Created = ie.SaveDate,
                    Comments = null,
                    DuesDate = null,
                    BranchId = null,
                    RoutingStepId = ie.RoutingStepId ?? 0
                };
                if (item.FileStepId.HasValue && latestActionsDict.TryGetValue(item.FileStepId.Value, out var action))
                {
                    item.ActionName = action.ActionName;
                    item.Notes = action?.Notes?.ToString();
                    if (action?.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                    {
                        if (int.TryParse(action.PetentName, out var userId) && userNamesDict.ContainsKey(userId))
                        {
                            item.FromDepartmentName = userNamesDict[userId];
                        }
                        else
                        {
                            item.FromDepartmentName = action.PetentName;
                        }
                    }
                }
                combined.Add(item);
            }

            foreach (var ir in internalregister)
            {
                // FullName is null for every internal register item, and DType is Internal.
                var item = new GeneralRegisterItemDTO
                {
                    RegisterId = ir.internalregisterId,
                    Income0 = ir.Income0 ?? 0,
                    Income1 = ir.Income1 ?? 0,
                    FullName = ir.FullName,
                    StatusId = ir.StatusId,
                    StatusText = ir.StatusId.HasValue && StatusesById.TryGetValue(ir.StatusId.Value, out var st) ? st.StatusText : null,
                    FileStepId = ir.FileStepId,
                    DType = ir.DType,
                    UrgencyId = ir.UrgencyId,
                    Created = ir.Created,
                    Comments = null,
                    DuesDate = ir.DuesDate,
                    BranchId = null,
                    RoutingStepId = ir.RoutingStepId ?? 0
                };
                if (item.FileStepId.HasValue && latestActionsDict.TryGetValue(item.FileStepId.Value, out var action))
                {
                    item.ActionName = action.ActionName;
                    item.Notes = action?.Notes?.ToString();
                    if (action?.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                    {
                        if (int.TryParse(action.PetentName, out var userId) && userNamesDict.ContainsKey(userId))
                        {
                            item.FromDepartmentName = userNamesDict[userId];
                        }
                        else
                        {
                            item.FromDepartmentName = action.PetentName;
                        }
                    }
                }
                combined.Add(item);
            }

            foreach (var io in internaloutgoingregisters)
            {
                // Internal outgoing items take the sender's name as FullName, as outgoing items
                // do.
                var item = new GeneralRegisterItemDTO
                {
                    RegisterId = io.OutgoingInternalFileId,
                    Income0 = io.Income0 ?? 0,
                    Income1 = io.Income1 ?? 0,
                    FullName = io.SenderFullName,
                    StatusId = io.StatusId,
                    StatusText = io.StatusId.HasValue && StatusesById.TryGetValue(io.StatusId.Value, out var st) ? st.StatusText : null,
                    FileStepId = io.FileStepId,
                    DType = io.DType,
                    UrgencyId = io.UrgencyId,
                    Created = io.Created,
                    Comments = null,
                    DuesDate = io.DuesDate,
                    BranchId = null,
                    RoutingStepId = io.RoutingStepId ?? 0
                };
                if (item.FileStepId.HasValue && latestActionsDict.TryGetValue(item.FileStepId.Value, out var action))
                {
                    item.ActionName = action.ActionName;
                    item.Notes = action?.Notes?.ToString();
                    if (action?.ActionId == (int)FileActionType.Routing && !string.IsNullOrWhiteSpace(action.PetentName))
                    {
                        if (int.TryParse(action.PetentName, out var userId) && userNamesDict.ContainsKey(userId))
                        {
                            item.FromDepartmentName = userNamesDict[userId];
                        }
                        else
                        {
                            item.FromDepartmentName = action.PetentName;
                        }
                    }
                }
                combined.Add(item);
            }

            // The result is never null; when no table has matching rows, it is an empty list.
            return combined;
        }

        /// <summary>
        /// Returns StampX as the first element and StampY as the second, both read from the first
        /// active secondary register in the given category; the tuple's element names do not change
        /// which columns are read.
        /// </summary>
        public async Task<(int uOutgoing, int uArchive)> GetSignatureUrgenciesAsync(int? categoryId)
        {
            // With no category, no query runs and both values are 10.
            if (!categoryId.HasValue) return (10, 10);

            // The query has no ordering, so when several active secondary registers share the
            // category, the database decides which one supplies the values. AsNoTracking keeps the
            // loaded entity out of the change tracker.
            var r = await _dmsDB.DmsSecondaryRegisters.AsNoTracking().FirstOrDefaultAsync(r => r.CategoryId == categoryId.Value && r.IsActive);
            // Each value falls back to 10 on its own: no matching register gives (10, 10), and a
            // register with StampX 5 and a null StampY gives (5, 10).
            return (r?.StampX ?? 10, r?.StampY ?? 10);
        }

        /// <summary>
        /// Gets counts of the registers of a unit, by kind, for the current month.
        /// </summary>
        public async Task<RegisterStatsDTO> GetRegisterStatsAsync(int unitId, int currentUserId)
        {
            // Query primary registers joined with branches
            var primaryStats = await (from r in _dmsDB.DmsRegisters
                                      from b in _dmsDB.DmsBranches
                                      where r.BranchId == b.BranchId
                                      where b.UnitId == unitId
                                      where r.IsActive && b.IsActive
                                      select r.Created).ToListAsync();

            // Query secondary registers joined with secondary branches
            var secondaryStats = await (from s in _dmsDB.DmsSecondaryRegisters
                                        from sb in _dmsDB.DmsSecondaryBranches
                                        where s.SecondaryBranchId == sb.SecondaryBranchId
                                        where sb.Category.UnitId == unitId
                                        where s.IsActive && sb.IsActive
                                        select s.Created).ToListAsync();

            // Query outgoing
            var outgoingStats = await (from o in _dmsDB.DmsOutgoingFiles
                                       where o.UnitId == unitId
                                       select o.Created).ToListAsync();

            // Query incoming electronic
            var incomingElectronicStats = await (from ie in _dmsDB.DmsIncomingElectronicFiles
                                                 join b in _dmsDB.DmsBranches on ie.BranchId equals b.BranchId
                                                 from uis in _dmsDB.DmsUnitInSignatures
                                                 join u in _dmsDB.DmsUnits on uis.UnitId equals u.UnitId
                                                 where b.UnitId == unitId
                                                 where uis.IsActive == true
                                                 where uis.UnitInSignatureId == ie.ElectronicRecipientId
                                                 where u.IsActive == true
                                                 select ie.SaveDate).ToListAsync();

            // Query internal registers
            var internalRegisterStats = await (from ir in _dmsDB.DmsInternalRegisters
                                               where ir.UnitId == unitId
                                               select ir.Created).ToListAsync();

            // Query internal outgoing registers
            var internalOutgoingRegisterStats = await (from o in _dmsDB.DmsInternalOutgoingRegisters
                                                       where o.UnitId == unitId
                                                       select o.Created).ToListAsync();

            // Counts for the current month
            var registerRegularItemsCount = primaryStats.Count(r => r.Year == DateTime.Now.Year && r.Month == DateTime.Now.Month);
            // Only the Created dates are loaded, and the month filter runs in memory against
            // DateTime.Now, so it follows the local clock of the machine running the code. A row
            // counts only when both its year and its month match, so a row from the same month of
            // the previous year is left out.
            var secondaryRegularItemsCount = secondaryStats.Count(s => s.Year == DateTime.Now.Year && s.Month == DateTime.Now.Month);
            // The incoming figure adds the active primary and active secondary registers of the
            // unit created in the current month.
            var incomingTotal = registerRegularItemsCount + secondaryRegularItemsCount;

            // Sent = Outgoing
            var sentItemsCount = outgoingStats.Count(o => o.Year == DateTime.Now.Year && o.Month == DateTime.Now.Month);

            // Internal register
            var internalItemsCount = internalRegisterStats.Count;
            // The internal and internal outgoing figures count every row of the unit, with no
            // month filter and no activity filter, unlike the month-based figures.
            var internalOutgoingTotal = internalOutgoingRegisterStats.Count;

            // Electronic Incoming = IncomingElectronic + current user assigned Incoming
            var electronicIncomingFromTable = incomingElectronicStats.Count(r => r.Year == DateTime.Now.Year && r.Month == DateTime.Now.Month);
            // The electronic figure uses the branch and signature joins of the list query but no
            // step join. A file is therefore counted once per matching signature row, whether or
            // not it has a routing step.
            var electronicIncomingAssigned = 0;
            // electronicIncomingAssigned is 0, so the electronic total equals the current-month
            // count of incoming electronic rows.
            var electronicIncomingTotal = electronicIncomingFromTable + electronicIncomingAssigned;

            // The sent figure counts the unit's outgoing files created this month with no activity
            // filter; all figures go into the result exactly as computed above.
            return new RegisterStatsDTO
            {
                IncomingItemsCount = incomingTotal,
                SentItemsCount = sentItemsCount,
                InternalItemsCount = internalItemsCount,
                InternalOutgoingItemsCount = internalOutgoingTotal,
                ElectronicIncomingItemsCount = electronicIncomingTotal
            };
        }
    }
}
