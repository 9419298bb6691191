/*
 * Checks three database reads the jobs rest on: a whole invoice with its child tables, the live
 * invoices of one CAEA, and a period's usage totals. Each test reads the seeded rows through a new
 * DbAccess, so the expected values follow the seed data.
 */
using System;
using System.Data;
using System.Linq;
using CalreNo.Business;
using Xunit;

namespace CalreNo.Tests
{
    /// <summary>
    /// The reads the jobs rest on, against the SQL Server stand-in and its seed data.
    /// </summary>
    public class DbAccessTests
    {
        [Fact]
        public void LeerComprobante_GivesTheInvoiceWithItsLinesAndImputations()
        {
            // Every child table comes back in the same DataSet under a fixed name. A table missing
            // from it gives null, and the Rows lookup then throws.
            DataSet ds = new DbAccess().LeerComprobante(1);

            DataRow invoice = ds.Tables["Comprobantes"].Rows.Cast<DataRow>().Single();
            Assert.Equal("000300000001", invoice.Field<string>("Numero"));
            // Total is read as decimal but IVA as double. Each column must be asked for with the
            // type it holds, because Field<T> throws on a mismatch.
            Assert.Equal(1225m, invoice.Field<decimal>("Total"));
            Assert.Equal(210d, invoice.Field<double>("IVA"));
            Assert.False(invoice.Field<bool>("AnulacionFCE"));
            Assert.Equal(new DateTime(2026, 11, 5), invoice.Field<DateTime>("Fecha"));
            Assert.Equal(210m, ds.Tables["IVAs"].Rows.Cast<DataRow>().Single().Field<decimal>("Importe"));
            DataRow tributo = ds.Tables["Tributos"].Rows.Cast<DataRow>().Single();
            Assert.Equal(1.5, tributo.Field<double>("Alicuota"));
            Assert.Equal(15m, tributo.Field<decimal>("Importe"));
            Assert.Equal(2, ds.Tables["Items"].Rows.Count);
            // The single imputation row carries the number of the invoice this one refers to.
            Assert.Equal("000300000000", ds.Tables["Imputaciones"].Rows.Cast<DataRow>().Single().Field<string>("Numero"));
        }

        [Fact]
        public void LeerComprobantesCAEA_GivesOnlyTheLiveInvoicesOfThatCaeaTypeAndPointOfSale()
        {
            DataSet ds = new DbAccess().LeerComprobantesCAEA("71234567890123", "1", 2);

            // Only invoice 3 matches the code, type "1" and point of sale 2.
            Assert.Equal(new[] { 3 }, ds.Tables["Comprobantes"].Rows.Cast<DataRow>().Select(r => r.Field<int>("IdMovimiento")));
            // FechaAlta keeps the time of day, not only the date.
            Assert.Equal(new DateTime(2026, 11, 3, 11, 30, 45), ds.Tables["Comprobantes"].Rows[0].Field<DateTime>("FechaAlta"));
            // The annulled invoice 4 has tax rows too; they stay out with it.
            Assert.Equal(new[] { 3 }, ds.Tables["IVAs"].Rows.Cast<DataRow>().Select(r => r.Field<int>("IdMovimiento")));
            // Invoice 3 has no tribute rows, so this table exists but is empty.
            Assert.Empty(ds.Tables["Tributos"].Rows);
            Assert.Equal(3, ds.Tables["Imputaciones"].Rows.Cast<DataRow>().Single().Field<int>("IdMovimiento"));
        }

        [Fact]
        public void LeerInfoUso_CountsAndSumsOnlyLiveInvoiceSalesOfThePeriod()
        {
            var info = new DbAccess().LeerInfoUso(new DateTime(2026, 10, 1));

            // Only live sales invoices from the given month on are counted. The sum is a double,
            // so it is compared to 6 decimal places.
            Assert.Equal(3, info.Movimientos);
            Assert.Equal(1750.5, info.Importe, 6);
        }
    }
}
