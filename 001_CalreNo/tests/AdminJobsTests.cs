/*
 * Exercises the vendor API jobs of Main, and reads most of their JSON answers back into the model
 * types with Read. The API keeps authorized numbers, issued CAEAs and delivered messages in memory
 * across tests, so several tests depend on what already ran against the same API process. Invoice
 * 2 can be authorized only once, and the message list is empty after one read. Authorize is
 * written to give invoice 1's CAE whichever test reaches it first.
 */
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CalreNo.Models;
using Xunit;

namespace CalreNo.Tests
{
    /// <summary>
    /// One test per vendor API job, through Main as the host calls it, against the API stand-in.
    /// </summary>
    public class AdminJobsTests
    {
        /// <summary>
        /// A CAEA code that the API's starting data lists as issued and that seeded database
        /// invoices carry; in DbAccessTests the same code selects invoice 3.
        /// </summary>
        const string Caea = "71234567890123";
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own Main, while
        /// the API behind it is shared.
        /// </summary>
        readonly Main main = new Main();

        /// <summary>
        /// Uses default System.Text.Json options, so JSON property names must match the model's
        /// property names in case exactly.
        /// </summary>
        static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json);

        string Authorize(int id)
        {
            string cae = null, vto = null, err = null;
            // Requesting first and querying after gives the CAE either way: when another test has
            // already authorized invoice 1, the request fails because its number no longer follows
            // the last one, and the query still returns the stored code.
            main.CAESolicitar(id, ref cae, ref vto, ref err);
            main.CAEConsultar(id, ref cae, ref vto, ref err);
            return cae;
        }

        [Fact]
        public async Task EstadoAfip_GivesTheServiceStatus()
        {
            // EstadoAfip gives the status text itself, without the quotes the API sends it in as a
            // JSON string.
            Assert.Equal("AppServer: OK; DbServer: OK; AuthServer: OK", main.EstadoAfip());
            // A second client once the first has sent requests.
            Assert.Equal("AppServer: OK; DbServer: OK; AuthServer: OK", await new CalreNo.Business.AdminClient().Dummy());
        }

        [Fact]
        public void PuntosVenta_ListsEachPointOfSale()
        {
            // Every entry ends with a semicolon, the last one included, so there is no trailing
            // separator to trim.
            Assert.Equal("3,1,False;4,2,False;5,1,True;", main.PuntosVenta());
        }

        [Fact]
        public void CAEUltimoComprobante_GivesTheLastNumberOrAnErrorForAnUnknownPointOfSale()
        {
            // Type 11 was never authorized at point of sale 4, so the API's last-number lookup
            // falls back to 0, which comes back in the CAE field.
            var known = Read<FERespuesta>(main.CAEUltimoComprobante(11, 4));
            Assert.True(known.Resultado);
            Assert.Equal("0", known.CAE);
            // 9 is not among the points of sale, so the API answers Resultado false before it
            // looks at any number.
            var unknown = Read<FERespuesta>(main.CAEUltimoComprobante(11, 9));
            Assert.False(unknown.Resultado);
            Assert.Contains("inexistente", unknown.Error);
        }

        [Fact]
        public void CAESolicitar_AuthorizesTheSeededInvoiceOnce()
        {
            string cae = null, vto = null, err = null;
            // Passing err as the assertion message shows the API's error if the request fails. The
            // request succeeds only once per API process, because the last numbers live in that
            // process's memory.
            Assert.True(main.CAESolicitar(2, ref cae, ref vto, ref err), err);
            Assert.Matches("^[0-9]{14}$", cae);
            // The expiry is the invoice date plus 10 days, as the API computes it.
            Assert.Equal("20261116", vto);
            // After invoice 2 is authorized, the last number for type 6 at point of sale 3 reads
            // 1.
            Assert.Equal("1", Read<FERespuesta>(main.CAEUltimoComprobante(6, 3)).CAE);

            // Sending the same number again fails the API's rule that each number must be the last
            // one plus one.
            Assert.False(main.CAESolicitar(2, ref cae, ref vto, ref err));
            Assert.Contains("no sigue", err);
        }

        [Fact]
        public void CAESolicitarAndCAEConsultar_AnswerAReadErrorForAnInvoiceNotInTheDatabase()
        {
            string cae = "x", vto = "x", err = null;
            Assert.False(main.CAESolicitar(99, ref cae, ref vto, ref err));
            // When the database read fails, both jobs overwrite cae and vto with empty strings,
            // which is why they start as "x".
            Assert.Equal(("", "", "Error al leer el comprobante"), (cae, vto, err));
            cae = vto = "x"; err = null;
            Assert.False(main.CAEConsultar(99, ref cae, ref vto, ref err));
            Assert.Equal(("", "", "Error al leer el comprobante"), (cae, vto, err));
        }

        [Fact]
        public void CAEConsultar_GivesTheCaeOfAnAuthorizedInvoice()
        {
            // Authorize runs first, so the query has a CAE to find even when this test runs alone.
            string cae = Authorize(1), vto = null, err = null, found = null;
            Assert.True(main.CAEConsultar(1, ref found, ref vto, ref err), err);
            Assert.Equal(cae, found);
            Assert.Equal("20261115", vto);
        }

        [Fact]
        public void CAEValidar_AcceptsOnlyTheAuthorizedData()
        {
            string cae = Authorize(1), err = null;
            // The arguments must match what the API stored for invoice 1: its date, its total of
            // 1225 and its CAE.
            Assert.True(main.CAEValidar("30700000001", "3", "1", "1", "20261105", "1225", cae, "80", "30712345678", ref err), err);
            // A total of 1224 misses 1225 by far more than the API's tolerance of under half a
            // cent, so the check fails and err is filled.
            Assert.False(main.CAEValidar("30700000001", "3", "1", "1", "20261105", "1224", cae, "80", "30712345678", ref err));
            Assert.NotEmpty(err);
        }

        [Fact]
        public void CAEA_RequestsThenQueriesTheAdvanceCode()
        {
            // S requests a CAEA. Orden 2 covers the 16th through the month's last day, which the
            // validity pair checks.
            var issued = Read<FECAEARespuesta>(main.CAEA(202612, 2, "S"));
            Assert.True(issued.Resultado);
            Assert.Matches("^[0-9]{14}$", issued.CAEA);
            Assert.Equal(("20261216", "20261231"), (issued.VigDesde, issued.VigHasta));
            // C only queries. It gives the same code because the API keeps the CAEA it issued for
            // that period and order, and a later S also returns that code instead of a new one.
            Assert.Equal(issued.CAEA, Read<FECAEARespuesta>(main.CAEA(202612, 2, "C")).CAEA);
            // No CAEA was issued for that period and order, so the query fails.
            Assert.False(Read<FECAEARespuesta>(main.CAEA(202701, 1, "C")).Resultado);
        }

        [Fact]
        public void CAEAInformarSinMovimientos_NeedsAnIssuedCaea()
        {
            // This succeeds only when the code is among the API's issued CAEAs and point of sale 4
            // exists; the second code was never issued.
            Assert.True(Read<FECAEARespuesta>(main.CAEAInformarSinMovimientos(4, Caea)).Resultado);
            Assert.False(Read<FECAEARespuesta>(main.CAEAInformarSinMovimientos(4, "70000000000000")).Resultado);
        }

        [Fact]
        public void CAEAInformar_ReportsTheSeededCaeaInvoices()
        {
            // Main reads that CAEA's invoices from the database and reports them. Each detail is
            // accepted ("A") when its date lies within the CAEA's validity.
            var res = Read<FECAEAInfRta>(main.CAEAInformar(Caea, "1", 2, 4));
            Assert.True(res.Resultado, res.Error);
            var detalle = res.Detalle.Single();
            Assert.Equal((1L, "20261103", "A"), (detalle.CbteNumero, detalle.CbteFecha, detalle.Resultado));
        }

        [Fact]
        public void CUITConsultar_FindsAKnownTaxpayerAndReportsAnUnknownOne()
        {
            var known = Read<Constancia>(main.CUITConsultar("30712345678"));
            Assert.Equal(30712345678L, known.CUIT);
            Assert.Equal("ALMACEN SUR SA", known.RazonSocial);
            Assert.Null(known.Errores);
            // The API answers 404 for an unknown CUIT. Main still gives a Constancia holding the
            // asked CUIT, with the response's reason phrase in Errores.
            var unknown = Read<Constancia>(main.CUITConsultar("20999999993"));
            Assert.Equal(20999999993L, unknown.CUIT);
            Assert.Equal("Not Found", unknown.Errores);
        }

        [Fact]
        public void VersionesListar_ListsTheVersions()
        {
            // Versions come back in the order of the API's starting data.
            Assert.Equal(new[] { "300", "301" }, Read<VersionesResultado>(main.VersionesListar("sys")).Resultado.Select(v => v.Version));
        }

        [Fact]
        public void VersionesNovedad_GivesTheNotesOfAKnownVersion()
        {
            Assert.Equal("Cobro con QR de Mercado Pago.", Read<Versiones>(main.VersionesNovedad("sys", "301")).Notas);
            // An unknown version is a 404 at the API, and it comes back as an object with no
            // Version.
            Assert.Null(Read<Versiones>(main.VersionesNovedad("sys", "299")).Version);
        }

        [Fact]
        public void Mensajes_ConfirmsDeliverySoASecondCallGivesNone()
        {
            // Reading the messages confirms each one to the API, which leaves it out of later
            // lists. The second call is therefore empty, and the first gives these two only once
            // per API process.
            Assert.Equal(new[] { 1, 2 }, Read<MensajesResultado>(main.Mensajes("sys", "30712345678")).Resultado.Select(m => m.Id));
            Assert.Empty(Read<MensajesResultado>(main.Mensajes("sys", "30712345678")).Resultado);
        }
    }
}
