// Stand-in for Mercado Pago's in-store QR and merchant orders, a billing service: every order stays
// unpaid unless a test records a payment through /pruebas/pagos, a route only tests call.
using CalreNo.Models;

static class MercadoPago
{
    class Order
    {
        public string Id;
        public double Total;
        public List<Payment> Payments = new();

        public bool Paid => Payments.Where(p => p.status == "approved").Sum(p => p.total_paid_amount) >= Total;
    }

    public static void MapMercadoPago(this WebApplication app)
    {
        var orders = new Dictionary<string, Order>();
        var onQr = new Dictionary<string, Order>();
        long nextPayment = 1_000_000_001;
        var host = app.MapGroup("").RequireHost("*:44328");
        // As the real service: a request without a bearer token is refused, and one on the QR of a
        // user other than the token's (the text after its last '-') is forbidden.
        var routes = host.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            string token = context.HttpContext.Request.Headers.Authorization.ToString();
            if (!token.StartsWith("Bearer ") || token.Length == "Bearer ".Length)
                return Results.Unauthorized();
            var userId = context.HttpContext.Request.RouteValues["userId"];
            if (userId != null && !token.EndsWith("-" + userId))
                return Results.StatusCode(403);
            return await next(context);
        });

        // Puts a new order on the point of sale's QR, replacing the one there.
        routes.MapPost("/mpmobile/instore/qr/{userId}/{posId}", (string userId, string posId, QRRequest request) =>
        {
            var order = new Order { Id = Guid.NewGuid().ToString("N"), Total = request.items.Sum(i => i.unit_price * i.quantity) };
            lock (orders)
            {
                orders[order.Id] = order;
                onQr[$"{userId}/{posId}"] = order;
            }
            return new QRResponse { id = order.Id };
        });

        routes.MapGet("/merchant_orders/search", (string preference_id) =>
        {
            lock (orders)
                return new
                {
                    elements = orders.Values.Where(o => o.Id == preference_id).Select(o => new MerchantOrder
                    {
                        order_status = o.Paid ? "paid" : "payment_required",
                        total_amount = o.Total,
                        payments = o.Payments
                    }).ToList()
                };
        });

        routes.MapDelete("/mpmobile/instore/qr/{userId}/{posId}", (string userId, string posId) =>
        {
            lock (orders)
                return onQr.Remove($"{userId}/{posId}") ? Results.Ok() : Results.NotFound();
        });

        // Only tests call this: records an approved payment of the amount on the order.
        host.MapPost("/pruebas/pagos", (string preference_id, double amount) =>
        {
            lock (orders)
            {
                if (!orders.TryGetValue(preference_id, out var order))
                    return Results.NotFound();
                var payment = new Payment { id = nextPayment++, status = "approved", total_paid_amount = amount };
                order.Payments.Add(payment);
                return Results.Ok(payment);
            }
        });
    }
}
