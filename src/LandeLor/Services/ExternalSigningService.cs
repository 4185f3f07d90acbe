/*
 * Runs external signing of a folder's PDFs by a recipient who has no account. A Hangfire job
 * creates one request row per workflow step, holding a hashed lookup token, a protected copy for
 * building links, a seven-day expiry and a JSON inventory of the folder's documents, and then
 * emails or texts the link. Public calls resolve the raw token through Find and check that the
 * step is still active. They let the recipient preview a document, stamp or draw a signature, or
 * upload an electronically signed PDF, and each signed copy becomes a new current version recorded
 * in the inventory. CompleteAsync then hands the step back to the workflow service. Every state
 * change takes a PostgreSQL advisory transaction lock keyed by the step id and rechecks state
 * after locking.
 */
using System.Net;
using System.Text.Json;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using SkiaSharp;
using SendGrid.Helpers.Mail;
using LandeLor.Configurations;
using LandeLor.Helpers;
using LandeLor.Interfaces;
using IxroNex.Models.DocumentManageement;
using IxroNex.Services.Contracts;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Services;

public sealed class ExternalSigningService
{
    /// <summary>
    /// Reads the embedded font once, on first use, and keeps its bytes for every stamp. A missing
    /// resource throws at that first use, not at startup.
    /// </summary>
    private static readonly Lazy<byte[]> StampFontBytes = new(() =>
    {
        using var stream = typeof(ExternalSigningService).Assembly
            .GetManifestResourceStream("ExternalSigning.Arial.ttf")
            ?? throw new InvalidOperationException("Fontul pentru semnarea externă nu este inclus în aplicație.");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    });
    private readonly IApplicationDbContext db;
    /// <summary>
    /// Created with a fixed purpose string, so only a protector with the same purpose can unprotect
    /// the stored tokens. Changing the string would leave stored tokens unreadable, and invitations
    /// could no longer be rebuilt from them.
    /// </summary>
    private readonly IDataProtector protector;
    private readonly IConfiguration configuration;
    private readonly IDocumentManagementServices documents;
    private readonly IMessagingService messaging;
    private readonly IWorkFlowService flows;
    private readonly IPublicDocumentManagementService publicDocuments;
    private readonly IOptions<DMSAppSettings> settings;
    private readonly ISignatureService signatures;
    public ExternalSigningService(IApplicationDbContext db, IDataProtectionProvider protection,
        IConfiguration configuration, IDocumentManagementServices documents, IMessagingService messaging,
        IWorkFlowService workflow, IPublicDocumentManagementService publicDocuments,
        IOptions<DMSAppSettings> settings, ISignatureService signatures)
    {
        this.db = db;
        this.configuration = configuration;
        this.documents = documents;
        this.messaging = messaging;
        this.flows = workflow;
        this.publicDocuments = publicDocuments;
        this.settings = settings;
        this.signatures = signatures;
        protector = protection.CreateProtector("Dms.ExternalSigning.v1");
    }
    /// <summary>
    /// Request rows go through db.Instance, so they join the transactions opened below.
    /// </summary>
    private DbSet<DmsExternalSigningRequest> Requests => db.Instance.Set<DmsExternalSigningRequest>();
    /// <summary>
    /// Creation times and ExpiresAt are Europe/Bucharest local time, not UTC, so every expiry
    /// comparison must also use Now.
    /// </summary>
    private static DateTime Now => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Bucharest");
    /// <summary>
    /// Returns the JSON snapshot taken when the request was created, and a JSON null yields an
    /// empty list. Callers that change items must serialize the list back into DocumentsJson
    /// themselves, as SaveSignedVersionAsync does.
    /// </summary>
    private static List<ExternalSigningDocument> Inventory(DmsExternalSigningRequest row) =>
        JsonSerializer.Deserialize<List<ExternalSigningDocument>>(row.DocumentsJson) ?? [];

    /// <summary>
    /// Same as PrepareForRecipientAsync with no explicit recipient, so the recipient comes from an
    /// earlier run or from the template.
    /// </summary>
    [AutomaticRetry(Attempts = 6)]
    public Task PrepareAsync(int filesStepId, string? publicBaseUrl = null) =>
        PrepareForRecipientAsync(filesStepId, publicBaseUrl, null);

    [AutomaticRetry(Attempts = 6)]
    public async Task PrepareForRecipientAsync(int filesStepId, string? publicBaseUrl,
        ExternalSigningConfiguration? recipient)
    {
        // The transaction keeps the advisory lock held until commit, so two jobs for the same step
        // cannot both see no row and insert two requests.
        await using (var tx = await db.Instance.Database.BeginTransactionAsync())
        {
            await Lock(filesStepId);
            // Throwing here instead of returning makes Hangfire retry the job, up to six attempts,
            // when it ran before the transaction that created the step was committed.
            DmsFilesStep? step = await db.DmsFilesSteps
                .Include(s => s.FlowTamplateStep)
                .Include(s => s.FileFolder)
                .SingleOrDefaultAsync(s => s.Id == filesStepId) ??
                throw new InvalidOperationException("Pasul nu este încă disponibil. Se reîncearcă după confirmarea tranzacției.");
            // A step that has moved on, or that is not an external signing step, ends the job
            // quietly, so retries and late jobs do nothing.
            if (step.Status != "In Progress" || step.FlowTamplateStep.StepType != "Semnare externă") return;
            DmsExternalSigningRequest? existing = await Requests.SingleOrDefaultAsync(r => r.FilesStepId == filesStepId);
            // If a row already exists, nothing is recreated and the method goes straight to
            // sending, where channels already used are skipped.
            if (existing is null)
            {
                if (recipient is null)
                {
                    // Reuses the recipient of the newest earlier request on the same root folder
                    // for the same template step, for example when the flow reaches this step a
                    // second time.
                    DmsExternalSigningRequest? previous = await Requests
                        .Where(r => r.RootFolderId == step.FileFolderId && r.FilesStepId != step.Id
                            && db.DmsFilesSteps.Any(s => s.Id == r.FilesStepId && s.FlowTamplateStepId == step.FlowTamplateStepId))
                        .OrderByDescending(r => r.Id)
                        .FirstOrDefaultAsync();
                    if (previous is not null)
                        recipient = new ExternalSigningConfiguration { Email = previous.RecipientEmail, Phone = previous.RecipientPhone };
                }
                // The last fallback is the recipient configured on the template step. A missing
                // JSON value is parsed from the literal null and gives null.
                recipient ??= JsonSerializer.Deserialize<ExternalSigningConfiguration>(
                    step.FlowTamplateStep.ExternalSigningJson ?? "null");
                if (recipient is null)
                    throw new InvalidOperationException("Destinatarul trebuie completat la finalizarea pasului anterior semnării externe.");
                WorkFlowService.ValidateExternalSigningRecipient(recipient);
                int unit = step.FileFolder.UnitId ?? throw new InvalidOperationException("Unitatea dosarului lipsește.");
                // The inventory is fixed at this point, so files added to the folder later are not
                // offered under this link.
                List<ExternalSigningDocument> inventory = await ListDocuments(step.FileFolderId, unit);
                if (!inventory.Any(f => f.CanSign))
                    throw new InvalidOperationException("Dosarul nu conține PDF-uri care pot fi semnate.");
                // The raw token is not stored in clear. The hash serves lookup in Find, and the
                // protected copy lets invitations be rebuilt.
                string raw = PublicToken.GenerateRawToken();
                Requests.Add(new DmsExternalSigningRequest
                {
                    UnitId = unit, RootFolderId = step.FileFolderId, FilesStepId = step.Id,
                    RecipientEmail = recipient.Email,
                    RecipientPhone = recipient.Phone,
                    CreatedAt = Now, ExpiresAt = Now.AddDays(7),
                    TokenHash = PublicToken.Sha256Hex(raw),
                    ProtectedToken = protector.Protect(raw),
                    DocumentsJson = JsonSerializer.Serialize(inventory),
                    PublicBaseUrl = (publicBaseUrl ?? configuration["Workflow:ClientPublicBaseUrl"] ?? "https://app.pelrelin.ro/dms").TrimEnd('/')
                });
                await db.Instance.SaveChangesAsync();
            }
            // The row must become visible to email/SMS jobs only after commit.
            await tx.CommitAsync();
        }
        // Sending runs after the commit, in its own transaction, which takes the lock again and
        // reads the committed row.
        await SendInvitationAsync(filesStepId);
    }

    [AutomaticRetry(Attempts = 5)]
    public async Task SendInvitationAsync(int filesStepId)
    {
        // An early return leaves this transaction uncommitted, and disposing it in finally rolls
        // it back and releases the lock.
        var tx = await db.Instance.Database.BeginTransactionAsync();
        try
        {
            await Lock(filesStepId);
            // SingleAsync throws if the row is missing, and Hangfire then retries the job.
            DmsExternalSigningRequest row = await Requests.SingleAsync(r => r.FilesStepId == filesStepId);
            // No invitation goes out for a completed, expired or no longer active request, and the
            // job ends without error.
            if (row.CompletedAt is not null || row.ExpiresAt <= Now ||
                !await Active(row)) return;
            // The link carries the raw token recovered from ProtectedToken, escaped for use in the
            // URL fragment.
            string link = row.PublicBaseUrl + "/#/public/sign/" + Uri.EscapeDataString(protector.Unprotect(row.ProtectedToken));

            // A phone-only recipient needs the SMS key. Throwing marks the job as failed for retry
            // instead of ending it with nothing sent.
            if (string.IsNullOrWhiteSpace(row.RecipientEmail) && string.IsNullOrWhiteSpace(settings.Value.SMSAPIKey))
                throw new InvalidOperationException("Serviciul SMS trebuie configurat pentru invitațiile trimise doar prin telefon.");
            // When a retry is caused by a failing SMS, EmailSentAt is already set and this block
            // is skipped, so the email is not sent again.
            if (row.EmailSentAt is null && !string.IsNullOrWhiteSpace(row.RecipientEmail))
            {
                var message = new SendGridMessage();
                message.SetFrom(new EmailAddress(configuration["AppSettings:Email:FromAddress"] ?? "noreply@pelrelin.ro",
                    configuration["AppSettings:Email:FromName"] ?? "Pelrelin"));
                message.AddTo(row.RecipientEmail);
                message.SetSubject("Documente de semnat");
                message.AddContent("text/plain", "Aveți documente de semnat. Alegeți documentele și semnați aici: "
                    + link + "\nLinkul este valabil 7 zile. Nu îl transmiteți altor persoane.");
                // The link is HTML-encoded for the href attribute, while the plain-text part uses
                // it as is.
                message.AddContent("text/html", "<div style='font-family:Arial,sans-serif;max-width:600px;margin:auto;padding:32px;background:#faf7ff;border-radius:18px'><h2>Documente de semnat</h2><p>Aveți documente care necesită semnătura dumneavoastră. Puteți consulta dosarul și alege documentele pe care le semnați, fără un cont în platformă.</p><a style='display:inline-block;padding:14px 22px;background:#7851bd;color:white;border-radius:10px;text-decoration:none' href='" + WebUtility.HtmlEncode(link) + "'>Deschide documentele</a><p>Linkul este valabil 7 zile. Nu îl transmiteți altor persoane.</p></div>");
                await messaging.SendEmail(message);
                row.EmailSentAt = Now;
                await db.Instance.SaveChangesAsync();
                // Persist email completion before any risky network-level call such as SMS.
                await tx.CommitAsync();
            }
            else await tx.CommitAsync();
            // This part runs after the commit, so SmsSentAt is saved without the advisory lock. A
            // non-success status throws before SmsSentAt is set, and the Hangfire retry then
            // repeats only the SMS.
            if (row.SmsSentAt is null && !string.IsNullOrWhiteSpace(row.RecipientPhone) &&
                !string.IsNullOrWhiteSpace(settings.Value.SMSAPIKey))
            {
                using var response = await messaging.SendSMSOptivoice(row.RecipientPhone,
                    "Aveti documente de semnat in Pelrelin. Accesati linkul privat: " + link);
                response.EnsureSuccessStatusCode();
                row.SmsSentAt = Now;
                await db.Instance.SaveChangesAsync();
            }
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// A completed request answers with only Completed set and skips the activity check, so the
    /// link still shows a finished state after the step moves on.
    /// </summary>
    public async Task<ExternalSigningInfo> GetInfoAsync(string token)
    {
        DmsExternalSigningRequest row = await Find(token);
        if (row.CompletedAt is not null) return new ExternalSigningInfo { Completed = true };
        await EnsureActive(row);
        string stepName = await db.DmsFilesSteps.Where(s => s.Id == row.FilesStepId)
            .Select(s => s.FlowTamplateStep.Name).SingleAsync();
        string? name = await db.DmsFilesFolders.Where(f => f.Id == row.RootFolderId).Select(f => f.Name).SingleAsync();
        return new ExternalSigningInfo
        {
            StepName = stepName, FolderName = name ?? "Dosar", Email = row.RecipientEmail,
            Documents = Inventory(row)
        };
    }

    /// <summary>
    /// Preview reads the current version of the item, which is the signed copy once one exists, and
    /// applies the same size limit as signing.
    /// </summary>
    public async Task<(byte[] Bytes, string Name)> GetDocumentAsync(string token, int documentId)
    {
        DmsExternalSigningRequest row = await Find(token);
        await EnsureActive(row);
        ExternalSigningDocument item = Inventory(row).SingleOrDefault(d => d.Id == documentId) ??
            throw new ArgumentException("Document indisponibil.");
        if (!item.CanSign) throw new ArgumentException("Previzualizarea este disponibilă pentru PDF-uri.");
        DmsFilesFolder file = await CurrentFile(row, item);
        var bytes = await documents.GetFileBytes(file.File.Url) ?? throw new ArgumentException("Document indisponibil.");
        // 41943040 bytes is 40 × 1024 × 1024.
        if (bytes.Length > 41943040) throw new ArgumentException("Documentul depășește limita de 40 MB pentru semnare.");
        return (bytes, item.Name);
    }

    public async Task SignAsync(string token, ExternalSigningSubmission request, string ip)
    {
        // Find runs before the transaction starts, and the row is reloaded once the lock is held.
        DmsExternalSigningRequest row = await Find(token);
        var tx = await db.Instance.Database.BeginTransactionAsync();
        try
        {
            await Lock(row.FilesStepId);
            // Another browser session may have signed/completed the same link while this one was waiting for the lock.
            await db.Instance.Entry(row).ReloadAsync();
            await EnsureActive(row);
            List<ExternalSigningDocument> inventory = Inventory(row);
            ExternalSigningDocument item = inventory.SingleOrDefault(d => d.Id == request.DocumentId && d.CanSign) ??
                throw new ArgumentException("Document indisponibil pentru semnare.");
            if (item.SignedFileFolderId is not null) return; // Idempotent same-submit retry after a lost response.
            DmsFilesFolder source = await CurrentFile(row, item);
            // After trimming, the name must be 3 to 160 characters with no control characters,
            // because it is drawn into the stamp and later joined into the workflow note.
            string name = (request.FullName ?? "").Trim();
            if (name.Length is < 3 or > 160 || name.Any(char.IsControl))
                throw new ArgumentException("Completează numele și prenumele.");
            var bytes = await documents.GetFileBytes(source.File.Url) ?? throw new ArgumentException("Document indisponibil.");
            if (bytes.Length > 41943040) throw new ArgumentException("Documentul depășește limita de 40 MB.");
            // Rendering happens inside the lock, so two tabs submitting the same document run one
            // after the other, and the second returns early at the SignedFileFolderId check.
            byte[] signed = RenderSignature(bytes, request, name, row.RecipientEmail, ip);
            await SaveSignedVersionAsync(row, inventory, item, source, signed, name, ip);
            await tx.CommitAsync();
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Serves as a check before upload. It accepts only items that are not yet signed and can still
    /// be resolved, and it writes nothing.
    /// </summary>
    public async Task<ExternalElectronicSignatureValidation> VerifyElectronicAsync(string token, int documentId, byte[] signedPdf)
    {
        DmsExternalSigningRequest row = await Find(token);
        await EnsureActive(row);
        ExternalSigningDocument? item = Inventory(row).SingleOrDefault(d =>
            d.Id == documentId && d.CanSign && d.SignedFileFolderId is null) ??
            throw new ArgumentException("Document indisponibil pentru semnare.");
        // Called only for its checks: it throws if the file was replaced, moved or deleted.
        await CurrentFile(row, item);
        return await ValidateElectronicPdfAsync(signedPdf);
    }

    private async Task<ExternalElectronicSignatureValidation> ValidateElectronicPdfAsync(byte[] signedPdf)
    {
        // An empty upload, or one over 40 MB, returns an error result instead of throwing.
        if (signedPdf.Length == 0 || signedPdf.Length > 41943040)
            return new ExternalElectronicSignatureValidation { Error = "Încarcă un PDF semnat de maximum 40 MB." };
        // The uploaded PDF must contain one complete valid digital signature.
        try
        {
            // The service result is serialized with web defaults, which use camelCase names, so ok
            // and error can be read from it whatever its concrete type is.
            JsonElement result = JsonSerializer.SerializeToElement(
                await signatures.VerifyPdfSignatureAsync(signedPdf, "advanced"), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (!result.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True)
                return new ExternalElectronicSignatureValidation
                {
                    Error = result.TryGetProperty("error", out JsonElement error)
                        ? error.GetString() : "Semnătura electronică nu este validă."
                };
            // On top of the service check, at least one signature must cover the whole file and
            // verify. A valid signature followed by unsigned incremental changes fails here.
            using var reader = new iText.Kernel.Pdf.PdfReader(new MemoryStream(signedPdf));
            using var pdf = new iText.Kernel.Pdf.PdfDocument(reader);
            var util = new iText.Signatures.SignatureUtil(pdf);
            if (!util.GetSignatureNames().Any(n =>
                    util.SignatureCoversWholeDocument(n) && util.ReadSignatureData(n).VerifySignatureIntegrityAndAuthenticity()))
                return new ExternalElectronicSignatureValidation
                {
                    Error = "Semnătura trebuie să acopere versiunea încărcată a documentului, fără modificări ulterioare nesemnate."
                };
            return new ExternalElectronicSignatureValidation { Ok = true };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // Reached for any exception except out-of-memory and cancellation, such as a PDF that
            // iText cannot parse, so the caller gets a message instead of an exception.
            return new ExternalElectronicSignatureValidation
            {
                Error = "PDF-ul nu a putut fi verificat. Încarcă un document PDF cu semnătură electronică validă."
            };
        }
    }

    /// <summary>
    /// Works like SignAsync, but stores the uploaded PDF unchanged after validating it again inside
    /// the lock. An earlier VerifyElectronicAsync result is not relied on.
    /// </summary>
    public async Task UploadElectronicAsync(string token, int documentId, string fullName, byte[] signedPdf, string ip)
    {
        DmsExternalSigningRequest row = await Find(token);
        var tx = await db.Instance.Database.BeginTransactionAsync();
        try
        {
            await Lock(row.FilesStepId);
            await db.Instance.Entry(row).ReloadAsync();
            await EnsureActive(row);
            List<ExternalSigningDocument> inventory = Inventory(row);
            ExternalSigningDocument item = inventory.SingleOrDefault(d => d.Id == documentId && d.CanSign) ??
                throw new ArgumentException("Document indisponibil pentru semnare.");
            // The same idempotent return as in SignAsync.
            if (item.SignedFileFolderId is not null) return;
            DmsFilesFolder source = await CurrentFile(row, item);
            string name = (fullName ?? "").Trim();
            if (name.Length is < 3 or > 160 || name.Any(char.IsControl))
                throw new ArgumentException("Completează numele și prenumele.");
            ExternalElectronicSignatureValidation validation = await ValidateElectronicPdfAsync(signedPdf);
            if (!validation.Ok) throw new ArgumentException(validation.Error);
            await SaveSignedVersionAsync(row, inventory, item, source, signedPdf, name, ip);
            await tx.CommitAsync();
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Stores the signed bytes as a new file under the source's parent, in the same category and
    /// passing the source id, then moves the metadata and the inventory entry over to it. Runs
    /// inside the caller's transaction and lock.
    /// </summary>
    private async Task SaveSignedVersionAsync(DmsExternalSigningRequest row, List<ExternalSigningDocument> inventory,
        ExternalSigningDocument item, DmsFilesFolder source, byte[] signed, string name, string ip)
    {
        var upload = new FormFileLikeDTO { FileBytes = signed, Name = item.Name, FileName = item.Name,
            ContentType = "application/pdf", Length = signed.Length, Exists = true };
        (_, int? newId) = await publicDocuments.UploadFilesToAzureForPublicAsync(source.ParentId!.Value,
            row.UnitId, [upload], source.CategoryId, source.Id);
        if (newId is null) throw new InvalidOperationException("Versiunea semnată nu a putut fi salvată.");
        List<DmsExtraFieldValue> values = await db.DmsExtraFieldValues.AsNoTracking()
            .Where(v => v.FileFolderId == source.Id && v.UnitId == row.UnitId).ToListAsync();
        foreach (DmsExtraFieldValue value in values)
        {
            // The values were loaded untracked. ToObject builds a detached copy, and resetting Id
            // to 0 lets the database assign a new key when the copy is added.
            DmsExtraFieldValue copy = (DmsExtraFieldValue)db.Instance.Entry(value).CurrentValues.ToObject();
            copy.Id = 0;
            copy.FileFolderId = newId.Value;
            db.DmsExtraFieldValues.Add(copy);
        }
        // With the source no longer current, CurrentFile, which requires IsCurrentVersion, can
        // reach this item only through SignedFileFolderId.
        source.IsCurrentVersion = false;
        item.SignedFileFolderId = newId;
        item.SignedBy = name;
        item.SignedIp = ip;
        item.SignedAt = Now;
        // The item was changed inside the list, so the whole inventory is written back to the row.
        // The single save below stores it together with the copied values and the version flag.
        row.DocumentsJson = JsonSerializer.Serialize(inventory);
        await db.Instance.SaveChangesAsync();
    }

    /// <summary>
    /// Closes the step once at least one document is signed. Recipients are passed to the workflow
    /// service, which can ask for next-step recipients instead of finishing.
    /// </summary>
    public async Task<CompleteStepResult> CompleteAsync(string token,
        List<WorkflowExternalSigningRecipient>? recipients = null)
    {
        DmsExternalSigningRequest row = await Find(token);
        var tx = await db.Instance.Database.BeginTransactionAsync();
        try
        {
            await Lock(row.FilesStepId);
            await db.Instance.Entry(row).ReloadAsync();
            // A repeated call after success returns success without calling the workflow again.
            if (row.CompletedAt is not null) return new CompleteStepResult { Success = true };
            await EnsureActive(row);
            List<ExternalSigningDocument> signed = Inventory(row).Where(d => d.SignedFileFolderId is not null).ToList();
            if (signed.Count == 0) throw new ArgumentException("Semnează cel puțin un document înainte de a continua.");
            // Each signed version must still be current and inside the root folder, or the call
            // throws before the workflow moves on.
            foreach (ExternalSigningDocument item in signed) await CurrentFile(row, item);
            CompleteStepResult result = await flows.CompleteExternalSigningAsync(row.FilesStepId,
                "Semnare externă: " + string.Join("; ", signed.Select(d => d.Name + " — " + d.SignedBy)),
                recipients);
            // When the workflow asks for recipients for a following external signing step, the
            // rollback discards this transaction's changes and leaves CompletedAt unset, so the
            // call can be repeated with recipients.
            if (result.RequiredExternalSigningRecipients?.Count > 0)
            {
                // Do not finalize the current signing run.
                await tx.RollbackAsync();
                return result;
            }
            row.CompletedAt = Now;
            await db.Instance.SaveChangesAsync();
            await tx.CommitAsync();
            return result;
        }
        finally { await tx.DisposeAsync(); }
    }

    private async Task<DmsExternalSigningRequest> Find(string token)
    {
        // Empty or overlong tokens are rejected before hashing with the same message as an unknown
        // token, so the cases cannot be told apart.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 256) throw new ArgumentException("Link invalid sau expirat.");
        string hash = PublicToken.Sha256Hex(token);
        return await Requests.SingleOrDefaultAsync(r => r.TokenHash == hash) ??
            throw new ArgumentException("Link invalid sau expirat.");
    }
    /// <summary>
    /// True only while the step is in progress, is an external signing step, still points at the
    /// same root folder and unit, and that folder is current and not deleted.
    /// </summary>
    private async Task<bool> Active(DmsExternalSigningRequest row) =>
        await db.DmsFilesSteps.AnyAsync(s => s.Id == row.FilesStepId && s.Status == "In Progress"
            && s.FileFolderId == row.RootFolderId && s.FileFolder.UnitId == row.UnitId
            && s.FileFolder.DeletedDate == null && s.FileFolder.IsCurrentVersion == true
            && s.FlowTamplateStep.StepType == "Semnare externă");
    private async Task EnsureActive(DmsExternalSigningRequest row)
    {
        // All three failures throw the same ArgumentException message.
        if (row.CompletedAt is not null || row.ExpiresAt <= Now || await Active(row) == false)
            throw new ArgumentException("Linkul a expirat sau pasul nu mai este activ.");
    }
    /// <summary>
    /// pg_advisory_xact_lock waits until it gets the lock for the key pair (a fixed first key and
    /// the step id) and releases it when the transaction ends. It must run inside an open
    /// transaction to last beyond this statement.
    /// </summary>
    private Task Lock(int stepId) => db.Instance.Database.ExecuteSqlInterpolatedAsync(
        $"SELECT pg_advisory_xact_lock({724810053}, {stepId})");
    private async Task<DmsFilesFolder> CurrentFile(DmsExternalSigningRequest row, ExternalSigningDocument item)
    {
        // A signed item is followed to its signed version. An unsigned item must still be its
        // original row with the same file id, so a replaced file is detected.
        int id = item.SignedFileFolderId ?? item.Id;
        DmsFilesFolder? file = await db.DmsFilesFolders.Include(f => f.File)
            .SingleOrDefaultAsync(f => f.Id == id && f.UnitId == row.UnitId && f.DeletedDate == null
                && f.IsCurrentVersion == true && f.IsFolder != true);
        if (file?.File is null || file.File.UnitId != row.UnitId || (item.SignedFileFolderId is null && file.FileId != item.FileId))
            throw new ArgumentException("Documentul a fost modificat între timp. Solicită un nou link de semnare.");
        int? parent = file.ParentId;
        // Walks up at most 64 ancestors looking for the root. An ancestor that is deleted, not
        // current or in another unit yields null and ends the walk. Example: a file in Sub, with
        // Sub under Root: the first pass sees Sub and loads its parent, Root, and the second pass
        // matches and returns.
        for (int i = 0; i < 64 && parent is not null; i++)
        {
            if (parent == row.RootFolderId) return file;
            parent = await db.DmsFilesFolders.Where(f => f.Id == parent && f.UnitId == row.UnitId && f.DeletedDate == null && f.IsCurrentVersion == true)
                .Select(f => f.ParentId).SingleOrDefaultAsync();
        }
        throw new ArgumentException("Documentul nu mai aparține dosarului.");
    }
    private async Task<List<ExternalSigningDocument>> ListDocuments(int folderId, int unit)
    {
        var result = new List<ExternalSigningDocument>();
        // Breadth-first walk, where visited stops a folder from being expanded twice if parent
        // links form a cycle.
        var queue = new Queue<int>(); var visited = new HashSet<int>();
        queue.Enqueue(folderId);
        while (queue.Count > 0)
        {
            int parent = queue.Dequeue(); if (!visited.Add(parent)) continue;
            List<DmsFilesFolder> children = await db.DmsFilesFolders.Include(f => f.File)
                .Where(f => f.ParentId == parent && f.UnitId == unit && f.DeletedDate == null && f.IsCurrentVersion == true).ToListAsync();
            foreach (DmsFilesFolder f in children)
            {
                // Subfolders are queued. Only files whose stored file belongs to the unit are
                // listed, and only names ending in .pdf, in any case, can be signed.
                if (f.IsFolder == true) queue.Enqueue(f.Id);
                else if (f.File?.UnitId == unit)
                    result.Add(new ExternalSigningDocument
                    {
                        Id = f.Id, FileId = f.File.Id, Name = f.Name ?? f.File.Name ?? "Document",
                        CanSign = Path.GetExtension(f.File.Name ?? "").Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                    });
            }
            // The cap counts listed files, expanded folders and queued folders together and is
            // checked after each folder, so a folder with more than 500 of these fails before a
            // request is created.
            if (result.Count + visited.Count + queue.Count > 500) throw new ArgumentException("Dosarul depășește limita de documente pentru semnare externă.");
        }
        // Sorting by name gives a stable display order.
        return result.OrderBy(d => d.Name).ToList();
    }
    /// <summary>
    /// Draws a 720×276 transparent PNG, three times the 240×92 point box into which RenderSignature
    /// fits it.
    /// </summary>
    private static byte[] CreateStampImage(string name, string email, string ip)
    {
        byte[] bytes = StampFontBytes.Value;
        using var data = SKData.CreateCopy(bytes);
        using var typeface = SKTypeface.FromData(data) ??
            throw new InvalidOperationException("Fontul pentru ștampilă nu a putut fi încărcat.");
        using var surface = SKSurface.Create(new SKImageInfo(720, 276, SKColorType.Rgba8888, SKAlphaType.Premul)) ??
            throw new InvalidOperationException("Ștampila nu a putut fi creată.");
        surface.Canvas.Clear(SKColors.Transparent);
        using var baseFont = new SKFont(typeface, 30);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // The four lines are the signer name, the email or a dash, the local signing time, and the
        // IP.
        string[] lines = [name, email ?? "-", Now.ToString("dd.MM.yyyy HH:mm:ss"), "IP: " + (ip ?? "-")];
        for (int i = 0; i < lines.Length; i++)
        {
            baseFont.Size = 30;
            float width = baseFont.MeasureText(lines[i], paint);
            // Each line starts at size 30 and shrinks to fit 672 pixels, which leaves 24-pixel
            // margins on the 720 width. Example: a line measuring 840 at size 30 is redrawn at 30
            // × 672 / 840 = 24.
            if (width > 672) baseFont.Size = (float)(30 * 672.0 / width);
            // The baselines fall at 51, 99, 147 and 195, 48 pixels apart.
            surface.Canvas.DrawText(lines[i], 24, 51 + i * 48, SKTextAlign.Left, baseFont, paint);
        }
        using SKImage image = surface.Snapshot();
        using SKData encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }
    /// <summary>
    /// Adds a visible stamp or drawn signature to one page and returns the new PDF bytes. Client
    /// coordinates are fractions of the page, measured from its top-left corner.
    /// </summary>
    internal static byte[] RenderSignature(byte[] original, ExternalSigningSubmission r, string name, string email, string ip)
    {
        original = SignatureService.RemoveSignatureTokens(original);
        using var ms = new MemoryStream();
        using (var pdf = new iText.Kernel.Pdf.PdfDocument(new iText.Kernel.Pdf.PdfReader(new MemoryStream(original)),
            new iText.Kernel.Pdf.PdfWriter(ms)))
        {
            // PageIndex is zero-based, while iText pages start at 1.
            if (r.PageIndex < 0 || r.PageIndex >= pdf.GetNumberOfPages()) throw new ArgumentException("Pagina nu există.");
            var page = pdf.GetPage(r.PageIndex + 1);
            // Content coordinates then follow the page as displayed, matching the rotated size
            // used below.
            page.SetIgnorePageRotationForContent(true);
            var pageSize = page.GetPageSizeWithRotation();
            float pageWidth = pageSize.GetWidth(), pageHeight = pageSize.GetHeight();
            var canvas = new iText.Kernel.Pdf.Canvas.PdfCanvas(page);
            if (r.Mode == "stamp")
            {
                if (!double.IsFinite(r.X) || !double.IsFinite(r.Y) || r.X < 0 || r.Y < 0 || r.X > 1 || r.Y > 1)
                    throw new ArgumentException("Poziție invalidă.");
                bool custom = r.Width is not null || r.Height is not null;
                // Without a client size, the box defaults to 240×92 points, capped at the whole
                // page. With a client size, both width and height must be given, and the box must
                // end inside the page within a tiny rounding margin.
                double Width = r.Width ?? Math.Min(1, 240.0 / pageWidth);
                double Height = r.Height ?? Math.Min(1, 92.0 / pageHeight);
                if (!double.IsFinite(Width) || !double.IsFinite(Height) || Width <= 0 || Height <= 0 ||
                    Width > 1 || Height > 1 ||
                    (custom && (r.Width is null || r.Height is null || r.X + Width > 1.000001 || r.Y + Height > 1.000001)))
                    throw new ArgumentException("Selectează o zonă validă pentru ștampilă, în interiorul paginii.");
                float iw = (float)(Width * pageWidth), ih = (float)(Height * pageHeight);
                // Scale keeps the stamp's 240:92 shape inside the chosen box. Example: an A4 page
                // of 595×842 with width 0.5 and height 0.1 gives a 297.5×84.2 box, so scale =
                // min(1.24, 0.915) = 0.915 and the stamp is about 219.6×84.2 points.
                float scale = Math.Min(iw / 240f, ih / 92f);
                float x = (float)Math.Clamp(r.X * pageWidth, 0, Math.Max(0, pageWidth - iw));
                // The position is clamped so the box stays on the page. PDF y runs upward, so the
                // rectangle's bottom is pageHeight minus the top offset minus the stamp height.
                float y = (float)Math.Clamp(r.Y * pageHeight, 0, Math.Max(0, pageHeight - ih));
                var image = iText.IO.Image.ImageDataFactory.Create(CreateStampImage(name, email, ip));
                canvas.AddImageFittedIntoRectangle(image, new iText.Kernel.Geom.Rectangle(
                    x, pageHeight - y - 92 * scale, 240 * scale, 92 * scale), false);
            }
            else if (r.Mode == "draw")
            {
                // A drawing needs 1 to 200 strokes and at most 12000 points in all, each point
                // finite and inside the page. At least one pair of consecutive points must be more
                // than 0.0001 apart, so taps alone are rejected.
                if (r.Strokes is null || r.Strokes.Any(s => s is null) || r.Strokes.Count == 0 || r.Strokes.Count > 200 ||
                    r.Strokes.Sum(s => s.Count) > 12000 ||
                    r.Strokes.SelectMany(s => s).Any(p => p is null || !double.IsFinite(p.X) || !double.IsFinite(p.Y) || p.X < 0 || p.X > 1 || p.Y < 0 || p.Y > 1) ||
                    !r.Strokes.Any(s => s.Zip(s.Skip(1)).Any(pair => Math.Abs(pair.First.X - pair.Second.X) + Math.Abs(pair.First.Y - pair.Second.Y) > 0.0001)))
                    throw new ArgumentException("Desenează o semnătură validă pe document.");
                canvas.SaveState()
                    .SetStrokeColorRgb(.1f, .18f, .45f).SetLineWidth(1.3f)
                    .SetLineCapStyle(iText.Kernel.Pdf.Canvas.PdfCanvasConstants.LineCapStyle.ROUND)
                    .SetLineJoinStyle(iText.Kernel.Pdf.Canvas.PdfCanvasConstants.LineJoinStyle.ROUND);
                // Single-point strokes are skipped. Each other stroke becomes one path, with y
                // flipped from top-left to PDF coordinates.
                foreach (var seg in r.Strokes.Where(s => s.Count > 1))
                {
                    canvas.MoveTo(seg[0].X * pageWidth, pageHeight - seg[0].Y * pageHeight);
                    foreach (var p in seg.Skip(1)) canvas.LineTo(p.X * pageWidth, pageHeight - p.Y * pageHeight);
                    canvas.Stroke();
                }
                canvas.RestoreState();
            }
            else throw new ArgumentException("Tip de semnătură invalid.");
        }
        // The PDF is closed at the end of the using block, which writes it to the stream before
        // the bytes are taken.
        return ms.ToArray();
    }
}
