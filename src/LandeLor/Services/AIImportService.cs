/*
 * Turns uploaded PDFs into category decisions and prepares the folder tree that imported invoices
 * land in. The classify path runs in order: resolve the unit's AI/OCR settings, OCR page 1 with
 * Azure Document Intelligence, build a prompt listing the allowed "#.ID" codes, ask OpenAI, record
 * usage, then parse the "decision" field. ImportPdfBytesAsync wraps raw bytes as a form file and
 * hands them to StartAsync with every unit category except the uncategorized one, targeting
 * System/Facturi. The folder helpers look up folders by unit, parent, name and deletion state, and
 * create them through the document management service when absent. All methods share the injected
 * DB context, HTTP client factory, configuration and usage-recording services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Office.CustomUI;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.Http;
using UglyToad.PdfPig;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using System.Text;
using System.Security.Cryptography;
using UglyToad.PdfPig.Content;
using Microsoft.EntityFrameworkCore;
using LandeLor.Interfaces;
using SyviTecDB.Models.ContextGeneral;
using System.Globalization;
using System.Reflection.Metadata;
using UglyToad.PdfPig.Writer;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Json;
using Azure;
using SyviTecDB.Models;
using LandeLor.Services;
using TimeZoneConverter;

namespace IxroNex.Services.ServiceImplementations
{
    public partial class AIImportService : IAIImportService
    {

        /// <summary>
        /// Authenticated classification of one PDF for a unit. Validation failures come back as
        /// Success=false with Decision "ERROR". An unparseable AI answer gives Decision "NONE".
        /// HTTP errors from OpenAI are not caught here and propagate to the caller.
        /// </summary>
        public async Task<AIImportClassifyResponse> ClassifyForCategoryAsync(
     int unitId,
    int userId,
    AIImportClassifyForCategoryRequest req,
    IFormFile file)
        {
            if (file == null)
                return new AIImportClassifyResponse { Success = false, Decision = "ERROR", Reason = "File missing." };

            // A file passes if either the extension or the content type says PDF. For example,
            // "scan.bin" sent as application/pdf is accepted.
            if (!file.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) &&
                !"application/pdf".Equals(file.ContentType, StringComparison.OrdinalIgnoreCase))
                return new AIImportClassifyResponse { Success = false, Decision = "ERROR", Reason = "Only PDF supported." };

            // 1) resolve runtime settings (unit only, no env fallback)
            var cfg = await GetAiRuntimeConfigAsync(unitId);

            // With unit settings present, a disabled OpenAI flag yields a null key in
            // GetAiRuntimeConfigAsync, so it ends here.
            if (string.IsNullOrWhiteSpace(cfg.OpenAiApiKey))
                return new AIImportClassifyResponse { Success = false, Decision = "ERROR", Reason = "Missing OpenAI ApiKey." };

            if (string.IsNullOrWhiteSpace(cfg.AzureOcrEndpoint) || string.IsNullOrWhiteSpace(cfg.AzureOcrKey))
                return new AIImportClassifyResponse { Success = false, Decision = "ERROR", Reason = "Missing Azure OCR config." };

            // Normalizes the key and model once for the OpenAI call. An empty model falls back to
            // "gpt-4o-mini".
            var config = new
            {
                openApiKey = cfg.OpenAiApiKey.Trim(),
                openApiModel = string.IsNullOrWhiteSpace(cfg.OpenAiModel) ? "gpt-4o-mini" : cfg.OpenAiModel.Trim(),
                azureOcrEndpoint = cfg.AzureOcrEndpoint.TrimEnd('/'),
                azureOcrKey = cfg.AzureOcrKey.Trim(),
                azureOcrUseOcr = cfg.AzureOcrUseOcr
            };

            // 2) OCR first page text
            string pdfText;
            using (var inputStream = file.OpenReadStream())
            {
                // OCR returns null when OCR is switched off, the request is rejected, or polling
                // times out. The "" fallback means the model is then prompted with no document
                // text rather than this method failing.
                pdfText = await OcrPdfFirstPagesWithAzureDocIntelAsync(
                    unitId, userId, inputStream, cfg, pages: "1" // prima pagă (sau "1-2" dacă vrei)
                ) ?? "";
            }


            // 3) prompt → strict JSON category id
            var prompt = BuildStrictCategoryIdPrompt(req?.AvailableCategories, pdfText);

            // 4) call OpenAI
            var aiResult = await GetAIResponseAsync(
               config.openApiKey,
               config.openApiModel,
               prompt,
             temperature: 0.0m,
              maxTokens: 350,
               timeoutSeconds: 120);

            // Usage is recorded before parsing, so the call is logged even when the answer yields
            // no decision.
            await _aiUsageService.RecordAsync(unitId, userId, config.openApiModel, "category-classification", aiResult.Response);

            // 5) strict parse
            string decision;
            try
            {
                // Any parse failure lands in the catch below: invalid JSON, a missing or
                // non-string "decision", or a blank one.
                decision = ExtractJsonFromAiResponse(aiResult.Content);
            }
            catch
            {
                return new AIImportClassifyResponse
                {
                    Success = false,
                    Decision = "NONE",
                    Reason = "No JSON decision found in AI output."
                };
            }

            // decision trebuie să aibă strict “#.ID” allowed
            // întoarcem exact răspunsul (#.ID sau NONE)
            return new AIImportClassifyResponse
            {
                Success = true,
                Decision = decision.Trim()
            };
        }



        /// <summary>
        /// Pairs the answer text with the full response JSON, which the usage recorder receives.
        /// </summary>
        private sealed class AiTextResponse
        {
            public string Content { get; set; } = "";
            /// <summary>
            /// Holds a cloned element, because the JsonDocument it came from is disposed when
            /// GetAIResponseAsync returns and an uncloned element would become unusable.
            /// </summary>
            public JsonElement Response { get; set; }
        }

        /// <summary>
        /// One chat completion with a single user prompt; returns the answer text and the raw
        /// response (for the usage ledger).
        /// </summary>
        private async Task<AiTextResponse> GetAIResponseAsync(string apiKey, string model, string prompt, decimal temperature, int maxTokens, int timeoutSeconds)
        {
            // The timeout and bearer header are set on this client's defaults before the single
            // POST below.
            var http = _httpClientFactory.CreateClient("OpenAI");
            http.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

            // Serialized as the chat-completions body. The anonymous field max_tokens gives the
            // snake_case name the API expects.
            var body = new { model, messages = new object[] { new { role = "user", content = prompt } }, temperature, max_tokens = maxTokens };
            using var resp = await http.PostAsJsonAsync("https://api.openai.com/v1/chat/completions", body);
            var json = await resp.Content.ReadAsStringAsync();
            // The error message includes the status code and the raw body, and the exception is
            // left for the caller.
            if (!resp.IsSuccessStatusCode)
                throw new Exception($"OpenAI error: {(int)resp.StatusCode} {resp.StatusCode}. Body: {json}");

            using var doc = JsonDocument.Parse(json);
            // Takes only the first choice's message content. A JSON null content becomes "".
            return new AiTextResponse
            {
                Response = doc.RootElement.Clone(),
                Content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? ""
            };
        }

        /// <summary>
        /// Prompt that asks for exactly one of the offered "#.ID" codes, or NONE, as JSON.
        /// </summary>
        private static string BuildStrictCategoryIdPrompt(List<string>? availableCategories, string documentText)
        {
            // A raw interpolated string with doubled braces, so the literal { "decision": ... }
            // example stays as text while {{...}} interpolates. A null category list renders as an
            // empty section. Each category goes on its own line.
            return $$"""
                Clasifică documentul într-una dintre categoriile permise.
                Răspunde STRICT cu JSON valid, fără text adițional:
                { "decision": "#.ID" }
                unde "#.ID" este EXACT codul uneia dintre categoriile permise, sau "NONE" dacă documentul nu aparține niciuneia.

                CATEGORII PERMISE:
                {{string.Join("\n", availableCategories ?? new List<string>())}}

                TEXTUL DOCUMENTULUI:
                {{documentText}}
                """;
        }

        /// <summary>
        /// The decision ("#.ID" or NONE) from the AI's JSON answer; throws when there is none.
        /// </summary>
        private static string ExtractJsonFromAiResponse(string content)
        {
            // What ExtractJsonFromAi returns for the content is parsed here. GetProperty throws if
            // "decision" is absent, and GetString throws if it is not a string.
            using var doc = JsonDocument.Parse(ExtractJsonFromAi(content));
            var decision = doc.RootElement.GetProperty("decision").GetString();
            if (string.IsNullOrWhiteSpace(decision))
                throw new FormatException("No decision in AI output.");
            return decision;
        }

        /// <summary>
        /// A pharmacy owner's document goes to the offered pharmacy category without asking the AI.
        /// </summary>
        private static AIImportClassifyResponse? TryResolvePharmacyOwnerCategoryFromOcr(string ocrText, List<string>? availableCategories)
        {
            // A case-insensitive "farmaci" in the OCR text is required. Otherwise null tells the
            // caller to ask the AI.
            if (string.IsNullOrWhiteSpace(ocrText) || !ocrText.Contains("farmaci", StringComparison.OrdinalIgnoreCase))
                return null;

            var entry = (availableCategories ?? new List<string>())
                .FirstOrDefault(c => c.Contains("farmaci", StringComparison.OrdinalIgnoreCase));
            // Pulls the first "#.<digits>" code out of the first category entry that mentions
            // "farmaci". An entry like "#.12 Farmacie" gives "#.12".
            var code = entry == null ? null : Regex.Match(entry, @"#\.\d+").Value;
            // No matching entry, or an entry without a code, also returns null, so the AI path
            // runs.
            if (string.IsNullOrEmpty(code))
                return null;

            return new AIImportClassifyResponse { Success = true, Decision = code, IsHardcodedMatch = true };
        }

        /// <summary>
        /// Extrage primul candidat de e-mail (inclusiv format cu spații accidentale) și primul număr de telefon mobil
        /// (cu prefix țară, spații/puncte, fără zero inițial etc.).
        /// </summary>
        private static (string emailAddress, string phoneNumber) ExtractEmailAndPhone(string text)
        {
            // Blank input returns both parts as null.
            if (string.IsNullOrWhiteSpace(text))
                return (null, null);

            // Normalizare de bază
            string normalized = Regex.Replace(text, @"\s+", " ").Trim();

            // Elimină spații accidentale adiacente ținute/simbolizate
            normalized = Regex.Replace(normalized, @"\s*@\s*", "@");
            normalized = Regex.Replace(normalized, @"\s*\.\s*", ".");

            // Candidat standard de email
            const string emailPattern = @"(?i)\b[a-z0-9._%+\-]+@[a-z0-9.\-]+\.[a-z]{2,}\b";

            // The first match in the normalized text wins. Later addresses are ignored.
            var emailCandidate = Regex.Match(normalized, emailPattern, RegexOptions.CultureInvariant);
            string email = null;

            if (emailCandidate.Success)
            {
                email = emailCandidate.Value.Trim();
            }
            else
            {
                // Fallback: scanăm secvențe cu spații între caractere
                var weakEmailScan = Regex.Match(text, @"(?i)(?:[a-z0-9._%+\-]\s*)+@\s*(?:[a-z0-9.\-]\s*)+\.\s*(?:[a-z]{2,}\s*)+", RegexOptions.CultureInvariant);
                // The fallback scans the original text, strips every whitespace, and keeps the
                // result only if it is a complete address.
                if (weakEmailScan.Success)
                {
                    var raw = Regex.Replace(weakEmailScan.Value, @"\s+", ""); // scoatem spațiile
                    if (Regex.IsMatch(raw, @"(?i)^[a-z0-9._%+\-]+@[a-z0-9.\-]+\.[a-z]{2,}$"))
                        email = raw;
                }
            }

            // Pattern telefon mobil RO (cu/fără +40, spații, puncte, cratime, fără 0)
            const string phonePattern = @"(?<!\d)(?:\+?\s*40\s*)?(?:0\s*)?7\s*\d(?:[\s\.\-]?\d){7,10}(?!\d)";

            // The pattern allows an optional "+40"/"40" and an optional leading 0, then "7", one
            // digit and 7–10 more digits. The lookarounds stop it matching inside a longer digit
            // run. It runs on the original text, not the normalized one.
            var phoneMatch = Regex.Match(
                text,
                phonePattern,
                RegexOptions.CultureInvariant);

            string phone = null;
            // Worked cases: "+40 745 123 456" gives digits "40745123456", "40" becomes "0", and
            // the result is "0745123456". "745.123.456" has nine digits starting with 7, so it
            // becomes "0745123456". A longer 07 run is cut to its first 10 digits.
            if (phoneMatch.Success)
            {
                // Scoatem spațiile, punctele și linii noi legate de cifre
                var raw = new string(phoneMatch.Value.Where(char.IsDigit).ToArray());

                // Obținem forma națională: dacă conține 0040 la început, transformă în 0...
                if (raw.StartsWith("0040"))
                    raw = "0" + raw.Substring(4);

                // Dacă înca începe cu +40 (fără zero după scoaterea simbolului) — gestionăm
                if (raw.StartsWith("40"))
                    raw = "0" + raw.Substring(2);

                // Mobil standard
                if (raw.StartsWith("07") && raw.Length >= 10)
                    phone = raw.Substring(0, 10);
                else if (raw.StartsWith("7") && raw.Length >= 9) // fără 0 (ex: 745 123 456)
                    phone = "0" + raw.Substring(0, 9);
                else if (raw.Length >= 10)
                    phone = raw.Substring(0, 10);
                else
                    phone = raw; // fallback (poate fi redundant)
            }

            // Either element can be null independently.
            return (email, phone);
        }


        /// <summary>
        /// OCR: Azure Document Intelligence (prebuilt-read) pentru primele N magini dintr-un PDF.
        /// Folosește Operation-Location + poll până la succeeded.
        /// </summary>
        private async Task<string> OcrPdfFirstPagesWithAzureDocIntelAsync(
    int unitId,
    int? userId,
    Stream pdfStream,
    AiRuntimeConfig cfg,
    string pages = null,                 // ex: "1" | "1-2" | "3,5-7"
    CancellationToken cancellationToken = default,
    string contentType = "application/pdf",
    string operation = "ai-import-text-extraction")
        {
            bool useOcr = cfg.AzureOcrUseOcr;
            string endpoint = cfg.AzureOcrEndpoint;
            string key = cfg.AzureOcrKey;

            // OCR being turned off is reported as null, the same as any other failure, so callers
            // cannot tell the cases apart.
            if (!useOcr)
                return null;

            if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(key))
                return null;

            endpoint = endpoint.TrimEnd('/');

            // API modern: documentintelligence
            // NOTĂ: nu folosi "prebuilt-read:analyze?api-version=..." (dublează api-version-ul).
            string analyzeUrl = $"{endpoint}/documentintelligence/documentModels/prebuilt-read:analyze?api-version=2024-11-30";
            // An optional page range such as "1", "1-2" or "3,5-7" is escaped into the query so
            // the service analyzes only those pages.
            if (!string.IsNullOrWhiteSpace(pages))
                analyzeUrl += $"&pages={Uri.EscapeDataString(pages)}";

            var http = _httpClientFactory.CreateClient();

            using var req = new HttpRequestMessage(HttpMethod.Post, analyzeUrl);
            req.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Key", key);

            // Rewinds so the whole PDF is uploaded even if the stream was read before. This
            // requires a seekable stream.
            pdfStream.Position = 0;
            using var sc = new StreamContent(pdfStream);
            sc.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            req.Content = sc;

            // The analyze call is asynchronous on the service side. Success is a 202 with an
            // Operation-Location header to poll, and any other status returns null.
            using var resp = await http.SendAsync(req, cancellationToken);

            // 202 + Operation-Location (nu trebuie redirect manual)

            //  Operation-Location = endpoint-ul cu rezultatul async
            if (resp.StatusCode != System.Net.HttpStatusCode.Accepted)
            {
                return null;
            }

            if (!resp.Headers.TryGetValues("Operation-Location", out var values))
                return null;

            var operationLocation = values.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(operationLocation))
                return null;

            // Poll GET operation until succeeded/failed
            for (int i = 0; i < 60; i++)
            {
                // Up to 60 polls with a one-second delay before each, so about a minute plus
                // request time before giving up. The cancellation token aborts both the delay and
                // the requests.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

                using var getReq = new HttpRequestMessage(HttpMethod.Get, operationLocation);
                getReq.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Key", key);

                using var getResp = await http.SendAsync(getReq, cancellationToken);
                // A failed poll request ends the OCR at once, with no retry.
                if (!getResp.IsSuccessStatusCode)
                    return null;

                var json = await getResp.Content.ReadAsStringAsync();

                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var status = doc.RootElement.GetProperty("status").GetString();

                if (string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase))
                {
                    // On success the analyzed page count is recorded for billing at the configured
                    // price per 1000 pages. This happens even if no "content" text follows.
                    if (doc.RootElement.TryGetProperty("analyzeResult", out var ar))
                    {
                        int pageCount = ar.TryGetProperty("pages", out var analyzedPages) && analyzedPages.ValueKind == JsonValueKind.Array
                            ? analyzedPages.GetArrayLength()
                            : 0;

                        await _ocrUsageService.RecordAsync(
                            unitId,
                            userId,
                            "prebuilt-read",
                            operation,
                            pageCount,
                            cfg.AzureOcrPricePer1000PagesUsd,
                            cancellationToken);

                        if (ar.TryGetProperty("content", out var contentProp))
                        {
                            var content = contentProp.GetString();
                            // The whole extracted text is returned, trimmed.
                            return content?.Trim();
                        }
                    }
                    return null;
                }

                if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
                    return null;

                // running/notStarted => continue polling
            }

            // Reached only when status stayed running or notStarted for all 60 polls.
            return null; // timeout polling
        }

        /// <summary>
        /// Imports a PDF given as bytes through the normal StartAsync pipeline. It is not a dry
        /// run, no categories are created, and the target folder is fixed.
        /// </summary>
        public async Task<AIImportStartResponse> ImportPdfBytesAsync(int unitId, int userId, AIImportPdfBytesMinimalRequest req)
        {



            // The prompt comes from configuration when set, otherwise the built-in Romanian
            // default.
            var prompt = _configuration["AppSettings:AIImport:DefaultPrompt"]
           ?? "Clasifică factura și extrage metadatele relevante.";

            // categorii: toate categoriile unit, fără neclasificate
            int uncategorizedCategoryId = await EnsureUncategorizedCategoryAsync(unitId, userId);
            var uncategorizedId = uncategorizedCategoryId;

            // Offers the AI every category of the unit except the uncategorized one, which is
            // ensured first so its id can be excluded.
            var allCategoryIds = await _dmsDB.DmsCategories
                .AsNoTracking()
                .Where(c => c.UnitId == unitId && c.Id != uncategorizedId)
                .Select(c => c.Id)
                .ToListAsync();

            // With nothing to classify into, the import stops before any folder or file work.
            if (allCategoryIds.Count == 0)
                throw new Exception("Nu există categorii în sistem pentru această unitate.");

            // Folder target: System/Facturi
            int facturiFolderId = await EnsureSystemFacturiFolderAsync(unitId, userId);



            // IFormFile ad-hoc
            var formFile = ToIFormFile(req.FileBytes, req.FileName, "application/pdf");

            // CreateCategories=false restricts classification to the existing ids gathered above.
            var startReq = new AIImportStartRequest
            {
                Prompt = prompt,
                CreateCategories = false,
                CategoryIds = allCategoryIds,
                FolderId = facturiFolderId,
                DryRun = false
            };

            return await StartAsync(
                unitId: unitId,
                userId: userId,
                req: startReq,
                files: new List<IFormFile> { formFile }
            );
        }


        /// <summary>
        /// Folderul target pentru import: System/Facturi, cu autocreare.
        /// (Nu implică nicio clasificare AI — target-ul e FIX astăzi.)
        /// </summary>
        private async Task<int> EnsureSystemFacturiFolderAsync(int unitId, int userId)
        {


            // 1) System (root, unit-level): ParentId == null
            int systemFolderId = await _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(ff => ff.UnitId == unitId
                             && ff.IsFolder == true
                             && (ff.ParentId == null || ff.ParentId == 0)
                             && ff.Name == "System"
                             && ff.DeletedDate == null)
                .Select(ff => ff.Id)
                .FirstOrDefaultAsync();

            // FirstOrDefaultAsync yields 0 when no root "System" folder exists. This method does
            // not create it, unlike EnsureFolderOnUnitAsync.
            if (systemFolderId <= 0)
                throw new Exception("Nu există folderul root 'System'. Creează-l sau ajustează criteriul de căutare.");



            // 2) Facturi (in System)
            int facturiId = await _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(ff => ff.UnitId == unitId
                             && ff.IsFolder == true
                             && ff.ParentId == systemFolderId
                             && ff.Name == "Facturi"
                             && ff.DeletedDate == null)
                .Select(ff => ff.Id)
                .FirstOrDefaultAsync();

            // Only a non-deleted "Facturi" directly under System counts. Otherwise it is created
            // below.
            if (facturiId > 0)
                return facturiId;

            var created = await _documentManagementServices.GetOrCreateFolderAsync(
                unitId, userId, "Facturi", systemFolderId);

            if (created == null || created.Id <= 0)
                throw new Exception("Nu am putut crea folderul System/Facturi.");

            return created.Id;
        }

        /// <summary>
        /// Asigură datele necesare secțiunii Documents:
        /// System / Facturi / Facturi de intrare și Facturi de iesire.
        /// </summary>
        public async Task<SystemFacturiFoldersResponse> EnsureSystemFacturiFoldersAsync(int unitId, int userId)
        {
            // The order matters: each call's id becomes the parent of the next level, and both
            // invoice subfolders sit under Facturi.
            int systemFolderId = await EnsureFolderOnUnitAsync(unitId, userId, "System", null);
            int facturiFolderId = await EnsureFolderOnUnitAsync(unitId, userId, "Facturi", systemFolderId);
            int facturiDeIntrareFolderId = await EnsureFolderOnUnitAsync(unitId, userId, "Facturi de intrare", facturiFolderId);
            int facturiDeIesireFolderId = await EnsureFolderOnUnitAsync(unitId, userId, "Facturi de iesire", facturiFolderId);
            return new SystemFacturiFoldersResponse
            {
                SystemFolderId = systemFolderId,
                FacturiFolderId = facturiFolderId,
                FacturiDeIntrareFolderId = facturiDeIntrareFolderId,
                FacturiDeIesireFolderId = facturiDeIesireFolderId
            };
        }

        public async Task<SystemSuccesiuniFoldersResponse> EnsureSystemSuccesiuniFoldersAsync(int unitId, int userId)
        {
            // Ensures System first, then Succesiuni under it, reusing existing folders.
            int systemFolderId = await EnsureFolderOnUnitAsync(unitId, userId, "System", null);
            int succesiuniFolderId = await EnsureFolderOnUnitAsync(unitId, userId, "Succesiuni", systemFolderId);

            return new SystemSuccesiuniFoldersResponse
            {
                SystemFolderId = systemFolderId,
                SuccesiuniFolderId = succesiuniFolderId
            };
        }

        public async Task<SystemArchiveFoldersResponse> EnsureSystemArchiveFoldersAsync(int unitId, int userId)
        {
            // Opens a transaction only when none is active. With an ambient transaction the work
            // joins it and commit stays with its owner.
            var transaction = _dmsDB.Instance.Database.CurrentTransaction == null
                ? await _dmsDB.Instance.Database.BeginTransactionAsync()
                : null;

            try
            {
                // A PostgreSQL transaction-level advisory lock keyed by a fixed number plus the
                // unit id. Concurrent calls for the same unit wait here until the transaction
                // ends, so two requests cannot both see the year folder missing and create
                // duplicates.
                await _dmsDB.Instance.Database.ExecuteSqlInterpolatedAsync(
                    $"SELECT pg_advisory_xact_lock(20261112, {unitId})");

                // The year comes from Bucharest local time. At 23:30 UTC on 31 December it is
                // already the next year there, so the next year's folder is ensured.
                int year = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TZConvert.GetTimeZoneInfo("Europe/Bucharest")).Year;
                int systemFolderId = await EnsureFolderOnUnitAsync(unitId, userId, "System", null);
                int archiveFolderId = await EnsureFolderOnUnitAsync(unitId, userId, "Archive", systemFolderId);
                int yearFolderId = await EnsureFolderOnUnitAsync(
                    unitId, userId, year.ToString(CultureInfo.InvariantCulture), archiveFolderId);

                // Commits only a transaction opened here, which also releases the advisory lock.
                if (transaction != null)
                    await transaction.CommitAsync();

                return new SystemArchiveFoldersResponse
                {
                    SystemFolderId = systemFolderId,
                    ArchiveFolderId = archiveFolderId,
                    YearFolderId = yearFolderId,
                    Year = year
                };
            }
            finally
            {
                // Disposing an uncommitted transaction after an exception rolls it back and
                // releases the lock.
                if (transaction != null)
                    await transaction.DisposeAsync();
            }
        }

        /// <summary>
        /// Looks a folder up by trimmed name anywhere in the unit. Root folders (ParentId null) are
        /// preferred, then the lowest id. Returns null when nothing matches.
        /// </summary>
        public async Task<int?> GetFolderIdByNameAsync(int unitId, string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
                throw new ArgumentException("Numele folderului este obligatoriu.", nameof(folderName));

            int folderId = await _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(ff => ff.UnitId == unitId
                             && ff.IsFolder == true
                             && ff.DeletedDate == null
                             && ff.Name == folderName.Trim())
                .OrderBy(ff => ff.ParentId == null ? 0 : 1)
                .ThenBy(ff => ff.Id)
                .Select(ff => ff.Id)
                .FirstOrDefaultAsync();

            // A miss comes back as 0 from FirstOrDefaultAsync and is turned into null.
            return folderId > 0 ? folderId : null;
        }

        /// <summary>
        /// Find-or-create for one folder level. A null parentId means a unit root, where both
        /// ParentId null and 0 count as root. Only current-version, non-deleted folders match.
        /// </summary>
        private async Task<int> EnsureFolderOnUnitAsync(int unitId, int userId, string name, int? parentId)
        {
            int folderId = await _dmsDB.DmsFilesFolders
                .AsNoTracking()
                .Where(ff => ff.UnitId == unitId
                             && ff.IsFolder == true
                             && (parentId.HasValue ? ff.ParentId == parentId : (ff.ParentId == null || ff.ParentId == 0))
                             && ff.IsCurrentVersion == true
                             && ff.Name == name
                             && ff.DeletedDate == null)
                .Select(ff => ff.Id)
                .FirstOrDefaultAsync();

            if (folderId > 0)
                return folderId;

            // Creation is delegated to the document management service. A null result or
            // non-positive id is treated as failure and throws.
            var created = await _documentManagementServices.GetOrCreateFolderAsync(unitId, userId, name, parentId);
            if (created == null || created.Id <= 0)
                throw new Exception($"Nu am putut crea folderul '{name}'.");

            return created.Id;
        }



        /// <summary>
        /// Wraps raw bytes as an uploaded file under the form field "file". Null or empty bytes
        /// throw.
        /// </summary>
        private static IFormFile ToIFormFile(byte[] fileBytes, string? fileName, string? contentType)
        {
            if (fileBytes == null || fileBytes.Length == 0)
                throw new ArgumentException("FileBytes lipsă.");

            // The name defaults to "file.pdf", and ".pdf" is appended when missing. For example,
            // "invoice" becomes "invoice.pdf".
            var name = string.IsNullOrWhiteSpace(fileName) ? "file.pdf" : fileName.Trim();
            if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                name += ".pdf";

            var ct = string.IsNullOrWhiteSpace(contentType) ? "application/pdf" : contentType;

            return new ByteArrayFormFile(fileBytes, "file", name, ct);
        }



        /// <summary>
        /// Resolves effective AI/OCR settings from Settings (UnitAiSettings), falling back to configuration.
        /// Environment variables are no longer a fallback.
        /// </summary>
        private async Task<AiRuntimeConfig> GetAiRuntimeConfigAsync(int unitId)
        {
            // Unit-level settings take precedence whenever the settings service returns any
            // record. Configuration is used only when it returns null.
            var dbCfg = await _keySettingsService.GetRuntimeSettingsAsync(unitId);

            if (dbCfg != null)
            {
                // Disabled features are blanked rather than omitted. OpenAI off gives a null key,
                // and OCR off nulls the endpoint and key. OCR use needs both the enabled flag and
                // the use flag.
                return new AiRuntimeConfig
                {
                    OpenAiApiKey = dbCfg.OpenAiEnabled ? dbCfg.OpenAiApiKey : null,
                    OpenAiModel = string.IsNullOrWhiteSpace(dbCfg.OpenAiModel) ? "gpt-4o-mini" : dbCfg.OpenAiModel.Trim(),

                    AzureOcrEndpoint = dbCfg.AzureOcrEnabled ? dbCfg.AzureOcrEndpoint : null,
                    AzureOcrKey = dbCfg.AzureOcrEnabled ? dbCfg.AzureOcrKey : null,
                    AzureOcrUseOcr = dbCfg.AzureOcrEnabled && dbCfg.AzureOcrUseOcr,
                    AzureOcrPricePer1000PagesUsd = dbCfg.AzureOcrPricePer1000PagesUsd,
                };
            }

            // Fallback only from configuration, not environment variables.
            return new AiRuntimeConfig
            {
                OpenAiApiKey = _configuration["AppSettings:OpenAI:ApiKey"],
                OpenAiModel = _configuration["AppSettings:OpenAI:Model"] ?? "gpt-4o-mini",

                AzureOcrEndpoint = _configuration["AppSettings:AzureOcr:Endpoint"],
                AzureOcrKey = _configuration["AppSettings:AzureOcr:Key"],
                AzureOcrUseOcr = _configuration.GetValue<bool>("AppSettings:AzureOcr:UseOcr"),
                AzureOcrPricePer1000PagesUsd = _configuration.GetValue<decimal?>("AppSettings:AzureOcr:PricePer1000PagesUsd")
                    ?? 1.5m,
            };
        }


        /// <summary>
        /// Same flow as ClassifyForCategoryAsync, but with no user: the unit comes from the request
        /// and usage is recorded with a null user. req must be non-null because req.UnitId is read
        /// directly.
        /// </summary>
        public async Task<AIImportClassifyResponse> ClassifyForCategoryPublicAsync(
   AIImportClassifyForCategoryRequest req,
   IFormFile file)
        {
            if (file == null)
                return new AIImportClassifyResponse { Success = false, Decision = "ERROR", Reason = "File missing." };

            // Accepts the file when either the extension or the content type indicates PDF.
            if (!file.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) &&
                !"application/pdf".Equals(file.ContentType, StringComparison.OrdinalIgnoreCase))
                return new AIImportClassifyResponse { Success = false, Decision = "ERROR", Reason = "Only PDF supported." };

            // Settings come from req.UnitId, so the request decides which unit's keys and billing
            // are used.
            var cfg = await GetAiRuntimeConfigAsync(req.UnitId);

            if (string.IsNullOrWhiteSpace(cfg.OpenAiApiKey))
                return new AIImportClassifyResponse { Success = false, Decision = "ERROR", Reason = "Missing OpenAI ApiKey." };

            if (string.IsNullOrWhiteSpace(cfg.AzureOcrEndpoint) || string.IsNullOrWhiteSpace(cfg.AzureOcrKey))
                return new AIImportClassifyResponse { Success = false, Decision = "ERROR", Reason = "Missing Azure OCR config." };

            // Trims the OpenAI key and defaults the model to "gpt-4o-mini" when blank, the same as
            // the authenticated path.
            var config = new
            {
                openApiKey = cfg.OpenAiApiKey.Trim(),
                openApiModel = string.IsNullOrWhiteSpace(cfg.OpenAiModel) ? "gpt-4o-mini" : cfg.OpenAiModel.Trim(),
                azureOcrEndpoint = cfg.AzureOcrEndpoint.TrimEnd('/'),
                azureOcrKey = cfg.AzureOcrKey.Trim(),
                azureOcrUseOcr = cfg.AzureOcrUseOcr
            };

            string pdfText;
            using (var inputStream = file.OpenReadStream())
            {
                // OCR usage is billed to the unit with a null user. A null OCR result becomes "".
                pdfText = await OcrPdfFirstPagesWithAzureDocIntelAsync(
                    req.UnitId,
                    null,
                    inputStream,
                    cfg,
                    pages: "1"
                ) ?? "";
            }

            // The pharmacy shortcut runs before any OpenAI call. A match returns immediately, with
            // no AI cost or usage entry.
            var hardcoded = TryResolvePharmacyOwnerCategoryFromOcr(pdfText, req.AvailableCategories);
            if (hardcoded != null && hardcoded.IsHardcodedMatch)
                return hardcoded;

            var prompt = BuildStrictCategoryIdPrompt(req.AvailableCategories, pdfText);

            var aiResult = await GetAIResponseAsync(
                config.openApiKey,
                config.openApiModel,
                prompt,
                temperature: 0.0m,
                maxTokens: 350,
                timeoutSeconds: 120);

            // Logged under a separate operation name, so public calls can be told apart from
            // authenticated ones in usage records.
            await _aiUsageService.RecordAsync(req.UnitId, null, config.openApiModel, "category-classification-public", aiResult.Response);

            string decision;
            // Parsing failures map to "NONE" with Success=false. Network or HTTP errors from the
            // AI call above are not caught.
            try
            {
                decision = ExtractJsonFromAiResponse(aiResult.Content);
            }
            catch
            {
                return new AIImportClassifyResponse
                {
                    Success = false,
                    Decision = "NONE",
                    Reason = "No JSON decision found in AI output."
                };
            }

            // The decision is returned trimmed, as the model gave it.
            return new AIImportClassifyResponse
            {
                Success = true,
                Decision = decision.Trim()
            };
        }

        /// <summary>
        /// Walks or creates a slash-separated path below rootFolderId and returns the deepest
        /// folder's id. subFolderPath must be non-null.
        /// </summary>
        private async Task<int> ResolveOrCreateFolderPathAsync(int unitId, int userId, int rootFolderId, string subFolderPath)
        {
            // Empty and whitespace-only segments are dropped. For example, "A/ B//C" becomes
            // ["A","B","C"], and "" leaves no segments.
            var segments = subFolderPath
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToArray();

            int currentParentId = rootFolderId;

            foreach (var segment in segments)
            {
                // Each segment's id becomes the parent of the next, so the segments must be
                // processed in order.
                currentParentId = await CreateImportFolderAsync(unitId, userId, segment, currentParentId);
            }

            // With no segments this is rootFolderId itself.
            return currentParentId;
        }

    }
}
