/*
 * Creates a new version of a flow template. It freezes the current template's graph, then saves a
 * copy of its header row that points back to it as its version root. It then moves the current
 * template's steps, deliverables and transitions onto that new row, repointing each step's
 * next-template link to the current head of that link's lineage.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Web;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using LandeLor.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

public partial class WorkFlowService : IWorkFlowService
{
    public async Task<DmsFlowTamplate> CreateNewVersionAsync(DmsFlowTamplate current)
            {
                var frozenId = await FreezeTemplateGraphAsync(current.Id);
                var frozen = await _dmsDB.DmsFlowTamplates.AsNoTracking()
                    .SingleAsync(t => t.Id == frozenId);
    
                // Copy header but *without* the graph-snapshot key
                var next = CopyConfigurationRow(current);
                next.VersionRootId = current.Id;
                next.IsArchived = true;
                next.VersionGraphKey = null;
                next.NextFlowTemplateId = frozen.NextFlowTemplateId;
                _dmsDB.DmsFlowTamplates.Add(next);
                // This save must come first so that next.Id is assigned before the child rows are
                // repointed to it.
                await _dmsDB.Instance.SaveChangesAsync();
    
                var steps = await _dmsDB.DmsFlowTamplateSteps
                                        .Where(s => s.FlowTamplateId == current.Id)
                                        .ToListAsync();
            foreach (var step in steps)
            {
                step.FlowTamplateId = next.Id;
                // For example, if a step links to template 7 whose root is 3, the link becomes the
                // newest non-archived, non-deleted row in lineage 3; if no such row exists, it
                // stays 7.
                step.NextFlowTemplateId = await ResolveCurrentHeadAsync(step.NextFlowTemplateId);
            }
            var delivs = await _dmsDB.DmsFlowTemplateDeliverables
                .Where(d => d.FlowTemplateId == current.Id).ToListAsync();
            foreach (var d in delivs) d.FlowTemplateId = next.Id;

            var trans = await _dmsDB.DmsFlowStepTransitions
                .Where(t => t.FlowTemplateId == current.Id).ToListAsync();
            foreach (var t in trans) t.FlowTemplateId = next.Id;

            // The moved rows were loaded tracked, so this one save commits every reassignment.
            await _dmsDB.Instance.SaveChangesAsync();
            return next;
            }

    /// <summary>
    /// The current version of a template's lineage (the row that is neither archived nor deleted,
    /// newest version first); the id itself when the lineage has none, null for null.
    /// </summary>
    private async Task<int?> ResolveCurrentHeadAsync(int? templateId)
    {
        if (templateId == null) return null;
        // The cast to int? makes an unknown id yield null instead of 0.
        var rootId = await _dmsDB.DmsFlowTamplates.Where(t => t.Id == templateId).Select(t => (int?)(t.VersionRootId ?? t.Id)).FirstOrDefaultAsync();
        if (rootId == null) return templateId;
        var headId = await _dmsDB.DmsFlowTamplates
            .Where(t => (t.Id == rootId || t.VersionRootId == rootId) && !t.IsArchived && t.IsDeleted != true)
            .OrderByDescending(t => t.VersionNumber).ThenByDescending(t => t.Id)
            .Select(t => (int?)t.Id).FirstOrDefaultAsync();
        // Falls back to the given id when its lineage has no live row.
        return headId ?? templateId;
    }
}
