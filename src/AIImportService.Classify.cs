/*
 * Classifies an uploaded file into one of a unit's document categories and supports the AI-driven
 * import with category and metadata helpers. ClassifyAsync validates the requested category list
 * and sends PowerPoint, DWG and DXF files to fixed per-unit categories without calling AI. For
 * other files it extracts text and asks the AI to pick among the allowed categories, falling back
 * to the unit's uncategorized category whenever the text is too short or the pick is weak.
 * AskAiToCreateCategoryAndMetadataAsync calls the chat completions endpoint directly to propose a
 * new category, a field schema and field values, and the other helpers map those names onto stored
 * field definitions and audit rows.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Presentation;
using UglyToad.PdfPig;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;

namespace IxroNex.Services.ServiceImplementations;

public partial class AIImportService : IAIImportService
{
    /// <summary>
    /// Asks the model for a brand-new category proposal plus field schema and values for one
    /// document, then trims the reply so that at most 12 named schema fields survive and only
    /// values whose normalized names match one of them are kept.
    /// </summary>
    private async Task<AiCreateCategoryResult> AskAiToCreateCategoryAndMetadataAsync(
        string prompt,
        string extractedText,
        int unitId,
        int? userId)
    {
        // The API key and model come from the unit's runtime configuration, so different units can
        // use different keys and models.
        var cfg = await GetAiRuntimeConfigAsync(unitId);

        var apiKey = cfg.OpenAiApiKey;
        // Without a key the request cannot be authorized, so the method fails before any database
        // or network work.
        if (string.IsNullOrWhiteSpace(apiKey)) throw new Exception("OpenAI ApiKey lipsă pentru unitatea curentă.");

        // An empty configured model falls back to "gpt-4o-mini", which is also the name passed to
        // usage recording.
        var model = string.IsNullOrWhiteSpace(cfg.OpenAiModel) ? "gpt-4o-mini" : cfg.OpenAiModel;

        // ✅ cate categorii există deja (ca referință, dar AI are voie să NU le folosească)
        var existingCats = await _dmsDB.DmsCategories
            .AsNoTracking()
            .Where(c => c.UnitId == unitId)
            .Select(c => c.Name)
            .Where(n => n != null && n != "")
            .OrderBy(n => n)
            .Take(200)
            .ToListAsync();

        // An empty category list is sent as the literal "(none)" so the prompt section is never
        // blank; otherwise each name is trimmed and sent as a "- name" line.
        var existingCatsText = existingCats.Count == 0
            ? "(none)"
            : string.Join("\n", existingCats.Select(x => "- " + x.Trim()));

        // The system prompt requires bare JSON with every value as a string or null, which matches
        // the string-typed values read back here. It also fixes the categoryKey format that
        // NormalizeCategoryKey enforces on the code side.
        var system = """
        Ești un motor de propunere CATEGORIE NOUĂ și METADATE pentru un sistem DMS.
        Răspunde STRICT cu JSON valid. Fără text adițional. Fără markdown.

        SCHEMA STRICTĂ:
        {
          "categoryName": "string",
          "categoryKey": "string",
          "fieldsSchema": [
            { "name": "string", "type": "text|int|decimal|date|bool" }
          ],
          "fieldsValues": [
            { "name": "string", "value": "string or null", "confidence": 0.0 }
          ]
        }

        REGULI CRITICE:
        !!! - fieldsValues[].value TREBUIE să fie mereu STRING sau null. Chiar și pentru numere/booleene: pune-le între ghilimele (ex: "1234.56", "true").

        1) IMPORTANT: NU reutiliza categoriile existente.
           - Chiar dacă vezi un nume identic în lista de categorii existente, tu TREBUIE să propui o categorie nouă pentru acest import.
           - Alege un nume “standard” și general, dar consideră-l nou (ex: "Facturi", "Contracte", "Chitanțe", "Avize", "Decizii", "Cereri", "Rapoarte", "Procese verbale").

        2) categoryName:
           - Alege un nume cât mai GENERIC, de tip document (clasă), nu un subiect punctual.
           - Exemplu OK: "Facturi", "Contracte", "Chitanțe", "Avize", "Cereri", "Decizii", "Procese verbale", "Rapoarte", "Situații", "Declarații", "Notificări", "Adrese", "Împuterniciri".
           - 3..50 caractere, română, fără ghilimele.
           - Fără date, fără numere de ordine, fără “Import/AI”.
           - Un singur concept (nu “Facturi și Contracte”).

        3) fieldsSchema (max 25):
           - Definește DOAR câmpuri utile, repetabile și ușor de completat pe documente similare.
           - Evită câmpuri prea specifice unui singur document.
           - Evită date personale sensibile (CNP etc.) dacă nu sunt absolut necesare și tipice categoriei.
           - Numele câmpurilor: scurte și consistente (ex: "Număr", "Data", "Furnizor", "CUI", "Total", "Monedă", "IBAN").

        4) fieldsValues:
           - Încearcă să extragi valori DOAR pentru câmpurile definite în fieldsSchema.
           - Dacă nu e clar -> value=null.
           - NU inventa.
           - confidence (0..1) ca mai sus.

        5) Formate:
           - date: YYYY-MM-DD (altfel null)
           - int: doar cifre (altfel null)
           - decimal: punct pentru zecimale (ex 1234.56) (altfel null)
           - bool: true/false (altfel null)

        6) Consistență:
           - fieldsValues[].name TREBUIE să fie EXACT unul dintre fieldsSchema[].name (identic).
           - categoryName poate fi același ca un nume existent; backend-ul se ocupă să-l facă unic (ex: "Facturi 2").
           - IMPORTANT: nu fă variante tematice ("Facturi furnizori") doar ca să eviți coliziunea.

           CategoryKey (FOARTE IMPORTANT):
           - Este cheia STABILĂ pentru tipul documentului (pentru deduplicare în import).
           - Trebuie să fie IDENTICĂ pentru documente similare și diferită pentru tipuri diferite.
           - Format: lowercase, fără diacritice, fără spații (folosește '-'), 3..40 caractere.
           - Doar [a-z0-9-]. Fără nume proprii, fără date, fără numere de ordine.
           Exemple: "factura", "contract", "proces-verbal", "cerere", "raport", "fisa-post".
        """;

        // A blank user prompt becomes "(none)". The extracted text is inserted in full, with no
        // length limit in this method.
        var userPrompt =
            $"""
        Instrucțiuni utilizator (opțional):
        {(string.IsNullOrWhiteSpace(prompt) ? "(none)" : prompt.Trim())}

        Categorii existente în sistem (NUMAI ca referință; NU ai voie să le reutilizezi):
        {existingCatsText}

        Text extras din document:
        {extractedText}
        """;

        // The Bearer header is set on the client created for this call, from the unit's key.
        var http = _httpClientFactory.CreateClient("OpenAI");
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", apiKey);

        // A low temperature of 0.1 keeps the proposals close to repeatable for similar documents,
        // and max_tokens caps the reply at 4000 tokens.
        var body = new
        {
            model = model,
            messages = new object[]
            {
                new { role = "system", content = system },
                new { role = "user", content = userPrompt },
            },
            temperature = 0.1,
            max_tokens = 4000
        };

        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var resp = await http.PostAsync("https://api.openai.com/v1/chat/completions", content);

        // A non-success status is raised as an exception carrying the numeric code and the
        // response body, so callers see the API's own error text.
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync();
            throw new Exception($"OpenAI error: {(int)resp.StatusCode} {resp.StatusCode}. Body: {errBody}");
        }

        var json = await resp.Content.ReadAsStringAsync();
        // The JsonDocument is disposed when the method returns, so everything needed from it is
        // read out before then.
        using var doc = JsonDocument.Parse(json);

        // Usage is recorded from the raw response before its content is checked, so even a reply
        // with empty or non-JSON content is counted.
        await _aiUsageService.RecordAsync(
            unitId,
            userId,
            model,
            "ai-import-create-category",
            doc.RootElement);

        // Reads choices[0].message.content; GetProperty throws if any of these properties is
        // absent.
        var rawText = doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString();

        if (string.IsNullOrWhiteSpace(rawText))
            throw new Exception("OpenAI a returnat content gol.");

        // After ExtractJsonFromAi, the text must start with '{' once leading whitespace is
        // trimmed; otherwise the raw reply is included in the exception.
        var jsonOnly = ExtractJsonFromAi(rawText);
        if (!jsonOnly.TrimStart().StartsWith("{"))
            throw new Exception("OpenAI content nu pare JSON. Raw: " + rawText);

        var parsed = JsonSerializer.Deserialize<AiCreateCategoryResult>(jsonOnly, JsonOpts);
        // A JSON null deserializes to null, which is returned as an empty result instead of an
        // error.
        if (parsed == null) return new AiCreateCategoryResult();

        // Missing arrays become empty lists so the filters below never see null.
        parsed.FieldsSchema ??= new();
        parsed.FieldsValues ??= new();

        // safety: max 12
        parsed.FieldsSchema = parsed.FieldsSchema
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .Take(12)
            .ToList();

        // Schema names are normalized and compared ignoring case, so a value named "data " can
        // still match a schema field "Data" if NormalizeKey maps both to the same key.
        var schemaNames = new HashSet<string>(
            parsed.FieldsSchema.Select(x => NormalizeKey(x.Name)),
            StringComparer.OrdinalIgnoreCase
        );

        // Values are kept only if their name matches a surviving schema field. For example, if the
        // schema had 15 named fields, only the first 12 remain, and a value for the 14th field is
        // dropped here.
        parsed.FieldsValues = parsed.FieldsValues
            .Where(v => !string.IsNullOrWhiteSpace(v.Name) && schemaNames.Contains(NormalizeKey(v.Name)))
            .Take(12)
            .ToList();

        return parsed;
    }

    /// <summary>
    /// Turns AI name/value pairs into ExtraFieldDTOs for one category by matching normalized names
    /// against that category's stored extra field definitions. Names with no definition are
    /// skipped, and each DTO copies the definition's TypeCode.
    /// </summary>
    private async Task<List<ExtraFieldDTO>> BuildExtraFieldsDtoFromNamesAsync(
        int unitId,
        int categoryId,
        List<AiFieldValue> values)
    {
        if (values == null) values = new();

        var exts = await _dmsDB.DmsExtraFields
            .Where(x => x.UnitId == unitId && x.CategoryId == categoryId)
            .ToListAsync();

        // ToDictionary throws if two definitions in the category normalize to the same key;
        // definitions with blank names are left out before that.
        var exByKey = exts
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .ToDictionary(x => NormalizeKey(x.Name), x => x, StringComparer.OrdinalIgnoreCase);

        var outList = new List<ExtraFieldDTO>();

        foreach (var v in values)
        {
            if (string.IsNullOrWhiteSpace(v.Name)) continue;
            var key = NormalizeKey(v.Name);
            // The lookup ignores case, and a value with no matching definition is silently left
            // out of the result.
            if (!exByKey.TryGetValue(key, out var ex)) continue;

            outList.Add(new ExtraFieldDTO(
                exDefId: ex.Id,
                value: v.Value,
                match: "",   // IMPORTANT: NE-NULL
                matchErrorMessage: ""
            ) { TypeCode = ex.TypeCode });
        }

        return outList;
    }

    /// <summary>
    /// Replaces the metadata audit rows of one import file with the given values: existing rows are
    /// deleted and saved first, then the new rows are added and saved in a second SaveChangesAsync.
    /// </summary>
    private async Task SaveMetadataAuditFromNamesAsync(int importFileId, List<AiFieldValue> values)
    {
        if (values == null) values = new();

        var existing = await _dmsDB.DmsAiimportFileMetadata
            .Where(x => x.ImportFileId == importFileId)
            .ToListAsync();

        if (existing.Count > 0)
        {
            _dmsDB.DmsAiimportFileMetadata.RemoveRange(existing);
            await _dmsDB.Instance.SaveChangesAsync();
        }

        // Every audit row is stored with FieldType "text" whatever its real type, with a trimmed
        // name and the confidence converted to decimal; entries with blank names are skipped.
        var rows = values
            .Where(v => !string.IsNullOrWhiteSpace(v.Name))
            .Select(v => new DmsAiimportFileMetadatum
            {
                ImportFileId = importFileId,
                FieldName = v.Name.Trim(),
                FieldType = "text",
                RawValue = v.Value,
                Confidence = (decimal?)v.Confidence
            })
            .ToList();

        if (rows.Count > 0)
        {
            _dmsDB.DmsAiimportFileMetadata.AddRange(rows);
            await _dmsDB.Instance.SaveChangesAsync();
        }
    }

    // ---------------------------
    // HELPERS
    // ---------------------------
    private static string NormalizeCategoryKey(string s)
    {
        // Produces the stable [a-z0-9-] category key. Underscores and spaces become '-', all other
        // characters outside that set are dropped, and leading and trailing dashes are trimmed.
        // For example, "Proces Verbal_2" becomes "proces-verbal-2", and "Chitanțe" becomes
        // "chitane" because 'ț' is dropped. Inner runs are kept, so "a - b" becomes "a---b".
        s = (s ?? "").Trim().ToLowerInvariant();

        // keep only [a-z0-9-]
        // replace spaces/underscore with '-'
        s = s.Replace('_', '-').Replace(' ', '-');

        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-')
                sb.Append(ch);
        }

        var outS = sb.ToString().Trim('-');

        // Results shorter than 3 characters become "document". Longer ones are cut to 40
        // characters and trimmed again, so a cut that ends in '-' can leave fewer than 40.
        if (outS.Length < 3) outS = "document";
        if (outS.Length > 40) outS = outS.Substring(0, 40).Trim('-');

        return outS;
    }

    private static bool IsPowerPoint(string? fileName)
    {
        // Only the file name's ending is checked, after trimming and lowercasing, so "Deck.PPTX"
        // matches; the file content is not inspected.
        var ext = (fileName ?? "").Trim().ToLowerInvariant();
        return ext.EndsWith(".pptx") || ext.EndsWith(".ppt");
    }

    private static bool IsDwg(string? fileName)
    {
        var ext = (fileName ?? "").Trim().ToLowerInvariant();
        return ext.EndsWith(".dwg");
    }

    private static bool IsDxf(string? fileName)
    {
        var ext = (fileName ?? "").Trim().ToLowerInvariant();
        return ext.EndsWith(".dxf");
    }

    /// <summary>
    /// Returns the id of the unit's PowerPoint category, creating it on first use.
    /// </summary>
    private async Task<int> EnsurePowerPointCategoryAsync(int unitId)
    {
        var existingId = await _dmsDB.DmsCategories
            .AsNoTracking()
            .Where(c => c.UnitId == unitId && c.Name == PowerPointCategoryName)
            .Select(c => c.Id)
            .FirstOrDefaultAsync();

        // FirstOrDefaultAsync on an int projection yields 0 when no row exists, so any positive id
        // means the category already exists.
        if (existingId > 0) return existingId;

        var cat = new DmsCategory
        {
            UnitId = unitId,
            Name = PowerPointCategoryName
        };

        _dmsDB.DmsCategories.Add(cat);
        try
        {
            // If saving fails, the category is looked up again, which covers a row inserted
            // concurrently under the same name. The original exception is rethrown only if it
            // still does not exist.
            await _dmsDB.Instance.SaveChangesAsync();
            return cat.Id;
        }
        catch
        {
            var id = await _dmsDB.DmsCategories
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && c.Name == PowerPointCategoryName)
                .Select(c => c.Id)
                .FirstOrDefaultAsync();

            if (id > 0) return id;
            throw;
        }
    }

    /// <summary>
    /// Same find-or-create pattern as the PowerPoint category, keyed on DwgCategoryName, including
    /// the re-query when saving fails.
    /// </summary>
    private async Task<int> EnsureDwgCategoryAsync(int unitId)
    {
        var existingId = await _dmsDB.DmsCategories
            .AsNoTracking()
            .Where(c => c.UnitId == unitId && c.Name == DwgCategoryName)
            .Select(c => c.Id)
            .FirstOrDefaultAsync();

        if (existingId > 0) return existingId;

        var cat = new DmsCategory
        {
            UnitId = unitId,
            Name = DwgCategoryName
        };

        _dmsDB.DmsCategories.Add(cat);
        try
        {
            await _dmsDB.Instance.SaveChangesAsync();
            return cat.Id;
        }
        catch
        {
            var id = await _dmsDB.DmsCategories
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && c.Name == DwgCategoryName)
                .Select(c => c.Id)
                .FirstOrDefaultAsync();

            if (id > 0) return id;
            throw;
        }
    }

    /// <summary>
    /// Same find-or-create pattern again for DxfCategoryName.
    /// </summary>
    private async Task<int> EnsureDxfCategoryAsync(int unitId)
    {
        var existingId = await _dmsDB.DmsCategories
            .AsNoTracking()
            .Where(c => c.UnitId == unitId && c.Name == DxfCategoryName)
            .Select(c => c.Id)
            .FirstOrDefaultAsync();

        if (existingId > 0) return existingId;

        var cat = new DmsCategory
        {
            UnitId = unitId,
            Name = DxfCategoryName
        };

        _dmsDB.DmsCategories.Add(cat);
        try
        {
            await _dmsDB.Instance.SaveChangesAsync();
            return cat.Id;
        }
        catch
        {
            var id = await _dmsDB.DmsCategories
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && c.Name == DxfCategoryName)
                .Select(c => c.Id)
                .FirstOrDefaultAsync();

            if (id > 0) return id;
            throw;
        }
    }

    /// <summary>
    /// Picks a category for one uploaded file. It returns the uncategorized category with
    /// NeedsReview set whenever classification is not confident, and it returns mapped fields only
    /// for an accepted AI pick.
    /// </summary>
    public async Task<AIImportClassifyResponse> ClassifyAsync(
    int unitId,
    int userId,
    AIImportClassifyRequest req,
    IFormFile file)
{
    if (file == null || file.Length == 0) throw new ArgumentException("Nu ai trimis fișier.");
    // A null request or an empty category list is rejected before any database access.
    if (req?.CategoryIds == null || req.CategoryIds.Count == 0)
        throw new ArgumentException("Trebuie să trimiți lista de categorii permise.");

    var allowedIds = await _dmsDB.DmsCategories
        .AsNoTracking()
        .Where(c => c.UnitId == unitId && req.CategoryIds.Contains(c.Id))
        .Select(c => c.Id)
        .ToListAsync();

    // The query returns each matching id once, so duplicate requested ids also fail this check.
    // For example, a request of [5, 5] yields [5], and 1 != 2 throws.
    if (allowedIds.Count != req.CategoryIds.Count)
        throw new ArgumentException("Unele categorii selectate nu există sau nu aparțin unității.");

    // The uncategorized category is the fallback target, so it is removed from the candidates. A
    // request that names only that category therefore fails below.
    var uncatId = await EnsureUncategorizedCategoryAsync(unitId, userId);
    allowedIds = allowedIds.Where(id => id != uncatId).ToList();
    if (allowedIds.Count == 0)
        throw new ArgumentException("Nu există categorii valide pentru clasificare după excluderea categoriei Necategorisit.");

    // ✅ PowerPoint => salvăm automat în categoria PowerPoint + fără AI
    if (IsPowerPoint(file.FileName))
    {
        var catId = await EnsurePowerPointCategoryAsync(unitId);
        return new AIImportClassifyResponse
        {
            CategoryId = catId,
            DetectedCategoryName = PowerPointCategoryName,
            NeedsReview = false
        };
    }

    // ✅ DWG => salvăm automat în categoria DWG + fără AI
    if (IsDwg(file.FileName))
    {
        var catId = await EnsureDwgCategoryAsync(unitId);
        return new AIImportClassifyResponse
        {
            CategoryId = catId,
            DetectedCategoryName = DwgCategoryName,
            NeedsReview = false
        };
    }

    // ✅ DXF => salvăm automat în categoria DXF + fără AI
    if (IsDxf(file.FileName))
    {
        var catId = await EnsureDxfCategoryAsync(unitId);
        return new AIImportClassifyResponse
        {
            CategoryId = catId,
            DetectedCategoryName = DxfCategoryName,
            NeedsReview = false
        };
    }

    var extractedText = await ExtractTextMvpAsync(unitId, userId, file);

    // Text shorter than 30 characters after trimming counts as no text, so nearly empty
    // extractions skip the AI call.
    var hasText = !string.IsNullOrWhiteSpace(extractedText) && extractedText.Trim().Length >= 30;

    // Email and phone are extracted before the length check, so they are reported even on the
    // no-text path.
    var (email, phone) = ExtractEmailAndPhone(extractedText);

    if (!hasText)
    {
        return new AIImportClassifyResponse
        {
            CategoryId = uncatId,
            DetectedCategoryName = UncategorizedName,
            NeedsReview = true,
            Warning = "Nu am putut extrage text (posibil scan/OCR necesar).",
            DetectedEmail = email,
            DetectedPhone = phone
        };
    }

    // Only the allowed categories, already without the uncategorized one, are described to the AI.
    var categoriesMeta = await LoadCategoriesMetaAsync(unitId, allowedIds);

    var aiPick = await AskAiToPickCategoryAndFillFieldsAsync(
        unitId,
        userId,
        req.Prompt,
        extractedText,
        categoriesMeta);

    // The pick is accepted only if the AI reports a match with a positive id that is allowed and
    // is not the uncategorized one, and with confidence of at least 0.70. A missing confidence
    // counts as 0, so a pick at 0.69 or without confidence goes to review.
    var hasGoodMatch =
        (aiPick?.IsMatch ?? false)
        && aiPick.CategoryId.HasValue
        && aiPick.CategoryId.Value > 0
        && aiPick.CategoryId.Value != uncatId
        && allowedIds.Contains(aiPick.CategoryId.Value)
        && (aiPick.CategoryConfidence ?? 0m) >= 0.70m;

    if (!hasGoodMatch)
    {
        return new AIImportClassifyResponse
        {
            CategoryId = uncatId,
            DetectedCategoryName = UncategorizedName,
            NeedsReview = true,
            Warning = aiPick?.Reason ?? "Nu s-a găsit o categorie potrivită.",
            DetectedEmail = email,
            DetectedPhone = phone,
            MappedFields = new List<AIImportMappedFieldDto>()
        };
    }

    // The null-forgiving operators rely on hasGoodMatch having already checked aiPick and
    // CategoryId.
    var pickedCategoryId = aiPick!.CategoryId!.Value;
    // If the picked id has no metadata entry, DetectedCategoryName is returned as null.
    var pickedMeta = categoriesMeta.FirstOrDefault(x => x.CategoryId == pickedCategoryId);

    // AI fields with blank names are dropped and the rest are all typed "text"; their names are
    // not checked against the category's field definitions here.
    var mapped = (aiPick.Fields ?? new List<AIImportAiField>())
        .Where(f => !string.IsNullOrWhiteSpace(f.Name))
        .Select(f => new AIImportMappedFieldDto
        {
            FieldName = f.Name.Trim(),
            FieldType = "text",
            Value = f.Value,
            Confidence = (decimal?)f.Confidence
        })
        .ToList();

    return new AIImportClassifyResponse
    {
        CategoryId = pickedCategoryId,
        DetectedCategoryName = pickedMeta?.CategoryName,
        MappedFields = mapped,
        NeedsReview = false,
        DetectedEmail = email,
        DetectedPhone = phone
    };
}
}
