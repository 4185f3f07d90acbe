/*
 * Entry point for the registration routes. It runs the two partial mappers for registers and
 * online forms, then adds the OnlineFormTaxService tax routes to a second /api/onlineforms group
 * that also goes through RequireDmsUser. It returns the builder so calls can be chained.
 */
using LandeLor.Authenticator;
using LandeLor.Services;
using SyviTecDB.Models.ContextGeneral;

namespace LandeLor.Endpoints
{
    public static partial class RegistrationEndpoints
    {
        /// <summary>Registration and online forms: routes under /api/...</summary>
        public static IEndpointRouteBuilder MapRegistrationEndpoints(this IEndpointRouteBuilder app)
        {
            MapRegisters(app);
            MapOnlineForms(app);

            var forms = app.MapGroup("/api/onlineforms").RequireDmsUser();
            forms.MapGet("/tax/options", (HttpContext http, OnlineFormTaxService tax) => tax.GetOptions(http.DmsUser()!.UnitId));
            forms.MapGet("/tax/taxes", async (HttpContext http, OnlineFormTaxService tax) =>
            {
                // Repacked into an anonymous object for the same reason as /next-number: tuple
                // fields would not serialize under their names.
                var (enabled, taxes, useAmount) = await tax.GetTaxes(http.DmsUser()!.UnitId);
                return new { enabled, taxes, useAmount };
            });
            // requireEnabled is an optional query flag, true when absent. The handler answers 200
            // with no body once validation returns; if validation throws, the exception propagates
            // instead.
            forms.MapPost("/tax/validate", async (HttpContext http, OnlineFormTaxService tax, bool requireEnabled = true) =>
            {
                await tax.ValidatePaymentConfiguration(http.DmsUser()!.UnitId, requireEnabled);
                return Results.Ok();
            });
            // Minimal APIs infer a single JSON body per handler, so the payment and its
            // DirectoryNetopiaPayment arrive wrapped together in TaxConfirmRequest.
            forms.MapPost("/tax/confirm", (TaxConfirmRequest body, OnlineFormTaxService tax) => tax.Confirm(body.Payment, body.Netopia));
            return app;
        }

        /// <summary>The register routes (RegistrationEndpoints.Registers.cs, joined with RegistrationService).</summary>
        static partial void MapRegisters(IEndpointRouteBuilder app);

        /// <summary>The online-form routes (RegistrationEndpoints.OnlineForms.cs, joined with OnlineFormsService).</summary>
        static partial void MapOnlineForms(IEndpointRouteBuilder app);

        public record TaxConfirmRequest(DmsOnlineFormPayment Payment, DirectoryNetopiaPayment Netopia);
    }
}
