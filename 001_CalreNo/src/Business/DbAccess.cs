/*
 * Reads electronic-voucher data from SQL Server views and returns it to callers. The voucher
 * methods return named DataSet tables: headers, VAT lines, other taxes, item lines and linked
 * documents. LeerInfoUso returns a monthly count and total of sales invoices. Each public read
 * calls Conectar to open a new connection in the shared cnBase field, runs its queries, and closes
 * that connection through Desconectar in its finally block, so one instance should not run two
 * reads at once. Query errors inside the try blocks are swallowed: the DataSet reads return null,
 * and LeerInfoUso sets Movimientos to -1.
 */
using CalreNo.Models;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace CalreNo.Business
{
    /// <summary>
    /// Disposing closes whatever connection cnBase last held, so a using block also covers a read
    /// that exited without reaching its finally.
    /// </summary>
    class DbAccess : IDisposable
    {
        #region Constructores

        public DbAccess() { }

        #endregion

        #region Objetos

        private string cnString;
        /// <summary>
        /// Holds the connection of the most recent read; each Conectar call assigns a new
        /// SqlConnection here.
        /// </summary>
        protected SqlConnection cnBase;

        #endregion

        #region Metodos

        /// <summary>
        /// Conectar runs before each read's try block, so a missing "ConnDB" entry or a failed Open
        /// reaches the caller as an exception rather than as a null or -1 result.
        /// </summary>
        private void Conectar()
        {
            cnString = System.Configuration.ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString;
            cnBase = new SqlConnection(cnString);
            cnBase.Open();
        }

        /// <summary>
        /// Called only from finally blocks after Conectar succeeded, so cnBase is set; the State
        /// check skips a connection that is already closed.
        /// </summary>
        private void Desconectar()
        {
            if (cnBase.State == ConnectionState.Open)
            {
                cnBase.Close();
            }
        }

        /// <summary>
        /// The null-conditional lets Dispose run on an instance that never read anything; with
        /// disposing false nothing is released, because the class holds only managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                cnBase?.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs five queries keyed by the same id inside one transaction and fills the tables
        /// Comprobantes, IVAs, Tributos, Items and Imputaciones. The composition view is read
        /// twice, split by Letra 'I' for VAT and 'T' for other taxes, and only the tax query
        /// returns Alicuota.
        /// </summary>
        public DataSet LeerComprobante(int IdComprobante)
        {
            Conectar();
            StringBuilder builder;
            DataSet Ds = new DataSet();
            // ReadUncommitted lets these reads see uncommitted rows from other sessions and not
            // wait on their locks.
            SqlTransaction Tran = cnBase.BeginTransaction(IsolationLevel.ReadUncommitted);
            try
            {
                builder = new StringBuilder();
                builder.Append("SELECT CUIT, Tipo, Letra, Numero, Fecha, NoGravado, Neto, Exento, IVA, ImpTributos, Total, PaisDestino, Cliente, Domicilio, ");
                builder.Append("FormaPago, Incoterm, Moneda, Cotizacion, ComprobanteFiscal, Vencimiento, CBU, AnulacionFCE, SistemaMiPyme, Concepto, ");
                builder.Append("FecServDesde, FecServHasta, CondIva ");
                builder.Append("FROM vueMovimientosFE ");
                builder.Append("WHERE IdMovimiento = @Id");
                SqlCommand cmd1 = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = builder.ToString(),
                    CommandType = CommandType.Text,
                };
                // Each command needs its own parameter and its Transaction set, because SqlClient
                // rejects a command on a connection with a pending transaction unless the command
                // is enlisted in it.
                cmd1.Parameters.Add("@Id", SqlDbType.Int).Value = IdComprobante;
                cmd1.Transaction = Tran;
                // ExecuteNonQuery runs the SELECT and discards its rows; Fill below runs the same
                // command again to load them.
                cmd1.ExecuteNonQuery();
                SqlDataAdapter da1 = new SqlDataAdapter(cmd1);
                // If no row matches the id, Fill still creates the table, with no rows, so callers
                // must check Rows.Count as well as checking for null.
                da1.Fill(Ds, "Comprobantes");

                builder = new StringBuilder();
                builder.Append("SELECT Codigo, Nombre, BaseImponible, Importe ");
                builder.Append("FROM vueMovimientosComposicionFE ");
                builder.Append("WHERE Letra = 'I' AND IdMovimiento = @Id ");
                SqlCommand cmd2 = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = builder.ToString(),
                    CommandType = CommandType.Text,
                };
                cmd2.Parameters.Add("@Id", SqlDbType.Int).Value = IdComprobante;
                cmd2.Transaction = Tran;
                cmd2.ExecuteNonQuery();
                SqlDataAdapter da2 = new SqlDataAdapter(cmd2);
                da2.Fill(Ds, "IVAs");

                builder = new StringBuilder();
                builder.Append("SELECT Codigo, Nombre, Alicuota, BaseImponible, Importe ");
                builder.Append("FROM vueMovimientosComposicionFE ");
                builder.Append("WHERE Letra = 'T' AND IdMovimiento = @Id ");
                SqlCommand cmd3 = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = builder.ToString(),
                    CommandType = CommandType.Text,
                };
                cmd3.Parameters.Add("@Id", SqlDbType.Int).Value = IdComprobante;
                cmd3.Transaction = Tran;
                cmd3.ExecuteNonQuery();
                SqlDataAdapter da3 = new SqlDataAdapter(cmd3);
                da3.Fill(Ds, "Tributos");

                builder = new StringBuilder();
                builder.Append("SELECT CodArticulo, Descripcion, Cantidad, ImpUnitario, ImpNeto ");
                builder.Append("FROM vueMovimientosDetalle ");
                builder.Append("WHERE IdMovimiento = @Id ");
                SqlCommand cmd4 = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = builder.ToString(),
                    CommandType = CommandType.Text,
                };
                cmd4.Parameters.Add("@Id", SqlDbType.Int).Value = IdComprobante;
                cmd4.Transaction = Tran;
                cmd4.ExecuteNonQuery();
                SqlDataAdapter da4 = new SqlDataAdapter(cmd4);
                da4.Fill(Ds, "Items");

                // Unlike the other queries, this one matches the id against IdImputacion, not
                // IdMovimiento.
                builder = new StringBuilder();
                builder.Append("SELECT Tipo, Letra, ComprobanteFiscal, Numero, CUIT, Fecha ");
                builder.Append("FROM vueImputacionesFE ");
                builder.Append("WHERE IdImputacion = @Id ");
                SqlCommand cmd5 = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = builder.ToString(),
                    CommandType = CommandType.Text,
                };
                cmd5.Parameters.Add("@Id", SqlDbType.Int).Value = IdComprobante;
                cmd5.Transaction = Tran;
                cmd5.ExecuteNonQuery();
                SqlDataAdapter da5 = new SqlDataAdapter(cmd5);
                da5.Fill(Ds, "Imputaciones");
                // Commit runs only after all five fills; if any query throws, Commit is skipped
                // and the transaction ends when Desconectar closes the connection.
                Tran.Commit();
            }
            catch
            {
                // A failed read gives no DataSet, so callers do not take a partial one for the document.
                Ds = null;
            }
            finally
            {
                Desconectar();
            }
            return Ds;
        }

        /// <summary>
        /// Loads every non-voided voucher whose CAE equals the given CAEA for one ComprobanteFiscal
        /// and one point of sale, together with their VAT, tax and linked-document rows. No Items
        /// table is built, and no transaction is used, so the four queries run as separate reads.
        /// </summary>
        public DataSet LeerComprobantesCAEA(string CAEA, string ComprobanteFiscal, int IdPtoVenta)
        {
            Conectar();
            StringBuilder SB;
            DataSet Ds = new DataSet();
            try
            {
                SB = new StringBuilder();
                SB.Append("SELECT m.IdMovimiento, m.CUIT, m.Tipo, m.Letra, m.Numero, m.Fecha, m.NoGravado, m.Neto, m.Exento, m.IVA, m.ImpTributos, m.Total, m.PaisDestino, m.Cliente, m.Domicilio, ");
                SB.Append("m.FormaPago, m.Incoterm, m.Moneda, m.Cotizacion, m.ComprobanteFiscal, m.Vencimiento, m.CBU, m.AnulacionFCE, m.SistemaMiPyme, m.Concepto, ");
                SB.Append("m.FecServDesde, m.FecServHasta, m.CAE, m.VtoCAE, m.FechaAlta, m.CondIva ");
                SB.Append("FROM vueMovimientosFE m ");
                // The inner join drops any voucher whose CAE has no row in CAEAnticipado, even
                // when it matches all three filters.
                SB.Append("INNER JOIN CAEAnticipado c ON c.CAEA = m.CAE ");
                SB.Append("WHERE m.Anulado = 0 AND m.CAE = @CAEA AND m.ComprobanteFiscal = @ComprobanteFiscal AND m.IdPtoVenta = @IdPtoVenta");
                SqlCommand cmd1 = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = SB.ToString(),
                    CommandType = CommandType.Text,
                };
                cmd1.Parameters.Add("@CAEA", SqlDbType.VarChar).Value = CAEA;
                cmd1.Parameters.Add("@ComprobanteFiscal", SqlDbType.VarChar).Value = ComprobanteFiscal;
                cmd1.Parameters.Add("@IdPtoVenta", SqlDbType.Int).Value = IdPtoVenta;
                cmd1.ExecuteNonQuery();
                SqlDataAdapter da1 = new SqlDataAdapter(cmd1);
                da1.Fill(Ds, "Comprobantes");

                SB = new StringBuilder();
                // Several vouchers can come back, so each child query also returns IdMovimiento so
                // that callers can match its rows to their Comprobantes row.
                SB.Append("SELECT i.IdMovimiento, i.Codigo, i.Nombre, i.BaseImponible, i.Importe ");
                SB.Append("FROM vueMovimientosComposicionFE i ");
                SB.Append("INNER JOIN vueMovimientosFE m ON i.IdMovimiento = m.IdMovimiento ");
                // The child queries repeat the three filters and Anulado = 0 through a join to
                // vueMovimientosFE but do not join CAEAnticipado.
                SB.Append("WHERE i.Letra = 'I' AND m.Anulado = 0 AND m.CAE = @CAEA AND m.ComprobanteFiscal = @ComprobanteFiscal AND m.IdPtoVenta = @IdPtoVenta");
                SqlCommand cmd2 = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = SB.ToString(),
                    CommandType = CommandType.Text,
                };
                cmd2.Parameters.Add("@CAEA", SqlDbType.VarChar).Value = CAEA;
                cmd2.Parameters.Add("@ComprobanteFiscal", SqlDbType.VarChar).Value = ComprobanteFiscal;
                cmd2.Parameters.Add("@IdPtoVenta", SqlDbType.Int).Value = IdPtoVenta;
                cmd2.ExecuteNonQuery();
                SqlDataAdapter da2 = new SqlDataAdapter(cmd2);
                da2.Fill(Ds, "IVAs");

                SB = new StringBuilder();
                SB.Append("SELECT i.IdMovimiento, i.Codigo, i.Nombre, i.Alicuota, i.BaseImponible, i.Importe ");
                SB.Append("FROM vueMovimientosComposicionFE i ");
                SB.Append("INNER JOIN vueMovimientosFE m ON i.IdMovimiento = m.IdMovimiento ");
                SB.Append("WHERE i.Letra = 'T' AND m.Anulado = 0 AND m.CAE = @CAEA AND m.ComprobanteFiscal = @ComprobanteFiscal AND m.IdPtoVenta = @IdPtoVenta");
                SqlCommand cmd3 = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = SB.ToString(),
                    CommandType = CommandType.Text,
                };
                cmd3.Parameters.Add("@CAEA", SqlDbType.VarChar).Value = CAEA;
                cmd3.Parameters.Add("@ComprobanteFiscal", SqlDbType.VarChar).Value = ComprobanteFiscal;
                cmd3.Parameters.Add("@IdPtoVenta", SqlDbType.Int).Value = IdPtoVenta;
                cmd3.ExecuteNonQuery();
                SqlDataAdapter da3 = new SqlDataAdapter(cmd3);
                da3.Fill(Ds, "Tributos");

                SB = new StringBuilder();
                // m.IdMovimiento equals i.IdImputacion through the join, so linked-document rows
                // are keyed the same way as the other child tables.
                SB.Append("SELECT m.IdMovimiento, i.Tipo, i.Letra, i.ComprobanteFiscal, i.Numero, i.CUIT, i.Fecha ");
                SB.Append("FROM vueImputacionesFE i ");
                SB.Append("INNER JOIN vueMovimientosFE m ON i.IdImputacion = m.IdMovimiento ");
                SB.Append("WHERE m.Anulado = 0 AND m.CAE = @CAEA AND m.ComprobanteFiscal = @ComprobanteFiscal AND m.IdPtoVenta = @IdPtoVenta");
                SqlCommand cmd4 = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = SB.ToString(),
                    CommandType = CommandType.Text,
                };
                cmd4.Parameters.Add("@CAEA", SqlDbType.VarChar).Value = CAEA;
                cmd4.Parameters.Add("@ComprobanteFiscal", SqlDbType.VarChar).Value = ComprobanteFiscal;
                cmd4.Parameters.Add("@IdPtoVenta", SqlDbType.Int).Value = IdPtoVenta;
                cmd4.ExecuteNonQuery();
                SqlDataAdapter da4 = new SqlDataAdapter(cmd4);
                da4.Fill(Ds, "Imputaciones");
            }
            catch
            {
                // A failed read gives no DataSet, so callers do not take incomplete tables.
                Ds = null;
            }
            finally
            {
                Desconectar();
            }
            return Ds;
        }

        /// <summary>
        /// Counts non-voided sales invoices (TipoMov 'V', Tipo 'F') dated within one month starting
        /// at Periodo and sums their ImpTotal.
        /// </summary>
        public InfoUso LeerInfoUso(DateTime Periodo)
        {
            Conectar();
            InfoUso iu = new InfoUso { Periodo = Periodo };
            try
            {
                DateTime FechaDesde = Periodo;
                // The range runs from Periodo up to one day before the same day of the next month;
                // for a Periodo on day 1 of a 30-day month, Hasta is day 30, and for a Periodo on
                // day 15, Hasta is day 14 of the following month.
                DateTime FechaHasta = Periodo.AddMonths(1).AddDays(-1);
                var SB = new StringBuilder();
                // An aggregate with no GROUP BY always yields one row; ISNULL turns an empty sum
                // into 0, and the float cast makes the value unbox as double below.
                SB.Append("SELECT COUNT(*) Movimientos, CAST(ISNULL(SUM(m.ImpTotal), 0) as float) Importe ");
                SB.Append("FROM vueMovimientos m ");
                SB.Append("WHERE m.TipoMov = 'V' AND m.Anulado = 0 AND m.Tipo = 'F' ");
                SB.Append("AND m.Fecha BETWEEN @Desde AND @Hasta ");
                SqlCommand cmd = new SqlCommand
                {
                    Connection = cnBase,
                    CommandText = SB.ToString(),
                    CommandType = CommandType.Text
                };
                // SqlDbType.Date drops any time part, and BETWEEN includes both ends, so invoices
                // dated on Hasta are counted.
                cmd.Parameters.Add("@Desde", SqlDbType.Date).Value = FechaDesde;
                cmd.Parameters.Add("@Hasta", SqlDbType.Date).Value = FechaHasta;
                SqlDataReader sdr = cmd.ExecuteReader();
                if (sdr.HasRows)
                {
                    if (sdr.Read())
                    {
                        // COUNT(*) is a SQL int, which matches the (int) unboxing; a count above
                        // int range would make the query fail and land in the catch.
                        iu.Movimientos = (int)sdr["Movimientos"];
                        iu.Importe = (double)sdr["Importe"];
                    }
                }
                else
                {
                    iu.Movimientos = 0;
                    iu.Importe = 0;
                }
                // Closes the reader before Desconectar closes the connection.
                sdr.Close();
            }
            catch
            {
                // A Movimientos value of -1 tells a failed read apart from a month with zero
                // invoices; Importe is 0 in both cases.
                iu.Movimientos = -1;
                iu.Importe = 0;
            }
            finally
            {
                Desconectar();
            }
            return iu;
        }
        #endregion
    }
}
