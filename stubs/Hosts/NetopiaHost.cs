// Stand-in for NETOPIA card payments as the program reaches them through the authenticator
// (api/Netopia/*). addPayment keeps the order, unpaid, and answers the processor's payment page
// for it (built from the netopiaUrl the program sends); an order is paid only when a test's own
// call to POST api/Netopia/markPaid says so, and then, as the processor's notice to the sign-in
// server would, the paid order lands in the payments table the program reads
// (dms_auth_netopiapayments_view, DirectoryDb). GET api/Netopia/payments shows the orders with
// their state.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs.Hosts;

public static class NetopiaHost
{
    public static WebApplication MapNetopiaHost(this WebApplication app, DirectoryDb directory)
    {
        var orders = new ConcurrentDictionary<string, JsonObject>();
        var transactions = 1000;
        app.MapPost("/api/Netopia/addPayment", (string unitIdentifier, string orderId, JsonObject body) =>
        {
            var payment = body["paymentRequest"]?["payment"];
            var url = body["netopiaAccountData"]?["netopiaUrl"]?.GetValue<string>();
            if (payment?["amount"]?.GetValue<decimal>() is not > 0 || string.IsNullOrEmpty(url))
                return Results.Json(new { error = new { code = "99", message = "Comanda nu este validă." } });
            orders[orderId] = new JsonObject
            {
                ["orderId"] = orderId, ["unitIdentifier"] = unitIdentifier, ["isPayed"] = false,
                ["value"] = payment["amount"]!.DeepClone(), ["currency"] = payment["currency"]?.DeepClone(),
                ["description"] = payment["description"]?.DeepClone(), ["date"] = DateTime.UtcNow
            };
            return Results.Json(new { payment = new { paymentUrl = $"{url.TrimEnd('/')}/pay/{Uri.EscapeDataString(orderId)}", status = 1 } });
        });
        app.MapPost("/api/Netopia/markPaid", (string orderId) =>
        {
            if (!orders.TryGetValue(orderId, out var order)) return Results.NotFound();
            order["isPayed"] = true;
            order["tranzactionId"] = Interlocked.Increment(ref transactions);
            var unit = directory.Rows(DirectoryDb.Units).FirstOrDefault(u => u["uniqueidentifier"]?.ToString() == order["unitIdentifier"]?.ToString());
            var payment = (JsonObject)order.DeepClone();
            payment["unitId"] = unit?["id"]?.DeepClone();
            payment["payDetails"] = order.ToJsonString();
            directory.Insert(DirectoryDb.Payments, payment);
            return Results.Json(order);
        }).WithDirectory(directory);
        app.MapGet("/api/Netopia/payments", (string? orderId) =>
            Results.Json(orders.Values.Where(o => orderId == null || o["orderId"]!.GetValue<string>() == orderId)));
        return app;
    }
}
