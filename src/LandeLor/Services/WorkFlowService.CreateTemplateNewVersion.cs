using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        #region Versionare șabloane

        /// <summary>
        /// Restores an archived version as a new current version and returns its number; any
        /// ArgumentException leaves the template unchanged.
        /// </summary>
        public async Task<int> CreateTemplateNewVersionAsync(
            int templateId,
            int unitId,
            int versionId,
            int expectedVersionNumber,
            int userId)
        {
            await using var tx = await BeginTemplateVersionTransactionAsync();

            // Dacă doi utilizatori creează o nouă versiune în același timp, al doilea
            // va vedea VersionNumber deja mutat și va primi eroarea de mai jos în loc
            // să creeze o versiune cu același număr ca a celuilalt.
            DmsFlowTamplate? current = await _dmsDB.DmsFlowTamplates.SingleOrDefaultAsync(t =>
                t.Id == templateId && t.IsArchived != true && t.IsDeleted != true &&
                t.Category != null && t.Category.UnitId == unitId);

            if (current == null)
                throw new ArgumentException("Șablonul nu a fost găsit.");

            // expectedVersionNumber is the number the caller last saw; a mismatch means another
            // version was created in the meantime.
            if (current.VersionNumber != expectedVersionNumber)
                throw new ArgumentException(
                    "Șablonul a fost modificat între timp. Redeschide istoricul versiunilor.");

            // The source must be an archived version of this very template in the same unit;
            // AsNoTracking keeps it from being altered when its values are copied.
            DmsFlowTamplate? source = await _dmsDB.DmsFlowTamplates.AsNoTracking().SingleOrDefaultAsync(t =>
                t.Id == versionId &&
                t.VersionRootId == current.Id &&
                t.IsArchived == true &&
                t.Category != null && t.Category.UnitId == unitId);

            // Only an older version can be restored; the same or a newer number is rejected.
            if (source == null || source.VersionNumber >= current.VersionNumber)
                throw new ArgumentException("Selectează o versiune anterioară a acestui șablon.");

            // Documentele circulă pe versiunea CURENTĂ; orice restaurare ulterioară
            // poate să scoată șablonul de sub ele. Fixarea trebuie făcută ÎNAINTE
            // de a muta șablonul la o versiune restaurată.
            await PreserveLegacyDocumentsAsync(current.Id, unitId);

            // Archiving runs before the values are overwritten, so the archived copy holds the
            // settings that were current until now.
            await ArchiveCurrentTemplateAsync(current);

            // For example, current version 4 restored from version 2 becomes version 5; numbers
            // only grow.
            int nextVersionNumber = current.VersionNumber + 1;

            // Valorile snapshotului se copiază peste șablonul curent, care își păstrează Id-ul.
            var snapshotValues = _dmsDB.Instance.Entry(source).CurrentValues;
            // Every property but Id is copied, so version flags and the version root also come
            // from the archived snapshot and must be reset below.
            foreach (var property in snapshotValues.Properties.Where(p => p.Name != nameof(DmsFlowTamplate.Id)))
                _dmsDB.Instance.Entry(current).Property(property.Name).CurrentValue = snapshotValues[property.Name];

            // After the copy the row is the live root again: an archived, root-linked snapshot
            // value here would hide it from the current-template lookup.
            current.VersionRootId = null;
            current.IsArchived = false;
            current.IsDeleted = false;
            current.VersionGraphKey = null;
            current.VersionNumber = nextVersionNumber;
            current.VersionCreatedAt = OraRomaniei();
            current.VersionCreatedByUserId = userId;

            // Initiator steps and leader steps bound to a person or department are not copied.
            var sourceSteps = await _dmsDB.DmsFlowTamplateSteps.AsNoTracking().Where(s =>
                    s.FlowTamplateId == source.Id &&
                    s.StepType != InitiatorFixStepType &&
                    (s.ApprovalType != "leader" ||
                     (s.PersonId == null &&
                      s.DepartmentId == null)))
                .ToListAsync();
            var stepMap = new Dictionary<int, DmsFlowTamplateStep>();

            foreach (var step in sourceSteps)
            {
                var clone = CopyConfigurationRow(step);
                clone.FlowTamplateId = current.Id;
                // ResumeFlowTemplateStepId is remapped in a second pass once all
                // cloned steps have fresh Ids; it is nulled here to avoid a stale
                // reference to the source's row.
                clone.ResumeFlowTemplateStepId = null;
                _dmsDB.DmsFlowTamplateSteps.Add(clone);
                // Saving per step is needed so the clone has its generated Id before assignees,
                // step configuration and stepMap entries refer to it.
                await _dmsDB.Instance.SaveChangesAsync();
                stepMap[step.Id] = clone;

                await CopyStepConfigurationAsync(step.Id, clone.Id);

                var assigneesToCopy = await _dmsDB.DmsFlowTamplateStepAssignees
                    .AsNoTracking()
                    .Where(a => a.FlowTamplateStepId == step.Id)
                    .ToListAsync();
                foreach (var a in assigneesToCopy)
                {
                    var clonedAssignee = CopyConfigurationRow(a);
                    clonedAssignee.FlowTamplateStepId = clone.Id;
                    _dmsDB.DmsFlowTamplateStepAssignees.Add(clonedAssignee);
                }
            }

            // Second pass — now every cloned step has a stable Id, we can
            // resolve the fk:flowtamplatesteps:id:resumeflowtemplatestepid
            // reference to the corresponding cloned step instead of leaving
            // it dangling at the original row.
            foreach (var step in sourceSteps)
            {
                // A resume target that was filtered out of sourceSteps has no clone, so the cloned
                // step keeps the null set in the first pass.
                if (step.ResumeFlowTemplateStepId is int sourceResumeId &&
                    stepMap.TryGetValue(sourceResumeId, out var clonedResume))
                {
                    stepMap[step.Id].ResumeFlowTemplateStepId = clonedResume.Id;
                }
            }

            var sourceDeliverables = await _dmsDB.DmsFlowTemplateDeliverables
                .AsNoTracking()
                .Where(d => d.FlowTemplateId == source.Id)
                .ToListAsync();
            foreach (var deliverable in sourceDeliverables)
            {
                var cloned = CopyConfigurationRow(deliverable);
                cloned.FlowTemplateId = current.Id;
                _dmsDB.DmsFlowTemplateDeliverables.Add(cloned);
            }

            var sourceTransitions = await _dmsDB.DmsFlowStepTransitions.AsNoTracking()
                .Where(t => t.FlowTemplateId == source.Id).ToListAsync();
            foreach (var transition in sourceTransitions)
            {
                // An endpoint that is an initiator step or a filtered leader step has no entry in
                // stepMap, so such a transition is not copied.
                if (!stepMap.TryGetValue(transition.SourceFlowTemplateStepId, out var clonedSource) ||
                    !stepMap.TryGetValue(transition.TargetFlowTemplateStepId, out var clonedTarget))
                    continue;
                var clone = CopyConfigurationRow(transition);
                clone.FlowTemplateId = current.Id;
                clone.SourceFlowTemplateStepId = clonedSource.Id;
                clone.TargetFlowTemplateStepId = clonedTarget.Id;
                _dmsDB.DmsFlowStepTransitions.Add(clone);
                // The transition Id is needed before its conditions can point at it.
                await _dmsDB.Instance.SaveChangesAsync();

                var conditionsToCopy = await _dmsDB.DmsFlowStepTransitionConditions
                    .AsNoTracking()
                    .Where(c => c.FlowStepTransitionId == transition.Id)
                    .ToListAsync();
                foreach (var c in conditionsToCopy)
                {
                    var clonedCondition = CopyConfigurationRow(c);
                    clonedCondition.FlowStepTransitionId = clone.Id;
                    _dmsDB.DmsFlowStepTransitionConditions.Add(clonedCondition);
                }
            }

            // Pending assignees, deliverables, conditions and the remapped resume links are
            // written together here.
            await _dmsDB.Instance.SaveChangesAsync();

            // A null transaction means there is none to commit, and each save above was already
            // final.
            if (tx != null)
                await tx.CommitAsync();

            return nextVersionNumber;
        }

        #endregion
    }
}
