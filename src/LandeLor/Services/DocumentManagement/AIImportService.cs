/*
 * Suggests a folder name for an AI import, turns Excel workbooks into plain text, creates document
 * categories for an import job and removes files from a job, all through the injected _dmsDB
 * context and other injected services. Folder naming mixes a file-name heuristic, short text
 * previews and one OpenAI chat-completion call. It falls back to the first file's name when no key
 * is set, the call fails or the reply is too short. Category helpers share a caller-owned
 * key-to-id dictionary and a set of names created in the job, which must be the same instances for
 * every call of one job.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SixLabors.ImageSharp;
using LandeLor.Interfaces;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using PELVAVIOPelrelin.Authenticator.TokenValidation;
using UglyToad.PdfPig; // pentru PDF digital
using ZXing;
using ZXing.Common;
using Path = System.IO.Path;

namespace IxroNex.Services.ServiceImplementations
{
    public partial class AIImportService : IAIImportService
    {
        /// <summary>
        /// Returns a sanitized folder name for the uploaded files. Only the first 25 names and the
        /// text of the first 3 files go into the request. The mixed-subject flag decides which
        /// system prompt is sent, and a reply from the generic list gets a UTC day.month.year stamp
        /// appended.
        /// </summary>
        private async Task<string> SuggestFolderNameWithAiAsync(int unitId, string prompt, List<IFormFile> files)
        {
            // Construim un mini-context din primele fișiere (doar nume + mică previzualizare text)
            var fileNames = files.Take(25).Select(f => (f.FileName ?? "file").Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

            // Computed from names alone, before any text extraction. When true, the model is told
            // to pick from a fixed generic list, with preferredMixedName offered as the default
            // choice.
            var isMixed = LooksMixedByFileNames(fileNames);
            var preferredMixedName = PickMixedGenericName(fileNames);
            // ia fragmente mici de text (max 3 fișiere ca să păstrăm costul jos)
            var snippets = new List<string>();
            foreach (var f in files.Take(3))
            {
                // Passes null as the second argument. Each preview is cut to 1200 characters, and
                // files yielding no text add nothing to snippets.
                var txt = await ExtractTextMvpAsync(unitId, null, f);
                txt = (txt ?? "").Trim();
                if (txt.Length > 1200) txt = txt.Substring(0, 1200);
                if (!string.IsNullOrWhiteSpace(txt))
                    snippets.Add($"--- {f.FileName} ---\n{txt}");
            }

            // Apel OpenAI cu configurare din tabel
            var cfg = await GetAiRuntimeConfigAsync(unitId);

            var apiKey = cfg.OpenAiApiKey;
            // Without a key no request is made, and the name comes from the first file name
            // instead.
            if (string.IsNullOrWhiteSpace(apiKey))
                return SanitizeFolderName(FallbackFolderNameFromFiles(fileNames));

            var model = string.IsNullOrWhiteSpace(cfg.OpenAiModel) ? "gpt-4o-mini" : cfg.OpenAiModel;

            var system = isMixed
                ? $"""
                Returnează STRICT un singur nume de folder (un singur rând), fără ghilimele, fără explicații.

                Context: fișierele sunt AMESTECATE (subiecte diferite). Vreau un nume GENERIC și NEUTRU.

                Reguli:
                - Numele trebuie să fie EXACT unul dintre următoarele (alege cel mai potrivit):
                  "Documente diverse"
                  "Documente multiple"
                  "Fișiere diverse"
                  "Fișiere multiple"
                  "Set documente"
                  "Set fișiere"
                  "Colecție documente"
                  "Colecție fișiere"
                  "Import mixt"
                  "Import general"
                - Dacă ești în dubiu, alege: "{preferredMixedName}"
                - NU folosi termeni tematici (ex: concediu, contracte, facturi, HR, DevSecOps etc.)
                - Max 60 caractere
                - Un singur rând, fără punctuație inutilă
                """
                : """
                Returnează STRICT un singur nume de folder (un singur rând), fără ghilimele, fără punctuație inutilă, fără explicații.

                Reguli:
                - NU include cuvintele: "Import", "AI", "folder", "documente"
                - NU include dată, oră, număr de fișiere
                - Max 60 caractere
                - Folosește română (cu diacritice dacă are sens) sau fără diacritice, dar consecvent
                - Dacă nu poți deduce un titlu clar, alege un nume generic util (ex: "Cereri concediu", "Contracte", "Facturi", "Decizii HR")
                """;

            // Mesaj user: promptul + fișiere + snippets
            var user =
                $"Prompt utilizator (opțional):\r\n{(string.IsNullOrWhiteSpace(prompt) ? "(none)" : prompt.Trim())}\r\n\r\n" +
                $"Nume fișiere:\r\n{string.Join("\n", fileNames.Select(x => "- " + x))}\r\n\r\n" +
                $"Fragmente text (dacă există):\r\n{(snippets.Count == 0 ? "(no text)" : string.Join("\n\n", snippets))}";

            var http = _httpClientFactory.CreateClient("OpenAI");
            // Sets the bearer header on the client returned by the factory for this call.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

            // Low temperature and an 80-token cap keep the reply short, since only its first line
            // is used.
            var body = new
            {
                model = model,
                messages = new object[]
                {
                    new { role = "system", content = system },
                    new { role = "user", content = user }
                },
                temperature = 0.2,
                max_tokens = 80
            };

            var content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            var resp = await http.PostAsync("https://api.openai.com/v1/chat/completions", content);

            // Any non-success status falls back to the first-file name, and the response body is
            // not read in that case.
            if (!resp.IsSuccessStatusCode)
                return SanitizeFolderName(FallbackFolderNameFromFiles(fileNames));

            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);

            // Usage is recorded from the full response before the reply text is extracted.
            await _aiUsageService.RecordAsync(unitId, null, model, "ai-import-folder-name", doc.RootElement);

            // GetProperty and the [0] index throw if the response does not have this shape.
            var raw = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString();

            var name = (raw ?? "").Trim();

            // uneori modelul bagă ghilimele sau ```... => curățăm
            name = name.Replace("```", "").Trim();
            // Keeps only the first non-empty line, so "Contracte\nAlte variante" becomes
            // "Contracte".
            if (name.Contains('\n')) name = name.Split('\n', StringSplitOptions.RemoveEmptyEntries)[0].Trim();

            name = SanitizeFolderName(name);
            // Sanitizing never returns an empty string but can return one or two characters, which
            // are replaced by the first-file fallback.
            if (name.Length < 3)
                name = SanitizeFolderName(FallbackFolderNameFromFiles(fileNames));

            // Only names found in MixedGenericNames get the date suffix, and the result is
            // sanitized again, which can cut it back to 80 characters.
            if (IsMixedGenericName(name))
            {
                var d = DateTime.UtcNow.ToString("dd.MM.yyyy");
                name = $"{name} {d}";
                name = SanitizeFolderName(name);
            }

            return name;
        }

        /// <summary>
        /// Replaces path-unsafe and control characters with spaces, collapses runs of spaces, caps
        /// the result at 80 characters and returns "Documente" if nothing is left. For example,
        /// "Facturi: Q1/Q2" becomes "Facturi Q1 Q2".
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            var n = (name ?? "").Trim();
            var invalid = new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*', '\r', '\n', '\t' };
            foreach (var ic in invalid) n = n.Replace(ic, ' ');
            // Splitting only on the space character is enough here because tabs and line breaks
            // were turned into spaces just above.
            n = string.Join(" ", n.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (n.Length > 80) n = n.Substring(0, 80).Trim();
            if (string.IsNullOrWhiteSpace(n)) n = "Documente";
            return n;
        }

        /// <summary>
        /// Uses the first name without its extension, so "Contract.pdf" gives "Contract". "ab.pdf",
        /// a null list or an empty list gives "Documente".
        /// </summary>
        private static string FallbackFolderNameFromFiles(List<string> fileNames)
        {
            // foarte safe fallback: hint-ul din primul nume de fișier (fără extensie)
            if (fileNames == null || fileNames.Count == 0) return "Documente";
            var first = Path.GetFileNameWithoutExtension(fileNames[0]);
            first = (first ?? "").Trim();
            if (first.Length < 3) return "Documente";
            return first;
        }

        /// <summary>
        /// Null or whitespace input is returned unchanged and untrimmed. Otherwise the trimmed text
        /// is cut to at most max characters.
        /// </summary>
        private static string? Truncate(string? s, int max)
        {
            if (string.IsNullOrWhiteSpace(s)) return s;
            s = s.Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }


        /// <summary>
        /// Counts, for each token, how many files contain it, and calls the set mixed when even the
        /// most common token appears in fewer than dominanceThreshold of all names. With 5 names
        /// and the top token in 3, dominance is 0.6 and the set is not mixed. With the top token in
        /// only 2, dominance is 0.4 and the set is mixed.
        /// </summary>
        private static bool LooksMixedByFileNames(List<string> fileNames, double dominanceThreshold = 0.60)
        {
            // An empty list or a single name is never treated as mixed.
            if (fileNames == null || fileNames.Count <= 1) return false;

            var tokensPerFile = fileNames.Select(n => TokenizeForFolderHeuristic(n)).ToList();

            // frecvențe per token (file-level, nu per apariții)
            var freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var toks in tokensPerFile)
            {
                foreach (var t in toks.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    freq[t] = freq.TryGetValue(t, out var x) ? x + 1 : 1;
                }
            }

            // If no name yields a token, the heuristic reports not mixed.
            if (freq.Count == 0) return false;

            // token dominant = cel care apare în cele mai multe fișiere
            var dominantCount = freq.Values.Max();
            // The divisor includes names that produced no tokens, so those names lower the
            // dominance.
            var dominance = (double)dominantCount / fileNames.Count;

            // dacă nu există un token dominant => probabil set mixt
            return dominance < dominanceThreshold;
        }

        /// <summary>
        /// Lowercases the name without its extension, splits on common separators and keeps tokens
        /// of at least 4 characters that are not in the noise list. "Cerere_concediu-v2.pdf" yields
        /// "cerere" and "concediu".
        /// </summary>
        private static List<string> TokenizeForFolderHeuristic(string name)
        {
            // scoatem extensia
            var baseName = Path.GetFileNameWithoutExtension(name ?? "") ?? "";
            baseName = baseName.ToLowerInvariant();

            // split pe separatori uzuali
            var parts = baseName.Split(new[] { ' ', '_', '-', '.', ',', ';', ':', '(', ')', '[', ']' },
                                       StringSplitOptions.RemoveEmptyEntries);

            // stopwords/zgomot
            var stop = new HashSet<string>(new[]
            {
                "template","model","formular","document","doc","pdf","scan","copie","v1","v2","final","draft","nou","new","versiune"
            });

            // The length rule already drops the shorter noise words such as "doc" or "v1".
            return parts.Where(t => t.Length >= 4 && !stop.Contains(t)).ToList();
        }

        /// <summary>
        /// Picks one of the ten generic names deterministically from the file names, so the same
        /// set of files always gets the same suggestion.
        /// </summary>
        private static string PickMixedGenericName(List<string> fileNames)
        {
            // mic “diversity” deterministic (stabil într-un job)
            var choices = new[]
            {
        "Documente diverse",
        "Fișiere diverse",
        "Set documente",
        "Set fișiere",
        "Documente multiple",
        "Fișiere multiple",
        "Colecție documente",
        "Colecție fișiere",
        "Import mixt",
        "Import general"
    };

            // Names are trimmed, lowercased and sorted before being joined with '|', so upload
            // order and letter case do not change the choice.
            var key = string.Join("|", (fileNames ?? new List<string>()).Take(25)
                .Select(n => (n ?? "").Trim().ToLowerInvariant())
                .OrderBy(x => x));

            var hash = StableHash(key);
            // The remainder lies between -9 and 9, so Math.Abs cannot overflow. A hash of -37
            // gives -7, then index 7, "Colecție fișiere".
            hash = Math.Abs(hash % choices.Length);

            return choices[hash];
        }

        /// <summary>
        /// Computes h = h * 31 + character, starting from 23, with overflow wrapping inside
        /// unchecked; "a" gives 23 * 31 + 97 = 810. Unlike string.GetHashCode, which .NET
        /// randomizes per process, the value is the same across runs.
        /// </summary>
        private static int StableHash(string s)
        {
            unchecked
            {
                int h = 23;
                var str = s ?? "";
                for (int i = 0; i < str.Length; i++)
                    h = (h * 31) + str[i];
                return h;
            }
        }
        private static bool IsMixedGenericName(string name)
        {
            // Trims first, so surrounding spaces do not prevent a match.
            var n = (name ?? "").Trim();
            return MixedGenericNames.Contains(n);
        }

        /// <summary>
        /// Returns the id of the unit's category named UncategorizedName, creating it if absent. An
        /// Id of 0 from FirstOrDefaultAsync means no row was found.
        /// </summary>
        private async Task<int> EnsureUncategorizedCategoryAsync(int unitId, int userId)
        {
            var existingId = await _dmsDB.DmsCategories.AsNoTracking()
                .Where(c => c.UnitId == unitId && c.Name == UncategorizedName)
                .Select(c => c.Id)
                .FirstOrDefaultAsync();

            if (existingId > 0) return existingId;

            var cat = new DmsCategory
            {
                UnitId = unitId,
                Name = UncategorizedName
            };

            _dmsDB.DmsCategories.Add(cat);

            // If saving fails, another request may have inserted the same category first. The
            // lookup is repeated, and the original exception is rethrown only when the row still
            // does not exist.
            try
            {
                await _dmsDB.Instance.SaveChangesAsync();
                return cat.Id;
            }
            catch
            {
                // poate a fost creată între timp: o recitim
                var id = await _dmsDB.DmsCategories.AsNoTracking()
                    .Where(c => c.UnitId == unitId && c.Name == UncategorizedName)
                    .Select(c => c.Id)
                    .FirstOrDefaultAsync();

                if (id > 0) return id;
                throw;
            }
        }

        /// <summary>
        /// Removes one file from an import job owned by the given unit and user. A job of another
        /// unit or user is reported as not found.
        /// </summary>
        public async Task RemoveFileFromJobAsync(int jobId, int unitId, int userId, int importFileId)
        {
            var job = await _dmsDB.DmsAiimportJobs.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == jobId && x.UnitId == unitId && x.UserId == userId);

            if (job == null) throw new Exception("Job not found.");

            // The file is matched on both its id and jobId, so an id from another job is rejected.
            // It is loaded with tracking because it is removed below.
            var file = await _dmsDB.DmsAiimportFiles
                .FirstOrDefaultAsync(x => x.Id == importFileId && x.JobId == jobId);

            if (file == null) throw new Exception("Fișierul nu există în job.");

            // 1) ștergem metadata preview asociată fișierului
            var metas = await _dmsDB.DmsAiimportFileMetadata
                .Where(x => x.ImportFileId == importFileId)
                .ToListAsync();

            // Metadata and the import-file row are only marked for removal here. Both removals are
            // committed together by the SaveChangesAsync at the end.
            if (metas.Count > 0)
                _dmsDB.DmsAiimportFileMetadata.RemoveRange(metas);

            // 2) ștergem DmsFilesFolders dacă există deja creat
            var ffId = file.FileFolderId ?? 0;
            // A null or zero FileFolderId means no file-folder record exists yet, so the hard
            // delete is skipped.
            if (ffId > 0)
            {
                await _documentManagementServices.HardDeleteFileFolderAsync(ffId, unitId, userId, true);
            }

            // 3) ștergem fișierul din DB aimport
            _dmsDB.DmsAiimportFiles.Remove(file);

            await _dmsDB.Instance.SaveChangesAsync();
        }


        // --- Helpers XLSX ---
        private static string ExtractCellText(Cell? cell, SharedStringTable? sst)
        {
            // Returns the display text of one cell. Inline strings come back directly, shared
            // strings are looked up by index, booleans become "true" or "false", and every other
            // value is returned as its raw stored text, so numbers and dates keep their stored
            // form.
            if (cell == null) return "";

            // inline string
            if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
                return cell.InlineString?.Text?.Text ?? "";

            var raw = cell.CellValue?.Text ?? "";
            if (string.IsNullOrWhiteSpace(raw)) return "";

            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
            {
                // Without a shared string table, with an unparsable index or with an index past
                // the table's end, the raw index text is returned instead of failing.
                if (sst == null) return raw;

                if (int.TryParse(raw, out var idx))
                {
                    // A raw value of "5" selects the sixth entry of the table.
                    var item = sst.ElementAtOrDefault(idx);
                    return item?.InnerText ?? raw;
                }
                return raw;
            }

            // numeric/bool/date (we keep raw; AI can interpret)
            if (cell.DataType != null && cell.DataType.Value == CellValues.Boolean)
                return raw == "1" ? "true" : "false";

            return raw;
        }

        /// <summary>
        /// Flattens a workbook into text: one header line per sheet, then one line per row with its
        /// non-empty cell texts joined by " | ", and a blank line after each sheet. Empty cells are
        /// skipped, so a row holding "Total", an empty cell and "120" becomes "Total | 120".
        /// </summary>
        private static string ExtractTextFromXlsx(Stream stream)
        {
            // Rewinds so reading starts at the beginning regardless of earlier reads. This needs a
            // seekable stream.
            stream.Position = 0;

            using var doc = SpreadsheetDocument.Open(stream, false);
            var wbPart = doc.WorkbookPart;
            if (wbPart == null) return "";

            var sst = wbPart.SharedStringTablePart?.SharedStringTable;

            var sb = new System.Text.StringBuilder(32_000);

            var sheets = wbPart.Workbook.Sheets?.OfType<Sheet>().ToList() ?? new List<Sheet>();
            foreach (var s in sheets)
            {
                // Sheets are resolved by relationship id, and parts that are not worksheets, such
                // as chart sheets, yield null and are skipped.
                var wsPart = wbPart.GetPartById(s.Id!) as WorksheetPart;
                var ws = wsPart?.Worksheet;
                if (ws == null) continue;

                sb.AppendLine($"--- SHEET: {s.Name} ---");

                var rows = ws.Descendants<Row>();
                foreach (var row in rows)
                {
                    var cells = row.Elements<Cell>();
                    var parts = new List<string>();

                    foreach (var c in cells)
                    {
                        var t = ExtractCellText(c, sst);
                        if (!string.IsNullOrWhiteSpace(t))
                            parts.Add(t.Trim());
                    }

                    if (parts.Count > 0)
                        sb.AppendLine(string.Join(" | ", parts));
                }

                sb.AppendLine();
            }
            return sb.ToString();
        }


        // --- Category normalization / creation ---

        private static string NormalizeKey(string s)
        {
            // normalizare simplă: trim + lowercase + compress whitespace
            var n = (s ?? "").Trim().ToLowerInvariant();
            // Trims, lowercases with the invariant culture and collapses runs of spaces, so "
            // Facturi   Furnizori " gives "facturi furnizori".
            n = string.Join(" ", n.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            return n;
        }

        /// <summary>
        /// Same cleaning as SanitizeFolderName, but capped at 60 characters, and anything shorter
        /// than 3 characters becomes "Categorie".
        /// </summary>
        private static string SanitizeCategoryName(string name)
        {
            var n = (name ?? "").Trim();
            // scoatem caractere invalide (safe gen)
            var invalid = new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*', '\r', '\n', '\t' };
            foreach (var ic in invalid) n = n.Replace(ic, ' ');
            n = string.Join(" ", n.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (n.Length > 60) n = n.Substring(0, 60).Trim();
            if (n.Length < 3) n = "Categorie";
            return n;
        }

        /// <summary>
        /// Checks only the unit's categories, ignoring case. An empty name counts as existing, so
        /// it is never accepted as free.
        /// </summary>
        private async Task<bool> CategoryNameExistsAsync(int unitId, string name)
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0) return true;

            var lower = n.ToLowerInvariant();

            // IMPORTANT: doar categorii din unitatea userului (fiecare user vede oricum doar pe ale lui)
            return await _dmsDB.DmsCategories.AsNoTracking()
                .AnyAsync(c => c.UnitId == unitId && c.Name != null && c.Name.ToLower() == lower);
        }

        /// <summary>
        /// Returns baseName if neither this job nor the unit's categories hold it, otherwise the
        /// first free name from "Name 2" through "Name 50". After that it returns a UTC yyyyMMdd
        /// suffix that is not looked up again. If "Contracte" and "Contracte 2" exist, "Contracte
        /// 3" is returned.
        /// </summary>
        private async Task<string> MakeUniqueCategoryNameAsync(int unitId, string baseName, HashSet<string> jobCreatedNames)
        {
            // baseName se trimite deja sanitized, dar păstrăm safe
            baseName = SanitizeCategoryName(baseName);

            // 1) dacă nu există deja în job și nu există în DB => gata
            if (!jobCreatedNames.Contains(baseName) && !await CategoryNameExistsAsync(unitId, baseName))
                return baseName;

            // The name is sanitized again because adding the suffix can pass the 60-character
            // limit. A long base is shortened first, so the suffix is always kept.
            string WithSuffix(string suffix) => SanitizeCategoryName(
                (baseName.Length + suffix.Length > 60 ? baseName.Substring(0, 60 - suffix.Length).TrimEnd() : baseName) + suffix);

            // 2) altfel: Nume 2, Nume 3...
            for (int i = 2; i <= 50; i++)
            {
                var candidate = WithSuffix($" {i}");
                if (!jobCreatedNames.Contains(candidate) && !await CategoryNameExistsAsync(unitId, candidate))
                    return candidate;
            }

            // 3) fallback ultra-safe: adaugă timestamp scurt
            return WithSuffix(" " + DateTime.UtcNow.ToString("yyyyMMdd"));
        }

        /// <summary>
        /// Maps a category key to one category id per job. A cached key returns its id; otherwise a
        /// uniquely named category is inserted and saved at once so its Id is available. Both
        /// caller-owned collections are updated only after the save succeeds.
        /// </summary>
        private async Task<int> GetOrCreateJobCategoryAsync(
            int unitId,
            string categoryKey,
            string categoryName,
            Dictionary<string, int> jobCache,
            HashSet<string> jobCreatedNames)
        {
            // key normalized (folosim deja NormalizeCategoryKey)
            var key = NormalizeCategoryKey(categoryKey);

            // Cached ids of 0 or less are ignored, and a new category is created.
            if (jobCache.TryGetValue(key, out var existingJobCatId) && existingJobCatId > 0)
                return existingJobCatId;

            // generăm nume unic ca să NU blocheze (500) la constraint unic
            var baseName = SanitizeCategoryName(categoryName);
            var uniqueName = await MakeUniqueCategoryNameAsync(unitId, baseName, jobCreatedNames);

            var cat = new DmsCategory
            {
                UnitId = unitId,
                Name = uniqueName
            };

            _dmsDB.DmsCategories.Add(cat);
            await _dmsDB.Instance.SaveChangesAsync();

            // marcăm în job cache atât numele, cât și mapping-ul
            jobCreatedNames.Add(uniqueName);
            jobCache[key] = cat.Id;

            return cat.Id;
        }


        // --- Dynamic fields in category (DmsCategoryExtraField) ---

        private static int MapTypeToTypeCode(string? type)
        {
            // Maps a type word, trimmed and case-insensitive, to a numeric code. Integer words
            // give 2, decimal or money gives 3, date words give 4 and boolean words give 6.
            // Anything else, including null, "text" and "string", gives 1, while " Money " gives
            // 3.
            var t = (type ?? "text").Trim().ToLowerInvariant();

            return t switch
            {
                "int" or "integer" or "number" => 2,
                "decimal" or "money" => 3,
                "date" or "datetime" => 4,
                "bool" or "boolean" => 6,

                // IMPORTANT: chiar dacă AI zice "string"
                _ => 1
            };
        }
    }
}
