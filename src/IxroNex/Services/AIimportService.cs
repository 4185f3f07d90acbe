/*
 * Suggests document categories for an uploaded file and fills a category's metadata fields, using
 * a chat-completions model configured per unit. For category suggestion, PowerPoint, DWG and DXF
 * files get a fixed category by file extension alone. Any other file has its text extracted and
 * sent to the model along with the unit's categories, and the reply is cut down to category ids
 * that really exist. Field extraction loads the category's fields, adds any values the user typed
 * to the document text, and asks the model to fill every field. A second model call then groups
 * those fields by meaning. Each model call records its usage for the unit.
 */
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Text.Json;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral; // ApplicationDbContext + Dms entities
using Microsoft.AspNetCore.Http.HttpResults;
using Page = UglyToad.PdfPig.Content.Page;
using UglyToad.PdfPig;
using Microsoft.AspNetCore.Http.Features;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using PdfSharpCore.Pdf.Annotations;
using System.IO.Compression;

namespace IxroNex.Services.ServiceImplementations
{
    public partial class AIImportService : IAIImportService
    {
        public async Task<IxroNex.Models.Plugin.PluginAiSuggestCategoriesResponseDto>
    SuggestPluginCategoriesAsync(
        int unitId,
        int userId,
        IxroNex.Models.Plugin.PluginAiSuggestCategoriesRequestDto req,
        IFormFile file)
        {
            // Used as the fixed confidence for the extension-based answers below. The value 1 is
            // the top of the 0–1 range that ClampPluginConfidence enforces.
            int CLASSIFICATION_PDF_MIN_CONFIDENCE = 1;
            if (file == null || file.Length == 0)
                throw new ArgumentException("Nu ai trimis fișier.");

            // A null request is replaced by defaults, so Top and Prompt can be read below without
            // null checks.
            if (req == null)
                req = new IxroNex.Models.Plugin.PluginAiSuggestCategoriesRequestDto();

            // Picks how many candidates to return: 3 when Top is zero or negative, otherwise Top
            // capped at 5. For example, Top=2 gives 2, Top=8 gives 5 and Top=0 gives 3.
            int top = req.Top <= 0 ? 3 : Math.Min(req.Top, 5);

            // 1) PowerPoint rămâne special, indiferent de limită
            if (IsPowerPoint(file.FileName))
            {
                // The category id comes from EnsurePowerPointCategoryAsync for this unit. No text
                // is extracted and no model is called on this path.
                int catPptId = await EnsurePowerPointCategoryAsync(unitId);

                return new IxroNex.Models.Plugin.PluginAiSuggestCategoriesResponseDto
                {
                    NeedsReview = false,
                    Candidates = new List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto>
            {
                new IxroNex.Models.Plugin.PluginAiCategoryCandidateDto
                {
                    CategoryId = catPptId,
                    CategoryName = PowerPointCategoryName,
                    Confidence = (decimal)CLASSIFICATION_PDF_MIN_CONFIDENCE,
                    Reason = "Fișier PowerPoint detectat după extensie."
                }
            },
                };
            }

            // 2) DWG detectare specială
            if (IsDwg(file.FileName))
            {
                // Same shortcut as PowerPoint, checked after it. A file name matching several
                // checks takes the first branch that matches.
                int catPptId = await EnsureDwgCategoryAsync(unitId);

                return new IxroNex.Models.Plugin.PluginAiSuggestCategoriesResponseDto
                {
                    NeedsReview = false,
                    Candidates = new List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto>
            {
                new IxroNex.Models.Plugin.PluginAiCategoryCandidateDto
                {
                    CategoryId = catPptId,
                    CategoryName = DwgCategoryName,
                    Confidence = (decimal)CLASSIFICATION_PDF_MIN_CONFIDENCE,
                    Reason = "Fișier DWG detectat după extensie."
                }
            },
                };
            }

            // 3) DXF detectare specială
            if (IsDxf(file.FileName))
            {
                int catPptId = await EnsureDxfCategoryAsync(unitId);

                return new IxroNex.Models.Plugin.PluginAiSuggestCategoriesResponseDto
                {
                    NeedsReview = false,
                    Candidates = new List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto>
            {
                new IxroNex.Models.Plugin.PluginAiCategoryCandidateDto
                {
                    CategoryId = catPptId,
                    CategoryName = DxfCategoryName,
                    Confidence = (decimal)CLASSIFICATION_PDF_MIN_CONFIDENCE,
                    Reason = "Fișier DXF detectat după extensie."
                }
            },
                };
            }

            // 4) Extragere text MVP
            string extractedText = await ExtractTextMvpAsync(unitId, userId, file);

            // Fewer than 30 non-blank characters after trimming counts as no text. For example, a
            // scanned PDF that yields only page numbers falls into the review path below.
            bool hasText =
                !string.IsNullOrWhiteSpace(extractedText) &&
                extractedText.Trim().Length >= 30;

            // Runs before the text check, so contact details are returned even when the response
            // asks for review.
            var (detectedEmail, detectedPhone) = ExtractEmailAndPhone(extractedText);

            if (!hasText)
            {
                // Returns without any model call or database read of categories. NeedsReview tells
                // the caller to classify the file by hand.
                return new IxroNex.Models.Plugin.PluginAiSuggestCategoriesResponseDto
                {
                    Candidates = new List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto>(),
                    NeedsReview = true,
                    Warning = "Nu am putut extrage text din document. Documentul poate fi scanat sau necesită OCR.",
                    DetectedEmail = detectedEmail,
                    DetectedPhone = detectedPhone,
                };
            }

            // 5) Încărcăm lista categoriilor reale din DB
            int uncategorizedId = await EnsureUncategorizedCategoryAsync(unitId, userId);

            var categoryIds = await _dmsDB.DmsCategories
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && c.Id != uncategorizedId)
                .Select(c => c.Id)
                .ToListAsync();

            // A unit whose only category is the uncategorized one ends here with an exception
            // instead of an empty suggestion.
            if (categoryIds.Count == 0)
                throw new Exception("Nu există categorii disponibile pentru această unitate.");

            var categoriesMeta = await LoadCategoriesMetaAsync(unitId, categoryIds);

            // 6) AI suggest doar categorii reale
            var aiCandidates = await AskAiToSuggestPluginCategoriesAsync(
                unitId,
                userId,
                req.Prompt,
                extractedText,
                categoriesMeta,
                top);

            // The ids of the categories actually offered to the model. Anything the model returns
            // outside this set is treated as invented.
            var validCategoryIds = categoriesMeta
                .Select(c => c.CategoryId)
                .ToHashSet();

            // Keeps only known ids, keeps the highest-confidence answer per id, sorts by
            // confidence and takes top. For example, with answers (5, 0.7), (5, 0.9), (99, 0.8),
            // (7, 0.6), valid ids {5, 7} and top=3, the result is (5, 0.9) then (7, 0.6). A null
            // confidence sorts as 0.
            var normalized = (aiCandidates ?? new List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto>())
                .Where(c => validCategoryIds.Contains(c.CategoryId))
                .GroupBy(c => c.CategoryId)
                .Select(g => g.OrderByDescending(x => x.Confidence ?? 0).First())
                .OrderByDescending(c => c.Confidence ?? 0)
                .Take(top)
                .ToList();

            foreach (var candidate in normalized)
            {
                // First cannot fail here, because every id in normalized passed the
                // validCategoryIds filter built from categoriesMeta. The name is replaced with the
                // database name, so whatever name the model returned is discarded.
                var meta = categoriesMeta.First(c => c.CategoryId == candidate.CategoryId);
                candidate.CategoryName = meta.CategoryName;
                // Clamping happens after sorting, so values above 1 are ordered by their raw size
                // before they are capped.
                candidate.Confidence = ClampPluginConfidence(candidate.Confidence);
                candidate.Reason ??= "";
            }

            // NeedsReview and the warning are set only when no valid candidate is left, for
            // example when the model returned only unknown ids.
            return new IxroNex.Models.Plugin.PluginAiSuggestCategoriesResponseDto
            {
                Candidates = normalized,
                NeedsReview = normalized.Count == 0,
                Warning = normalized.Count == 0 ? "AI nu a returnat categorii valide." : null,
                DetectedEmail = detectedEmail,
                DetectedPhone = detectedPhone,
            };
        }

        /// <summary>
        /// Builds one prompt from the categories and the document text, posts it to the
        /// chat-completions endpoint and returns the model's candidates without filtering. The
        /// caller validates the ids.
        /// </summary>
        private async Task<List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto>>
    AskAiToSuggestPluginCategoriesAsync(
        int unitId,
        int? userId,
        string? prompt,
        string extractedText,
        List<CategoryMeta> categoriesMeta,
        int top)
        {
            var cfg = await GetAiRuntimeConfigAsync(unitId);
            var apiKey = cfg.OpenAiApiKey;
            // A missing key stops the call before any HTTP request is made.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new Exception("OpenAI ApiKey lipsă pentru unitatea curentă.");

            var model = string.IsNullOrWhiteSpace(cfg.OpenAiModel)
                ? "gpt-4o-mini"
                : cfg.OpenAiModel;

            // Each category becomes a three-line block (id, name, field names), and blocks are
            // separated by a blank line. A category with no fields shows a fixed placeholder. If
            // every field name is blank, Fields= stays empty.
            var categoriesText = string.Join("\n\n",
                categoriesMeta.Select(c =>
                {
                    var fieldsList = c.Fields.Count == 0
                        ? "(fără metadate)"
                        : string.Join(", ", c.Fields.Select(f => f.name).Where(x => !string.IsNullOrWhiteSpace(x)));

                    return
    $@"CategoryId={c.CategoryId}
Name={c.CategoryName}
Fields={fieldsList}";
                }));

            var system =
    @"Ești un motor de clasificare pentru un sistem DMS.
Primești textul extras dintr-un document și lista de categorii disponibile.
Trebuie să alegi cele mai potrivite categorii.
Răspunde STRICT cu JSON valid. Fără markdown. Fără text adițional.";

            // Braces are doubled so string.Format writes them literally into the JSON template. A
            // single brace added here would make Format throw. The slots {0} to {3} take the user
            // prompt, top, the category blocks and the text.
            var userPrompt =
        string.Format(@"Instrucțiuni utilizator opționale:
{0}

Returnează STRICT JSON în formatul:

{{
  ""candidates"": [
    {{
      ""categoryId"": 0,
      ""categoryName"": """",
      ""confidence"": 0.0,
      ""reason"": """"
    }}
  ]
}}

REGULI:
- Returnează maxim {1} categorii.
- categoryId trebuie să fie EXACT unul dintre CategoryId-urile primite.
- Nu inventa categoryId.
- Nu returna categoryId 0.
- Sortează descrescător după confidence.
- confidence trebuie să fie între 0 și 1.
- Alege categoria după conținutul documentului.
- Folosește numele categoriei și câmpurile doar ca ajutor pentru înțelegerea categoriei.
- Dacă există categorii asemănătoare, alege după obiectul principal al documentului.
- reason să fie scurt, maximum o propoziție.

CATEGORII DISPONIBILE:
{2}

TEXTUL DOCUMENTULUI:
{3}",
            string.IsNullOrWhiteSpace(prompt) ? "(none)" : prompt.Trim(),
            top,
            categoriesText,
            extractedText);

            var http = _httpClientFactory.CreateClient("OpenAI");
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

            // The low temperature keeps answers close to deterministic across repeated
            // classifications of the same document.
            var body = new
            {
                model,
                messages = new object[]
                {
            new { role="system", content=system },
            new { role="user",   content=userPrompt }
                },
                temperature = 0.1,
                max_tokens = 1800
            };

            var content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json");

            var resp = await http.PostAsync("https://api.openai.com/v1/chat/completions", content);
            // Any non-success status throws with the response body included, so the caller sees
            // the API's error text.
            if (!resp.IsSuccessStatusCode)
            {
                var errBody = await resp.Content.ReadAsStringAsync();
                throw new Exception($"OpenAI error: {(int)resp.StatusCode} {resp.StatusCode}. Body: {errBody}");
            }

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(json);

            // Usage is recorded before the reply content is read, so a reply that later fails to
            // parse is still counted.
            await _aiUsageService.RecordAsync(
                unitId,
                userId,
                model,
                "plugin-category-suggestion",
                doc.RootElement);

            // Reads choices[0].message.content. A reply without these properties throws from
            // GetProperty or the indexer.
            string rawText = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString();

            if (string.IsNullOrWhiteSpace(rawText))
                throw new Exception("OpenAI a returnat content gol.");

            var jsonOnly = ExtractJsonFromAi(rawText);

            // Checks the result of ExtractJsonFromAi for a leading '{', ignoring leading
            // whitespace. If it is missing, the raw model text goes into the exception.
            if (!jsonOnly.TrimStart().StartsWith("{"))
                throw new Exception("OpenAI content nu pare JSON. Raw: " + rawText);

            // JsonOpts ignores case, so the prompt's camelCase keys such as candidates and
            // categoryId bind to the PascalCase properties.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<PluginAiSuggestCategoriesAiResult>(jsonOnly, JsonOpts);

            return parsed?.Candidates ?? new List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto>();
        }


        /// <summary>
        /// Keeps confidence inside 0–1 and passes null through unchanged. For example, 1.4 becomes
        /// 1, -0.2 becomes 0 and 0.65 stays 0.65.
        /// </summary>
        private static decimal? ClampPluginConfidence(decimal? value)
        {
            int CLASSIFICATION_PDF_MIN_CONFIDENCE = 1;
            if (!value.HasValue)
                return null;

            if (value.Value < 0)
                return 0;

            if (value.Value > 1)
                return CLASSIFICATION_PDF_MIN_CONFIDENCE;

            return value.Value;
        }



        /// <summary>
        /// Fills the category's fields in two model calls. The first gets values from the document
        /// text plus the user's entries, and the second groups the filled fields by meaning. The
        /// answer lists every allowed field, plus the values the model returned.
        /// </summary>
        public async Task<IxroNex.Models.Plugin.PluginAiExtractFieldsResponseDto> ExtractPluginFieldsForCategoryAsync(
      int unitId,
      int userId,
      IxroNex.Models.Plugin.PluginAiExtractFieldsRequestDto req,
      IFormFile file)
        {
            var allFields = await LoadMetadataFieldsWithNotesAsync(
                unitId,
                req.CategoryId,
                req.IncludeInherited);

            var allowedFields = allFields.ToList();

            var extractedText = await ExtractTextMvpAsync(unitId, userId, file);
            extractedText ??= "";
            // Line endings are made uniform as \n, so the appended sections below use one
            // line-break style throughout.
            extractedText = extractedText.Replace("\r\n", "\n").Replace("\r", "\n");

            var userMeta = req.UserMetadata ?? new List<IxroNex.Models.Plugin.PluginMetaUpdateDto>();

            // Keeps user entries with a positive field id that have a non-blank value or are
            // marked IsBlank. An IsBlank entry with no text keeps an empty value, and its field
            // still counts as user-filled.
            var userTexts = userMeta
                .Where(x => x != null && x.MetadatumId > 0)
                .Select(x => new
                {
                    MetadatumId = x.MetadatumId,
                    Value = (x.Value ?? "").Trim(),
                    HasValue = !string.IsNullOrWhiteSpace(x.Value) || x.IsBlank
                })
                .Where(x => x.HasValue)
                .ToList();

            var pdfFields = BuildFieldsForPdf(allowedFields, userTexts.Select(x => x.MetadatumId));

            var combinedText = extractedText;

            // The header text must match the section name quoted in the
            // AskAiToFillOnlyNewFieldsAsync prompt, which tells the model to keep these values.
            // Entries whose id is not among the allowed fields are skipped.
            if (userTexts.Count > 0)
            {
                combinedText += "\n\n=== TEXT COMPLETAT DE UTILIZATOR ===\n";

                foreach (var u in userTexts)
                {
                    var meta = allowedFields.FirstOrDefault(x => x.MetadatumId == u.MetadatumId);
                    if (meta == null) continue;

                    combinedText += $"- {meta.Name}: {u.Value}\n";
                }
            }

            var aiNew = await AskAiToFillOnlyNewFieldsAsync(
                unitId,
                userId,
                req.Prompt,
                combinedText,
                pdfFields,
                req.TargetType,
                req.CategoryId);

            // A null answer becomes an empty list, so the loops and the mapping below run without
            // null checks.
            var aiFinal = aiNew ?? new List<PluginAiFilledField>();
            var finalValuesText = combinedText;

            // The final-values section is appended only when the user filled something. Otherwise
            // grouping works on the document text alone.
            if (userTexts.Count > 0)
            {
                finalValuesText += "\n\n=== VALORILE FINALE ASOCIATE FIECĂRUI CAMP ===\n";

                foreach (var f in aiFinal)
                {
                    var meta = allowedFields.FirstOrDefault(x => x.MetadatumId == f.MetadatumId);
                    if (meta == null) continue;

                    string vText = "(gol)";

                    // A field with no value is listed as "(gol)". Category values show their name;
                    // all other types show the trimmed text.
                    if (f.Value != null)
                    {
                        if (f.Value.ValueType == "Category")
                            vText = f.Value.CategoryName ?? "(gol)";
                        else
                            vText = f.Value.Text ?? "(gol)";
                    }

                    finalValuesText += $"- {meta.Name}: {vText}\n";
                }
            }

            // The returned dictionary ignores case, so the lookup by field name in the mapping
            // below matches even if the model changed the casing.
            var grouping = await AskAiToGroupBySemanticAsync(
                unitId,
                userId,
                finalValuesText);

            // Only fields the model answered appear in AiComplete. Fields it skipped are still
            // listed in AllowedFields.
            var aiComplete = aiFinal.Select(f =>
            {
                var meta = allowedFields.FirstOrDefault(x => x.MetadatumId == f.MetadatumId);

                // A user-filled field reports confidence 1 regardless of what the model gave.
                // Other fields keep the model's value converted to decimal.
                var isUser = userTexts.Any(u => u.MetadatumId == f.MetadatumId);

                return new IxroNex.Models.Plugin.PluginAiMappedFieldDto
                {
                    MetadatumId = f.MetadatumId,
                    MetadatumName = meta?.Name ?? "",
                    Type = meta?.Type,
                    Confidence = isUser ? 1 : (decimal?)f.Confidence,
                    ValueType = f.Value != null ? f.Value.ValueType : null,
                    Text = f.Value != null ? f.Value.Text : null,
                    NumberValue = f.Value != null ? f.Value.NumberValue : null,
                    DateValue = f.Value != null ? f.Value.DateValue : null,
                    CategoryId = f.Value != null ? f.Value.CategoryId : null,
                    CategoryName = f.Value != null ? f.Value.CategoryName : null,
                    IsFromUser = isUser,
                    SemanticGroup = grouping.GetValueOrDefault(meta?.Name ?? "")
                };
            }).ToList();

            return new IxroNex.Models.Plugin.PluginAiExtractFieldsResponseDto
            {
                CategoryId = req.CategoryId,
                AllowedFields = allowedFields.Select(x => new IxroNex.Models.Plugin.PluginAiAllowedFieldDto
                {
                    MetadatumId = x.MetadatumId,
                    Name = x.Name,
                    Type = x.Type
                }).ToList(),
                AiComplete = aiComplete
            };
        }

        /// <summary>A field offered to the plugin: id, name, type code and its note for the model (the allowed values).</summary>
        private sealed record PluginFieldMeta(int MetadatumId, string Name, int? Type, string? Notes);

        /// <summary>A value the model filled for a field, typed by the field's type code.</summary>
        private sealed class PluginAiFilledField
        {
            public int MetadatumId { get; set; }
            public double? Confidence { get; set; }
            public PluginAiFilledValue? Value { get; set; }
        }

        private sealed class PluginAiFilledValue
        {
            public string ValueType { get; set; } = "Text";
            public string? Text { get; set; }
            public decimal? NumberValue { get; set; }
            public DateTime? DateValue { get; set; }
            public int? CategoryId { get; set; }
            public string? CategoryName { get; set; }
        }

        /// <summary>
        /// The unit's fields of the category in display order; with includeInherited also those of
        /// its parent categories, nearest first. A field's note is its list of allowed values.
        /// </summary>
        private async Task<List<PluginFieldMeta>> LoadMetadataFieldsWithNotesAsync(int unitId, int categoryId, bool includeInherited)
        {
            var categoryIds = new List<int> { categoryId };
            // Walks up the parent chain while includeInherited is true and stops when the lookup
            // gives no parent. For example, category 12 with parent 4, whose parent is null, gives
            // [12, 4]. When includeInherited is false the loop body never runs.
            for (var id = categoryId; includeInherited;)
            {
                // The lookup is limited to this unit, so a parent outside the unit reads as null
                // and ends the walk.
                var parentId = await _dmsDB.DmsCategories.Where(c => c.Id == id && c.UnitId == unitId).Select(c => c.ParentId).FirstOrDefaultAsync();
                if (parentId == null) break;
                categoryIds.Add(id = parentId.Value);
            }
            // Deleted fields and fields with an empty or null name are dropped in the query, so
            // the model never sees an unnamed field.
            var fields = await _dmsDB.DmsExtraFields.AsNoTracking()
                .Where(f => f.UnitId == unitId && f.CategoryId != null && categoryIds.Contains(f.CategoryId.Value) && !f.IsDeleted && f.Name != null && f.Name != "")
                .Select(f => new { f.Id, f.Name, f.TypeCode, f.ValueList, f.CategoryId, f.DisplayOrder })
                .ToListAsync();
            // Orders fields by how near their category is, then by DisplayOrder with missing
            // values last, then by id. So the category's own fields come before inherited ones. A
            // blank ValueList gives a null note.
            return fields
                .OrderBy(f => categoryIds.IndexOf(f.CategoryId!.Value)).ThenBy(f => f.DisplayOrder ?? int.MaxValue).ThenBy(f => f.Id)
                .Select(f => new PluginFieldMeta(f.Id, f.Name!.Trim(), f.TypeCode, string.IsNullOrWhiteSpace(f.ValueList) ? null : f.ValueList.Trim()))
                .ToList();
        }

        /// <summary>The fields as listed for the model; FromUser marks the ones the user already filled.</summary>
        private static List<(PluginFieldMeta Field, bool FromUser)> BuildFieldsForPdf(List<PluginFieldMeta> fields, IEnumerable<int> userFilledIds)
        {
            // Keeps the order of fields and only marks each one, so the prompt lists fields in the
            // same order as LoadMetadataFieldsWithNotesAsync.
            var fromUser = userFilledIds.ToHashSet();
            return fields.Select(f => (f, fromUser.Contains(f.MetadatumId))).ToList();
        }

        /// <summary>
        /// Asks the model for the fields' values: new ones read from the document text, the ones
        /// the user filled kept as written in the text's user section. Answers for fields not in the
        /// list are dropped; each value is typed by its field (see TypePluginValue).
        /// </summary>
        private async Task<List<PluginAiFilledField>> AskAiToFillOnlyNewFieldsAsync(int unitId, int? userId, string? prompt, string text,
            List<(PluginFieldMeta Field, bool FromUser)> fields, string? targetType, int categoryId)
        {
            // With no fields, it returns at once without reading config or calling the model.
            if (fields.Count == 0) return new List<PluginAiFilledField>();
            var cfg = await GetAiRuntimeConfigAsync(unitId);
            if (string.IsNullOrWhiteSpace(cfg.OpenAiApiKey))
                throw new Exception("OpenAI ApiKey lipsă pentru unitatea curentă.");
            var model = string.IsNullOrWhiteSpace(cfg.OpenAiModel) ? "gpt-4o-mini" : cfg.OpenAiModel;

            // Writes one line per field. For example, field 7 named Total with type code 2, no
            // note and filled by the user becomes: - fieldId=7; name="Total"; typeCode=2;
            // completat de utilizator.
            var fieldsText = string.Join("\n", fields.Select(f => $"- fieldId={f.Field.MetadatumId}; name=\"{f.Field.Name}\"; typeCode={f.Field.Type}"
                + (f.Field.Notes == null ? "" : $"; valori permise: {f.Field.Notes}") + (f.FromUser ? "; completat de utilizator" : "")));
            // In this interpolated verbatim string, doubled braces produce literal JSON braces,
            // and single braces are interpolation holes.
            var aiPrompt = $@"Returnează STRICT JSON valid, fără text adițional:
{{ ""fields"": [ {{ ""fieldId"": 0, ""name"": """", ""value"": ""string or null"", ""confidence"": 0.0 }} ] }}

Reguli:
- Pentru fiecare câmp primit returnează un obiect în fields, cu fieldId EXACT.
- Completează câmpurile noi din textul documentului; dacă nu găsești valoarea, value=null (NU inventa).
- Un câmp marcat ""completat de utilizator"" păstrează valoarea din secțiunea TEXT COMPLETAT DE UTILIZATOR.
- Datele în format yyyy-MM-dd, numerele cu punct zecimal, confidence între 0 și 1.

Instrucțiuni (opțional): {(string.IsNullOrWhiteSpace(prompt) ? "(none)" : prompt.Trim())}
Tipul țintă: {(string.IsNullOrWhiteSpace(targetType) ? "(nespecificat)" : targetType.Trim())}
CategoryId={categoryId}
Fields:
{fieldsText}

TEXTUL DOCUMENTULUI:
{text}";
            var ai = await GetAIResponseAsync(cfg.OpenAiApiKey, model, aiPrompt, 0.1m, 4000, 120);
            await _aiUsageService.RecordAsync(unitId, userId, model, "plugin-extract-fields", ai.Response);

            // A missing or unparseable fields list gives an empty result through the
            // null-coalescing below.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<AIImportAiFillOnlyResult>(ExtractJsonFromAi(ai.Content), JsonOpts);
            // Field ids come from database rows, so ToDictionary gets unique keys. Answers with a
            // null fieldId or an id not offered are dropped.
            var byId = fields.ToDictionary(f => f.Field.MetadatumId, f => f.Field);
            return (parsed?.Fields ?? new List<AIImportAiField>())
                .Where(f => f.FieldId != null && byId.ContainsKey(f.FieldId.Value))
                .Select(f => new PluginAiFilledField { MetadatumId = f.FieldId!.Value, Confidence = f.Confidence, Value = TypePluginValue(byId[f.FieldId.Value].Type, f.Value) })
                .ToList();
        }

        /// <summary>
        /// The model's text as a value of the field's type: a number for codes 2, 3 and 9, a date
        /// for 4 (when it parses), else text. Null when the text is blank.
        /// </summary>
        private static PluginAiFilledValue? TypePluginValue(int? typeCode, string? raw)
        {
            // Blank model output means no value, which keeps the prompt's value=null rule.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var value = new PluginAiFilledValue { Text = raw.Trim() };
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // `is 2 or 3 or 9` binds before &&, so number parsing is tried only for those codes.
            // Parsing uses the invariant culture, where "1,234.50" gives 1234.50. Text that fails
            // to parse stays as Text.
            if (typeCode is 2 or 3 or 9 && decimal.TryParse(value.Text, System.Globalization.NumberStyles.Number, culture, out var number))
            {
                value.ValueType = "Number";
                value.NumberValue = number;
            }
            else if (typeCode == 4 && DateTime.TryParse(value.Text, culture, System.Globalization.DateTimeStyles.None, out var date))
            {
                value.ValueType = "Date";
                value.DateValue = date;
            }
            return value;
        }

        /// <summary>
        /// Asks the model to group the fields named in the text ("Nume: valoare") by meaning;
        /// returns field name to group, names compared ignoring case.
        /// </summary>
        private async Task<Dictionary<string, string>> AskAiToGroupBySemanticAsync(int unitId, int? userId, string text)
        {
            var cfg = await GetAiRuntimeConfigAsync(unitId);
            if (string.IsNullOrWhiteSpace(cfg.OpenAiApiKey))
                throw new Exception("OpenAI ApiKey lipsă pentru unitatea curentă.");
            var model = string.IsNullOrWhiteSpace(cfg.OpenAiModel) ? "gpt-4o-mini" : cfg.OpenAiModel;

            var aiPrompt = $@"Grupează după sens câmpurile (""Nume: valoare"") din textul de mai jos, de exemplu Identificare, Părți, Sume, Termene.
Returnează STRICT JSON valid, fără text adițional:
{{ ""groups"": [ {{ ""name"": ""numele câmpului"", ""group"": ""grupul"" }} ] }}

TEXTUL DOCUMENTULUI:
{text}";
            var ai = await GetAIResponseAsync(cfg.OpenAiApiKey, model, aiPrompt, 0.1m, 2000, 120);
            await _aiUsageService.RecordAsync(unitId, userId, model, "plugin-semantic-groups", ai.Response);

            // Keys ignore case to match the field-name lookup in
            // ExtractPluginFieldsForCategoryAsync.
            var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // JsonDocument.Parse throws on invalid JSON, so a malformed grouping reply fails the
            // whole extraction.
            using var doc = JsonDocument.Parse(ExtractJsonFromAi(ai.Content));
            // Entries without a non-blank name and group are skipped. A name that repeats,
            // ignoring case, keeps its last group.
            if (doc.RootElement.TryGetProperty("groups", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var g in list.EnumerateArray())
                    if (g.TryGetProperty("name", out var name) && g.TryGetProperty("group", out var group)
                        && !string.IsNullOrWhiteSpace(name.GetString()) && !string.IsNullOrWhiteSpace(group.GetString()))
                        groups[name.GetString()!.Trim()] = group.GetString()!.Trim();
            return groups;
        }

        /// <summary>
        /// Shared by every deserialization in the class so that camelCase model JSON binds to
        /// PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts =
      new() { PropertyNameCaseInsensitive = true };

        private sealed class CategoryMeta
        {
            public int CategoryId { get; set; }
            public string CategoryName { get; set; } = "";
            /// <summary>
            /// Only the name of each tuple appears in the category prompt; the id and type code are
            /// carried along.
            /// </summary>
            public List<(int fieldId, string name, int typeCode)> Fields { get; set; }
                = new();
        }

        /// <summary>
        /// Compared ignoring case, so any casing of these names matches a lookup.
        /// </summary>
        private static readonly HashSet<string> MixedGenericNames =
    new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
           "Documente diverse", "Fișiere diverse", "Set documente", "Set fișiere",
        "Documente multiple", "Fișiere multiple", "Colecție documente",
        "Colecție fișiere", "Import mixt", "Import general"
    };
        /// <summary>
        /// Binds the model's "fields" array and defaults it to an empty list when the key is
        /// absent.
        /// </summary>
        private sealed class AIImportAiFillOnlyResult
        {
            public List<AIImportAiField> Fields { get; set; } = new();
        }

        /// <summary>
        /// Lets an in-memory byte array be passed wherever an uploaded IFormFile is expected.
        /// </summary>
        private sealed class ByteArrayFormFile : IFormFile
        {
            private readonly byte[] _bytes;
            public ByteArrayFormFile(byte[] bytes, string name, string fileName, string contentType)
            {
                // A null array becomes empty, so Length is 0 rather than the constructor throwing.
                _bytes = bytes ?? Array.Empty<byte>();
                Name = name;
                FileName = fileName;
                ContentType = contentType;
                Headers = new HeaderDictionary();
                Length = _bytes.Length;
            }


            public string ContentType { get; }
            public IHeaderDictionary Headers { get; }
            public long Length { get; }
            public string Name { get; }
            public string FileName { get; }
            public string ContentDisposition { get; set; } = "";
            /// <summary>
            /// Each copy or stream wraps the same array in a new read-only MemoryStream. Repeated
            /// reads each start at position 0 and cannot change the bytes.
            /// </summary>
            public void CopyTo(Stream target) { using var ms = new MemoryStream(_bytes, writable: false); ms.CopyTo(target); }
            public async Task CopyToAsync(Stream target, CancellationToken cancellationToken = default)
            {
                using var ms = new MemoryStream(_bytes, writable: false);
                // 81920 is the buffer size passed to Stream.CopyToAsync, and the token can cancel
                // the copy.
                await ms.CopyToAsync(target, 81920, cancellationToken);
            }
            public Stream OpenReadStream() => new MemoryStream(_bytes, writable: false);
        }



        /// <summary>
        /// Per-unit AI settings returned by GetAiRuntimeConfigAsync. Callers fall back to the
        /// default model themselves when OpenAiModel is blank.
        /// </summary>
        private sealed class AiRuntimeConfig
        {
            public string OpenAiApiKey { get; set; }
            public string OpenAiModel { get; set; } = "gpt-4o-mini";

            public string AzureOcrEndpoint { get; set; }
            public string AzureOcrKey { get; set; }
            public bool AzureOcrUseOcr { get; set; }

            public decimal AzureOcrPricePer1000PagesUsd { get; set; } = 1.5m;
        }

        /// <summary>
        /// Matches the prompt's JSON shape, with a top-level "candidates" array that defaults to
        /// empty when absent.
        /// </summary>
        private sealed class PluginAiSuggestCategoriesAiResult
        {
            public List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto> Candidates { get; set; } = new();
        }
    }
}
