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
            // The extension-based shortcuts below report this value, 1, as their confidence.
            int CLASSIFICATION_PDF_MIN_CONFIDENCE = 1;
            if (file == null || file.Length == 0)
                throw new ArgumentException("Nu ai trimis fișier.");

            // A missing request body is treated as all defaults, with Top≤0 becoming 3 and no
            // prompt.
            if (req == null)
                req = new IxroNex.Models.Plugin.PluginAiSuggestCategoriesRequestDto();

            // Zero or negative Top gives 3 and anything above 5 is capped at 5. Example: Top=8
            // gives 5 and Top=0 gives 3.
            int top = req.Top <= 0 ? 3 : Math.Min(req.Top, 5);

            // 1) PowerPoint rămâne special, indiferent de limită
            if (IsPowerPoint(file.FileName))
            {
                // Ensures the unit has the category and returns its id, so the candidate always
                // points at an existing category.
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

            // Text shorter than 30 characters after trimming counts as no text, for example a scan
            // whose extraction gave only a page number.
            bool hasText =
                !string.IsNullOrWhiteSpace(extractedText) &&
                extractedText.Trim().Length >= 30;

            // Email and phone are detected before the no-text return, so even the review-needed
            // response carries them.
            var (detectedEmail, detectedPhone) = ExtractEmailAndPhone(extractedText);

            if (!hasText)
            {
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

            // The uncategorized category is excluded so the model can never suggest it. It is
            // ensured first so its id is known for the exclusion.
            var categoryIds = await _dmsDB.DmsCategories
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && c.Id != uncategorizedId)
                .Select(c => c.Id)
                .ToListAsync();

            // A unit whose only category is the uncategorized one ends here with an exception.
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

            var validCategoryIds = categoriesMeta
                .Select(c => c.CategoryId)
                .ToHashSet();

            // Drop ids the model invented or that are not real categories of this unit, keep only
            // the highest-confidence entry per category, then sort and cut to top. Example:
            // [7:0.4, 7:0.9, 99:0.8] with 99 unknown becomes [7:0.9]. A null confidence sorts as
            // 0.
            var normalized = (aiCandidates ?? new List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto>())
                .Where(c => validCategoryIds.Contains(c.CategoryId))
                .GroupBy(c => c.CategoryId)
                .Select(g => g.OrderByDescending(x => x.Confidence ?? 0).First())
                .OrderByDescending(c => c.Confidence ?? 0)
                .Take(top)
                .ToList();

            foreach (var candidate in normalized)
            {
                // First cannot throw here, because the filter above keeps only ids taken from
                // categoriesMeta.
                var meta = categoriesMeta.First(c => c.CategoryId == candidate.CategoryId);
                // The name is always taken from the database, so any name the model returned is
                // overwritten.
                candidate.CategoryName = meta.CategoryName;
                // Clamping runs after sorting, so ordering uses the raw model values. A value of
                // 1.4 sorts above 0.95 and is then reported as 1.
                candidate.Confidence = ClampPluginConfidence(candidate.Confidence);
                candidate.Reason ??= "";
            }

            return new IxroNex.Models.Plugin.PluginAiSuggestCategoriesResponseDto
            {
                Candidates = normalized,
                NeedsReview = normalized.Count == 0,
                Warning = normalized.Count == 0 ? "AI nu a returnat categorii valide." : null,
                DetectedEmail = detectedEmail,
                DetectedPhone = detectedPhone,
            };
        }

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
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new Exception("OpenAI ApiKey lipsă pentru unitatea curentă.");

            // An empty model name in the unit configuration falls back to gpt-4o-mini.
            var model = string.IsNullOrWhiteSpace(cfg.OpenAiModel)
                ? "gpt-4o-mini"
                : cfg.OpenAiModel;

            var categoriesText = string.Join("\n\n",
                categoriesMeta.Select(c =>
                {
                    // A category without fields is shown to the model as "(fără metadate)". Blank
                    // field names are skipped inside the list.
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

            // Doubled braces escape literal JSON braces for string.Format. {0} to {3} are the
            // prompt, top, categories and document text. The whole extracted text is sent, so long
            // documents grow the request accordingly.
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
            // The bearer token is set on the client returned by the factory, per call, because the
            // key is chosen per unit.
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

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
            if (!resp.IsSuccessStatusCode)
            {
                var errBody = await resp.Content.ReadAsStringAsync();
                throw new Exception($"OpenAI error: {(int)resp.StatusCode} {resp.StatusCode}. Body: {errBody}");
            }

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(json);

            // Usage is recorded before the content is parsed, so a call whose answer later fails
            // to parse is still counted.
            await _aiUsageService.RecordAsync(
                unitId,
                userId,
                model,
                "plugin-category-suggestion",
                doc.RootElement);

            // This assumes the chat completions shape. A missing choices or message property
            // throws instead of returning an empty list.
            string rawText = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString();

            if (string.IsNullOrWhiteSpace(rawText))
                throw new Exception("OpenAI a returnat content gol.");

            // The model may wrap its JSON in extra text. Only the extracted part is checked and
            // deserialized.
            var jsonOnly = ExtractJsonFromAi(rawText);

            if (!jsonOnly.TrimStart().StartsWith("{"))
                throw new Exception("OpenAI content nu pare JSON. Raw: " + rawText);

            // Case-insensitive options let the model's camelCase keys bind to the PascalCase
            // properties.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<PluginAiSuggestCategoriesAiResult>(jsonOnly, JsonOpts);

            // A JSON null gives an empty list rather than null.
            return parsed?.Candidates ?? new List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto>();
        }


        /// <summary>
        /// A null stays null, so a missing confidence is kept distinct from 0. Example: -0.2 gives
        /// 0, 1.7 gives 1 and 0.6 stays 0.6.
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



        public async Task<IxroNex.Models.Plugin.PluginAiExtractFieldsResponseDto> ExtractPluginFieldsForCategoryAsync(
      int unitId,
      int userId,
      IxroNex.Models.Plugin.PluginAiExtractFieldsRequestDto req,
      IFormFile file)
        {
            // The plugin's field extraction is the one written against the plugin DTOs.
            return await ExtractFieldsFromFileAsync(unitId, userId, req, file);
        }

        private static readonly JsonSerializerOptions JsonOpts =
      new() { PropertyNameCaseInsensitive = true };

        private sealed class CategoryMeta
        {
            public int CategoryId { get; set; }
            public string CategoryName { get; set; } = "";
            public List<(int fieldId, string name, int typeCode)> Fields { get; set; }
                = new();
        }

        /// <summary>
        /// Names compare case-insensitively, so "import general" matches.
        /// </summary>
        private static readonly HashSet<string> MixedGenericNames =
    new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
           "Documente diverse", "Fișiere diverse", "Set documente", "Set fișiere",
        "Documente multiple", "Fișiere multiple", "Colecție documente",
        "Colecție fișiere", "Import mixt", "Import general"
    };
        private sealed class AIImportAiFillOnlyResult
        {
            public List<AIImportAiField> Fields { get; set; } = new();
        }

        /// <summary>
        /// Wraps an in-memory byte array as an upload. Every open or copy starts a fresh read-only
        /// stream over the same array, so it can be read many times. A null array becomes empty
        /// with Length 0.
        /// </summary>
        private sealed class ByteArrayFormFile : IFormFile
        {
            private readonly byte[] _bytes;
            public ByteArrayFormFile(byte[] bytes, string name, string fileName, string contentType)
            {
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
            public void CopyTo(Stream target) { using var ms = new MemoryStream(_bytes, writable: false); ms.CopyTo(target); }
            public async Task CopyToAsync(Stream target, CancellationToken cancellationToken = default)
            {
                using var ms = new MemoryStream(_bytes, writable: false);
                await ms.CopyToAsync(target, 81920, cancellationToken);
            }
            public Stream OpenReadStream() => new MemoryStream(_bytes, writable: false);
        }



        private sealed class AiRuntimeConfig
        {
            public string OpenAiApiKey { get; set; }
            public string OpenAiModel { get; set; } = "gpt-4o-mini";

            public string AzureOcrEndpoint { get; set; }
            public string AzureOcrKey { get; set; }
            public bool AzureOcrUseOcr { get; set; }

            /// <summary>
            /// This is the default price used when the unit sets no value of its own.
            /// </summary>
            public decimal AzureOcrPricePer1000PagesUsd { get; set; } = 1.5m;
        }

        private sealed class PluginAiSuggestCategoriesAiResult
        {
            public List<IxroNex.Models.Plugin.PluginAiCategoryCandidateDto> Candidates { get; set; } = new();
        }
    }
}
