/*
 * Exercises unit 2's tax-module integration through the HTTP API. UnitWithTaxModuleAsync prepares
 * state before each test. It switches on both tax flags in the unit's DmsConfig and replaces the
 * unit's row in the tax credentials view with one whose JSON settings either include or omit the
 * payment-confirmation fields. It then signs in as the unit's seed user. The first test reads
 * options and taxes and expects the setup check to fail without confirmation settings. The second
 * expects confirm to be refused for an unpaid payment record and, once the record is paid, looks
 * for the confirmation among those the external hosts recorded.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LandeLor.Authenticator;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SyviTecDB.Models;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Tests;

/// <summary>The tax module of unit 2 (seed user ion.ionescu): options, taxes, setup check, payment confirmation.</summary>
[Collection(nameof(AppCollection))]
public class RegistrationTestsTax(AppFixture app)
{
    /// <summary>
    /// These become the row's login request and response templates. They are plain constants, not
    /// interpolated strings, so the doubled-brace placeholders reach the database literally.
    /// </summary>
    private const string LoginRequest = "{\"username\":\"{{username}}\",\"password\":\"{{password}}\"}";
    private const string LoginResponse = "{\"data\":{\"token\":\"{{token}}\"}}";

    /// <summary>
    /// withConfirm decides whether the stored settings carry ConfirmPaymentUrl and the payment
    /// profile fields, which decide whether the validate endpoint answers OK or 400.
    /// </summary>
    private async Task<HttpClient> UnitWithTaxModuleAsync(bool withConfirm)
    {
        using var scope = app.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var config = await db.DmsConfigs.FirstOrDefaultAsync(c => c.UnitId == 2);
        // The config is created only when the unit has none, so setup works whether or not an
        // earlier test inserted one. The assignment inside Add keeps the reference that the flag
        // updates below change.
        if (config == null) db.DmsConfigs.Add(config = new DmsConfig { UnitId = 2 });
        config.IsTaxModuleIntegrationEnabled = true;
        config.UseTaxModuleAmount = true;
        await db.SaveChangesAsync();
        var settings = withConfirm
            ? """{"NoDebitTaxUrl":"/taxe/taxe-fara-debit","ConfirmPaymentUrl":"/taxe/confirmare-plata","PaymentProfileId":3,"PaymentOrderType":1}"""
            : """{"NoDebitTaxUrl":"/taxe/taxe-fara-debit"}""";
        // The credentials live in a separate context over a view, so the row is written with raw
        // SQL rather than through tracked entities.
        var views = scope.ServiceProvider.GetRequiredService<DmsAuthViewsContext>();
        // Deleting first leaves exactly one credentials row for unit 2, whichever of the two tests
        // ran before in the shared database.
        await views.Database.ExecuteSqlRawAsync("DELETE FROM dms_auth_taxcredentials_view WHERE \"UnitId\" = 2");
        // ExecuteSqlInterpolatedAsync sends each interpolated value as a parameter, so the JSON
        // settings and templates need no SQL quoting. The Id is 21 with confirmation settings and
        // 20 without.
        await views.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT INTO dms_auth_taxcredentials_view ("Id", "UnitId", "URLApi", "URLLogin", "ClientId", "ClientPassword", "JsonSettings", "LoginRequestTemplate", "LoginResponseTemplate")
            VALUES ({(withConfirm ? 21 : 20)}, 2, 'https://taxe.exemplu.ro', '/taxe/login', 'taxe-dms', 'taxe123', {settings},
                    {LoginRequest}, {LoginResponse})
            """);
        return await app.SignInAsync("ion.ionescu", "parola123");
    }

    [Fact]
    public async Task Taxes_are_read_from_the_tax_module_when_the_unit_enables_it()
    {
        var client = await UnitWithTaxModuleAsync(withConfirm: false);
        // Both option flags reflect the DmsConfig values saved during setup.
        var options = await client.GetFromJsonAsync<JsonElement>("/api/onlineforms/tax/options");
        Assert.True(options.GetProperty("enabled").GetBoolean());
        Assert.True(options.GetProperty("useTaxModuleAmount").GetBoolean());

        var result = await client.GetFromJsonAsync<JsonElement>("/api/onlineforms/tax/taxes");
        // Only the first returned tax is checked; the amount is compared as a decimal, so 25 and
        // 25.00 are equal.
        var tax = result.GetProperty("taxes").EnumerateArray().First();
        Assert.Equal("101", tax.GetProperty("taxCode").GetString());
        Assert.Equal(25.00m, tax.GetProperty("amount").GetDecimal());

        // Without the confirmation settings no payment may be taken.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/onlineforms/tax/validate", null)).StatusCode);
    }

    [Fact]
    public async Task Only_a_verified_payment_is_confirmed_to_the_tax_module()
    {
        var client = await UnitWithTaxModuleAsync(withConfirm: true);
        // With ConfirmPaymentUrl in the settings the same check that failed in the first test now
        // passes.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/onlineforms/tax/validate", null)).StatusCode);
        // A fresh order id lets the test find its own confirmation among everything the hosts have
        // recorded.
        var orderId = Guid.NewGuid().ToString();
        var payment = new DmsOnlineFormPayment { OrderId = orderId, UnitId = 2, CategoryId = 5, Amount = 25m, TaxCode = "101", TaxName = "Taxă certificat de urbanism", PayerCode = "1790303123458", FullName = "Ion Ionescu", PaidAt = DateTime.UtcNow };
        var unpaid = new DirectoryNetopiaPayment { OrderId = orderId, UnitId = 2, IsPayed = false, Date = DateTime.UtcNow, TranzactionId = 7 };
        // The payment record says unpaid, so confirmation must be refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/onlineforms/tax/confirm", new { payment, netopia = unpaid })).StatusCode);

        // Only the paid flag changes between the two posts, which isolates it as the reason for
        // the refusal.
        unpaid.IsPayed = true;
        var response = await client.PostAsJsonAsync("/api/onlineforms/tax/confirm", new { payment, netopia = unpaid });
        Assert.True(await response.Content.ReadFromJsonAsync<bool>());
        using var hosts = new HttpClient { BaseAddress = new Uri(app.HostsAddress) };
        // Single requires exactly one recorded confirmation whose observatii text contains this
        // order id. The payer code must arrive as cod_plata, and tax code "101", sent as a string,
        // must arrive as integer cheie_taxa 101.
        var recorded = (await hosts.GetFromJsonAsync<JsonElement>("/taxe/confirmari")).EnumerateArray()
            .Single(c => c.GetProperty("observatii").GetString()!.Contains(orderId));
        Assert.Equal("1790303123458", recorded.GetProperty("cod_plata").GetString());
        Assert.Equal(101, recorded.GetProperty("obligations")[0].GetProperty("cheie_taxa").GetInt32());
    }
}
