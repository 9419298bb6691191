-- The host's database as CalreNo and JalbeDex read it: one table for each name their queries
-- read, with just the columns they name. The host's views are plain tables here.
CREATE TABLE vueMovimientosFE (
    IdMovimiento INT PRIMARY KEY,
    IdPtoVenta INT,
    CUIT VARCHAR(11),
    Tipo VARCHAR(2),
    Letra VARCHAR(1),
    Numero VARCHAR(12),
    Fecha DATETIME,
    NoGravado FLOAT,
    Neto FLOAT,
    Exento FLOAT,
    IVA FLOAT,
    ImpTributos DECIMAL(18, 2),
    Total DECIMAL(18, 2),
    PaisDestino VARCHAR(50),
    Cliente VARCHAR(100),
    Domicilio VARCHAR(100),
    FormaPago VARCHAR(50),
    Incoterm VARCHAR(10),
    Moneda VARCHAR(3),
    Cotizacion FLOAT,
    ComprobanteFiscal VARCHAR(3),
    Vencimiento DATETIME,
    CBU VARCHAR(22),
    AnulacionFCE BIT,
    SistemaMiPyme VARCHAR(3),
    Concepto VARCHAR(1),
    FecServDesde DATETIME,
    FecServHasta DATETIME,
    CondIva VARCHAR(2),
    CAE VARCHAR(14),
    VtoCAE DATETIME,
    FechaAlta DATETIME,
    Anulado BIT
);

CREATE TABLE vueMovimientosComposicionFE (
    IdMovimiento INT,
    Letra VARCHAR(1),
    Codigo VARCHAR(3),
    Nombre VARCHAR(50),
    Alicuota FLOAT,
    BaseImponible DECIMAL(18, 2),
    Importe DECIMAL(18, 2)
);

CREATE TABLE vueMovimientosDetalle (
    IdMovimiento INT,
    CodArticulo VARCHAR(20),
    Descripcion VARCHAR(100),
    Cantidad DECIMAL(18, 2),
    ImpUnitario DECIMAL(18, 2),
    ImpNeto DECIMAL(18, 2)
);

CREATE TABLE vueImputacionesFE (
    IdImputacion INT,
    Tipo VARCHAR(2),
    Letra VARCHAR(1),
    ComprobanteFiscal VARCHAR(3),
    Numero VARCHAR(12),
    CUIT VARCHAR(11),
    Fecha DATETIME
);

CREATE TABLE CAEAnticipado (
    CAEA VARCHAR(14) PRIMARY KEY
);

CREATE TABLE vueMovimientos (
    IdMovimiento INT PRIMARY KEY,
    TipoMov VARCHAR(1),
    Tipo VARCHAR(2),
    Fecha DATETIME,
    ImpTotal DECIMAL(18, 2),
    Anulado BIT
);

CREATE TABLE Parametros (
    Nombre VARCHAR(50) PRIMARY KEY,
    Valor VARCHAR(255)
);
