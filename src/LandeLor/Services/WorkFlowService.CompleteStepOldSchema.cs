/*
 * Completes the current user's pending workflow step for a file folder and returns a
 * CompleteStepResult summarising what happened. It loads the pending step, fills the result from
 * the step's stored form data, and records the user's comments and optional note. It then takes
 * one of three paths by the form's referral state. A "referred" form updates or creates a referral
 * flow reference. A "referral recommendation" form needs no further action. Any other state
 * advances the file to the next template level, or closes it through CheckIfLastStepAndComplete
 * when no next level exists.
 */
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;


namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Returns a result in every case rather than throwing for a missing step; callers read
        /// Message and OpenedFileState to tell what happened. newFileFolderId picks the pending
        /// step, previousFileFolderId feeds assignee lookup and completion, and filesStepId keys
        /// the referral lookup and is stored as the status on new flow references.
        /// </summary>
        public async Task<CompleteStepResult> CompleteStep(int newFileFolderId, int previousFileFolderId, int userId, string comments, string tags, int? filesStepId)
        {
            //get plain text for tags tostore on the table - its safer that way!
            tags = ExtractPlainText(tags);
            string outPutData = "";
            string serailizeData = "";
            // Assigned only in the approval branch once a next-level template step is found;
            // otherwise it keeps its initial 0.
            var flowTemplateStepId = 0;
            DmsFlowTamplateStep? flowTamplateStepNext = null;
            // May be null when the user has no pending step in this folder, which selects the
            // error path below.
            var crnFile = await GetNextFileForUserStep(userId, newFileFolderId);
            
            // Projects only name and cellphone; the name is dereferenced with ! in several
            // messages, so a missing user profile is not guarded.
            var profile = await _dmssystemContext.ProUsers.Where(s => s.ProUserId == userId).Select(s => new { s.ProUserFullName, s.ProUserCellphone }).FirstOrDefaultAsync();
            // Runs synchronously and may yield null, which passes straight into
            // AppropriationNumber.
            var props = _dmssystemContext.General_Mappings.Where(s => s.MapColumnValue == EFormTypes.ApprComp && s.MapColumnName == "AppropriationNumber").Select(s => s.MapCurrentValue).FirstOrDefault();
            
            // CompleteStepResult object is to return to the calling code - so we know what is going on with this step other than the normal approve logic flow
            var compRes = new CompleteStepResult();

            // With no pending step only Message is set, and the method falls through to the final
            // return.
            if(crnFile == null)
            {
                compRes.Message = "ERROR! Sorry but there is no in a Pending Status for Current User [" + profile!.ProUserFullName + "]!";
            }
            else
            {
                //package the returning result set
                serailizeData = crnFile.FileStepFilesDocuments;
                // The step's serialized document holds the form data that drives the result fields
                // and the later branch on ReferalState.
                EFormRegisterBase? res = _globalsServicesRepo.DeserializeDataRepo(serailizeData);
                var categoryDescription = await GetCategoryNameForFile(crnFile.FileStepFlowTamplateId!);

                compRes.FileName = crnFile.FileStepName;
                compRes.Category = categoryDescription;
                // Short or empty values become "Not Applicable": a contact name of 3 characters
                // fails the length over 5 test, and a Terms or Amount1 of exactly 1 fails the
                // greater than 1 test.
                compRes.ContactName = (res!.ContactName.Length > 5) ? res!.ContactName : "Not Applicable";
                compRes.PhoneNumber = (res!.AppPhoneNumber.Length > 5) ? res!.AppPhoneNumber : "Not Applicable";
                compRes.TermOfAccess = (res!.Terms > 1) ? res!.Terms.ToString() : "Not Applicable";
                compRes.Amount = (res!.Amount1 > 1) ? res!.Amount1.ToString() : "Not Applicable";
                compRes.AppropriationNumber = props;

                //get the template step based on what we have in the new file about the step
                var step = await _dmssystemContext.DmsFlowTamplateSteps.AsNoTracking().Where(s => s.DmsFlowTamplateStepId == crnFile.FileStepFlowTamplateId).FirstOrDefaultAsync();
                // These edits mark the pending step as handled and keep the submitted comments on
                // it; they are made before any branch so every path carries them.
                crnFile!.FileStepDateEntry = DateTime.Now;
                crnFile!.FileStepUpdated = true;
                crnFile!.FileStepComments = comments;

                //add coments is given
                if (comments.Length > 5)
                {
                    // Only comments longer than five characters update the inbox message here.
                    UpdateInboxMessageToReadAndAddComment(userId, crnFile.FileStepRefId!, comments);
                }

                //do we need to attach the notes?
                if (tags.Length > 0)
                {
                    // The note holds the plain-text tags and is assigned to the completing user,
                    // with no files or attachments.
                    DmsFilesNote fileNote = new DmsFilesNote();
                    fileNote.FileNoteFiles = null;
                    fileNote.FileNoteAttachments = null;
                    fileNote.FileNoteContents = tags;
                    fileNote.FileNoteEntryDate = DateTime.Now;
                    fileNote.FileNoteToAssigneeId = userId;

                    _dmssystemContext.DmsFilesNotes.Add(fileNote);

                    // The reference id is set after Add but before saving, so it goes into the
                    // insert; for user 42 it reads "NT42_" followed by a 14-digit timestamp using
                    // 12-hour hours.
                    fileNote.FileNoteRefId = "NT" + userId + "_" + DateTime.Now.ToString("yyyyMMddhhmmss");

                    var resultFlow = _dmssystemContext.SaveChangesWithAudit();
                }

                //Initialize dymanic styles for correct printing
                string styleSheet = $"<style>{BaseEFormRegister.GetDynaminStylesheetRepo()}</style>";
                // The stylesheet is prepended so the stored output renders with the same styles
                // when printed.
                outPutData = styleSheet + crnFile.FileStepOutputDocuments;

                //update the status as completed
                if (res.ReferalState.ToLower() == "referred")
                {
                    //set the file with the final referral data
                    var fileFlowRef = await _dmssystemContext.DmsFilesFlowRefs.Where(s => s.FileFlowRefFileStepId == filesStepId).OrderByDescending(s => s.FileFlowRefToUser).FirstOrDefaultAsync();
                    // The lookup takes the reference for filesStepId with the highest
                    // FileFlowRefToUser value; when one exists it is updated in place rather than
                    // a new one being added.
                    if (fileFlowRef != null)
                    {                    
                        fileFlowRef.FileFlowRefDateNext = DateTime.Now;
                        fileFlowRef.FileFlowRefStepOutputData = outPutData;
                        fileFlowRef!.FileFlowRefFileFolderId = crnFile.FileStepFileFolderId;
                        fileFlowRef!.FileFlowRefComments = res.ReferralComments;
                        //update the PrevFolderId - since we need it in case the we request moreinfo and the initiator updates the folder - in this case the folder has to be updated to the new value on the request for information to work properly
                        _dmssystemContext.DmsFilesFlowRefs.Update(fileFlowRef);
                        await _dmssystemContext.SaveChangesAsync();
                    }
                    else
                    {
                        //if no referall state - and simple move to the next assignee
                        var retAssParam = _globalHelper.getNextAssigneeParms(step!.DmsFlowTamplateStepId, userId, previousFileFolderId, true ); // note for a referral we ignore the stepid since it will be corrent one - we focus on the user
                        // Item1 is the next assignee's user id; zero or less means there is no one
                        // to refer to, so nothing is added.
                        if (retAssParam!.Item1 > 0)
                        {
                            // Comments of three characters or fewer, or null, are stored as "No
                            // comments provided."; a non-null Item2 makes the sender's entity
                            // email the non-user sender.
                            var fileFlowRefObj = new DmsFilesFlowRef()
                            {
                                FileFlowRefTkRefId = _filesServiceRepo.GenerateUUID(),
                                FileFlowRefDateNext = null,     //we dont set a date since we just open this file
                                FileFlowRefDatePrev = DateTime.Now,
                                FileFlowRefStepOutputData = outPutData,
                                FileFlowRefFlowTamplateStepId = flowTemplateStepId,
                                FileFlowRefFileFolderId = newFileFolderId,
                                FileFlowRefSiteFunctionId = _sessionInterfaceService.GetUserSessionId()!,
                                FileFlowRefSiteFunctionName = _sessionInterfaceService.GetUserSessionName()!,
                                FileFlowRefStatusId = filesStepId!,
                                FileFlowRefToNonuser = null,
                                FileFlowRefToUser = retAssParam.Item1,
                                FileFlowRefFromUser = userId,
                                FileFlowRefFromNonuser = (retAssParam.Item2 != null) ? _globalHelper.GetEntityUserEmailAddress(userId.ToString(), EFormRegisterUseEntity.USEDMS1400) : null,
                                FileFlowRefIsSpousal = false,
                                FileFlowRefDescription = (retAssParam.Item3 != null) ? retAssParam.Item3 : "",
                                FileFlowRefComments = (comments != null) ? ((comments.Length > 3) ? comments : "No comments provided.") : "No comments provided.",
                                FileFlowRefPoolingId = "",
                                FileFlowRefAssigneeNonuser = null,
                                FileFlowRefAssigneeId = retAssParam.Item1,
                                FileFlowRefEntryDate = DateTime.Now,
                                FileFlowRefSendMode = "N"
                            };

                            //if empty it will be ignored
                            await AddFlowReference(fileFlowRefObj);
                        }
                    }

                }
                //referral recommendaation does not have any values, so we dont want to do anything.
                else if (res.ReferalState.ToLower() == "referral recommendation")
                {
                }
                else
                {
                    // In this branch the inbox update runs whatever the comment length.
                    UpdateInboxMessageToReadAndAddComment(userId, crnFile.FileStepRefId!, comments);

                    // Collects the id returned for each flow reference added in the loop below.
                    var refList = new List<int?>();

                    // Reloads the current template step with tracking, so its version and level
                    // can locate the following step.
                    flowTamplateStepNext = _dmssystemContext.DmsFlowTamplateSteps.Where(s => s.DmsFlowTamplateStepId == crnFile.FileStepFlowTamplateId).FirstOrDefault();

                    if (flowTamplateStepNext != null)
                    {

                        // The next step is the one in the same template version one level higher,
                        // so a step at level 2 leads to the step at level 3.
                        var nextStep = _dmssystemContext.DmsFlowTamplateSteps.Where(s => s.DmsFlowTamplateVersionId == flowTamplateStepNext.DmsFlowTamplateVersionId && s.DmsFlowTamplateStepLevel == (flowTamplateStepNext.DmsFlowTamplateStepLevel+1)).FirstOrDefault();

                        if (nextStep != null)
                        {
                            flowTemplateStepId = nextStep.DmsFlowTamplateStepId;
                            //set the file details for the new file in the flow
                            var processedSteps = new List<DmsFilesStep>();
                            // Builds the new step assignments for the form's department, moving
                            // from the current template step to the next one; each returned entry
                            // becomes one new file step.
                            var parms = _globalHelper.GetFlowStepByParams(true, null, res.DepartmentId.ToString(), step.DmsFlowTamplateStepId.ToString(), nextStep.DmsFlowTamplateStepId.ToString(), userId.ToString(), null, newFileFolderId, processedSteps, EFormRegisterUsedElements.DEPT, EFormRegisterUseEntity.USEDMS1400);
                            // An empty result returns at once, leaving OpenedFileState unset and
                            // Message holding only whatever was set before.
                            if (parms!.Count > 0)
                            {
                                foreach (var parm in parms)
                                {
                                    // The new file step gets the styled output, while the flow
                                    // reference below stores the raw step output without the
                                    // stylesheet.
                                    CreateDmsFileStep(parm, null, outPutData);

                                    DmsFilesFlowRef refObj = new DmsFilesFlowRef();
                                    refObj.FileFlowRefStepOutputData = crnFile.FileStepOutputDocuments;
                                    refObj.FileFlowRefFromUser = userId;
                                    refObj.FileFlowRefFileFolderId = newFileFolderId;
                                    refObj.FileFlowRefStatusId = filesStepId!;
                                    // FileStepComments was set from the submitted comments
                                    // earlier, so this falls back only when those were null.
                                    refObj.FileFlowRefComments = (crnFile.FileStepComments != null) ? crnFile.FileStepComments : "No comments provided.";
                                    // The sender email is recorded only when the step's origin
                                    // actor entity exists.
                                    refObj.FileFlowRefFromNonuser = (ExistEnties(crnFile.FileStepOriginActorEntityId!) == true) ? _globalHelper.GetEntityUserEmailAddress(userId.ToString(), EFormRegisterUseEntity.USEDMS1400) : null;
                                    refObj.FileFlowRefSiteFunctionName = _sessionInterfaceService.GetUserSessionName();



                                    // The nullable id from AddFlowReference is cast to int with !,
                                    // so a null return would throw here.
                                    refList.Add((int)_filesServiceRepo.AddFlowReference(refObj)!);
                                }
                                // The message is built as segments joined by " <> ": an optional
                                // contact mail notice, an optional SMS notice with name and phone,
                                // then the from user and the to user.
                                compRes!.OpenedFileState = "OpenedNew";
                                // Comparison is against the lowercased, trimmed placeholder, so
                                // only fields filled earlier with real values add notification
                                // segments.
                                if (compRes!.ContactName.ToLower().Trim() != "Not Applicable".ToLower().Trim()) compRes.Message = compRes.Message + "Send Contact Mail " + compRes.ContactName + " <> ";
                                if (compRes.PhoneNumber.ToLower().Trim() != "Not Applicable".ToLower().Trim()) compRes.Message = compRes.Message + "Send SMS " + compRes.ContactName + " (" + compRes.PhoneNumber + ") <> ";
                                compRes.Message = compRes.Message + "From User " + profile!.ProUserFullName + " <> ";
                                // Only the first assignee is named, even when several steps were
                                // created.
                                compRes.Message = compRes.Message + "To User " + parms[0].ProUserFullName;
                            

                            }
                            else
                            {
                                return compRes!;
                            }
                        }
                        //we do not have any remaining steps or entities in the step - so we close the file for the user
                        else
                        {
                            // No higher level exists, so completion is delegated and its state and
                            // message replace the result's.
                            var nextStepCheck = await CheckIfLastStepAndComplete(userId, crnFile, res.DepartmentId, previousFileFolderId);

                            //return the close observation status
                            compRes.OpenedFileState = nextStepCheck.OpenedFileState;
                            compRes.Message = nextStepCheck.Message;
                            
                            return compRes!;
                            
                        }
                    }
                    else
                    {
                        // Reached when the template step of the pending file cannot be found.
                        compRes.Message = "ERROR! Sorry but there is no Pending Status for Current User [" + profile!.ProUserFullName + "]!";
                    }

                }
            }//end !null crn
            
            // Reached by the error paths, the referral paths and a successful advance to the next
            // level.
            return compRes!;

        }
    }
}
