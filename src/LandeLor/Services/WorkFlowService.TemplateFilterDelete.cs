using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services
{
    public partial class WorkFlowService : IWorkFlowService
    {
        /// <summary>
        /// Parses <c>DataSourceLoadOptionsBase.Filter</c> (DevExtreme serialization) and applies supported conditions to the FlowTamplate query.
        /// In particular, se acceptă <c>category.name</c> / <c>categoryName</c> (string), potrivite cu categoria asociată; secțiunile <c>and</c>/<c>or</c> se aplică.
        /// </summary>
        private System.Linq.IQueryable<DmsFlowTamplate> ApplyFlowTemplateDxFilter(
            System.Linq.IQueryable<DmsFlowTamplate> query,
            string filter)
        {
            // A filter that is not valid JSON leaves the query unfiltered. If a later step throws,
            // the conditions already applied are kept.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(filter);
                var conditions = new System.Collections.Generic.List<(string property, string op, string value)>();
                CollectFlowTemplateFilterConditions(doc.RootElement, conditions);

                foreach (var (property, op, valueRaw) in conditions)
                {
                    // The parts of an "or" group are filtered one by one and a template matching
                    // any of them is kept; a part that applies no condition adds nothing.
                    if (op == "or")
                    {
                        System.Linq.IQueryable<int>? ids = null;
                        foreach (var part in System.Text.Json.JsonDocument.Parse(valueRaw).RootElement.EnumerateArray().Where(e => e.ValueKind == System.Text.Json.JsonValueKind.Array))
                        {
                            var partQuery = ApplyFlowTemplateDxFilter(query, part.GetRawText());
                            if (ReferenceEquals(partQuery, query)) continue;
                            ids = ids == null ? partQuery.Select(t => t.Id) : ids.Union(partQuery.Select(t => t.Id));
                        }
                        if (ids != null) query = query.Where(t => ids.Contains(t.Id));
                        continue;
                    }

                    // Both sides are lowercased so the match ignores case whatever the database
                    // collation is.
                    var search = valueRaw.Trim().ToLower();
                    // An empty or blank value drops the condition instead of matching everything
                    // or nothing.
                    if (string.IsNullOrWhiteSpace(search)) continue;

                    // Every operator other than these two is treated as "contains", including "="
                    // and "startswith".
                    var isNotContains = op is "notcontains" or "<>";

                    switch (property)
                    {
                        case "name":
                            query = isNotContains
                                ? query.Where(t => t.Name != null && !t.Name.ToLower().Contains(search))
                                : query.Where(t => t.Name != null && t.Name.ToLower().Contains(search));
                            break;

                        case "categoryName":
                        case "category.name":
                            {
                                if (isNotContains)
                                {
                                    // A template with no category and no category ids matches no
                                    // category here, so it always passes the negated filter.
                                    query = query.Where(t =>
                                        !_dmsDB.DmsCategories.Any(c =>
                                            ((t.CategoryId != null && c.Id == t.CategoryId)
                                                || (t.CategoryIds != null && t.CategoryIds.Contains(c.Id)))
                                            && c.Name != null
                                            && c.Name.ToLower().Contains(search)));
                                }
                                else
                                {
                                    query = query.Where(t =>
                                        _dmsDB.DmsCategories.Any(c =>
                                            ((t.CategoryId != null && c.Id == t.CategoryId)
                                                || (t.CategoryIds != null && t.CategoryIds.Contains(c.Id)))
                                            && c.Name != null
                                            && c.Name.ToLower().Contains(search)));
                                }

                                break;
                            }

                        // Columns other than the name and category ones are ignored.
                        default:
                            break;
                    }
                }
            }
            catch
            {
                // DevExtreme's default filter format could not be parsed; return the query as is.
            }

            return query;
        }

        private void CollectFlowTemplateFilterConditions(
            System.Text.Json.JsonElement element,
            System.Collections.Generic.List<(string property, string op, string value)> conditions)
        {
            // Group operators such as "and" or "or" are strings, not arrays, so they are skipped
            // here and every collected condition is applied together; a group joined by "or" is
            // collected whole, as one condition.
            if (element.ValueKind != System.Text.Json.JsonValueKind.Array || element.GetArrayLength() == 0) return;

            // [columnName, operator, value] — DevExtreme format for a single condition
            if (element.GetArrayLength() >= 3
                && element[0].ValueKind == System.Text.Json.JsonValueKind.String
                && element[1].ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // An array that starts with two strings and has at least three items is one
                // condition; anything beyond the third item is ignored.
                conditions.Add((
                    element[0].GetString() ?? "",
                    element[1].GetString() ?? "contains",
                    GetFlowTemplateJsonElementText(element[2])));
            }
            else if (element.EnumerateArray().Any(e => e.ValueKind == System.Text.Json.JsonValueKind.String && e.GetString() == "or"))
            {
                conditions.Add(("", "or", element.GetRawText()));
            }
            else
            {
                foreach (var child in element.EnumerateArray())
                {
                    CollectFlowTemplateFilterConditions(child, conditions);
                }
            }
        }

        private static string GetFlowTemplateJsonElementText(System.Text.Json.JsonElement element)
        {
            // Numbers keep their raw JSON text, so 12.50 stays "12.50". Null, objects and arrays
            // give an empty string, which makes the condition skipped later.
            return element.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => element.GetString() ?? "",
                System.Text.Json.JsonValueKind.Number => element.GetRawText(),
                System.Text.Json.JsonValueKind.True => "true",
                System.Text.Json.JsonValueKind.False => "false",
                _ => "",
            };
        }

        /// <summary>
        /// Soft-deletes a workflow template. Refuses to delete versions that are already archived
        /// (superseded by a newer version). Before deletion, any parent flow that references this
        /// template via <c>DmsFlowTamplate.NextFlowTemplateId</c> or
        /// <c>DmsFlowTamplateStep.NextFlowTemplateId</c> is updated so the reference is cleared.
        /// All writes happen inside a single transaction.
        /// </summary>
        public async Task<bool> DeleteFlowTemplateAsync(int workflowTamplateId)
        {
            // The transaction may be null; in that case the single save below is the only write
            // boundary.
            await using var tx = await BeginTemplateVersionTransactionAsync();

            var template = await _dmsDB.DmsFlowTamplates
                .FirstOrDefaultAsync(t => t.Id == workflowTamplateId);

            if (template is null)
            {
                return false;
            }

            // A second delete succeeds without touching links again.
            if (template.IsDeleted == true)
            {
                return true;
            }

            // Archived versions throw rather than return false, so callers can tell a refusal from
            // a missing template.
            if (template.IsArchived)
            {
                throw new ArgumentException("Versiunile anterioare nu pot fi șterse.");
            }

            var unitId = await _dmsDB.DmsCategories
                .Where(c => c.Id == template.CategoryId)
                .Select(c => c.UnitId)
                .FirstOrDefaultAsync();
            // This runs inside the transaction, before any link is cleared or the template is
            // flagged.
            await PreserveLegacyDocumentsAsync(null, unitId);

            // Deleted or archived parents keep their reference to this template.
            var parents = await _dmsDB.DmsFlowTamplates
                .Where(t => t.NextFlowTemplateId == workflowTamplateId && t.IsDeleted != true && !t.IsArchived)
                .ToListAsync();

            foreach (var p in parents)
            {
                p.NextFlowTemplateId = null;
            }

            // Steps of archived templates keep their link. Steps of deleted templates are still
            // cleared, and steps with no template are skipped.
            var referringSteps = await _dmsDB.DmsFlowTamplateSteps
                .Where(s => s.NextFlowTemplateId == workflowTamplateId
                            && s.FlowTamplate != null
                            && !s.FlowTamplate.IsArchived)
                .ToListAsync();

            foreach (var step in referringSteps)
            {
                step.NextFlowTemplateId = null;
            }

            template.IsDeleted = true;

            // One save writes the cleared links and the deletion flag together.
            await _dmsDB.Instance.SaveChangesAsync();

            if (tx is not null)
            {
                await tx.CommitAsync();
            }

            return true;
        }


        /// <summary>
        /// Returns the departments (from the <c>DepartmentsView</c> view) belonging to the
        /// given unit, optionally filtered by a search term matched against
        /// the department name, code or email address.
        /// </summary>
        public async Task<IEnumerable<DepartmentsView>> GetDepartmentsForUnit(int unitId, string search = null)
        {
            var query = _dmsDB.DepartmentsViews.Where(d => d.UnitId == unitId);

            if (!string.IsNullOrWhiteSpace(search))
            {
                // Contains is not lowercased here, so case sensitivity follows the database
                // collation.
                var searchTerm = search.Trim();
                query = query.Where(d =>
                    (d.Name != null && d.Name.Contains(searchTerm)) ||
                    (d.Code != null && d.Code.Contains(searchTerm)) ||
                    (d.EmailAddress != null && d.EmailAddress.Contains(searchTerm)));
            }

            return await query.ToListAsync();
        }

        /// <summary>
        /// Returns the persons (users, from the <c>UsersView</c> view) that belong to the given unit,
        /// optionally filtered by a search term matched against the user name or email address.
        /// </summary>
        public async Task<IEnumerable<WorkflowPersonDto>> GetPersonsForUnit(int unitId, string search = null)
        {
            var query = _dmsDB.UsersViews.Where(p => p.UnitId == unitId);

            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchTerm = search.Trim();
                query = query.Where(p =>
                    (p.UserName != null && p.UserName.Contains(searchTerm)) ||
                    (p.EmailAddress != null && p.EmailAddress.Contains(searchTerm)));
            }

            return await query
                .Select(p => new WorkflowPersonDto
                {
                    Id = p.Id,
                    UnitId = p.UnitId,
                    PersonId = p.PersonId,
                    UserName = p.UserName,
                    EmailAddress = p.EmailAddress,
                })
                .ToListAsync();
        }

    }
}
