/*
 * Produces an anonymized copy of a PDF by finding personal data with regular expressions and
 * covering it with black boxes. Results are cached per unit and content hash, and a shared map of
 * pending tasks makes concurrent requests for the same PDF share one run. The core run reads the
 * text layer through a listener that maps each character to a rectangle. If any page holds an
 * image, the whole PDF is also sent to the Azure Document Intelligence read model and the OCR
 * words are mapped back to page coordinates. Matches found by either path are drawn as black
 * rectangles, then every page is rendered to a JPEG and rebuilt into a new image-only PDF with its
 * metadata cleared.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DevExpress.Drawing;
using DevExpress.Pdf;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Colors;
using iText.PdfCleanup;
using Microsoft.Extensions.Caching.Memory;
using LandeLor.Interfaces;

namespace LandeLor.Services;

public sealed class PublicDocumentAnonymizationService : IPublicDocumentAnonymizationService
{
    /// <summary>
    /// Shared by every instance and keyed by the same string as the memory cache. GetOrAdd may run
    /// its factory more than once, but only one Lazy is stored, and a Lazy runs its task only when
    /// Value is first read, so the core work starts once per key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<byte[]>>> PendingAnonymizations = new();
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IKeysSettingsService _keysSettingsService;
    private readonly IOcrUsageService _ocrUsageService;
    private readonly Microsoft.Extensions.Caching.Memory.IMemoryCache _memoryCache;

    public PublicDocumentAnonymizationService(
        IHttpClientFactory httpClientFactory,
        IKeysSettingsService keysSettingsService,
        IOcrUsageService ocrUsageService,
        Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache)
    {
        _httpClientFactory = httpClientFactory;
        _keysSettingsService = keysSettingsService;
        _ocrUsageService = ocrUsageService;
        _memoryCache = memoryCache;
    }

    private static readonly Regex EmailRegex = new(
        @"(?<![\w.+-])[\w.+-]+@[\w-]+(?:\.[\w-]+)+(?![\w.-])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts a +40 or 0040 prefix or a leading 0, then 2, 3 or 7, two more digits and six digits,
    /// each of which may be preceded by one separator. For example, "0722 123 456" matches with 10
    /// digits.
    /// </summary>
    private static readonly Regex PhoneRegex = new(
        @"(?<!\d)(?:(?:\+40|0040)[\s().-]?[237]\d{2}(?:[\s().-]?\d){6}|0[237]\d{2}(?:[\s().-]?\d){6})(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A plus sign followed by 9 to 15 digits, with at most one space, bracket, dot or hyphen
    /// between digits. For example, "+44 20 7946 0958" matches.
    /// </summary>
    private static readonly Regex InternationalPhoneRegex = new(
        @"(?<!\d)\+(?:\d[\s().-]?){8,14}\d(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SocialSecurityNumberRegex = new(
        @"(?<!\d)\d{3}-\d{2}-\d{4}(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Any run of exactly 13 digits that does not start with 0 and is not part of a longer number.
    /// No checksum is applied, so every such number is redacted.
    /// </summary>
    private static readonly Regex CnpCandidateRegex = new(
        @"(?<!\d)[1-9]\d{12}(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A street keyword, then 2 to 80 characters up to the next comma, semicolon or line break.
    /// Optional ", nr", ", bl", ", sc" and ", ap" parts follow, and they must appear in that order.
    /// </summary>
    private static readonly Regex AddressRegex = new(
        @"\b(?:strada|str\.?|bulevardul|bd\.?|calea|aleea|șoseaua|soseaua|intrarea)\s+[^\r\n,;]{2,80}(?:,\s*(?:nr\.?|numărul)\s*\w+)?(?:,\s*(?:bl\.?|bloc)\s*\w+)?(?:,\s*(?:sc\.?|scara)\s*\w+)?(?:,\s*(?:ap\.?|apartament)\s*\w+)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex IpAddressRegex = new(
        @"(?<!\d)(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex IbanRegex = new(
        @"(?<![A-Z0-9])[A-Z]{2}\d{2}(?:[\s-]?[A-Z0-9]){11,30}(?![A-Z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex PersonNameRegex = new(
        @"\b[A-ZĂÂÎȘȚ][a-zăâîșț]{2,}(?:[-'][A-ZĂÂÎȘȚ]?[a-zăâîșț]+)?(?:\s+[A-ZĂÂÎȘȚ][a-zăâîșț]{2,}(?:[-'][A-ZĂÂÎȘȚ]?[a-zăâîșț]+)?){1,3}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex IntroducedPersonNameRegex = new(
        @"\b(?i:subsemnat(?:ul(?:\s*/\s*a)?|a)?|the\s+undersigned|undersigned|nume(?:le)?(?:\s+(?:și|si)\s+prenume(?:le)?)?|prenume(?:le)?)\s*[:,]?\s*(?<value>[A-ZĂÂÎȘȚ][a-zăâîșț]{2,}(?:[-'][A-ZĂÂÎȘȚ]?[a-zăâîșț]+)?(?:\s+[A-ZĂÂÎȘȚ][a-zăâîșț]{2,}(?:[-'][A-ZĂÂÎȘȚ]?[a-zăâîșț]+)?){1,3})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EnglishLabeledNameRegex = new(
        @"\b(?i:full\s+name|first\s+name|last\s+name|surname|given\s+name)\s*:?\s*(?<value>[A-Z][a-z]{1,}(?:[-'][A-Z]?[a-z]+)?(?:\s+[A-Z][a-z]{1,}(?:[-'][A-Z]?[a-z]+)?){0,3})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The house number has 1 to 6 digits and is followed by up to five words and a street type.
    /// Because of IgnoreCase, the [A-Z] word starts also accept lowercase. For example, "221 Baker
    /// Street, Apt 4" yields that whole text as the value.
    /// </summary>
    private static readonly Regex EnglishAddressRegex = new(
        @"\b(?<value>\d{1,6}\s+(?:[A-Z][\p{L}'-]*\s+){0,5}(?:Street|St\.?|Avenue|Ave\.?|Boulevard|Blvd\.?|Road|Rd\.?|Lane|Ln\.?|Drive|Dr\.?|Court|Ct\.?|Square|Place|Highway|Way)(?:\s*,?\s*(?:Apt\.?|Apartment|Suite|Unit)\s*[A-Z0-9-]+)?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The label is case-insensitive through the inline flag, but without IgnoreCase the value must
    /// use uppercase letters or digits and be 5 to 21 characters long. For example, "Passport no:
    /// X1234567" yields "X1234567".
    /// </summary>
    private static readonly Regex EnglishIdentityDocumentRegex = new(
        @"\b(?i:identity\s+card|id\s+card|national\s+id|passport|document)\s*(?:series|number|no\.?|#)?\s*:?\s*(?<value>[A-Z0-9][A-Z0-9./-]{4,20})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EnglishBirthDataRegex = new(
        @"\b(?i:date\s+of\s+birth|birth\s+date)\s*:?\s*(?<value>\d{1,2}[./-]\d{1,2}[./-]\d{2,4})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EnglishLabeledValueRegex = new(
        @"\b(?i:place\s+of\s+birth|birthplace|job\s+title|profession|occupation|employer|workplace|place\s+of\s+work|employee\s+id|badge\s+number|license\s+plate|registration\s+number)\s*:?\s*(?<value>[A-Z0-9][\p{L}A-Z0-9&.'/-]*(?:\s+[\p{L}A-Z0-9&.'/-]+){0,5})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EnglishSalaryRegex = new(
        @"\b(?i:salary|income|wage)\s*:?\s*(?<value>(?:EUR|USD|GBP|RON|\$|€|£)?\s*\d[\d\s,.]{1,15}\s*(?:EUR|USD|GBP|RON)?)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The whole match is redacted, label included, e.g. "CNP: 1850101123456".
    /// </summary>
    private static readonly Regex LabeledCnpRegex = new(
        @"\bCNP\s*:?\s*\d{13}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SalaryRegex = new(
        @"\b(?:salari(?:u|ul)|venit(?:ul)?)\s*:?\s*\d[\d\s.,]{1,15}\s*(?:lei|ron|eur|euro)?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex EmployeeCardRegex = new(
        @"\b(?:legitima(?:ț|t)i[ea]|num(?:ă|a)r(?:ul)?\s+de\s+legitima(?:ț|t)ie)\s*:?\s*[A-Z0-9][A-Z0-9./-]{2,20}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex BirthDataRegex = new(
        @"\b(?:data(?:\s+(?:și|si)\s+locul)?\s+nașterii|locul\s+nașterii)\s*:?\s*\d{1,2}[./-]\d{1,2}[./-]\d{2,4}(?:\s*[,;-]\s*[\p{L} .-]{2,35})?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex VehicleRegistrationRegex = new(
        @"(?<![A-Z0-9])(?:B[\s-]?\d{2,3}|(?:AB|AG|AR|BC|BH|BN|BR|BT|BV|BZ|CJ|CL|CS|CT|CV|DB|DJ|GJ|GL|GR|HD|HR|IF|IL|IS|MH|MM|MS|NT|OT|PH|SB|SJ|SM|SV|TL|TM|TR|VL|VN|VS)[\s-]?\d{2,3})[\s-]?[A-Z]{3}(?![A-Z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex GpsCoordinatesRegex = new(
        @"(?<!\d)[+-]?(?:[0-8]?\d(?:\.\d+)?|90(?:\.0+)?)[,\s;]+[+-]?(?:1[0-7]\d(?:\.\d+)?|(?:\d?\d)(?:\.\d+)?|180(?:\.0+)?)(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Needs a series label and then 1 to 3 letters directly before 5 to 9 digits. For example,
    /// "Seria AB 123456" matches. In "seria AB nr 123456", "nr" sits between the letters and the
    /// digits, so there is no match.
    /// </summary>
    private static readonly Regex IdentityCardRegex = new(
        @"\b(?:seria?|serie)\s*(?:și|si|/)?\s*(?:nr\.?|num(?:ă|a)r(?:ul)?)?\s*:?\s*[A-Z]{1,3}\s*\d{5,9}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly two letters, an optional space, dot or hyphen, and exactly six digits, with no
    /// surrounding letters or digits, e.g. "AB-123456".
    /// </summary>
    private static readonly Regex StandaloneIdentityCardRegex = new(
        @"(?<![A-Z0-9])[A-Z]{2}[\s.-]?\d{6}(?![A-Z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// An identity card label, an optional series or number word, up to three letters and 5 to 9
    /// digits. For example, "CI seria AB 123456" matches.
    /// </summary>
    private static readonly Regex LabeledIdentityCardRegex = new(
        @"\b(?:carte(?:a)?\s+de\s+identitate|buletin(?:ul)?|c\.?i\.?)\s*(?:seria?|serie|nr\.?|num(?:ă|a)r(?:ul)?)?\s*:?\s*[A-Z]{0,3}\s*\d{5,9}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Broader than AddressRegex: it has more street keywords, limits the body to letters, digits,
    /// spaces, dots, apostrophes and hyphens, makes the commas before the parts optional and adds
    /// an "etaj" part. Both patterns run, so overlapping ranges just produce overlapping black
    /// boxes.
    /// </summary>
    private static readonly Regex RomanianAddressRegex = new(
        @"\b(?:strada|str\.?|bulevardul|bulevard|bd\.?|calea|aleea|șoseaua|soseaua|șos\.?|sos\.?|intrarea|piața|piata|splaiul)\s+[\p{L}0-9 .'-]{2,80}(?:,?\s*(?:nr\.?|numărul|numarul)\s*[A-Z0-9/-]+)?(?:,?\s*(?:bl\.?|bloc)\s*[A-Z0-9/-]+)?(?:,?\s*(?:sc\.?|scara)\s*[A-Z0-9/-]+)?(?:,?\s*(?:et\.?|etaj)\s*[A-Z0-9/-]+)?(?:,?\s*(?:ap\.?|apartament)\s*[A-Z0-9/-]+)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The colon is required. The value runs 2 to 100 characters up to a line break or semicolon,
    /// and only that value is redacted.
    /// </summary>
    private static readonly Regex LabeledLocationRegex = new(
        @"\b(?:locație|locatie|location)\s*:\s*(?<value>[^\r\n;]{2,100})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ExtendedLabeledPersonalDataRegex = new(
        @"\b(?:nume(?:le)?(?:\s+(?:și|si)\s+prenume(?:le)?)?|prenume(?:le)?|subsemnat(?:ul|a)?|data(?:\s+(?:și|si)\s+locul)?\s+nașterii|locul\s+nașterii|num(?:ă|a)r(?:ul)?\s+de\s+[iî]nmatriculare|gps|fotografi[ea]|poz(?:ă|a)|semn(?:ă|a)tur(?:ă|a)|salari(?:u|ul)|venit(?:ul)?|iban|cont(?:ul)?\s+bancar|num(?:ă|a)r(?:ul)?\s+de\s+legitima(?:ț|t)ie|legitima(?:ț|t)i[ea]|profesi[ea]|ocupa(?:ț|t)i[ea]|loc(?:ul)?\s+de\s+munc(?:ă|a)|angajator(?:ul)?|func(?:ț|t)i[ea]|post(?:ul)?|voce)\s*:?\s*[^\r\n;]{1,80}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex LabeledPersonalDataRegex = new(
        @"\b(?:telefon|tel\.?|e-?mail|cnp|adres[ăa]|ip|loca(?:ț|t)ie)\s*:\s*[^\r\n;]{2,100}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// An empty input is returned unchanged, and a null input throws. Otherwise the method serves
    /// the result from the cache or joins the shared pending run.
    /// </summary>
    public async Task<byte[]> AnonymizePdfAsync(byte[] pdfBytes, int unitId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        if (pdfBytes.Length == 0)
            return pdfBytes;

        // The key combines a fixed version tag, the unit and the SHA-256 of the bytes. The same
        // file uploaded for two units is processed and cached separately, because the OCR settings
        // are read per unit.
        var cacheKey = $"public-anonymized-pdf:v9:{unitId}:{Convert.ToHexString(SHA256.HashData(pdfBytes))}";
        if (_memoryCache.TryGetValue(cacheKey, out byte[]? cached) && cached is not null)
            return cached;

        // The core runs with CancellationToken.None, so one caller cancelling does not abort work
        // that other callers are awaiting.
        var pending = PendingAnonymizations.GetOrAdd(cacheKey, _ =>
            new Lazy<Task<byte[]>>(() => AnonymizePdfCoreAsync(pdfBytes, unitId, CancellationToken.None)));

        try
        {
            // WaitAsync lets this caller stop waiting when its own token fires while the shared
            // task continues. An exception from the task reaches every caller that awaits it.
            var result = await pending.Value.WaitAsync(cancellationToken);
            // An entry expires after 15 minutes without access and after one hour at most. Each
            // awaiting caller writes the same result under the same key.
            _memoryCache.Set(cacheKey, result, new Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions
            {
                SlidingExpiration = TimeSpan.FromMinutes(15),
                AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1)
            });
            return result;
        }
        finally
        {
            // The entry is removed only once its task has finished, whether it succeeded or
            // faulted. A caller that gave up on a still-running task leaves the entry in place for
            // others, and a faulted run is dropped so the next request starts a new one.
            if (pending.IsValueCreated && pending.Value.IsCompleted)
                PendingAnonymizations.TryRemove(cacheKey, out _);
        }
    }

    private async Task<byte[]> AnonymizePdfCoreAsync(byte[] pdfBytes, int unitId, CancellationToken cancellationToken)
    {
        // OCR must be enabled, set to be used, and given a non-blank endpoint and key. Otherwise
        // the method throws, even for a PDF with no images.
        var settings = await _keysSettingsService.GetRuntimeSettingsAsync(unitId);
        var hasAzureOcr = settings?.AzureOcrEnabled == true
            && settings.AzureOcrUseOcr
            && !string.IsNullOrWhiteSpace(settings.AzureOcrEndpoint);

        if (!hasAzureOcr || string.IsNullOrWhiteSpace(settings?.AzureOcrKey))
            throw new InvalidOperationException("Anonimizarea publică necesită Azure OCR activ și configurat pentru această unitate.");

        // requiresOcr is true when any page draws an image larger than 4 by 4 units. In that case
        // the OCR hits are appended to the text-layer hits; both are in PDF page coordinates.
        var (locations, requiresOcr) = FindSensitiveLocations(pdfBytes);
        if (requiresOcr)
        {
            var ocrLocations = await FindSensitiveOcrLocationsAsync(
                pdfBytes,
                unitId,
                settings.AzureOcrEndpoint!,
                settings.AzureOcrKey!,
                settings.AzureOcrPricePer1000PagesUsd,
                cancellationToken);

            locations.AddRange(ocrLocations);
        }

        // With no matches, the original page content is kept and only the metadata is stripped; no
        // rasterizing takes place.
        if (locations.Count == 0)
            return RemoveMetadata(pdfBytes);

        // The overlays only paint over the page. The flatten step then rebuilds every page as a
        // single image, so the text under the boxes no longer exists as text in the output.
        var overlaidPdf = ApplyRedactionOverlays(pdfBytes, locations);
        return FlattenToRasterPdf(overlaidPdf);
    }

    /// <summary>
    /// Groups the locations by page and paints each region as a filled black rectangle on top of
    /// the existing content. Page numbers outside the document are skipped.
    /// </summary>
    private static byte[] ApplyRedactionOverlays(
        byte[] pdfBytes,
        IReadOnlyCollection<PdfCleanUpLocation> locations)
    {
        using var input = new MemoryStream(pdfBytes);
        using var output = new MemoryStream();
        using var reader = new PdfReader(input);
        using var writer = new PdfWriter(output);
        using var pdf = new PdfDocument(reader, writer);

        foreach (var pageLocations in locations.GroupBy(location => location.GetPage()))
        {
            if (pageLocations.Key < 1 || pageLocations.Key > pdf.GetNumberOfPages())
                continue;

            var canvas = new PdfCanvas(pdf.GetPage(pageLocations.Key));
            // SaveState and RestoreState keep the black fill color from affecting anything drawn
            // on the page afterwards.
            canvas.SaveState();
            canvas.SetFillColor(ColorConstants.BLACK);
            foreach (var location in pageLocations)
            {
                var region = location.GetRegion();
                canvas.Rectangle(region.GetX(), region.GetY(), region.GetWidth(), region.GetHeight());
                canvas.Fill();
            }
            canvas.RestoreState();
        }

        ClearMetadata(pdf);
        // Closing the document writes the output, so ToArray must come after Close.
        pdf.Close();
        return output.ToArray();
    }

    /// <summary>
    /// A first pass with iText records each page's size. DevExpress then renders each page with a
    /// size argument of 1800, encodes it as JPEG and places it fitted into a new page of the same
    /// size. For example, a 595 by 842 page becomes a 595 by 842 page holding only that image.
    /// </summary>
    private static byte[] FlattenToRasterPdf(byte[] pdfBytes)
    {
        var pageSizes = new List<Rectangle>();
        using (var input = new MemoryStream(pdfBytes))
        using (var reader = new PdfReader(input))
        using (var pdf = new PdfDocument(reader))
        {
            for (var page = 1; page <= pdf.GetNumberOfPages(); page++)
                pageSizes.Add(pdf.GetPage(page).GetPageSize());
        }

        using var rasterInput = new MemoryStream(pdfBytes);
        using var processor = new PdfDocumentProcessor();
        processor.LoadDocument(rasterInput);

        using var output = new MemoryStream();
        using var writer = new PdfWriter(output);
        using var flattened = new PdfDocument(writer);
        for (var page = 1; page <= pageSizes.Count; page++)
        {
            using var image = processor.CreateDXBitmap(page, 1800);
            using var imageStream = new MemoryStream();
            image.Save(imageStream, DXImageFormat.Jpeg);
            var pageSize = pageSizes[page - 1];
            var pdfPage = flattened.AddNewPage(new PageSize(pageSize));
            var imageData = ImageDataFactory.Create(imageStream.ToArray());
            new PdfCanvas(pdfPage).AddImageFittedIntoRectangle(imageData, pageSize, false);
        }

        ClearMetadata(flattened);
        flattened.Close();
        return output.ToArray();
    }

    /// <summary>
    /// Each page gets a new listener, so character offsets restart at zero on every page. Each
    /// regex match is mapped back to one rectangle per line of text it covers.
    /// </summary>
    private static (List<PdfCleanUpLocation> Locations, bool RequiresOcr) FindSensitiveLocations(byte[] pdfBytes)
    {
        using var input = new MemoryStream(pdfBytes);
        using var reader = new PdfReader(input);
        using var pdf = new PdfDocument(reader);

        var locations = new List<PdfCleanUpLocation>();
        var requiresOcr = false;
        for (var page = 1; page <= pdf.GetNumberOfPages(); page++)
        {
            var listener = new CharacterLocationListener();
            var processor = new PdfCanvasProcessor(listener);
            processor.ProcessPageContent(pdf.GetPage(page));

            var pageText = listener.Text;
            // Only the presence of images matters here; their rectangles are not used to pick
            // which pages are sent.
            requiresOcr |= listener.ImageRectangles.Count > 0;
            foreach (var match in FindSensitiveMatches(pageText))
            {
                foreach (var rectangle in listener.GetRectangles(match.Index, match.Length))
                    locations.Add(new PdfCleanUpLocation(page, rectangle, ColorConstants.BLACK));
            }
        }

        return (locations, requiresOcr);
    }

    /// <summary>
    /// Sends the whole PDF to the prebuilt-read analyze endpoint, which must answer 202 with an
    /// Operation-Location header. The method then polls that location and turns the recognized
    /// words into redaction rectangles.
    /// </summary>
    private async Task<List<PdfCleanUpLocation>> FindSensitiveOcrLocationsAsync(
        byte[] pdfBytes,
        int unitId,
        string endpoint,
        string key,
        decimal pricePer1000PagesUsd,
        CancellationToken cancellationToken)
    {
        endpoint = endpoint.TrimEnd('/');
        var analyzeUrl = $"{endpoint}/documentintelligence/documentModels/prebuilt-read:analyze?api-version=2024-11-30";
        var http = _httpClientFactory.CreateClient();

        using var request = new HttpRequestMessage(HttpMethod.Post, analyzeUrl);
        request.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Key", key);
        request.Content = new ByteArrayContent(pdfBytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");

        using var response = await http.SendAsync(request, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Accepted || !response.Headers.TryGetValues("Operation-Location", out var operationLocations))
            throw new InvalidOperationException($"Azure OCR nu a acceptat documentul pentru anonimizare ({(int)response.StatusCode}).");

        var operationLocation = operationLocations.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(operationLocation))
            throw new InvalidOperationException("Azure OCR nu a returnat locația operației.");

        // Each poll first waits one second, and after 90 polls without a final status the method
        // gives up with a TimeoutException. Statuses other than failed or succeeded simply keep
        // the loop going.
        for (var attempt = 0; attempt < 90; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            using var pollRequest = new HttpRequestMessage(HttpMethod.Get, operationLocation);
            pollRequest.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Key", key);

            using var pollResponse = await http.SendAsync(pollRequest, cancellationToken);
            if (!pollResponse.IsSuccessStatusCode)
                throw new InvalidOperationException($"Azure OCR a eșuat la citirea rezultatului ({(int)pollResponse.StatusCode}).");

            await using var jsonStream = await pollResponse.Content.ReadAsStreamAsync(cancellationToken);
            using var json = await JsonDocument.ParseAsync(jsonStream, cancellationToken: cancellationToken);
            var status = json.RootElement.GetProperty("status").GetString();
            if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Azure OCR nu a putut procesa documentul.");
            if (string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase))
            {
                // The page count is read from analyzeResult.pages and stays 0 if that array is
                // missing. Usage is recorded before the words are parsed.
                var pageCount = 0;
                if (json.RootElement.TryGetProperty("analyzeResult", out var analyzeResult)
                    && analyzeResult.TryGetProperty("pages", out var pages)
                    && pages.ValueKind == JsonValueKind.Array)
                {
                    pageCount = pages.GetArrayLength();
                }

                await _ocrUsageService.RecordAsync(unitId, null, "prebuilt-read", "public-document-anonymization", pageCount, pricePer1000PagesUsd, CancellationToken.None);

                return ParseOcrLocations(pdfBytes, json.RootElement);
            }
        }

        throw new TimeoutException("Azure OCR nu a finalizat anonimizarea în intervalul permis.");
    }

    /// <summary>
    /// Pages outside the PDF's page range are skipped, as are pages without words or with a width
    /// or height that is not positive. On each remaining page, words are joined with single spaces
    /// into one string, and each word records its offset and its rectangle in PDF coordinates.
    /// </summary>
    private static List<PdfCleanUpLocation> ParseOcrLocations(byte[] pdfBytes, JsonElement root)
    {
        if (!root.TryGetProperty("analyzeResult", out var analyzeResult) || !analyzeResult.TryGetProperty("pages", out var pages))
            throw new InvalidOperationException("Azure OCR nu a returnat paginile analizate.");

        using var input = new MemoryStream(pdfBytes);
        using var reader = new PdfReader(input);
        using var pdf = new PdfDocument(reader);
        var locations = new List<PdfCleanUpLocation>();

        foreach (var page in pages.EnumerateArray())
        {
            var pageNumber = page.GetProperty("pageNumber").GetInt32();
            if (pageNumber < 1 || pageNumber > pdf.GetNumberOfPages())
                continue;
            if (!page.TryGetProperty("words", out var words))
                continue;

            var ocrWidth = page.TryGetProperty("width", out var widthElement) ? widthElement.GetDouble() : 0;
            var ocrHeight = page.TryGetProperty("height", out var heightElement) ? heightElement.GetDouble() : 0;
            if (ocrWidth <= 0 || ocrHeight <= 0)
                continue;

            var pageSize = pdf.GetPage(pageNumber).GetPageSize();
            var ocrWords = new List<OcrWord>();
            var text = new StringBuilder();
            foreach (var word in words.EnumerateArray())
            {
                if (!word.TryGetProperty("content", out var contentElement) || !word.TryGetProperty("polygon", out var polygonElement))
                    continue;

                var content = contentElement.GetString();
                var polygon = polygonElement.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                // A polygon needs at least four x,y points; words with fewer, or with blank
                // content, are dropped before offsets are assigned.
                if (string.IsNullOrWhiteSpace(content) || polygon.Length < 8)
                    continue;

                if (text.Length > 0)
                    text.Append(' ');
                var start = text.Length;
                text.Append(content);
                ocrWords.Add(new OcrWord(start, content.Length, OcrPolygonToPdfRectangle(polygon, ocrWidth, ocrHeight, pageSize)));
            }

            var pageText = text.ToString();
            foreach (var match in FindSensitiveMatches(pageText))
            {
                // A word is touched when its span overlaps [Index, end). For "Tel 0722 123 456",
                // the words start at 0, 4, 9 and 13. A phone match at index 4 with length 12 gives
                // an end of 16 and touches "0722", "123" and "456", but not "Tel", which ends at
                // 3.
                var matchEnd = match.Index + match.Length;
                var touchedWords = ocrWords.Where(word => word.Start < matchEnd && word.Start + word.Length > match.Index).ToList();
                if (touchedWords.Count == 0)
                    continue;

                // All touched words collapse into one bounding box. If a match wraps onto another
                // line, that box spans both lines.
                var redactionRectangle = UnionRectangles(touchedWords.Select(word => word.Rectangle));
                locations.Add(new PdfCleanUpLocation(pageNumber, redactionRectangle, ColorConstants.BLACK));
            }
        }

        return locations;
    }

    /// <summary>
    /// Every pattern runs independently over the same text, so ranges can overlap or repeat.
    /// AddMatches redacts the whole match, labels included. AddLabeledMatches redacts only the
    /// "value" group, so the label stays readable.
    /// </summary>
    private static IEnumerable<SensitiveTextRange> FindSensitiveMatches(string text)
    {
        var matches = new List<SensitiveTextRange>();
        AddMatches(EmailRegex.Matches(text), matches);
        // After the regex matches, the digit count further limits the candidates. Phone numbers
        // need 9–13 digits, and international numbers need 9–15.
        AddMatches(PhoneRegex.Matches(text).Where(m => CountDigits(m.Value) >= 9 && CountDigits(m.Value) <= 13), matches);
        AddMatches(InternationalPhoneRegex.Matches(text).Where(m => CountDigits(m.Value) >= 9 && CountDigits(m.Value) <= 15), matches);
        // CNP candidates are added without any checksum test.
        AddMatches(CnpCandidateRegex.Matches(text), matches);
        AddMatches(AddressRegex.Matches(text), matches);
        AddMatches(RomanianAddressRegex.Matches(text), matches);
        AddMatches(LabeledCnpRegex.Matches(text), matches);
        AddMatches(IdentityCardRegex.Matches(text), matches);
        AddMatches(LabeledIdentityCardRegex.Matches(text), matches);
        AddMatches(StandaloneIdentityCardRegex.Matches(text), matches);
        AddLabeledMatches(EnglishAddressRegex, text, matches);
        AddLabeledMatches(EnglishIdentityDocumentRegex, text, matches);
        AddLabeledMatches(LabeledLocationRegex, text, matches);
        return matches;
    }

    /// <summary>
    /// The polygon is a flat list of x,y pairs in OCR page units, with y growing downward. For
    /// example, with an OCR page of 8.5 by 11 and a PDF page of 612 by 792, a word at x 1 to 2 and
    /// y 1 to 1.5 maps to left 72, right 144, top 72 and bottom 108. With y flipped and 1 unit of
    /// padding, that gives the rectangle (71, 683, 74, 38).
    /// </summary>
    private static Rectangle OcrPolygonToPdfRectangle(double[] polygon, double ocrWidth, double ocrHeight, Rectangle pageSize)
    {
        var xs = polygon.Where((_, index) => index % 2 == 0).ToArray();
        var ys = polygon.Where((_, index) => index % 2 == 1).ToArray();
        var left = (float)(xs.Min() / ocrWidth * pageSize.GetWidth());
        var right = (float)(xs.Max() / ocrWidth * pageSize.GetWidth());
        var top = (float)(ys.Min() / ocrHeight * pageSize.GetHeight());
        var bottom = (float)(ys.Max() / ocrHeight * pageSize.GetHeight());
        return new Rectangle(left - 1, pageSize.GetHeight() - bottom - 1, right - left + 2, bottom - top + 2);
    }

    /// <summary>
    /// Returns the bounding box of all inputs, padded by 1 unit on each side. Min throws on an
    /// empty sequence, which is why the caller skips matches that touch no words.
    /// </summary>
    private static Rectangle UnionRectangles(IEnumerable<Rectangle> rectangles)
    {
        var values = rectangles.ToList();
        var x = values.Min(r => r.GetX());
        var y = values.Min(r => r.GetY());
        var right = values.Max(r => r.GetX() + r.GetWidth());
        var top = values.Max(r => r.GetY() + r.GetHeight());
        return new Rectangle(x - 1, y - 1, right - x + 2, top - y + 2);
    }

    /// <summary>
    /// char.IsDigit counts any Unicode decimal digit, not only ASCII 0 to 9.
    /// </summary>
    private static int CountDigits(string value) => value.Count(char.IsDigit);

    private static bool IsValidRomanianCnp(string value)
    {
        if (value.Length != 13 || value.Any(c => !char.IsDigit(c)))
            return false;

        const string weights = "279146358279";
        var sum = 0;
        for (var i = 0; i < 12; i++)
            sum += (value[i] - '0') * (weights[i] - '0');

        var control = sum % 11;
        if (control == 10)
            control = 1;

        return control == value[12] - '0';
    }

    /// <summary>
    /// Round-trips the PDF through iText only to clear its metadata; the page content is copied
    /// unchanged.
    /// </summary>
    private static byte[] RemoveMetadata(byte[] pdfBytes)
    {
        using var input = new MemoryStream(pdfBytes);
        using var output = new MemoryStream();
        using var reader = new PdfReader(input);
        using var writer = new PdfWriter(output);
        using var pdf = new PdfDocument(reader, writer);
        ClearMetadata(pdf);
        pdf.Close();
        return output.ToArray();
    }

    /// <summary>
    /// Blanks the author, creator, keywords, subject and title in the info dictionary, and removes
    /// the catalog's XMP metadata entry.
    /// </summary>
    private static void ClearMetadata(PdfDocument pdf)
    {
        var info = pdf.GetDocumentInfo();
        info.SetAuthor("").SetCreator("").SetKeywords("").SetSubject("").SetTitle("");
        pdf.GetCatalog().GetPdfObject().Remove(PdfName.Metadata);
    }

    /// <summary>
    /// Builds the page text together with a parallel list that gives, for every text index, the
    /// rectangle of the glyph that produced it. It also collects the bounding boxes of drawn
    /// images.
    /// </summary>
    private sealed class CharacterLocationListener : IEventListener
    {
        private readonly StringBuilder _text = new();
        /// <summary>
        /// Invariant: every character appended to _text gets exactly one entry here, whose Index
        /// equals its position in _text.
        /// </summary>
        private readonly List<CharacterInfo> _characters = [];
        private readonly List<Rectangle> _imageRectangles = [];

        public string Text => _text.ToString();
        public IReadOnlyList<Rectangle> ImageRectangles => _imageRectangles;

        public void EventOccurred(IEventData data, EventType type)
        {
            if (type == EventType.RENDER_IMAGE)
            {
                var imageData = (ImageRenderInfo)data;
                // The image matrix maps the unit square onto the page. Transforming its four
                // corners and taking the bounds gives a box that also works for rotated or skewed
                // images.
                var matrix = imageData.GetImageCtm();
                var points = new[]
                {
                    new Vector(0, 0, 1).Cross(matrix),
                    new Vector(1, 0, 1).Cross(matrix),
                    new Vector(0, 1, 1).Cross(matrix),
                    new Vector(1, 1, 1).Cross(matrix)
                };
                var xs = points.Select(point => point.Get(0)).ToArray();
                var ys = points.Select(point => point.Get(1)).ToArray();
                var rectangle = new Rectangle(xs.Min(), ys.Min(), xs.Max() - xs.Min(), ys.Max() - ys.Min());
                // Images of 4 units or less in either dimension are ignored, so they do not
                // trigger OCR.
                if (rectangle.GetWidth() > 4 && rectangle.GetHeight() > 4)
                    _imageRectangles.Add(rectangle);
                return;
            }

            if (type != EventType.RENDER_TEXT)
                return;

            var info = (TextRenderInfo)data;
            var characterInfos = info.GetCharacterRenderInfos();
            // A space with no rectangle separates consecutive text chunks, so text from separate
            // render operations is not joined into one token. GetRectangles skips these
            // separators.
            if (_text.Length > 0 && characterInfos.Count > 0)
            {
                _characters.Add(new CharacterInfo(_text.Length, null));
                _text.Append(' ');
            }

            foreach (var characterInfo in characterInfos)
            {
                var text = characterInfo.GetText();
                if (string.IsNullOrEmpty(text))
                    continue;

                var rectangle = GetRectangle(characterInfo);
                foreach (var character in text)
                {
                    _characters.Add(new CharacterInfo(_text.Length, rectangle));
                    // Line breaks and non-breaking spaces become plain spaces. A glyph whose text
                    // has several characters gives all of them the same rectangle.
                    _text.Append(character is '\n' or '\r' or '\u00A0' ? ' ' : character);
                }
            }
        }

        public ICollection<EventType> GetSupportedEvents() => new HashSet<EventType> { EventType.RENDER_TEXT, EventType.RENDER_IMAGE };

        /// <summary>
        /// Takes the character boxes in [start, start + length) and groups them by Y and height,
        /// each rounded to 0.1. Each group is joined into one padded box. For example, a match that
        /// wraps from a line at y 700 to one at y 686 gives two boxes, not one that covers both
        /// lines.
        /// </summary>
        public IEnumerable<Rectangle> GetRectangles(int start, int length)
        {
            var end = start + length;
            return _characters
                .Where(c => c.Index >= start && c.Index < end && c.Rectangle is not null)
                .Select(c => c.Rectangle!)
                .GroupBy(r => (Y: Math.Round(r.GetY(), 1), Height: Math.Round(r.GetHeight(), 1)))
                .Select(group => Union(group.Select(x => x).ToList()))
                .Where(rect => rect.GetWidth() > 0 && rect.GetHeight() > 0);
        }

        /// <summary>
        /// Spans the glyph from its descent line to its ascent line vertically and across its width
        /// on both lines horizontally.
        /// </summary>
        private static Rectangle GetRectangle(TextRenderInfo info)
        {
            var ascent = info.GetAscentLine().GetBoundingRectangle();
            var descent = info.GetDescentLine().GetBoundingRectangle();
            var x = Math.Min(ascent.GetX(), descent.GetX());
            var y = Math.Min(ascent.GetY(), descent.GetY());
            var right = Math.Max(ascent.GetX() + ascent.GetWidth(), descent.GetX() + descent.GetWidth());
            var top = Math.Max(ascent.GetY() + ascent.GetHeight(), descent.GetY() + descent.GetHeight());
            return new Rectangle(x, y, right - x, top - y);
        }


        /// <summary>
        /// Bounding box with 1 unit of padding, the same way UnionRectangles builds it.
        /// </summary>
        private static Rectangle Union(IReadOnlyList<Rectangle> rectangles)
        {
            var x = rectangles.Min(r => r.GetX());
            var y = rectangles.Min(r => r.GetY());
            var right = rectangles.Max(r => r.GetX() + r.GetWidth());
            var top = rectangles.Max(r => r.GetY() + r.GetHeight());
            return new Rectangle(x - 1, y - 1, right - x + 2, top - y + 2);
        }

        /// <summary>
        /// Rectangle is null only for the separator spaces added between text chunks.
        /// </summary>
        private sealed record CharacterInfo(int Index, Rectangle? Rectangle);
    }
    /// <summary>
    /// Start and Length are offsets into the page text built from the OCR words.
    /// </summary>
    private sealed record OcrWord(int Start, int Length, Rectangle Rectangle);
    private sealed record SensitiveTextRange(int Index, int Length);

    private static void AddMatches(IEnumerable<Match> source, List<SensitiveTextRange> target)
        => target.AddRange(source.Select(match => new SensitiveTextRange(match.Index, match.Length)));

    /// <summary>
    /// Groups that did not take part in the match are skipped, and only the "value" span is added.
    /// </summary>
    private static void AddLabeledMatches(Regex regex, string text, ICollection<SensitiveTextRange> target)
    {
        foreach (Match match in regex.Matches(text))
        {
            var group = match.Groups["value"];
            if (group.Success)
                target.Add(new SensitiveTextRange(group.Index, group.Length));
        }
    }

}
