/*
 * Integration tests for the public online-form endpoints. They cover petitioner lookup by tax
 * code, drafts and their files, unpaid submission, paid confirmation through the processor
 * endpoints on `app.HostsAddress`, reconciliation and cleanup of expired drafts. Every test seeds
 * its own draft with `SeedDraftAsync`, which writes database rows and a blob through its own DI
 * scope. Tests then drive the app over HTTP with the anonymous `app.Client`, or with `SignInAsync`
 * clients for workflow and admin routes. Background effects and recurring jobs are checked by
 * polling the database from fresh scopes until their timestamps appear.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Hangfire;
using LandeLor.Authenticator;
using LandeLor.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

/// <summary>Online forms of unit 1: petitioners (ANAF), drafts, payment, cleanup.</summary>
[Collection(nameof(AppCollection))]
public class RegistrationTestsOnlineForms(AppFixture app)
{
    /// <summary>
    /// Base route of the anonymous endpoints. The unit is passed as `unitId=1` in the query or
    /// implied by the category in the path.
    /// </summary>
    private const string Public = "/api/public/onlineforms";

    /// <summary>A paid form category (fee 25 RON) with a signed draft whose PDF sits in blob storage.</summary>
    /// <summary>Sets the draft's lock and returns the value it had.</summary>
    private async Task<bool> SetLockedAsync(int pendingId, bool locked)
    {
        // The scope gives this helper its own `DbContext`, apart from the ones the app uses per
        // request. The app sees the new lock value only after the save below.
        using var scope = app.Factory.Services.CreateScope();
        // The save two lines down resolves the context again. It writes this change only if that
        // call yields the same scoped instance that tracks `pending`.
        var pending = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsOnlineFormPendings.SingleAsync(p => p.Id == pendingId);
        (var was, pending.IsLocked) = (pending.IsLocked, locked);
        await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().SaveChangesAsync();
        // The previous value lets a test prove that a refused confirmation did not release a lock
        // it never held.
        return was;
    }

    /// <summary>
    /// Seeds a draft for unit 1. A null `expiresAt` means one day ahead, and `paid` sets whether
    /// the category needs payment. Each call adds a new fee, category and folder tree, so two calls
    /// give two distinct categories.
    /// </summary>
    private async Task<(int CategoryId, DmsOnlineFormPending Pending, byte[] Pdf)> SeedDraftAsync(DateTime? expiresAt = null, bool paid = true)
    {
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The status and config are shared by every seed and are added only when missing, so
        // repeated calls add no duplicates. The format `{nr}/{tip}/{an}` is why later tests expect
        // registration numbers ending in `/CU/` and the year.
        if (!await db.DmsRegisterStatuses.AnyAsync(s => s.Code == "IN_PROGRESS"))
            db.DmsRegisterStatuses.Add(new DmsRegisterStatus { Code = "IN_PROGRESS", Name = "În lucru", SortOrder = 1 });
        if (!await db.DmsConfigs.AnyAsync(c => c.UnitId == 1))
            db.DmsConfigs.Add(new DmsConfig { UnitId = 1, RegistryFormat = "{nr}/{tip}/{an}" });
        var fee = new DmsPaymentFee { UnitId = 1, Code = "101", Name = "Taxă certificat de urbanism", Amount = 25m };
        db.DmsPaymentFees.Add(fee);
        // Saving here generates `fee.Id` before the category references it. The same
        // save-then-link order is repeated for the root folder, the file and the signed node.
        await db.SaveChangesAsync();
        var category = new DmsCategory { UnitId = 1, Name = "Certificat de urbanism", Abbreviation = "CU", HasOnlineForm = true, OnlineFormRequiresPayment = paid, OnlineFormPaymentFeeId = fee.Id };
        db.DmsCategories.Add(category);
        var root = new DmsFilesFolder { Name = "pending", UnitId = 1, IsFolder = true, IsCurrentVersion = true };
        db.DmsFilesFolders.Add(root);
        await db.SaveChangesAsync();
        // The bytes are returned so a test can compare the download byte for byte.
        var pdf = "%PDF-1.4 formular semnat"u8.ToArray();
        var blobs = scope.ServiceProvider.GetRequiredService<IAzureBlobService>();
        var url = await blobs.UploadFileToBlob(blobs.GenerateFileName(["pending"], "formular.pdf", true), pdf, 1);
        var file = new DmsFile { Name = "formular.pdf", Url = url, Type = "application/pdf", UnitId = 1 };
        db.DmsFiles.Add(file);
        await db.SaveChangesAsync();
        // The signed file node lives under the temporary root and links the blob-backed file to
        // the category. The draft points at both; cleanup tests check that the root is removed.
        var signed = new DmsFilesFolder { Name = "formular.pdf", UnitId = 1, ParentId = root.Id, FileId = file.Id, IsFolder = false, CategoryId = category.Id };
        db.DmsFilesFolders.Add(signed);
        await db.SaveChangesAsync();
        // A fresh GUID `OrderId` is the key the public endpoints use to find this draft.
        var pending = new DmsOnlineFormPending
        {
            UnitId = 1, CategoryId = category.Id, OrderId = Guid.NewGuid().ToString(), CreatedAt = DateTime.Now,
            ExpiresAt = expiresAt ?? DateTime.Now.AddDays(1), TempRootFolderId = root.Id, TempMainFileFolderId = signed.Id,
            ValuesJson = """{"Nume":"Ana Popescu"}""", PetentFullName = "Ana Popescu", PetentEmail = "ana@exemplu.ro", PetentContactCnp = "2850202123457"
        };
        db.DmsOnlineFormPendings.Add(pending);
        await db.SaveChangesAsync();
        return (category.Id, pending, pdf);
    }

    /// <summary>
    /// The first creation call sends the tax code with a prefix and a space. The returned `cif`
    /// shows it is stored bare, and the later `exists` query with the bare code finds it.
    /// </summary>
    [Fact]
    public async Task A_company_petitioner_is_looked_up_at_ANAF_and_created_once()
    {
        var exists = await app.Client.GetFromJsonAsync<JsonElement>($"{Public}/petent/exists?type=company&identifier=RO14837428&unitId=1");
        Assert.False(exists.GetProperty("exists").GetBoolean());

        var request = new { type = "company", cif = "RO 14837428" };
        var created = await (await app.Client.PostAsJsonAsync($"{Public}/petent?unitId=1", request)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("EXEMPLU CONSTRUCT SRL", created.GetProperty("name").GetString());
        Assert.Equal("14837428", created.GetProperty("cif").GetString());

        exists = await app.Client.GetFromJsonAsync<JsonElement>($"{Public}/petent/exists?type=company&identifier=14837428&unitId=1");
        Assert.True(exists.GetProperty("exists").GetBoolean());
        // Posting the same request again must return the existing `petentId` rather than create a
        // second petitioner.
        var again = await (await app.Client.PostAsJsonAsync($"{Public}/petent?unitId=1", request)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(created.GetProperty("petentId").GetInt32(), again.GetProperty("petentId").GetInt32());
    }

    [Fact]
    public async Task A_draft_is_read_and_its_signed_form_downloaded_until_it_expires()
    {
        // The draft reports `hasSignedFile` because `TempMainFileFolderId` points at the signed
        // file node.
        var (categoryId, pending, pdf) = await SeedDraftAsync();
        var draft = await app.Client.GetFromJsonAsync<JsonElement>($"{Public}/{categoryId}/pending?unitId=1&orderId={pending.OrderId}");
        Assert.True(draft.GetProperty("hasSignedFile").GetBoolean());
        Assert.Equal("Ana Popescu", draft.GetProperty("petentFullName").GetString());
        // Byte equality with the seeded PDF shows the download streams the uploaded blob.
        Assert.Equal(pdf, await app.Client.GetByteArrayAsync($"{Public}/{categoryId}/pending/signed?unitId=1&orderId={pending.OrderId}"));

        // This draft expired a minute ago, so its signed file is answered with 404.
        var (expiredCategory, expired, _) = await SeedDraftAsync(DateTime.Now.AddMinutes(-1));
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync($"{Public}/{expiredCategory}/pending/signed?unitId=1&orderId={expired.OrderId}")).StatusCode);
    }

    [Fact]
    public async Task A_draft_keeps_every_attachment_of_a_browser_form()
    {
        // Both categories are unpaid. The second one only provides a distinct attachment category
        // id.
        var (categoryId, _, _) = await SeedDraftAsync(paid: false);
        var (otherId, _, _) = await SeedDraftAsync(paid: false);
        var order = Guid.NewGuid().ToString();
        // The form field names are the ones the finalize endpoint binds. The new order id makes
        // finalize create a draft instead of reusing a seeded one.
        var form = new MultipartFormDataContent { { new StringContent(order), "OrderId" }, { new StringContent("{}"), "ValuesJson" }, { new StringContent("ana@exemplu.ro"), "PetentEmail" } };
        foreach (var id in new[] { categoryId, otherId })
        {
            // There is one attachment per category, each one byte long, with an
            // `AttachmentCategoryIds` entry added in the same order.
            form.Add(new ByteArrayContent([(byte)id]), "Attachments", $"anexa{id}.pdf");
            form.Add(new StringContent(id.ToString()), "AttachmentCategoryIds");
        }
        (await app.Client.PostAsync($"{Public}/{categoryId}/finalize", form)).EnsureSuccessStatusCode();
        var draft = await app.Client.GetFromJsonAsync<JsonElement>($"{Public}/{categoryId}/pending?unitId=1&orderId={order}");
        // Both attachments survive in the stored draft.
        Assert.Equal(2, draft.GetProperty("attachments").GetArrayLength());
    }

    /// <summary>A one-step workflow template of the category.</summary>
    private static async Task TemplateAsync(HttpClient client, int categoryId) =>
        Assert.True((await client.PostAsJsonAsync("/api/workflow/templates", new
        {
            name = "Certificat", categoryIds = new[] { categoryId },
            steps = new[] { new { clientKey = "s1", name = "Verificare", stepType = "System", orderIndex = 1, isMainPath = true, personId = 1 } }
        })).IsSuccessStatusCode);

    [Fact]
    public async Task A_signed_draft_is_submitted_into_the_categorys_workflow_and_registered()
    {
        // The draft is unpaid, so submit registers it without a payment step.
        var (categoryId, pending, _) = await SeedDraftAsync(paid: false);
        // The workflow template route needs a signed-in client, and submission needs a template
        // for the category.
        await TemplateAsync(await app.SignInAsync(), categoryId);
        // The body repeats the draft's own values under its `orderId`.
        var body = new { orderId = pending.OrderId, valuesJson = pending.ValuesJson, petentFullName = pending.PetentFullName, petentEmail = pending.PetentEmail, petentContactCnp = pending.PetentContactCnp };
        var response = await app.Client.PostAsJsonAsync($"{Public}/{categoryId}/submit", body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The suffix comes from the category abbreviation and the current year through the
        // registry format.
        Assert.EndsWith($"/CU/{DateTime.Now.Year}", result.GetProperty("registrationNumber").GetString());

        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Submission deletes the draft and writes a register entry on the new flow root folder.
        Assert.False(await db.DmsOnlineFormPendings.AnyAsync(p => p.Id == pending.Id));
        Assert.True(await db.DmsRegisters.AnyAsync(r => r.FileFolderId == result.GetProperty("flowRootFileFolderId").GetInt32()));
        // The draft is gone: a second submit finds nothing.
        Assert.False((await app.Client.PostAsJsonAsync($"{Public}/{categoryId}/submit", body)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task A_form_with_a_company_tax_code_is_registered_with_the_company_as_petitioner()
    {
        var (categoryId, pending, _) = await SeedDraftAsync(paid: false);
        await TemplateAsync(await app.SignInAsync(), categoryId);
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // A `CIF` extra field on the category makes the tax code in the values JSON select a
        // company petitioner.
        db.DmsExtraFields.Add(new DmsExtraField { UnitId = 1, CategoryId = categoryId, Name = "CIF", TypeCode = 1 });
        await db.SaveChangesAsync();
        // The body carries no contact code, unlike the plain submit test.
        var body = new { orderId = pending.OrderId, valuesJson = """{"CIF":"RO14837428"}""", petentFullName = pending.PetentFullName, petentEmail = pending.PetentEmail };
        var response = await app.Client.PostAsJsonAsync($"{Public}/{categoryId}/submit", body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        var folderId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("flowRootFileFolderId").GetInt32();
        // `Single` also checks that no duplicate company exists, even when the ANAF test has
        // already created it. `EndsWith` accepts the code with or without a prefix.
        var company = (await scope.ServiceProvider.GetRequiredService<IDmsAuthDirectory>().GetCompaniesAsync(1)).Single(c => c.Cif!.EndsWith("14837428"));
        var entry = await db.DmsRegisters.FirstAsync(r => r.FileFolderId == folderId);
        Assert.Equal(("company", company.Id), (entry.PetentType, entry.PetentId));
        // A representative is recorded alongside the company.
        Assert.NotNull(entry.PetentRepresentativeId);
    }

    [Fact]
    public async Task A_paid_form_with_a_company_tax_code_is_confirmed_with_the_company_as_petitioner()
    {
        // The draft is paid, so it goes through payment start, the processor and confirm.
        var (categoryId, pending, _) = await SeedDraftAsync();
        await TemplateAsync(await app.SignInAsync(), categoryId);
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        db.DmsExtraFields.Add(new DmsExtraField { UnitId = 1, CategoryId = categoryId, Name = "CIF", TypeCode = 1 });
        (await db.DmsOnlineFormPendings.SingleAsync(p => p.Id == pending.Id)).ValuesJson = """{"CIF":"RO14837428"}""";
        await db.SaveChangesAsync();
        (await app.Client.PostAsJsonAsync($"{Public}/{categoryId}/payment", new { orderId = pending.OrderId, returnUrl = "https://formulare.exemplu.ro/gata" })).EnsureSuccessStatusCode();
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        (await hosts.PostAsync($"/api/Netopia/markPaid?orderId={pending.OrderId}", null)).EnsureSuccessStatusCode();
        var confirmed = await app.Client.PostAsync($"{Public}/{categoryId}/confirm?orderId={pending.OrderId}", null);
        Assert.True(confirmed.IsSuccessStatusCode, await confirmed.Content.ReadAsStringAsync());
        var folderId = (await confirmed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("flowRootFileFolderId").GetInt32();
        var company = (await scope.ServiceProvider.GetRequiredService<IDmsAuthDirectory>().GetCompaniesAsync(1)).Single(c => c.Cif!.EndsWith("14837428"));
        var entry = await db.DmsRegisters.FirstAsync(r => r.FileFolderId == folderId);
        Assert.Equal(("company", company.Id), (entry.PetentType, entry.PetentId));
    }

    [Fact]
    public async Task A_payment_is_started_left_unpaid_and_refused_until_the_processor_reports_it_paid()
    {
        var (categoryId, pending, _) = await SeedDraftAsync();
        var start = await app.Client.PostAsJsonAsync($"{Public}/{categoryId}/payment", new { orderId = pending.OrderId, returnUrl = "https://formulare.exemplu.ro/gata" });
        Assert.True(start.IsSuccessStatusCode, await start.Content.ReadAsStringAsync());
        var paymentUrl = (await start.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("payment").GetProperty("paymentUrl").GetString();
        // The payment URL ends with `/pay/` followed by the order id.
        Assert.EndsWith("/pay/" + pending.OrderId, paymentUrl);

        // The processor has the order, unpaid: confirming it is refused.
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        // The processor holds exactly this order, still unpaid, as the first element of its list.
        var order = (await hosts.GetFromJsonAsync<JsonElement>($"/api/Netopia/payments?orderId={pending.OrderId}"))[0];
        Assert.False(order.GetProperty("isPayed").GetBoolean());
        var refused = await app.Client.PostAsync($"{Public}/{categoryId}/confirm?orderId={pending.OrderId}", null);
        // Confirming an unpaid order is refused with 400 and `PAYMENT_NOT_CONFIRMED`.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("PAYMENT_NOT_CONFIRMED", await refused.Content.ReadAsStringAsync());

        // The test pays the order; confirming registers it, and the payment's effects run after the commit.
        await TemplateAsync(await app.SignInAsync(), categoryId);
        Assert.True((await hosts.PostAsync($"/api/Netopia/markPaid?orderId={pending.OrderId}", null)).IsSuccessStatusCode);
        // A confirmation refused because another one holds the lock leaves that lock in place.
        await SetLockedAsync(pending.Id, true);
        Assert.Contains("PENDING_LOCKED", await (await app.Client.PostAsync($"{Public}/{categoryId}/confirm?orderId={pending.OrderId}", null)).Content.ReadAsStringAsync());
        // Unlocking returns true, so the refused call left the lock as it found it.
        Assert.True(await SetLockedAsync(pending.Id, false));
        var confirmed = await app.Client.PostAsync($"{Public}/{categoryId}/confirm?orderId={pending.OrderId}", null);
        Assert.True(confirmed.IsSuccessStatusCode, await confirmed.Content.ReadAsStringAsync());
        var result = await confirmed.Content.ReadFromJsonAsync<JsonElement>();
        Assert.EndsWith($"/CU/{DateTime.Now.Year}", result.GetProperty("registrationNumber").GetString());
        // The loop runs at least once because its condition starts true, so `payment` is assigned
        // before the assertion.
        DmsOnlineFormPayment payment = null!;
        // Polls up to 120 times at 250 ms, about 30 seconds, until cleanup, email and workflow
        // timestamps are all set. A fresh scope and `AsNoTracking` make each read see current
        // rows.
        for (var i = 0; i < 120 && (payment?.TempCleanedAt == null || payment.EmailSentAt == null || payment.WorkflowProcessedAt == null); i++, await Task.Delay(250))
            using (var scope = app.Factory.Services.CreateScope())
                payment = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsOnlineFormPayments.AsNoTracking().SingleAsync(p => p.OrderId == pending.OrderId);
        // All three post-commit effects finished without recording an error.
        Assert.True(payment.TempCleanedAt != null && payment.EmailSentAt != null && payment.WorkflowProcessedAt != null && payment.LastError == null);
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The registered folder has a workflow step in progress, and the temporary root is
            // gone.
            Assert.True(await db.DmsFilesSteps.AnyAsync(s => s.FileFolderId == result.GetProperty("flowRootFileFolderId").GetInt32() && s.Status == "In Progress"));
            Assert.False(await db.DmsFilesFolders.AnyAsync(f => f.Id == pending.TempRootFolderId));
        }
        // The receipt mail carries the PDF proof; running the effect again sends nothing more.
        Assert.True((await (await app.SignInAsync()).PostAsync($"/api/onlineforms/payment/{pending.OrderId}/effects/email", null)).IsSuccessStatusCode);
        // Mails to the petitioner are filtered to those carrying the order's PDF proof, and
        // `Assert.Single` shows only one was sent.
        var mails = (await hosts.GetFromJsonAsync<JsonElement>("/v3/mail/send?to=ana@exemplu.ro")).EnumerateArray()
            .Where(m => m.GetProperty("attachments").EnumerateArray().Any(a => a.GetString() == $"dovada-plata-{pending.OrderId}.pdf"));
        Assert.Single(mails);
    }

    [Fact]
    public async Task A_draft_paid_at_the_processor_without_a_payment_record_is_adopted_by_the_reconciliation()
    {
        var (categoryId, pending, _) = await SeedDraftAsync();
        await TemplateAsync(await app.SignInAsync(), categoryId);
        // The order reaches the processor and is paid there, without the program's payment start.
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        // The order is created directly at the processor with the fee's 25 RON amount, so the app
        // has no payment record for it.
        var order = new { netopiaAccountData = new { netopiaUrl = "https://secure.mobilpay.ro/pay" }, paymentRequest = new { payment = new { amount = 25m, currency = "RON" } } };
        (await hosts.PostAsJsonAsync($"/api/Netopia/addPayment?unitIdentifier=unit-primaria-exemplu&orderId={pending.OrderId}", order)).EnsureSuccessStatusCode();
        (await hosts.PostAsync($"/api/Netopia/markPaid?orderId={pending.OrderId}", null)).EnsureSuccessStatusCode();

        // `Trigger` enqueues the recurring job by its id now instead of waiting for its schedule.
        app.Factory.Services.GetRequiredService<IRecurringJobManager>().Trigger("online-payments-reconcile");
        DmsOnlineFormPayment? payment = null;
        // `SingleOrDefaultAsync` is used because the record exists only once reconciliation
        // creates it. Polling stops when `CompletedAt` is set.
        for (var i = 0; i < 120 && payment?.CompletedAt == null; i++, await Task.Delay(250))
            using (var scope = app.Factory.Services.CreateScope())
                payment = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().DmsOnlineFormPayments.AsNoTracking().SingleOrDefaultAsync(p => p.OrderId == pending.OrderId);
        // The adopted record takes amount and currency from the fee, and email and payer code from
        // the draft, and is marked paid.
        Assert.Equal((25m, "RON", "ana@exemplu.ro", "2850202123457", true), (payment!.Amount, payment.Currency, payment.Email, payment.PayerCode, payment.PaidAt != null));
        using (var scope = app.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Reconciliation also submitted the draft, since it is gone and registered.
            Assert.False(await db.DmsOnlineFormPendings.AnyAsync(p => p.Id == pending.Id));
            Assert.True(await db.DmsRegisters.AnyAsync(r => r.FileFolderId == payment.FlowRootFileFolderId));
        }
    }

    [Fact]
    public async Task Expired_drafts_are_cleaned_with_their_files()
    {
        // Two expired drafts and one live draft are seeded. The second expired draft is moved to
        // unit 2 below.
        var (_, expired, _) = await SeedDraftAsync(DateTime.Now.AddMinutes(-1));
        var (_, live, _) = await SeedDraftAsync();
        var (_, otherUnit, _) = await SeedDraftAsync(DateTime.Now.AddMinutes(-1));
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // `ExecuteUpdateAsync` writes straight to the database without the change tracker.
        await db.DmsOnlineFormPendings.Where(p => p.Id == otherUnit.Id).ExecuteUpdateAsync(s => s.SetProperty(p => p.UnitId, 2));
        var client = await app.SignInAsync();
        // Cleanup runs through the signed-in admin route.
        Assert.True((await client.PostAsync("/api/onlineforms/cleanup-expired?clientBaseUrl=https://formulare.exemplu.ro", null)).IsSuccessStatusCode);

        // The expired draft and its temporary folder root are deleted while the live draft stays.
        Assert.False(await db.DmsOnlineFormPendings.AnyAsync(p => p.Id == expired.Id));
        Assert.False(await db.DmsFilesFolders.AnyAsync(f => f.Id == expired.TempRootFolderId));
        Assert.True(await db.DmsOnlineFormPendings.AnyAsync(p => p.Id == live.Id));

        // The daily work of every unit: unit 1's cleanup already ran today, unit 2's still runs.
        app.Factory.Services.GetRequiredService<IRecurringJobManager>().Trigger("daily-unit-work");
        // The same context polls with `AnyAsync`, which queries the database on each pass, until
        // the daily job removes unit 2's draft or about 30 seconds pass.
        for (var i = 0; i < 120 && await db.DmsOnlineFormPendings.AnyAsync(p => p.Id == otherUnit.Id); i++) await Task.Delay(250);
        Assert.False(await db.DmsOnlineFormPendings.AnyAsync(p => p.Id == otherUnit.Id));
        // The date-alert test runs unit 1's alerts of today itself: this run's log row goes.
        await db.DmsDmsDailyOperationLogs.Where(l => l.UnitId == 1 && l.OperationType == "ProcessDailyAlerts").ExecuteDeleteAsync();
    }
}
