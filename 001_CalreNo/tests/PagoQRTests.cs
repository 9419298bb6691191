/*
 * Drives the Mercado Pago QR jobs of Main: putting an order on the point of sale's QR, checking
 * whether its payments cover it, and cancelling it. Payments exist only when a test posts them
 * through Pay, so each step sets up exactly the paid amount it then checks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CalreNo.Business;
using Xunit;

namespace CalreNo.Tests
{
    /// <summary>
    /// The payment QR jobs against the Mercado Pago stand-in, where only a test's own call records
    /// a payment.
    /// </summary>
    public class PagoQRTests
    {
        readonly Main main = new Main();

        static long Pay(string order, string amount)
        {
            using (var http = new HttpClient())
            {
                // The test route records one approved payment of the amount on the order and
                // answers with it as JSON. Its id is what PagoQRConsultar gives back once the
                // order is covered.
                var response = http.PostAsync($"https://localhost:44328/pruebas/pagos?preference_id={order}&amount={amount}", null).Result;
                response.EnsureSuccessStatusCode();
                return System.Text.Json.JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("id").GetInt64();
            }
        }

        [Fact]
        public void PagoQRConsultar_ConfirmsOnlyWhenApprovedPaymentsCoverTheOrder()
        {
            Assert.True(main.PagoQRSolicitar("Venta 1", 1500.5, "REF-1", out string order));
            Assert.NotEmpty(order);

            // There is no payment yet, so the order cannot be confirmed.
            Assert.False(main.PagoQRConsultar(order, out string answer));
            Assert.Equal("No se puede confirmar el pago.", answer);
            Pay(order, "1000.25");
            // Only 1000.25 of 1500.5 has been paid, so the order is still short.
            Assert.False(main.PagoQRConsultar(order, out answer));

            // 1000.25 + 500.25 = 1500.5 covers the order, and the answer is then the id of the
            // last payment.
            long last = Pay(order, "500.25");
            Assert.True(main.PagoQRConsultar(order, out answer));
            Assert.Equal(last.ToString(), answer);

            // 0.1 + 0.2 as doubles is not 0.3.
            Assert.True(main.PagoQRSolicitar("Venta 3", 0.3, "REF-3", out order));
            Pay(order, "0.1");
            last = Pay(order, "0.2");
            Assert.True(main.PagoQRConsultar(order, out answer), answer);
            Assert.Equal(last.ToString(), answer);
        }

        [Fact]
        public async Task PagoQRSolicitar_KeepsTheTokenWhenARefreshFails()
        {
            Assert.True(main.PagoQRSolicitar("Venta 4", 10, "REF-4", out _));
            // A second client once the first has sent requests; the QR of another user is
            // forbidden, and the token refresh that follows fails.
            Assert.Equal(HttpStatusCode.BadRequest, (await new MeliClient().Del("/mpmobile/instore/qr/1/CAJA01")).StatusCode);

            // This succeeds only if Main still holds the token it had before the failed refresh.
            Assert.True(main.PagoQRSolicitar("Venta 5", 10, "REF-5", out string answer), answer);
        }

        [Fact]
        public void PagoQRCancelar_RemovesTheOrderAndLogsASecondCancel()
        {
            Assert.True(main.PagoQRSolicitar("Venta 2", 99, "REF-2", out _));
            // The first cancel removes the order from the QR. The second finds none: the API
            // answers 404, and Main answers "Bad Request" and logs the status.
            Assert.True(main.PagoQRCancelar(out string answer));

            Assert.False(main.PagoQRCancelar(out answer));
            Assert.Equal("Bad Request", answer);
            // The log is the current day's file in the folder of the CalreNo assembly.
            string log = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), $"Log_{DateTime.Today:yyyyMMdd}.txt");
            Assert.Contains("ML DEL NotFound", File.ReadAllText(log));
        }
    }
}
