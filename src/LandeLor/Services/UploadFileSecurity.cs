/*
 * Checks uploaded form files before they are used. ValidateAndSanitizeFiles first compares each
 * file's extension with the caller's list. For PDFs, it reads the bytes with iText and rejects the
 * file if any action or script entry is found. A failed check throws InvalidFileException, so no
 * list is returned. Otherwise each file is wrapped in a new FormFile under a cleaned name.
 * RemoveHtmlFromText is a separate helper that removes tag-like pieces of text.
 */
using iText.Kernel.Pdf;
using System.Text.RegularExpressions;

namespace LandeLor.Services {
    public static class UploadFileSecurity
    {
        public static string RemoveHtmlFromText(string text)
        {
            // The non-greedy pattern removes each shortest "<…>" run, so "a<b>c</b>" becomes "ac".
            // The dot does not match a newline, so a tag that spans lines stays in the text.
            string str = Regex.Replace(text, "<.*?>", string.Empty);
            return str;
        }

        public static async Task<List<IFormFile>> ValidateAndSanitizeFiles(
        List<IFormFile> files,
        string[] allowedExtensions)
        {
            // Validation must finish before renaming, because the renamed copies are only built
            // for files that passed every check.
            await ValidateFilesAsync(files, allowedExtensions);
            return await CleanFileNamesAsync(files);
        }

        /// <summary>
        /// Collects entries from annotation actions (/A, /AA), page-level /AA, the document's
        /// named JavaScript (the whole name tree), a scripted /OpenAction and the catalog's /AA;
        /// any result means the PDF is rejected.
        /// </summary>
        private static List<string> ExtractActionsAndScripts(byte[] bytes)
        {
            var actionsAndScripts = new List<string>();

            using (var ms = new MemoryStream(bytes))
            using (var pdfReader = new PdfReader(ms))
            using (var pdfDoc = new PdfDocument(pdfReader))
            {
                int numberOfPages = pdfDoc.GetNumberOfPages();
                // iText numbers pages from 1, so the loop runs from 1 up to and including the page
                // count.
                for (int page = 1; page <= numberOfPages; page++)
                {
                    var currentPage = pdfDoc.GetPage(page);
                    var pageDict = currentPage.GetPdfObject();

                    // 1. Căutăm în /Annots (acțiuni asociate cu adnotările)
                    var annots = pageDict.GetAsArray(PdfName.Annots);
                    if (annots != null)
                    {
                        for (int i = 0; i < annots.Size(); i++)
                        {
                            // Entries that are not dictionaries come back as null and are skipped.
                            var annotation = annots.GetAsDictionary(i);
                            if (annotation == null)
                            {
                                continue;
                            }

                            // Verificăm dacă există /A (Action) în adnotare
                            var actionEntry = annotation.GetAsDictionary(PdfName.A);
                            if (actionEntry != null)
                            {
                                // Every key of the action dictionary is recorded, so any
                                // annotation action at all causes rejection, including one whose
                                // only key is its action type, such as a plain link.
                                foreach (var key in actionEntry.KeySet())
                                {
                                    // Adăugăm cheia și valoarea acțiunii găsite
                                    actionsAndScripts.Add($"{key}: {actionEntry.Get(key)}");
                                }
                            }

                            // Verificăm alte entry-uri precum /AA
                            var aaEntry = annotation.GetAsDictionary(PdfName.AA);
                            if (aaEntry != null)
                            {
                                foreach (var key in aaEntry.KeySet())
                                {
                                    actionsAndScripts.Add($"{key}: {aaEntry.Get(key)}");
                                }
                            }
                        }
                    }

                    // 2. Căutăm în /AA pe nivel de pagină (acțiuni pe nivel de pagină)
                    var pageLevelAA = pageDict.GetAsDictionary(PdfName.AA);
                    if (pageLevelAA != null)
                    {
                        foreach (var key in pageLevelAA.KeySet())
                        {
                            actionsAndScripts.Add($"{key}: {pageLevelAA.Get(key)}");
                        }
                    }
                }

                // 3. Căutăm în Catalog - /Names /JavaScript
                var catalogDict = pdfDoc.GetCatalog().GetPdfObject();
                var namesEntry = catalogDict.GetAsDictionary(PdfName.Names);
                if (namesEntry != null)
                {
                    var javaScriptEntry = namesEntry.GetAsDictionary(PdfName.JavaScript);
                    if (javaScriptEntry != null)
                    {
                        // The JavaScript name tree is walked with an explicit stack through /Kids.
                        // The visited set stops a tree whose kids point back to an ancestor from
                        // looping forever.
                        var nodes = new Stack<PdfDictionary>();
                        var visited = new HashSet<PdfDictionary>();
                        nodes.Push(javaScriptEntry);
                        while (nodes.Count > 0)
                        {
                        var node = nodes.Pop();
                        if (!visited.Add(node)) continue;
                        var kids = node.GetAsArray(PdfName.Kids);
                        if (kids != null)
                            for (int k = 0; k < kids.Size(); k++)
                                if (kids.GetAsDictionary(k) is PdfDictionary kid) nodes.Push(kid);
                        var namesArray = node.GetAsArray(PdfName.Names);
                        if (namesArray != null)
                        {
                            // A /Names array holds name and value pairs, so the index moves in
                            // steps of two, reading the name at i and the value at i + 1.
                            for (int i = 0; i < namesArray.Size(); i += 2)
                            {
                                // A missing or non-string name is recorded as an empty string.
                                var name = namesArray.GetAsString(i)?.ToString() ?? "";
                                var scriptDict = namesArray.GetAsDictionary(i + 1);
                                if (scriptDict != null)
                                {
                                    // When /JS is not a string, scriptContent is null. The entry
                                    // is still added, so the file is still rejected.
                                    var scriptContent = scriptDict.GetAsString(PdfName.JS);
                                    actionsAndScripts.Add($"JavaScript found: {name} = {scriptContent}");
                                }
                            }
                        }
                        }
                    }
                }

                // 4. Căutăm în Catalog - /OpenAction și /AA
                var openAction = catalogDict.GetAsDictionary(PdfName.OpenAction);
                // An /OpenAction is flagged only if it is a dictionary with a /JS entry. An open
                // action given as a destination array is not flagged.
                if (openAction?.Get(PdfName.JS) != null)
                {
                    actionsAndScripts.Add($"{PdfName.OpenAction}: {openAction.Get(PdfName.JS)}");
                }
                var catalogAA = catalogDict.GetAsDictionary(PdfName.AA);
                if (catalogAA != null)
                {
                    foreach (var key in catalogAA.KeySet())
                    {
                        actionsAndScripts.Add($"{key}: {catalogAA.Get(key)}");
                    }
                }
                return actionsAndScripts;
            }
        }

                /// <summary>
                /// Validate file extensions against the allowed list and reject PDFs that contain actions or scripts.
                /// </summary>
        private static async Task ValidateFilesAsync(List<IFormFile> files, string[] allowedExtensions)
        {
            foreach (var file in files)
            {
                // The extension is lowercased and compared exactly, so the allowed list must hold
                // lowercase entries with a leading dot, such as ".pdf". A file with no extension
                // gives "", which passes only if "" is in the list.
                var fileExtension = Path.GetExtension(file.FileName).ToLower();

                // Verifică extensia fișierului
                if (!allowedExtensions.Any(x => x == fileExtension))
                {
                    throw new InvalidFileException("ExtensionNotAllowed", $"File extension '{fileExtension}' is not allowed. File: {file.FileName}");
                }
                else
                {
                    if (fileExtension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole PDF is copied into memory because ExtractActionsAndScripts
                        // works on a byte array.
                        using (var memoryStream = new MemoryStream())
                        {
                            await file.CopyToAsync(memoryStream);
                            var fileBytes = memoryStream.ToArray();

                            // Verifică dacă PDF-ul are acțiuni sau scripturi
                            var actionsAndScripts = ExtractActionsAndScripts(fileBytes);
                            if (actionsAndScripts.Count > 0)
                            {
                                throw new InvalidFileException("FileHasJavascript",$"PDF file contains scripts or actions. File: {file.FileName}");
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns the file list with a sanitized name for each file.
        /// </summary>
        private static async Task<List<IFormFile>> CleanFileNamesAsync(List<IFormFile> files)
        {
            // A null or empty input gives an empty list, not null.
            if (files == null || !files.Any())
                return new List<IFormFile>();
            var sanitizedFiles = new List<IFormFile>();
            foreach (var file in files)
            {
                var sanitizedFileName = SanitizeFileName(file.FileName);
                // The new FormFile reads from file.OpenReadStream() over the full length, so the
                // content is unchanged and only the file name differs.
                sanitizedFiles.Add(new FormFile(file.OpenReadStream(), 0, file.Length, file.Name, sanitizedFileName)
                {
                    Headers = file.Headers ?? new HeaderDictionary(),
                    ContentType = file.ContentType
                });
            }
            return sanitizedFiles;
        }

        /// <summary>
        /// Sanitize file name to remove invalid characters.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return string.Empty;
            // Each match is replaced by a single "_". The first alternative turns trailing dots,
            // with any invalid characters just before them, into one "_", so "report..." becomes
            // "report_". The second alternative collapses each run of invalid characters, so
            // "x//y.pdf" becomes "x_y.pdf" where "/" is invalid.
            var escapedChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            var invalidRegStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", escapedChars);
            fileName = Regex.Replace(fileName, invalidRegStr, "_");
            // Any directory part still left in the name is dropped.
            fileName = Path.GetFileName(fileName);
            // These HTML and quote characters are replaced even where the platform allows them in
            // file names.
            fileName = fileName
                .Replace("<", "_")
                .Replace(">", "_")
                .Replace("\"", "_")
                .Replace("'", "_")
                .Replace("&", "_");
            return fileName;
        }
    }
}
