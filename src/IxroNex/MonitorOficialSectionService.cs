/*
 * Stores and serves a per-unit menu configuration: one section row per unit, an ordered list of
 * cards under it, and a tree of sub-cards under each card, linked by a nullable parent sub-card
 * id. Reads by unit or by embed key load the section, then its cards, then all their sub-cards in
 * one query, and MapToDto builds the nested DTO in memory. SaveConfigAsync and CloneToUnitAsync
 * replace a unit's cards wholesale inside a transaction. They delete the old sub-cards and cards,
 * insert the new cards, then insert sub-cards one level at a time so each parent's Id exists
 * before its children are written. GenerateJsAsync gives a section an embed key on first call,
 * which GetPublicConfigAsync later matches.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using IxroNex.Models.MonitorOficialSection;
using LandeLor.Interfaces;
using LandeLor.Services;

namespace IxroNex
{
    public class MonitorOficialSectionService : IMonitorOficialSectionService
    {
        private readonly IApplicationDbContext _db;
        /// <summary>
        /// Optional; used only when a card's action is a document status link, and then passed on
        /// to DocumentStatusLinks.ForUnit with _http.
        /// </summary>
        private readonly IConfiguration? _configuration;
        private readonly IHttpContextAccessor? _http;

        /// <summary>
        /// Configuration and HTTP accessor default to null, so the service can be built with just a
        /// context; the DTO mapping still passes those nulls on to DocumentStatusLinks.ForUnit.
        /// </summary>
        public MonitorOficialSectionService(IApplicationDbContext db, IConfiguration? configuration = null, IHttpContextAccessor? http = null)
        {
            _db = db;
            _configuration = configuration;
            _http = http;
        }

        public async Task<MonitorOficialSectionConfigDto?> GetConfigAsync(int unitId)
        {
            var section = await _db.DmsMonitorOficialSections
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.UnitId == unitId);

            // A unit with no section row yields null rather than an empty DTO.
            if (section == null)
                return null;

            var cards = await _db.DmsMonitorOficialCards
                .AsNoTracking()
                .Where(c => c.MonitorOficialSectionId == section.Id)
                .OrderBy(c => c.SortOrder)
                .ToListAsync();

            var cardIds = cards.Select(c => c.Id).ToList();
            // With no cards the sub-card query is skipped entirely and an empty list is mapped
            // instead. The query loads every sub-card of every card at once, at all depths, and
            // MapToDto later splits them into trees.
            var subCards = cardIds.Count > 0
                ? await _db.DmsMonitorOficialSubCards
                    .AsNoTracking()
                    .Where(s => cardIds.Contains(s.MonitorOficialCardId))
                    .OrderBy(s => s.SortOrder)
                    .ToListAsync()
                : new List<DmsMonitorOficialSubCard>();

            return MapToDto(section, cards, subCards);
        }

        public async Task<MonitorOficialSectionConfigDto> SaveConfigAsync(int unitId, int userId, SaveMonitorOficialSectionRequest request)
        {
            // If any step throws, disposing the uncommitted transaction through await using rolls
            // it back, so the unit keeps its previous configuration.
            await using var transaction = await _db.Instance.Database.BeginTransactionAsync();
            // One timestamp is taken so that every audit field written in this call gets the same
            // value.
            var now = DateTime.UtcNow;
            var section = await _db.DmsMonitorOficialSections
                .FirstOrDefaultAsync(s => s.UnitId == unitId);

            if (section == null)
            {
                // A first save creates the section and saves it at once, so section.Id is known
                // before the cards that reference it are built.
                section = new DmsMonitorOficialSection
                {
                    UnitId = unitId,
                    Name = request.Name,
                    IsActive = request.IsActive,
                    CreatedAt = now,
                    CreatedByUserId = userId
                };
                _db.DmsMonitorOficialSections.Add(section);
                await _db.Instance.SaveChangesAsync();
            }
            else
            {
                section.Name = request.Name;
                section.IsActive = request.IsActive;
                section.UpdatedAt = now;
                section.UpdatedByUserId = userId;

                // Card ids are read before any deletion so their sub-cards, at any depth, can be
                // found by card id and removed first, ahead of the cards they belong to.
                var existingCardIds = await _db.DmsMonitorOficialCards
                    .Where(c => c.MonitorOficialSectionId == section.Id)
                    .Select(c => c.Id)
                    .ToListAsync();

                if (existingCardIds.Count > 0)
                {
                    _db.DmsMonitorOficialSubCards.RemoveRange(
                        _db.DmsMonitorOficialSubCards.Where(s => existingCardIds.Contains(s.MonitorOficialCardId)));
                }

                _db.DmsMonitorOficialCards.RemoveRange(
                    _db.DmsMonitorOficialCards.Where(c => c.MonitorOficialSectionId == section.Id));

                // The deletions are saved before any insert. A transaction wraps this method,
                // so a failure later rolls back and the unit keeps its old cards.
                await _db.Instance.SaveChangesAsync();
            }

            // A card that has sub-cards carries no action: its action type, category and URL are
            // stored as null whatever the request sent. Select keeps request order, so
            // cardEntities[i] matches request.Cards[i], which the loop below relies on.
            var cardEntities = request.Cards.Select(dto => new DmsMonitorOficialCard
            {
                MonitorOficialSectionId = section.Id,
                Name = dto.Name,
                Icon = dto.Icon,
                Color = dto.Color,
                Description = dto.Description,
                HasSubCards = dto.HasSubCards,
                ActionType = dto.HasSubCards ? null : dto.ActionType,
                ActionCategoryId = dto.HasSubCards ? null : dto.ActionCategoryId,
                ActionUrl = dto.HasSubCards ? null : dto.ActionUrl,
                SortOrder = dto.SortOrder
            }).ToList();

            _db.DmsMonitorOficialCards.AddRange(cardEntities);
            await _db.Instance.SaveChangesAsync();

            // Recursively save sub-card trees
            var subCardTasks = new List<(int cardId, int? parentSubCardId, IReadOnlyList<MonitorOficialSubCardDto> dtos)>();
            // Once the cards are saved, cardEntities[i].Id holds the database Id of
            // request.Cards[i]. Top-level children are queued here whenever the card's SubCards
            // list is non-empty, without checking the card's HasSubCards flag.
            for (var i = 0; i < request.Cards.Count; i++)
            {
                if (request.Cards[i].SubCards.Count > 0)
                    subCardTasks.Add((cardEntities[i].Id, null, request.Cards[i].SubCards));
            }

            // Each queued tree is written in turn; the root level of each tree has a null parent
            // sub-card id.
            for (var i = 0; i < subCardTasks.Count; i++)
            {
                var (cardId, parentSubCardId, dtos) = subCardTasks[i];
                await SaveSubCardsAsync(dtos, cardId, parentSubCardId);
            }

            await transaction.CommitAsync();

            // The result is reloaded through the read path, so it carries the new database ids and
            // any document status URLs; the section was saved above, so the lookup finds it.
            return (await GetConfigAsync(unitId))!;
        }

        public async Task<GenerateMonitorOficialJsResult> GenerateJsAsync(int configId, int unitId)
        {
            // Matching on both id and unit means a config id from another unit throws the same
            // error as an unknown id.
            var section = await _db.DmsMonitorOficialSections
                .FirstOrDefaultAsync(s => s.Id == configId && s.UnitId == unitId);

            if (section == null)
                throw new ArgumentException("Configurația nu a fost găsită.");

            // The key is created once and then reused, so repeated calls return the same key. For
            // example, the first call stores a 32-character hex string (a GUID with the "N"
            // format, no hyphens) and later calls only read it.
            if (string.IsNullOrWhiteSpace(section.EmbedKey))
            {
                section.EmbedKey = Guid.NewGuid().ToString("N");
                section.UpdatedAt = DateTime.UtcNow;
                await _db.Instance.SaveChangesAsync();
            }

            return new GenerateMonitorOficialJsResult
            {
                Js = string.Empty,
                EmbedKey = section.EmbedKey
            };
        }

        /// <summary>
        /// Same loading steps as GetConfigAsync but keyed by embed key; the section is returned
        /// whatever its IsActive value, and the DTO exposes that flag.
        /// </summary>
        public async Task<MonitorOficialSectionConfigDto?> GetPublicConfigAsync(string embedKey)
        {
            var section = await _db.DmsMonitorOficialSections
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.EmbedKey == embedKey);

            if (section == null)
                return null;

            var cards = await _db.DmsMonitorOficialCards
                .AsNoTracking()
                .Where(c => c.MonitorOficialSectionId == section.Id)
                .OrderBy(c => c.SortOrder)
                .ToListAsync();

            var cardIds = cards.Select(c => c.Id).ToList();
            var subCards = cardIds.Count > 0
                ? await _db.DmsMonitorOficialSubCards
                    .AsNoTracking()
                    .Where(s => cardIds.Contains(s.MonitorOficialCardId))
                    .OrderBy(s => s.SortOrder)
                    .ToListAsync()
                : new List<DmsMonitorOficialSubCard>();

            return MapToDto(section, cards, subCards);
        }

        /// <summary>
        /// For cards whose ActionType IsDocumentStatus accepts, the stored ActionUrl is replaced by
        /// a URL built from the section's unit, so stored URLs for those cards never reach the
        /// caller.
        /// </summary>
        private MonitorOficialSectionConfigDto MapToDto(DmsMonitorOficialSection section, List<DmsMonitorOficialCard> cards, List<DmsMonitorOficialSubCard> subCards)
        {
            return new MonitorOficialSectionConfigDto
            {
                Id = section.Id,
                Name = section.Name,
                EmbedKey = section.EmbedKey,
                IsActive = section.IsActive,
                Cards = cards.Select(c => new MonitorOficialCardDto
                {
                    Id = c.Id,
                    Name = c.Name,
                    Icon = c.Icon,
                    Color = c.Color,
                    Description = c.Description,
                    HasSubCards = c.HasSubCards,
                    ActionType = c.ActionType,
                    ActionCategoryId = c.ActionCategoryId,
                    ActionUrl = DocumentStatusLinks.IsDocumentStatus(c.ActionType)
                        ? DocumentStatusLinks.ForUnit(section.UnitId, _configuration, _http)
                        : c.ActionUrl,
                    SortOrder = c.SortOrder,
                    SubCards = BuildSubCardTree(subCards, c.Id, null, section.UnitId)
                }).ToList()
            };
        }

        /// <summary>
        /// Picks from the flat list the direct children of one parent (null means the card's top
        /// level), sorts them, and recurses on each child's Id. For example, sub-cards A and B
        /// under card 5 with C under A give [A [C], B []]. Each call scans the whole list, and a
        /// sub-card whose parent id matches no loaded sub-card is never reached.
        /// </summary>
        private List<MonitorOficialSubCardDto> BuildSubCardTree(List<DmsMonitorOficialSubCard> all, int cardId, int? parentSubCardId, int unitId)
        {
            return all
                .Where(s => s.MonitorOficialCardId == cardId && s.ParentSubCardId == parentSubCardId)
                .OrderBy(s => s.SortOrder)
                .Select(s => new MonitorOficialSubCardDto
                {
                    Id = s.Id,
                    Name = s.Name,
                    Icon = s.Icon,
                    HasSubCards = s.HasSubCards,
                    ActionType = s.ActionType,
                    ActionCategoryId = s.ActionCategoryId,
                    ActionUrl = DocumentStatusLinks.IsDocumentStatus(s.ActionType)
                        ? DocumentStatusLinks.ForUnit(unitId, _configuration, _http)
                        : s.ActionUrl,
                    SortOrder = s.SortOrder,
                    SubCards = BuildSubCardTree(all, cardId, s.Id, unitId)
                }).ToList();
        }

        /// <summary>
        /// Writes one level of siblings and saves them so their Ids are set, then goes depth first
        /// into each child. For example, two sub-cards where the first holds three children take
        /// two saves: one for the pair, then one for the three with ParentSubCardId set to the
        /// first one's Id.
        /// </summary>
        private async Task SaveSubCardsAsync(IReadOnlyList<MonitorOficialSubCardDto> subDtos, int cardId, int? parentSubCardId)
        {
            var entities = subDtos.Select(subDto => new DmsMonitorOficialSubCard
            {
                MonitorOficialCardId = cardId,
                ParentSubCardId = parentSubCardId,
                Name = subDto.Name,
                Icon = subDto.Icon,
                HasSubCards = subDto.HasSubCards,
                ActionType = subDto.HasSubCards ? null : subDto.ActionType,
                ActionCategoryId = subDto.HasSubCards ? null : subDto.ActionCategoryId,
                ActionUrl = subDto.HasSubCards ? null : subDto.ActionUrl,
                SortOrder = subDto.SortOrder
            }).ToList();

            _db.DmsMonitorOficialSubCards.AddRange(entities);
            await _db.Instance.SaveChangesAsync();

            for (var i = 0; i < subDtos.Count; i++)
            {
                // Below the top level, a child list is written only when the sub-card is also
                // flagged HasSubCards; otherwise that list is ignored.
                if (subDtos[i].HasSubCards && subDtos[i].SubCards.Count > 0)
                    await SaveSubCardsAsync(subDtos[i].SubCards, cardId, entities[i].Id);
            }
        }

        /// <summary>
        /// Copies the source unit's section, cards and sub-card trees onto the target unit,
        /// replacing whatever cards the target had. Failures roll back explicitly and are rethrown.
        /// </summary>
        public async Task CloneToUnitAsync(int sourceUnitId, int targetUnitId)
        {
            await using var transaction = await _db.Instance.Database.BeginTransactionAsync();
            try
            {
                // The source is read without tracking, so its rows stay untouched while the copies
                // are added.
                var sourceSection = await _db.DmsMonitorOficialSections
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.UnitId == sourceUnitId)
                    ?? throw new ArgumentException($"Nu există configurație monitor oficial pentru unitatea sursă {sourceUnitId}.");

                var sourceCards = await _db.DmsMonitorOficialCards
                    .AsNoTracking()
                    .Where(c => c.MonitorOficialSectionId == sourceSection.Id)
                    .OrderBy(c => c.SortOrder)
                    .ToListAsync();

                var sourceCardIds = sourceCards.Select(c => c.Id).ToList();

                var allSourceSubCards = sourceCardIds.Count > 0
                    ? await _db.DmsMonitorOficialSubCards
                        .AsNoTracking()
                        .Where(s => sourceCardIds.Contains(s.MonitorOficialCardId))
                        .OrderBy(s => s.SortOrder)
                        .ToListAsync()
                    : new List<DmsMonitorOficialSubCard>();

                var now = DateTime.UtcNow;

                var targetSection = await _db.DmsMonitorOficialSections
                    .FirstOrDefaultAsync(s => s.UnitId == targetUnitId);

                // An existing target section keeps its Id and embed key; only its name, active
                // flag and update time change, and UpdatedByUserId is left as it was.
                if (targetSection != null)
                {
                    var existingCardIds = await _db.DmsMonitorOficialCards
                        .Where(c => c.MonitorOficialSectionId == targetSection.Id)
                        .Select(c => c.Id)
                        .ToListAsync();

                    if (existingCardIds.Count > 0)
                    {
                        _db.DmsMonitorOficialSubCards.RemoveRange(
                            _db.DmsMonitorOficialSubCards.Where(s => existingCardIds.Contains(s.MonitorOficialCardId)));
                    }

                    _db.DmsMonitorOficialCards.RemoveRange(
                        _db.DmsMonitorOficialCards.Where(c => c.MonitorOficialSectionId == targetSection.Id));

                    await _db.Instance.SaveChangesAsync();

                    targetSection.Name = sourceSection.Name;
                    targetSection.IsActive = sourceSection.IsActive;
                    targetSection.UpdatedAt = now;
                }
                else
                {
                    // A new target section has no embed key, so GenerateJsAsync must run before
                    // the public lookup can find it.
                    targetSection = new DmsMonitorOficialSection
                    {
                        UnitId = targetUnitId,
                        Name = sourceSection.Name,
                        IsActive = sourceSection.IsActive,
                        CreatedAt = now
                    };
                    _db.DmsMonitorOficialSections.Add(targetSection);
                    await _db.Instance.SaveChangesAsync();
                }

                // Clone cards
                var newCards = sourceCards.Select(sc => new DmsMonitorOficialCard
                {
                    MonitorOficialSectionId = targetSection.Id,
                    Name = sc.Name,
                    Icon = sc.Icon,
                    Color = sc.Color,
                    Description = sc.Description,
                    HasSubCards = sc.HasSubCards,
                    ActionType = sc.ActionType,
                    ActionCategoryId = sc.ActionCategoryId,
                    ActionUrl = sc.ActionUrl,
                    SortOrder = sc.SortOrder
                }).ToList();

                _db.DmsMonitorOficialCards.AddRange(newCards);
                await _db.Instance.SaveChangesAsync();

                // Clone sub-cards recursively to preserve parent-child relationships
                var cardIdMap = new Dictionary<int, int>();
                // Index i pairs each source card with its copy because newCards was built by
                // Select in the same order. For example, source cards 10 and 11 might map to new
                // ids 40 and 41.
                for (var i = 0; i < sourceCards.Count; i++)
                    cardIdMap[sourceCards[i].Id] = newCards[i].Id;

                foreach (var card in sourceCards)
                {
                    await CloneMonitorSubCardsAsync(allSourceSubCards, card.Id, cardIdMap[card.Id], null, null);
                }

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Uses the same scheme as SaveSubCardsAsync but reads from the preloaded source list. The
        /// source parent id picks which children to copy, and the new parent id links the copies,
        /// so the tree shape is kept under fresh ids.
        /// </summary>
        private async Task CloneMonitorSubCardsAsync(
            List<DmsMonitorOficialSubCard> allSourceSubCards,
            int sourceCardId, int newCardId,
            int? sourceParentSubCardId, int? newParentSubCardId)
        {
            var children = allSourceSubCards
                .Where(s => s.MonitorOficialCardId == sourceCardId && s.ParentSubCardId == sourceParentSubCardId)
                .OrderBy(s => s.SortOrder)
                .ToList();

            // An empty level ends the recursion without a save.
            if (children.Count == 0) return;

            var newEntities = children.Select(s => new DmsMonitorOficialSubCard
            {
                MonitorOficialCardId = newCardId,
                ParentSubCardId = newParentSubCardId,
                Name = s.Name,
                Icon = s.Icon,
                HasSubCards = s.HasSubCards,
                ActionType = s.ActionType,
                ActionCategoryId = s.ActionCategoryId,
                ActionUrl = s.ActionUrl,
                SortOrder = s.SortOrder
            }).ToList();

            _db.DmsMonitorOficialSubCards.AddRange(newEntities);
            await _db.Instance.SaveChangesAsync();

            for (var i = 0; i < children.Count; i++)
            {
                // The recursion descends only into sub-cards flagged HasSubCards, so children
                // stored under an unflagged sub-card are not copied.
                if (children[i].HasSubCards)
                {
                    await CloneMonitorSubCardsAsync(allSourceSubCards, sourceCardId, newCardId,
                        children[i].Id, newEntities[i].Id);
                }
            }
        }
    }
}
