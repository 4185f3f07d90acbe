/*
 * Copies one unit's administrative setup onto another unit, creating rows the target lacks and
 * overwriting matching ones. CloneGeneralConfigAsync upserts the DMS config and AI settings inside
 * one transaction, then runs four synchronizations after commit: tags with translations, dummy
 * registry config, categories and flow templates. Each synchronization saves on its own, so a
 * failure in a later step leaves earlier steps persisted. Records in the target are matched to the
 * source by name, mostly trimmed and case-insensitive, and nothing in the target is deleted.
 * Categories are synchronized before flow templates because template mapping looks up target
 * categories by name and throws when any are missing.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor;

/// <summary>
/// Clonare operațiuni administrative cross-unit: config general, etichete aplicabile,
/// registru friendly temporar, categorii, circuite.
/// </summary>
public class AdminCloneService : IAdminCloneService
{
    /// <summary>
    /// Shared context for every read and write here; _db.Instance exposes the underlying DbContext
    /// used for the transaction and for every SaveChangesAsync.
    /// </summary>
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Used only to create categories that exist in the source unit but not in the target.
    /// </summary>
    private readonly ICategoriesService _categoriesService;
    /// <summary>
    /// Used only to create flow templates that exist in the source unit but not in the target.
    /// </summary>
    private readonly IWorkFlowService _workFlowService;

    public AdminCloneService(IApplicationDbContext db, ICategoriesService categoriesService, IWorkFlowService workFlowService)
    {
        _db = db;
        _categoriesService = categoriesService;
        _workFlowService = workFlowService;
    }

    // ─────────────────────────────────────────────────────────
    //  Config general / AI
    // ─────────────────────────────────────────────────────────

    public async Task CloneGeneralConfigAsync(int sourceUnitId, int targetUnitId)
    {
        // The transaction covers only the config and AI upserts; the four synchronizations at the
        // end run after commit and are not rolled back with it.
        using var tx = await _db.Instance.Database.BeginTransactionAsync();

        try
        {
            // One timestamp shared by both upserts, so CreatedAt/UpdatedAt values written in this
            // call agree.
            var now = DateTime.UtcNow;

            // ── dms_config ──
            var sourceConfig = await _db.DmsConfigs
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.UnitId == sourceUnitId)
                ?? throw new ArgumentException($"Nu există configurație pentru unitatea sursă {sourceUnitId}.");

            // Loaded tracked, unlike the source, so the assignments below are persisted by
            // SaveChangesAsync.
            var targetConfig = await _db.DmsConfigs
                .FirstOrDefaultAsync(c => c.UnitId == targetUnitId);

            // Only the listed fields are copied; the target row keeps its own key, UnitId and
            // CreatedAt.
            if (targetConfig != null)
            {
                // Update existing
                targetConfig.StsRedirectSuffix = sourceConfig.StsRedirectSuffix;
                targetConfig.RegistryFormat = sourceConfig.RegistryFormat;
                targetConfig.RegistryStartNumber = sourceConfig.RegistryStartNumber;
                targetConfig.RegistryResetPolicy = sourceConfig.RegistryResetPolicy;
                targetConfig.EmailAttachFile = sourceConfig.EmailAttachFile;
                targetConfig.SendEmail = sourceConfig.SendEmail;
                targetConfig.SendSms = sourceConfig.SendSms;
                targetConfig.MaxViews = sourceConfig.MaxViews;
                targetConfig.PasswordMode = sourceConfig.PasswordMode;
                targetConfig.CustomPassword = sourceConfig.CustomPassword;
                targetConfig.ExpireEnabled = sourceConfig.ExpireEnabled;
                targetConfig.ExpireAfterDays = sourceConfig.ExpireAfterDays;
                targetConfig.RequireAttachments = sourceConfig.RequireAttachments;
                targetConfig.DocumentOpenMode = sourceConfig.DocumentOpenMode;
                // CreatedAt is left as it was on update; only UpdatedAt moves.
                targetConfig.UpdatedAt = now;
            }
            else
            {
                // Insert new
                var newConfig = new DmsConfig
                {
                    UnitId = targetUnitId,
                    StsRedirectSuffix = sourceConfig.StsRedirectSuffix,
                    RegistryFormat = sourceConfig.RegistryFormat,
                    RegistryStartNumber = sourceConfig.RegistryStartNumber,
                    RegistryResetPolicy = sourceConfig.RegistryResetPolicy,
                    EmailAttachFile = sourceConfig.EmailAttachFile,
                    SendEmail = sourceConfig.SendEmail,
                    SendSms = sourceConfig.SendSms,
                    MaxViews = sourceConfig.MaxViews,
                    PasswordMode = sourceConfig.PasswordMode,
                    CustomPassword = sourceConfig.CustomPassword,
                    ExpireEnabled = sourceConfig.ExpireEnabled,
                    ExpireAfterDays = sourceConfig.ExpireAfterDays,
                    RequireAttachments = sourceConfig.RequireAttachments,
                    DocumentOpenMode = sourceConfig.DocumentOpenMode,
                    CreatedAt = now
                };
                _db.DmsConfigs.Add(newConfig);
            }

            // Saved inside the open transaction, so a failure in the AI step below still rolls
            // this write back.
            await _db.Instance.SaveChangesAsync();

            // ── dms_unit_ai_settings ──
            var sourceAi = await _db.DmsUnitAiSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.UnitId == sourceUnitId);

            // A source unit without AI settings leaves the target's AI settings untouched rather
            // than clearing them.
            if (sourceAi != null)
            {
                var targetAi = await _db.DmsUnitAiSettings
                    .FirstOrDefaultAsync(a => a.UnitId == targetUnitId);

                if (targetAi != null)
                {
                    // Update existing
                    targetAi.ChatbotAssistantEnabled = sourceAi.ChatbotAssistantEnabled;
                    targetAi.OpenAiEnabled = sourceAi.OpenAiEnabled;
                    // Encrypted key values are copied as stored, with no re-encryption step here.
                    targetAi.OpenAiApiKeyEncrypted = sourceAi.OpenAiApiKeyEncrypted;
                    targetAi.OpenAiModel = sourceAi.OpenAiModel;
                    targetAi.AzureOcrEnabled = sourceAi.AzureOcrEnabled;
                    targetAi.AzureOcrEndpoint = sourceAi.AzureOcrEndpoint;
                    targetAi.AzureOcrKeyEncrypted = sourceAi.AzureOcrKeyEncrypted;
                    targetAi.AzureOcrUseOcr = sourceAi.AzureOcrUseOcr;
                    targetAi.AzureOcrPricePer1000PagesUsd = sourceAi.AzureOcrPricePer1000PagesUsd;
                    targetAi.UpdatedAt = now;
                }
                else
                {
                    // Insert new
                    var newAi = new DmsUnitAiSetting
                    {
                        UnitId = targetUnitId,
                        ChatbotAssistantEnabled = sourceAi.ChatbotAssistantEnabled,
                        OpenAiEnabled = sourceAi.OpenAiEnabled,
                        OpenAiApiKeyEncrypted = sourceAi.OpenAiApiKeyEncrypted,
                        OpenAiModel = sourceAi.OpenAiModel,
                        AzureOcrEnabled = sourceAi.AzureOcrEnabled,
                        AzureOcrEndpoint = sourceAi.AzureOcrEndpoint,
                        AzureOcrKeyEncrypted = sourceAi.AzureOcrKeyEncrypted,
                        AzureOcrUseOcr = sourceAi.AzureOcrUseOcr,
                        AzureOcrPricePer1000PagesUsd = sourceAi.AzureOcrPricePer1000PagesUsd,
                        CreatedAt = now
                    };
                    _db.DmsUnitAiSettings.Add(newAi);
                }

                await _db.Instance.SaveChangesAsync();
            }

            // Commit happens only after both saves succeed.
            await tx.CommitAsync();
        }
        catch
        {
            // Rollback then rethrow, so the caller sees the original exception and none of the
            // synchronizations below has run.
            await tx.RollbackAsync();
            throw;
        }

        // Sincronizări non-transactionale
        await SynchronizeTagsAsync(sourceUnitId, targetUnitId);
        // Order matters: categories must exist in the target before SynchronizeFlowTemplatesAsync
        // maps template category IDs by name.
        await SynchronizeDummyRegistryConfigAsync(sourceUnitId, targetUnitId);
        await SynchronizeCategoriesAsync(sourceUnitId, targetUnitId);
        await SynchronizeFlowTemplatesAsync(sourceUnitId, targetUnitId);
    }

    // ─────────────────────────────────────────────────────────
    //  Tags (cu translations)
    // ─────────────────────────────────────────────────────────

    private async Task SynchronizeTagsAsync(int sourceUnitId, int targetUnitId)
    {
        // Source tags are read untracked with their translations; target tags below are tracked so
        // edits to them are saved.
        var sourceTags = await _db.DmsFileTags
            .AsNoTracking()
            .Include(t => t.DmsFileTagsTranslations)
            .Where(t => t.UnitId == sourceUnitId)
            .ToListAsync();

        var targetTags = await _db.DmsFileTags
            .Include(t => t.DmsFileTagsTranslations)
            .Where(t => t.UnitId == targetUnitId)
            .ToListAsync();

        foreach (var sourceTag in sourceTags)
        {
            // Match by trimmed, case-insensitive name, e.g. source " Urgent" matches target
            // "urgent". Target tags with no source counterpart are left unchanged.
            var targetTag = targetTags.FirstOrDefault(t =>
                string.Equals(t.Name?.Trim(), sourceTag.Name?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (targetTag == null)
            {
                // Create new tag in target unit
                targetTag = new DmsFileTag
                {
                    Name = sourceTag.Name,
                    Color = sourceTag.Color,
                    UnitId = targetUnitId
                };
                // Added to targetTags as well, so a later source tag with the same normalized name
                // updates this one instead of inserting a duplicate.
                _db.DmsFileTags.Add(targetTag);
                targetTags.Add(targetTag);
                // Saved immediately so the generated Id is available for TagId on the new
                // translations below.
                await _db.Instance.SaveChangesAsync(); // Need ID for translations
            }
            else
            {
                // Update existing
                targetTag.Name = sourceTag.Name;
                targetTag.Color = sourceTag.Color;
            }

            // Sync translations
            foreach (var sourceTranslation in sourceTag.DmsFileTagsTranslations)
            {
                // Translations are matched by LanguageId only; target translations for languages
                // the source lacks are kept.
                var targetTranslation = targetTag.DmsFileTagsTranslations
                    .FirstOrDefault(t => t.LanguageId == sourceTranslation.LanguageId);

                if (targetTranslation == null)
                {
                    targetTranslation = new DmsFileTagsTranslation
                    {
                        TagId = targetTag.Id,
                        LanguageId = sourceTranslation.LanguageId,
                        Name = sourceTranslation.Name
                    };
                    _db.DmsFileTagsTranslations.Add(targetTranslation);
                    // Added to the tag's collection so a repeated LanguageId in the source updates
                    // this row rather than inserting a second one.
                    targetTag.DmsFileTagsTranslations.Add(targetTranslation);
                }
                else
                {
                    targetTranslation.Name = sourceTranslation.Name;
                }
            }
        }

        // Persists the tag updates and all new translations in one save.
        await _db.Instance.SaveChangesAsync();
    }

    // ─────────────────────────────────────────────────────────
    //  Dummy Registry Config
    // ─────────────────────────────────────────────────────────

    private async Task SynchronizeDummyRegistryConfigAsync(int sourceUnitId, int targetUnitId)
    {
        var source = await _db.DmsDummyRegistryConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.UnitId == sourceUnitId);

        // No source config means the target's config, if any, is left as is.
        if (source == null)
            return;

        var target = await _db.DmsDummyRegistryConfigs
            .FirstOrDefaultAsync(c => c.UnitId == targetUnitId);

        if (target == null)
        {
            // UnitId and CreatedAt are set only on creation; all other fields are assigned below
            // for both new and existing rows.
            target = new DmsDummyRegistryConfig
            {
                UnitId = targetUnitId,
                CreatedAt = DateTime.UtcNow
            };
            _db.DmsDummyRegistryConfigs.Add(target);
        }

        target.Active = source.Active;
        target.CountPerDay = source.CountPerDay;
        target.ViewerProtected = source.ViewerProtected;
        // Hash and salt are copied together, keeping the pair consistent with each other.
        target.PasswordHash = source.PasswordHash;
        target.PasswordSalt = source.PasswordSalt;
        target.UpdatedAt = DateTime.UtcNow;

        await _db.Instance.SaveChangesAsync();
    }

    // ─────────────────────────────────────────────────────────
    //  Categories
    // ─────────────────────────────────────────────────────────

    private async Task SynchronizeCategoriesAsync(int sourceUnitId, int targetUnitId)
    {
        // Only non-deleted categories, ordered by Id so missing ones are cloned in a stable order.
        var sourceCategories = await _db.DmsCategories
            .AsNoTracking()
            .Where(c => c.UnitId == sourceUnitId && c.DeletedDate == null)
            .OrderBy(c => c.Id)
            .ToListAsync();

        var targetCategories = await _db.DmsCategories
            .Where(c => c.UnitId == targetUnitId && c.DeletedDate == null)
            .ToListAsync();

        foreach (var source in sourceCategories)
        {
            // Same trimmed, case-insensitive name matching as for tags; soft-deleted target
            // categories are never matched.
            var target = targetCategories.FirstOrDefault(c =>
                string.Equals(c.Name?.Trim(), source.Name?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (target == null)
            {
                // Creation is delegated to the categories service. The re-read uses exact Name
                // equality, so it depends on the clone keeping source.Name unchanged; FirstAsync
                // throws if no such row exists.
                await _categoriesService.CloneCategoryToUnitAsync(source.Id, targetUnitId, true);
                target = await _db.DmsCategories.FirstAsync(c => c.UnitId == targetUnitId && c.Name == source.Name && c.DeletedDate == null);
                // Added to the list so a later source category with the same normalized name
                // updates this one instead of being cloned again.
                targetCategories.Add(target);
            }
            else
            {
                // Update existing
                target.Name = source.Name;
                target.Abbreviation = source.Abbreviation;
                target.Folder = source.Folder;
                target.FileName = source.FileName;
                target.RetentionPeriod = source.RetentionPeriod;
                // ClassificationId and DocumentTypesId are copied as the same ID values, not
                // looked up per unit.
                target.ClassificationId = source.ClassificationId;
                target.DocumentTypesId = source.DocumentTypesId;
                target.HasOnlineForm = source.HasOnlineForm;
                target.OnlineFormRequiresPayment = source.OnlineFormRequiresPayment;
                target.OnlineFormRequiresAttachments = source.OnlineFormRequiresAttachments;
                target.OnlineFormMode = source.OnlineFormMode;
                target.OnlineFormDraftRetentionDays = source.OnlineFormDraftRetentionDays;
                // This ID list is copied as stored, without mapping to target category IDs.
                target.OnlineFormRequiredAttachmentCategoryIds = source.OnlineFormRequiredAttachmentCategoryIds;
                target.AllowedSignatureTypes = source.AllowedSignatureTypes;
                target.AllowedAddFileMethods = source.AllowedAddFileMethods;
            }
        }

        // Persists all category updates; the service call above handles its own inserts.
        await _db.Instance.SaveChangesAsync();
    }

    /// <summary>
    /// Sincronizează șabloanele de circuit (workflow) între unități.
    /// </summary>
    private async Task SynchronizeFlowTemplatesAsync(int sourceUnitId, int targetUnitId)
    {
        // Templates belong to a unit through their Category; only templates with IsDeleted not
        // true, not archived and with a category are included.
        var sourceTemplates = await _db.DmsFlowTamplates
            .AsNoTracking()
            .Include(t => t.Category)
            .Include(t => t.DmsFlowTamplateSteps)
            .Where(t => t.IsDeleted != true && !t.IsArchived && t.Category != null && t.Category.UnitId == sourceUnitId)
            .ToListAsync();

        // Tracked with steps so step edits and additions below are saved.
        var targetTemplates = await _db.DmsFlowTamplates
            .Include(t => t.Category)
            .Include(t => t.DmsFlowTamplateSteps)
            .Where(t => t.IsDeleted != true && !t.IsArchived && t.Category != null && t.Category.UnitId == targetUnitId)
            .ToListAsync();

        foreach (var source in sourceTemplates)
        {
            // Name is trimmed without a null guard, so every template here must have a non-null
            // Name.
            var target = targetTemplates.FirstOrDefault(t =>
                string.Equals(t.Name.Trim(), source.Name.Trim(), StringComparison.OrdinalIgnoreCase));

            if (target == null)
            {
                // Newly cloned templates get no category mapping or step sync here; continue moves
                // to the next source template.
                await _workFlowService.CloneFlowTemplateToUnitAsync(source.Id, targetUnitId);
                continue;
            }

            target.Name = source.Name;
            target.DeadlineHours = source.DeadlineHours;
            target.AiDossierCheckPrompt = source.AiDossierCheckPrompt;

            // The primary category is mapped by exact name within the target unit; if none
            // matches, CategoryId becomes null.
            Int32? mappedCategoryId = await _db.DmsCategories
                .Where(c => c.UnitId == targetUnitId
                    && c.Name == (source.Category == null ? (String?)null : source.Category.Name)
                    && c.DeletedDate == null)
                .Select(c => (Int32?)c.Id)
                .FirstOrDefaultAsync();
            target.CategoryId = mappedCategoryId;

            // Source category set: CategoryIds when non-empty, otherwise the single CategoryId,
            // otherwise empty. Example: CategoryIds empty, CategoryId 7 gives [7].
            Int32[] sourceCategoryIds = source.CategoryIds.Count > 0
                ? source.CategoryIds.ToArray()
                : source.CategoryId.HasValue ? new[] { source.CategoryId.Value } : Array.Empty<Int32>();
            // Names are looked up by ID in any unit, then resolved to non-deleted categories of
            // the target unit.
            List<String> sourceNames = await _db.DmsCategories
                .Where(c => sourceCategoryIds.Contains(c.Id))
                .Select(c => c.Name)
                .ToListAsync();
            Int32[] mappedCategoryIds = await _db.DmsCategories
                .Where(c => c.UnitId == targetUnitId && sourceNames.Contains(c.Name) && c.DeletedDate == null)
                .Select(c => c.Id)
                .ToArrayAsync();
            // Example: source IDs [3, 8] whose names each exist once in the target give two IDs
            // and pass; one missing name gives one ID and throws. Tags, registry config and
            // categories are already saved by then.
            if (mappedCategoryIds.Length != sourceCategoryIds.Length)
                throw new ArgumentException("Nu există toate categoriile șablonului în unitatea destinație.");
            target.CategoryIds = mappedCategoryIds.ToList();

            foreach (var sourceStep in source.DmsFlowTamplateSteps.OrderBy(s => s.OrderIndex))
            {
                // Steps are matched by OrderIndex; target steps whose index is absent from the
                // source remain.
                var targetStep = target.DmsFlowTamplateSteps.FirstOrDefault(s => s.OrderIndex == sourceStep.OrderIndex);
                if (targetStep == null)
                {
                    // New steps start with no department or person assigned; the template Id is
                    // already known because the template exists.
                    targetStep = new DmsFlowTamplateStep
                    {
                        FlowTamplateId = target.Id,
                        DepartmentId = null,
                        PersonId = null,
                        WasPersonManuallySelected = false
                    };
                    _db.DmsFlowTamplateSteps.Add(targetStep);
                    target.DmsFlowTamplateSteps.Add(targetStep);
                }

                targetStep.Name = sourceStep.Name;
                targetStep.OrderIndex = sourceStep.OrderIndex;
                targetStep.StepType = sourceStep.StepType;
                targetStep.Tags = sourceStep.Tags;
                targetStep.Observations = sourceStep.Observations;
                targetStep.DeadlineHours = sourceStep.DeadlineHours;
                targetStep.ApprovalType = sourceStep.ApprovalType;
                targetStep.IsParallel = sourceStep.IsParallel;
                // Null advance and return policies are replaced with "all" and "any".
                targetStep.AdvancePolicy = sourceStep.AdvancePolicy ?? "all";
                targetStep.ReturnPolicy = sourceStep.ReturnPolicy ?? "any";
                targetStep.SendEmailOnEnter = sourceStep.SendEmailOnEnter;
            }
        }

        // Persists template fields, category mappings and steps before links are resolved by name
        // below.
        await _db.Instance.SaveChangesAsync();

        // Legăm categoriile din unitatea destinație de circuitele corespunzătoare
        var sourceFlowLinks = await _db.DmsCategories
            .AsNoTracking()
            .Where(c => c.UnitId == sourceUnitId && c.DeletedDate == null && c.FlowTamplateId.HasValue)
            .Select(c => new { CategoryName = c.Name, FlowName = c.FlowTamplate.Name })
            .ToListAsync();

        foreach (var sourceLink in sourceFlowLinks)
        {
            // Exact-name lookup, one query per link; categories missing in the target are skipped.
            var targetCategory = await _db.DmsCategories
                .FirstOrDefaultAsync(c => c.UnitId == targetUnitId && c.DeletedDate == null && c.Name == sourceLink.CategoryName);

            if (targetCategory == null)
                continue;

            // Resolves the template by exact name among the target unit's active templates; if
            // none is found, FlowTamplateId is set to null, replacing any previous link.
            targetCategory.FlowTamplateId = await _db.DmsFlowTamplates
                .Where(t => t.IsDeleted != true && !t.IsArchived && t.Name == sourceLink.FlowName
                    && t.Category != null && t.Category.UnitId == targetUnitId)
                .Select(t => (Int32?)t.Id)
                .FirstOrDefaultAsync();
        }

        // Persists the rebuilt category-to-template links.
        await _db.Instance.SaveChangesAsync();
    }
}
