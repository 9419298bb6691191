-- Starting data of the SQL Server stand-in. Dates at midnight are written without a time, as
-- SQL Server compares a date with them.
INSERT INTO Parametros (Nombre, Valor) VALUES ('VERSION', '301');

-- 1: Factura A, point of sale 3, number 1; 2: Factura B, point of sale 3, number 1.
-- 3 to 6 are under CAEA 71234567890123 (point of sale 4): 4 is annulled, 5 is another type,
-- 6 another point of sale.
INSERT INTO vueMovimientosFE (IdMovimiento, IdPtoVenta, CUIT, Tipo, Letra, Numero, Fecha, NoGravado, Neto, Exento, IVA,
    ImpTributos, Total, PaisDestino, Cliente, Domicilio, FormaPago, Incoterm, Moneda, Cotizacion, ComprobanteFiscal,
    Vencimiento, CBU, AnulacionFCE, SistemaMiPyme, Concepto, FecServDesde, FecServHasta, CondIva, CAE, VtoCAE, FechaAlta, Anulado) VALUES
(1, 1, '30712345678', 'F', 'A', '000300000001', '2026-11-05', 0, 1000, 0, 210, 15, 1225, NULL, 'Almacen Sur SA', 'Mitre 100', 'Contado', NULL, 'PES', 1, '1', '2026-11-15', NULL, 0, 'N', '1', '2026-11-05', '2026-11-05', '1', NULL, NULL, '2026-11-05 10:15:00', 0),
(2, 1, '20123456786', 'F', 'B', '000300000001', '2026-11-06', 0, 500, 0, 105, 0, 605, NULL, 'Juan Perez', 'Belgrano 20', 'Contado', NULL, 'PES', 1, '6', '2026-11-16', NULL, 0, 'N', '1', '2026-11-06', '2026-11-06', '5', NULL, NULL, '2026-11-06 09:00:00', 0),
(3, 2, '30712345678', 'F', 'A', '000400000001', '2026-11-03', 0, 200, 0, 42, 0, 242, NULL, 'Almacen Sur SA', 'Mitre 100', 'Contado', NULL, 'PES', 1, '1', '2026-11-13', NULL, 0, 'N', '1', '2026-11-03', '2026-11-03', '1', '71234567890123', '2026-11-30', '2026-11-03 11:30:45', 0),
(4, 2, '30712345678', 'F', 'A', '000400000002', '2026-11-04', 0, 100, 0, 21, 0, 121, NULL, 'Almacen Sur SA', 'Mitre 100', 'Contado', NULL, 'PES', 1, '1', '2026-11-14', NULL, 0, 'N', '1', '2026-11-04', '2026-11-04', '1', '71234567890123', '2026-11-30', '2026-11-04 12:00:00', 1),
(5, 2, '20123456786', 'F', 'B', '000400000001', '2026-11-04', 0, 100, 0, 21, 0, 121, NULL, 'Juan Perez', 'Belgrano 20', 'Contado', NULL, 'PES', 1, '6', '2026-11-14', NULL, 0, 'N', '1', '2026-11-04', '2026-11-04', '5', '71234567890123', '2026-11-30', '2026-11-04 12:30:00', 0),
(6, 3, '30712345678', 'F', 'A', '000500000001', '2026-11-04', 0, 100, 0, 21, 0, 121, NULL, 'Almacen Sur SA', 'Mitre 100', 'Contado', NULL, 'PES', 1, '1', '2026-11-14', NULL, 0, 'N', '1', '2026-11-04', '2026-11-04', '1', '71234567890123', '2026-11-30', '2026-11-04 13:00:00', 0);

INSERT INTO vueMovimientosComposicionFE (IdMovimiento, Letra, Codigo, Nombre, Alicuota, BaseImponible, Importe) VALUES
(1, 'I', '5', 'IVA 21%', 21, 1000, 210),
(1, 'T', '2', 'Percepcion IIBB', 1.5, 1000, 15),
(2, 'I', '5', 'IVA 21%', 21, 500, 105),
(3, 'I', '5', 'IVA 21%', 21, 200, 42),
(4, 'I', '5', 'IVA 21%', 21, 100, 21),
(5, 'I', '5', 'IVA 21%', 21, 100, 21),
(6, 'I', '5', 'IVA 21%', 21, 100, 21);

INSERT INTO vueMovimientosDetalle (IdMovimiento, CodArticulo, Descripcion, Cantidad, ImpUnitario, ImpNeto) VALUES
(1, 'A001', 'Yerba 1kg', 10, 60, 600),
(1, 'A002', 'Azucar 1kg', 20, 20, 400),
(2, 'A001', 'Yerba 1kg', 5, 100, 500),
(3, 'A003', 'Cafe 500g', 2, 100, 200);

-- Invoices 1 and 3 each link an earlier one.
INSERT INTO vueImputacionesFE (IdImputacion, Tipo, Letra, ComprobanteFiscal, Numero, CUIT, Fecha) VALUES
(1, 'F', 'A', '1', '000300000000', '30712345678', '2026-10-20'),
(3, 'F', 'A', '1', '000400000000', '30712345678', '2026-10-21');

INSERT INTO CAEAnticipado (CAEA) VALUES ('71234567890123');

-- October 2026: three non-annulled 'F' sales count (1000 + 500.50 + 250), the rest do not.
INSERT INTO vueMovimientos (IdMovimiento, TipoMov, Tipo, Fecha, ImpTotal, Anulado) VALUES
(101, 'V', 'F', '2026-10-01', 1000, 0),
(102, 'V', 'F', '2026-10-15 18:30:00', 500.50, 0),
(103, 'V', 'F', '2026-10-31', 250, 0),
(104, 'V', 'F', '2026-10-20', 800, 1),
(105, 'V', 'NC', '2026-10-21', 300, 0),
(106, 'C', 'F', '2026-10-22', 700, 0),
(107, 'V', 'F', '2026-11-01', 900, 0),
(108, 'V', 'F', '2026-09-30', 400, 0);
