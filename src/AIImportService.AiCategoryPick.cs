/*
 * Sends extracted document text to the OpenAI chat completions API, either to choose one of the
 * supplied categories and fill its metadata fields or to fill the fields of a category already
 * fixed. It then turns the model's reply into typed results. Both ask methods share one pattern:
 * read the unit's AI config, build a system prompt and a user prompt, POST them, record usage,
 * strip the reply down to a JSON object and deserialize it. The AIImportAiField lists they return
 * are the input type that BuildExtraFieldsDtoForSaveAsync and SaveMetadataAuditAsync take. Those
 * methods check each value against the category's stored field definitions, normalize it by type
 * code and keep a per-file audit copy. CleanupAsync separately clears a finished job's data
 * through the same _dmsDB context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using LandeLor.Models.DocumentManageement;
using SyviTecDB.Models.ContextGeneral;

namespace IxroNex.Services.ServiceImplementations;

public partial class AIImportService : IAIImportService
{
    /// <summary>
    /// Returns the model's category choice, its confidence and reason, and one entry per field of
    /// the chosen category. A missing API key, a non-success HTTP status, an empty reply or a reply
    /// with no leading brace after extraction each throw rather than return a partial result.
    /// </summary>
    private async Task<AIImportAiPickResult> AskAiToPickCategoryAndFillFieldsAsync(
        int unitId,
        int? userId,
        string prompt,
        string extractedText,
        List<CategoryMeta> categoriesMeta)
    {
        // Settings are looked up per unit, so each unit uses its own key and model.
        var cfg = await GetAiRuntimeConfigAsync(unitId);

        var apiKey = cfg.OpenAiApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new Exception("OpenAI ApiKey lipsă pentru unitatea curentă.");

        // A blank configured model falls back to the built-in default model name.
        var model = string.IsNullOrWhiteSpace(cfg.OpenAiModel) ? "gpt-4o-mini" : cfg.OpenAiModel;

        // The system prompt fixes the reply schema and asks for every field value as a string or
        // null. The result types are deserialized on that basis, and NormalizeValueForType later
        // parses those strings by type code.
        var system = @"Ești un motor de clasificare și extragere metadate pentru un sistem DMS.
Răspunde STRICT cu JSON valid. Fără text adițional. Fără markdown.

SCHEMA STRICTĂ:
{
  ""isMatch"": true,
  ""categoryId"": 0,
  ""categoryConfidence"": 0.0,
  ""reason"": ""string"",
  ""fields"": [
    { ""fieldId"": 0, ""name"": ""exact"", ""value"": ""string sau null"", ""confidence"": 0.0 }
  ]
}

REGULI OBLIGATORII:
!!! fields[].value TREBUIE să fie întotdeauna STRING sau null.
Chiar și numerele, datele sau valorile booleene trebuie returnate ca string.
Exemple: ""1234.56"", ""2024-10-29"", ""true"".

1) isMatch:
- true dacă documentul se potrivește rezonabil cu UNA dintre categoriile furnizate.
- false doar dacă documentul NU se potrivește clar cu nicio categorie.
- NU respinge documentul doar pentru că unele metadate lipsesc.
- dacă documentul corespunde tipului general al unei categorii, alege acea categorie.
- dacă isMatch=false, categoryId trebuie să fie 0 sau null și fields=[].

2) categoryId:
- dacă isMatch=true, categoryId TREBUIE să fie EXACT unul dintre CategoryId-urile primite.
- dacă isMatch=false, categoryId trebuie să fie 0 sau null.
- nu forța alegerea unei categorii complet greșite.
- dacă există o categorie rezonabilă, preferă alegerea ei în loc să respingi documentul.

3) categoryConfidence:
- 0.90-1.00 = potrivire clară.
- 0.70-0.89 = potrivire bună / utilizabilă.
- 0.50-0.69 = potrivire slabă dar posibilă.
- sub 0.50 = fără potrivire.
- dacă documentul are elemente specifice categoriei, dar formatul diferă ușor, poți folosi 0.70-0.85.

4) reason:
- explică pe scurt de ce ai ales categoria sau de ce nu există o potrivire bună.

5) fields:
- returnează fields doar dacă isMatch=true.
- dacă isMatch=true, TREBUIE să returnezi exact un obiect pentru FIECARE fieldId din categoria selectată.
- fields.length trebuie să fie egal cu numărul de fields din categoria selectată.
- NU omite niciun câmp.
- fieldId TREBUIE să fie exact un fieldId din categoria selectată.
- name TREBUIE să fie exact numele câmpului corespunzător fieldId (copiat identic).
- value TREBUIE să fie string sau null.
- dacă valoarea apare explicit în document, extrage-o.
- dacă valoarea poate fi derivată direct, logic și sigur dintr-o valoare explicită, o POȚI completa.
- NU inventa valori care nu există și nu pot fi derivate din document.
- dacă există mai multe valori candidate, alege valoarea cea mai relevantă semantic pentru câmp.
- dacă există mai multe valori și nu poți decide rezonabil, folosește value=null.
- nu folosi null excesiv; preferă extragerea utilă dacă valoarea există sau poate fi derivată.
- caută în întreg documentul, nu doar lângă etichete.
- folosește sinonime și formulări echivalente pentru potrivire.

6) Derivări permise:
- derivările trebuie să se bazeze DOAR pe valori explicite din document.
- nu deriva valori din presupuneri sau cunoștințe externe.
- dacă există mai multe interpretări, alege varianta cea mai sigură sau folosește null.

Date:
- dacă documentul conține o dată clară, poți deriva:
  - data completă (Date, Data contractului etc.)
  - anul (Year, An contract etc.)
  - luna (Month, Luna contract etc.)
- exemple:
  - ""DATA 29.10.2024"" => ""Date"" = ""2024-10-29""
  - ""DATA 29.10.2024"" => ""Contract year"" = ""2024""
  - ""DATA 29.10.2024"" => ""Month"" = ""10""
  - ""Nr. 129, DATA 29.10.2024"" => ""Contract number"" = ""129""

Valoare și monedă:
- dacă documentul conține o sumă urmată de monedă, le poți separa în câmpuri distincte.
- exemple:
  - ""250 lei"" => ""Value"" = ""250"", ""Currency"" = ""lei""
  - ""1.250,50 lei"" => ""Value"" = ""1250.50"", ""Currency"" = ""lei""
  - ""250 RON"" => ""Value"" = ""250"", ""Currency"" = ""RON""
  - ""250 EUR"" => ""Value"" = ""250"", ""Currency"" = ""EUR""
- dacă există câmpuri separate pentru valoare și monedă, completează-le pe ambele.

Extracție semantică:
- pentru câmpuri precum număr, serie, emitent, beneficiar, furnizor, client, instituție, adresă, durată, obiect etc., caută formulări echivalente în document.
- folosește contextul documentului, fără a face presupuneri externe.

7) confidence:
- 0.90-1.00: valoare clară în text.
- 0.75-0.89: derivată direct sau foarte probabilă.
- 0.60-0.74: probabilă, dar nu perfect clară.
- sub 0.60: evită; mai bine null.
- valorile derivate: 0.70-0.90.
- datele calculate: mai mic decât cele explicite.

8) formate:
- Date: YYYY-MM-DD.
- Acceptă formate: DD.MM.YYYY, DD/MM/YYYY etc. și convertește.
- An: ""2024"".
- Lună: ""10"".
- int: doar cifre.
- decimal: cu punct (ex: 1250.50).
- bool: ""true"" sau ""false"".
- monedă: ""lei"", ""RON"", ""EUR"", ""USD"".
- fields[].value = string sau null.

9) calitate:
- returnează TOATE câmpurile categoriei.
- fiecare fieldId trebuie să apară o dată.
- dacă nu găsești valoarea → null.
- nu omite câmpuri.
- nu extrage date sensibile (ex: CNP) decât dacă există câmp explicit.
- preferă extragerea utilă în loc de null excesiv.
- NU inventa valori.

10) date relative și durate:
- poți calcula o dată derivată DOAR dacă există o dată de referință clară.
- exemple:
  - ""valabil 12 luni""
  - ""valabil 30 zile""
  - ""de la data semnării""
- dacă există câmp de durată, extrage durata.
- dacă există câmp de expirare și baza este clară, calculează data.
- exemplu:
  - data contract = 2026-04-01
  - durată = 12 luni
  → expirare = 2027-04-01
- dacă nu e clară data de referință → null.
- NU inventa data de bază.
- datele calculate au confidence mai mic (0.70-0.85).";

        // Each category becomes one block listing its id, name and fields, with a blank line
        // between blocks. The model must answer with one of these CategoryId values, but nothing
        // here checks the returned id against the list.
        var catsText = string.Join("\n\n", categoriesMeta.Select(c =>
        {
            // A category with no fields is still listed, with a placeholder line, so the model can
            // choose it and return an empty fields array.
            var fieldsText = c.Fields.Count == 0
                ? "(fără metadate)"
                : string.Join("\n", c.Fields.Select(f =>
                    $"- fieldId={f.fieldId}; name=\"{f.name}\"; typeCode={f.typeCode}"));

            return $"CategoryId={c.CategoryId}; Name={c.CategoryName}\nFields:\n{fieldsText}";
        }));

        // A blank user prompt is sent as "(none)" so the section is never empty. The document text
        // is inserted as-is, with no length limit applied here.
        var userPrompt =
            $@"Instrucțiuni utilizator (opțional):
{(string.IsNullOrWhiteSpace(prompt) ? "(none)" : prompt.Trim())}

CATEGORII PERMISE + METADATE:
- Dacă documentul se potrivește rezonabil cu o categorie, alege EXACT un CategoryId din listă.
- Preferă cea mai apropiată categorie validă în loc să respingi documentul.
- Setează isMatch=false doar dacă documentul NU aparține clar niciunei categorii.

Categorii și câmpurile lor:
{catsText}

TEXTUL DOCUMENTULUI:
{extractedText}

INDICAȚII IMPORTANTE PENTRU EXTRAGERE:
- Extrage valorile chiar dacă etichetele nu sunt identice (folosește sensul semantic).
- Analizează întreg documentul, nu doar zonele din jurul etichetelor.
- Datele pot apărea în formate precum: 29.10.2024, 29/10/2024 etc.
- Dacă există o dată completă, poți extrage:
  - data completă (YYYY-MM-DD)
  - anul (YYYY)
  - luna (MM)
- Dacă un număr apare lângă cuvinte precum ""Nr"", ""No"", ""Contract"", acesta poate reprezenta numărul documentului.
- Dacă apare o sumă împreună cu o monedă (ex: ""250 lei"", ""100 EUR""), extrage AMBELE:
  - valoarea (numeric)
  - moneda (text)
- Normalizează valorile atunci când este posibil, dar NU inventa date lipsă.
- Dacă o valoare apare clar în document, preferă extragerea ei în loc să returnezi null.
- Nu ignora valori evidente din cauza unor reguli stricte de potrivire.";

        // The bearer token is set on the client's default headers and is then sent with the POST
        // below.
        var http = _httpClientFactory.CreateClient("OpenAI");
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

        // A low temperature keeps replies close to deterministic for classification. max_tokens
        // caps the reply, so a category with very many fields could produce JSON that is cut off
        // and then fails to deserialize.
        var body = new
        {
            model,
            messages = new object[]
            {
            new { role = "system", content = system },
            new { role = "user", content = userPrompt }
            },
            temperature = 0.1,
            max_tokens = 4000
        };

        var content = new StringContent(
            JsonSerializer.Serialize(body),
            System.Text.Encoding.UTF8,
            "application/json"
        );

        // A non-success status throws an error that carries both the numeric code and the response
        // body.
        var resp = await http.PostAsync("https://api.openai.com/v1/chat/completions", content);
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync();
            throw new Exception($"OpenAI error: {(int)resp.StatusCode} {resp.StatusCode}. Body: {errBody}");
        }

        var json = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        // Usage is recorded from the raw response before the content is checked. Calls whose reply
        // later turns out empty or non-JSON are still counted under this operation tag.
        await _aiUsageService.RecordAsync(unitId, userId, model, "ai-import-classify-and-fill", doc.RootElement);

        // Reads only the first choice. GetProperty throws if the response lacks the expected
        // choices/message/content path.
        var rawText = doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString();

        if (string.IsNullOrWhiteSpace(rawText))
            throw new Exception("OpenAI a returnat content gol.");

        // Code fences and any text around the JSON are removed first. The brace check below then
        // rejects replies that contained no object at all.
        var jsonOnly = ExtractJsonFromAi(rawText);

        if (!jsonOnly.TrimStart().StartsWith("{"))
            throw new Exception("OpenAI content nu pare JSON. Raw: " + rawText);

        var parsed = JsonSerializer.Deserialize<AIImportAiPickResult>(jsonOnly, JsonOpts);
        // If deserialization yields null, the caller gets CategoryId 0 and an empty field list.
        // That is the same shape as a no-match answer.
        return parsed ?? new AIImportAiPickResult { CategoryId = 0, Fields = new() };
    }
    /// <summary>
    /// Same request flow as the category-picking call, but the category is given. Only a field list
    /// is expected back, and a null parse result becomes an empty list.
    /// </summary>
    private async Task<List<AIImportAiField>> AskAiToFillFieldsForCategoryAsync(
           int unitId,
           int? userId,
           string prompt,
           string extractedText,
           CategoryMeta categoryMeta)
    {
        var cfg = await GetAiRuntimeConfigAsync(unitId);

        var apiKey = cfg.OpenAiApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new Exception("OpenAI ApiKey lipsă pentru unitatea curentă.");

        var model = string.IsNullOrWhiteSpace(cfg.OpenAiModel) ? "gpt-4o-mini" : cfg.OpenAiModel;

        // This is an interpolated verbatim string, so literal JSON braces are doubled. The
        // category id and name are written straight into the rules text.
        var system = $@"Returnează STRICT JSON valid, fără text adițional.

Schema:
{{
  ""fields"": [
    {{ ""fieldId"": 0, ""name"":"""", ""value"":""string or null"", ""confidence"": 0.0 }}
  ]
}}

Reguli:
- Categoria este FIXĂ: categoryId={categoryMeta.CategoryId}, name=""{categoryMeta.CategoryName}""
- Pentru fields: fieldId TREBUIE să fie EXACT ID-ul unui extra field din categoria FIXĂ.
- name trebuie să fie EXACT numele extra field-ului cu acel fieldId.
- Dacă nu găsești valoare, pune value=null (NU inventa).
- Returnează TOATE câmpurile primite în listă.
- Pentru fiecare fieldId primit, returnează un obiect în fields.
- Dacă nu găsești valoare, pune value=null.
- Nu omite câmpuri.
- Datele în format yyyy-MM-dd (dacă nu e sigur, value=null).
- confidence între 0 și 1.

Reguli speciale pentru durate și date calculate:
- Dacă documentul conține expresii relative precum:
  - ""timp de 12 luni""
  - ""valabil 30 zile""
  - ""de la data semnării""
  - ""de la data prezentei""
  - ""începând cu data de ...""
- atunci poți calcula o dată derivată DOAR dacă există în document o dată de referință clară și neechivocă.
- Dacă există un câmp de tip durată, extrage durata.
- Dacă există un câmp de tip dată expirare / dată finală / scadență și baza de calcul este clară, calculează data rezultată.
- Exemplu:
  - ""contract valabil timp de 12 luni de la data semnării""
  - dacă data semnării este 2026-04-01
  - atunci data expirării poate fi ""2027-04-01""
- Dacă nu este clar care este data de referință, pune value=null.
- NU inventa data de referință.
- Pentru valori calculate, folosește confidence mai mic decât pentru valorile scrise explicit.";

        // Lists the fixed category's fields in the same line format the category-picking prompt
        // uses.
        var fieldsText = categoryMeta.Fields.Count == 0
            ? "(fără metadate)"
            : string.Join("\n", categoryMeta.Fields.Select(f =>
                $"- fieldId={f.fieldId}; name=\"{f.name}\"; typeCode={f.typeCode}"));

        var userPrompt =
            $@"Instrucțiuni (opțional):
{(string.IsNullOrWhiteSpace(prompt) ? "(none)" : prompt.Trim())}

Categoria FIXĂ și metadatele ei:
CategoryId={categoryMeta.CategoryId}; Name={categoryMeta.CategoryName}
Fields:
{fieldsText}

Text extras din document:
{extractedText}";

        var http = _httpClientFactory.CreateClient("OpenAI");
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

        var body = new
        {
            model,
            messages = new object[]
            {
            new { role = "system", content = system },
            new { role = "user", content = userPrompt }
            },
            temperature = 0.1,
            max_tokens = 4000
        };

        var content = new StringContent(
            JsonSerializer.Serialize(body),
            System.Text.Encoding.UTF8,
            "application/json"
        );

        var resp = await http.PostAsync("https://api.openai.com/v1/chat/completions", content);
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync();
            throw new Exception($"OpenAI error: {(int)resp.StatusCode} {resp.StatusCode}. Body: {errBody}");
        }

        var json = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        await _aiUsageService.RecordAsync(unitId, userId, model, "ai-import-fill-fields", doc.RootElement);

        var rawText = doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString();

        if (string.IsNullOrWhiteSpace(rawText))
            throw new Exception("OpenAI a returnat content gol.");

        var jsonOnly = ExtractJsonFromAi(rawText);

        if (!jsonOnly.TrimStart().StartsWith("{"))
            throw new Exception("OpenAI content nu pare JSON. Raw: " + rawText);

        var parsed = JsonSerializer.Deserialize<AIImportAiFillOnlyResult>(jsonOnly, JsonOpts);
        // Fields are returned unchecked; validating fieldIds against the category happens in
        // BuildExtraFieldsDtoForSaveAsync.
        return parsed?.Fields ?? new List<AIImportAiField>();
    }

    /// <summary>
    /// Example: "```json\n{\"a\":1}\n```" loses its opening line and closing fence, giving {"a":1}.
    /// Example: "Result: {\"a\":1} ok" is cut from the first "{" to the last "}". Null input gives
    /// an empty string.
    /// </summary>
    private static string ExtractJsonFromAi(string text)
    {
        var t = (text ?? "").Trim();

        // scoate code fences: ```json ... ``` sau ``` ... ```
        if (t.StartsWith("```", StringComparison.Ordinal))
        {
            // Drops the whole first line, so the language tag after the opening fence goes with
            // it.
            var firstNl = t.IndexOf('\n');
            if (firstNl >= 0) t = t.Substring(firstNl + 1);

            // Uses the last fence so that any fence-like text inside the JSON does not end the cut
            // early.
            var lastFence = t.LastIndexOf("```", StringComparison.Ordinal);
            if (lastFence >= 0) t = t.Substring(0, lastFence);

            t = t.Trim();
        }

        // dacă mai există text în față/fundal, păstrează doar bucata JSON { ... }
        var start = t.IndexOf('{');
        var end = t.LastIndexOf('}');
        // Without a "{" followed later by a "}", the text is left as it is, and the callers'
        // leading-brace check then throws.
        if (start >= 0 && end > start)
            t = t.Substring(start, end - start + 1);

        return t.Trim();
    }
    /// <summary>
    /// Builds the list saved as the document's extra fields. It holds exactly one entry per field
    /// defined for the unit and category, filled from the AI values whose FieldId matches a
    /// definition.
    /// </summary>
    private async Task<List<ExtraFieldDTO>> BuildExtraFieldsDtoForSaveAsync(
        int unitId,
        int categoryId,
        List<AIImportAiField> aiFields)
    {
        // metadata definitions for category
        var defs = await _dmsDB.DmsExtraFields
            .AsNoTracking()
            .Where(x => x.UnitId == unitId
                     && x.CategoryId == categoryId)
            .ToListAsync();

        // Keyed by definition Id. ToDictionary would throw on a duplicate Id in the query result.
        var defById = defs.ToDictionary(d => d.Id, d => d);

        // group ai by fieldId (name is fallback)
        var dict = new Dictionary<int, ExtraFieldDTO>();

        foreach (var f in aiFields ?? new List<AIImportAiField>())
        {
            // Entries with no FieldId or a non-positive one are skipped even if they carry a name.
            // The AI name is used only as a label fallback, never to match a field.
            if (f.FieldId == null || f.FieldId.Value <= 0) continue;
            if (!defById.TryGetValue(f.FieldId.Value, out var def)) continue; // AI a ghicit un field care nu e valid

            // A definition with no TypeCode is treated as 1, which NormalizeValueForType passes
            // through as trimmed text.
            int typeCode = def.TypeCode ?? 1;
            var fieldName = def.Name ?? f.Name ?? $"fieldId:{def.Id}";
            var normalized = NormalizeValueForType(f.Value, typeCode);
            // If the AI returns the same fieldId twice, the later entry replaces the earlier one.
            dict[def.Id] = new ExtraFieldDTO
            {
                Id = def.Id,
                Name = fieldName,
                Value = normalized,
                TypeCode = typeCode
            };
        }

        // asigură-te că avem TOATE câmpurile categoriei (chiar dacă AI a omis câteva)
        foreach (var d in defs)
        {
            // Fields the AI omitted or sent with an unknown id are added with a null Value. These
            // entries do not set TypeCode.
            if (!dict.ContainsKey(d.Id))
            {
                dict[d.Id] = new ExtraFieldDTO
                {
                    Id = d.Id,
                    Name = d.Name,
                    Value = null
                };
            }
        }

        // Output is sorted by field name, not by Id or by the order the AI returned.
        return dict.Values.OrderBy(x => x.Name).ToList();
    }


    /// <summary>
    /// Replaces any stored audit rows for this import file with the AI values exactly as given,
    /// without type normalization, so reruns leave one set of rows per file.
    /// </summary>
    private async Task SaveMetadataAuditAsync(int importFileId, List<AIImportAiField> fields)
    {
        // overwrite existing for clean debug

        fields ??= new List<AIImportAiField>();

        // The deletion is saved on its own before the new rows are added. If the insert fails, the
        // file is left with no audit rows.
        var existing = await _dmsDB.DmsAiimportFileMetadata
            .Where(x => x.ImportFileId == importFileId)
            .ToListAsync();

        if (existing.Count > 0)
        {
            _dmsDB.DmsAiimportFileMetadata.RemoveRange(existing);
            await _dmsDB.Instance.SaveChangesAsync();
        }

        // Keeps an entry if it has either a positive FieldId or a non-blank name, so names the AI
        // invented are also audited. Blank names are stored as "fieldId:{id}", and every row gets
        // type "text".
        var rows = fields
            .Where(f => (f.FieldId != null && f.FieldId.Value > 0) || !string.IsNullOrWhiteSpace(f.Name))
            .Select(f => new DmsAiimportFileMetadatum
            {
                ImportFileId = importFileId,
                FieldName = string.IsNullOrWhiteSpace(f.Name) ? $"fieldId:{f.FieldId}" : f.Name.Trim(),
                FieldType = "text",

                // NULL rămâne NULL (AI null / overridden null)
                RawValue = f.Value,

                Confidence = f.Confidence == null ? null : (decimal?)f.Confidence.Value
            })
            .ToList();

        if (rows.Count > 0)
        {
            _dmsDB.DmsAiimportFileMetadata.AddRange(rows);
            await _dmsDB.Instance.SaveChangesAsync();
        }
    }
    // Normalizează valoarea pentru tipul de metadată
    private static string? NormalizeValueForType(string? value, int typeCode)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var v = value.Trim();

        // tipuri numerice / dată / număr
        // typeCode suportat: 1=string, 2=int, 3=decimal, 4=datetime, 6=bool
        switch (typeCode)
        {
            // Example: " 42 " gives "42", while "12,5" and "1.250" fail int.TryParse and give
            // null.
            case 2: // INT
                // Valid integers are stored as plain digits, as the extra-field save reads them.
                // Text that int.TryParse rejects, such as "12,5" or "1.250", yields null and not a
                // partial number.
                if (int.TryParse(v, out var i)) return i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // ex "12,5"? -> nu e INT
                return null;


            // Example: "1250.50" contains a dot and parses as-is. "1,5" becomes "1.5". "1.250,50"
            // keeps its comma because it contains a dot, so it fails to parse and gives null.
            case 3:
                // Parsing follows the prompt's dot-decimal rule; a lone comma is read as the
                // decimal separator, so "1,5" is 1.5. The value is stored in invariant form
                // ("1250.50"), as the extra-field save reads it.
                if (decimal.TryParse(
                        v.Contains('.') ? v : v.Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var dec))
                {
                    return dec.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                return null;
            // A value already in yyyy-MM-dd form is returned unchanged.
            case 4: // DATETIME (formatăm yyyy-MM-dd)
                if (DateTime.TryParseExact(v, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dExact))
                    return v; // deja format corect
                // Other date text is parsed with the current culture's rules, so how "03.04.2024"
                // is read depends on the server culture. The result is always rewritten as
                // yyyy-MM-dd.
                if (DateTime.TryParse(v, out var d))
                    return d.ToString("yyyy-MM-dd");
                return null;


            // bool.TryParse ignores case, so "True" is stored as "true". Any other text, such as
            // "yes" or "1", gives null.
            case 6: // BOOL
                if (bool.TryParse(v, out var b)) return v.ToLowerInvariant();
                return null;
        }

        // implicit: text (TypeCode 1 sau default)
        return v;
    }

    /// <summary>
    /// Clears data for one finished job. The job must match the given id, unit and user, or the
    /// method throws. All removals and edits are committed together by the single SaveChangesAsync
    /// at the end.
    /// </summary>
    public async Task CleanupAsync(int jobId, int unitId, int userId)
    {
        // 1) validare job + ownership
        var job = await _dmsDB.DmsAiimportJobs
            .FirstOrDefaultAsync(x => x.Id == jobId && x.UnitId == unitId && x.UserId == userId);

        if (job == null)
            throw new Exception("Job not found.");

        // Only these three status strings count as finished. Any other status, including one that
        // differs only in case, throws.
        var finished =
            job.Status == "Finished" ||
            job.Status == "FinishedNeedsReview" ||
            job.Status == "FinishedWithErrors";

        if (!finished)
            throw new Exception("Job-ul nu este finalizat încă.");

        // 2) încarcă fișierele job-ului
        var files = await _dmsDB.DmsAiimportFiles
            .Where(x => x.JobId == jobId)
            .ToListAsync();

        // If the job has no files, the metadata step is skipped and the job itself is removed
        // below.
        var fileIds = files.Select(x => x.Id).ToList();

        // 3) șterge metadatele (Dms_AIImport_FileMetadata) pentru toate fișierele job-ului
        if (fileIds.Count > 0)
        {
            var metas = await _dmsDB.DmsAiimportFileMetadata
                .Where(x => fileIds.Contains(x.ImportFileId))
                .ToListAsync();

            if (metas.Count > 0)
                _dmsDB.DmsAiimportFileMetadata.RemoveRange(metas);
        }

        // 4) pentru fișierele IMPORTATE păstrăm rândul (e doar "istoric"),
        //    dar ștergem textul extras ca să nu mai păstrăm conținutul.
        var importedFiles = files.Where(x => x.FileFolderId != null).ToList();
        // Files that have a FileFolderId are kept as history, with their extracted text and error
        // message cleared. Their audit metadata rows were already queued for removal above.
        foreach (var f in importedFiles)
        {
            f.ExtractedText = null;

            // ceva de eroare legat de extract/metadata îl curățăm
            f.ErrorMessage = null;
        }

        // 5) pentru fișierele care au fost doar importul (FileFolderId == null) -> ștergem rândul
        _dmsDB.DmsAiimportFiles.RemoveRange(files.Where(x => x.FileFolderId == null));

        // 6) curățăm mesajele/prompt din job
        job.Prompt = null;
        // The job row keeps its status but loses its prompt and error text. This matters when the
        // job is kept because some files were imported.
        job.ErrorMessage = null;

        // 7) dacă nu a rămas niciun fișier legat, ștergem și job-ul
        if (importedFiles.Count == 0)
        {
            // The job is removed only when none of its files were imported. Otherwise it stays so
            // the kept file rows still have a job.
            _dmsDB.DmsAiimportJobs.Remove(job);
        }

        // The metadata, file and job changes queued above are saved together here, so a failure at
        // this point leaves none of them applied.
        await _dmsDB.Instance.SaveChangesAsync();
    }
}
