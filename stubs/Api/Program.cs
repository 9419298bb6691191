// Stand-in for the vendor's web API (invoicing, licence sign-in, versions, messages, updates) on
// https://localhost:44327, and for Mercado Pago on https://localhost:44328 (MercadoPago.cs). State is
// kept in memory; the starting data is data.json. The certificate is made by stubs/start.
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CalreNo.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = X509Certificate2.CreateFromPemFile("../.run/localhost.pem", "../.run/localhost.key");
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(44327, listen => listen.UseHttps(certificate));
    kestrel.ListenLocalhost(44328, listen => listen.UseHttps(certificate));
});
var app = builder.Build();

var data = JsonSerializer.Deserialize<Data>(File.ReadAllText("data.json"));
var state = new object();
var lastNumbers = new Dictionary<(int Tipo, int PtoVenta), long>();
var invoices = new Dictionary<(int Tipo, int PtoVenta, long Nro), (string Fecha, double Total, FERespuesta Cae)>();
var delivered = new HashSet<int>();
foreach (var caea in data.CAEAs)
    SetValidity(caea, $"{caea.Periodo}01");

// Licence sign-in: always refused, 401 without an account and 400 (unpaid) with one.
app.MapPost("/usuarios/loginapp", (LoginApp login) =>
    data.Cuentas.Contains(login.CUIT) ? Results.BadRequest() : Results.Unauthorized());

app.MapGet("/fe/dummy", () => Results.Json("AppServer: OK; DbServer: OK; AuthServer: OK"));

app.MapGet("/fe/puntosventa", () => data.PuntosVenta);

app.MapGet("/fe/caeultimocomprobante", (int TipoComprobante, int PtoVenta) =>
{
    if (!data.PuntosVenta.Any(p => p.Nro == PtoVenta))
        return new FERespuesta { Resultado = false, Error = $"Punto de venta {PtoVenta} inexistente" };
    lock (state)
        return new FERespuesta { Resultado = true, CAE = lastNumbers.GetValueOrDefault((TipoComprobante, PtoVenta)).ToString() };
});

app.MapPost("/fe/caesolicitar", (FEComprobante request) =>
{
    var comprobantes = request.Comprobantes?.ToList() ?? new List<Comprobante>();
    var puntoVenta = data.PuntosVenta.FirstOrDefault(p => p.Nro == request.PtoVenta);
    lock (state)
    {
        string error = puntoVenta == null ? $"Punto de venta {request.PtoVenta} inexistente"
            : puntoVenta.Bloqueado ? $"Punto de venta {request.PtoVenta} bloqueado"
            : request.CantReg != comprobantes.Count ? $"CantReg ({request.CantReg}) no coincide con los comprobantes ({comprobantes.Count})"
            : null;
        long last = lastNumbers.GetValueOrDefault((request.CbteTipo, request.PtoVenta));
        foreach (var c in comprobantes)
        {
            error ??= c.CbteDesde != last + 1 || c.CbteHasta != c.CbteDesde ? $"El comprobante {c.CbteDesde} no sigue al ultimo autorizado ({last})"
                : !Same(c.ImpTotal, c.ImpTotConc + c.ImpNeto + c.ImpOpEx + c.ImpTrib + c.ImpIva) ? "ImpTotal no es la suma de los importes"
                : !Same(c.ImpIva, (c.Ivas ?? new List<Iva>()).Sum(i => i.Importe)) ? "Las alicuotas de IVA no suman ImpIva"
                : !Same(c.ImpTrib, (c.Tributos ?? new List<Tributo>()).Sum(t => t.Importe)) ? "Los tributos no suman ImpTrib"
                : null;
            last = c.CbteDesde;
        }
        if (error != null)
            return new FERespuesta { Resultado = false, Error = error };

        FERespuesta answer = null;
        foreach (var c in comprobantes)
        {
            answer = new FERespuesta
            {
                Resultado = true,
                CAE = NewCode(),
                Vencimiento = DateTime.ParseExact(c.CbteFecha, "yyyyMMdd", null).AddDays(10).ToString("yyyyMMdd")
            };
            invoices[(request.CbteTipo, request.PtoVenta, c.CbteDesde)] = (c.CbteFecha, c.ImpTotal, answer);
        }
        lastNumbers[(request.CbteTipo, request.PtoVenta)] = last;
        return answer;
    }
});

app.MapPost("/fe/caeconsultar", (FEConsulta request) =>
{
    lock (state)
        return invoices.TryGetValue((request.CbteTipo, request.PtoVenta, request.CbteNro), out var found)
            ? found.Cae : new FERespuesta { Resultado = false, Error = $"Comprobante {request.CbteNro} no autorizado" };
});

app.MapPost("/fe/caevalidar", (FEValidacion request) =>
{
    lock (state)
        return invoices.TryGetValue((request.CbteTipo, request.PtoVenta, request.CbteNro), out var found)
                && found.Fecha == request.CbteFch && Same(found.Total, request.ImpTotal) && found.Cae.CAE == request.CodAutorizacion
            ? new FERespuesta { Resultado = true }
            : new FERespuesta { Resultado = false, Error = "No existe un comprobante autorizado con esos datos" };
});

app.MapPost("/fe/caeasolicitar", (int periodo, short orden) =>
{
    if (periodo % 100 is < 1 or > 12 || orden is not (1 or 2))
        return new FECAEARespuesta { Periodo = periodo, Orden = orden, Resultado = false, Error = "Periodo u orden invalido" };
    lock (state)
    {
        var caea = data.CAEAs.FirstOrDefault(c => c.Periodo == periodo && c.Orden == orden);
        if (caea == null)
        {
            caea = new FECAEARespuesta { CAEA = NewCode(), Periodo = periodo, Orden = orden };
            SetValidity(caea, DateTime.Today.ToString("yyyyMMdd"));
            data.CAEAs.Add(caea);
        }
        return caea;
    }
});

app.MapPost("/fe/caeaconsultar", (int periodo, short orden) =>
{
    lock (state)
        return data.CAEAs.FirstOrDefault(c => c.Periodo == periodo && c.Orden == orden)
            ?? new FECAEARespuesta { Periodo = periodo, Orden = orden, Resultado = false, Error = "No se otorgo un CAEA para ese periodo y orden" };
});

app.MapPost("/fe/caeainformarsinmovimiento", (int ptovta, string caea) =>
{
    lock (state)
    {
        var issued = data.CAEAs.FirstOrDefault(c => c.CAEA == caea);
        string error = issued == null ? $"CAEA {caea} no otorgado"
            : !data.PuntosVenta.Any(p => p.Nro == ptovta) ? $"Punto de venta {ptovta} inexistente" : null;
        return new FECAEARespuesta { CAEA = caea, Periodo = issued?.Periodo ?? 0, Orden = issued?.Orden ?? 0, Resultado = error == null, Error = error };
    }
});

app.MapPost("/fe/caeainformar", (FEComprobante request) =>
{
    lock (state)
    {
        var detalle = (request.Comprobantes ?? new List<Comprobante>()).Select(c =>
        {
            var caea = data.CAEAs.FirstOrDefault(x => x.CAEA == c.CAEA);
            string observaciones = caea == null ? $"CAEA {c.CAEA} no otorgado"
                : string.CompareOrdinal(c.CbteFecha, caea.VigDesde) < 0 || string.CompareOrdinal(c.CbteFecha, caea.VigHasta) > 0 ? "Fecha fuera de la vigencia del CAEA"
                : null;
            return new FECAEADetalle { CbteNumero = c.CbteDesde, CbteFecha = c.CbteFecha, CAEA = c.CAEA, Resultado = observaciones == null ? "A" : "R", Observaciones = observaciones };
        }).ToList();
        return new FECAEAInfRta
        {
            CbteTipo = request.CbteTipo, PtoVenta = request.PtoVenta, Detalle = detalle,
            Resultado = detalle.Count > 0 && detalle.All(d => d.Resultado == "A"),
            Error = detalle.Count == 0 ? "No hay comprobantes para informar" : null
        };
    }
});

app.MapGet("/fe/cuitconsultar", (long persona) =>
{
    var found = data.Contribuyentes.FirstOrDefault(c => c.CUIT == persona);
    return found == null ? Results.NotFound() : Results.Ok(found);
});

app.MapGet("/versiones", (string SysGUID) =>
    new VersionesResultado { Resultado = data.Versiones.Select(v => new VersionesNumero { Version = v.Version }).ToList() });

app.MapGet("/versiones/novedades", (string SysGUID, string Version) =>
{
    var version = data.Versiones.FirstOrDefault(v => v.Version == Version);
    return version == null ? Results.NotFound() : Results.Ok(version);
});

app.MapGet("/mensajes", (string SysGUID, string cuit) =>
{
    lock (state)
        return new { Resultado = data.Mensajes.Where(m => m.Cuit == cuit && !delivered.Contains(m.Id)).ToList() };
});

app.MapPost("/mensajes/{id:int}", (int id) =>
{
    lock (state)
        return data.Mensajes.Any(m => m.Id == id) && delivered.Add(id) ? Results.Ok() : Results.NotFound();
});

// The update package of a version: every file under Update/<version>, named by its path relative
// to the package's install folder Update/<version>/market; a file beside that folder so comes out
// as ../name, outside the folder it is unpacked into.
app.MapGet("/Update/market/{version:int}", (int version) =>
{
    string folder = Path.Combine("Update", version.ToString());
    if (!Directory.Exists(folder))
        return Results.NotFound();
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            archive.CreateEntryFromFile(file, Path.GetRelativePath(Path.Combine(folder, "market"), file).Replace('\\', '/'));
    return Results.File(zip.ToArray(), "application/zip", $"{version}.zip");
});

app.MapMercadoPago();
app.Run();

static bool Same(double a, double b) => Math.Abs(a - b) < 0.005;

static string NewCode() => Random.Shared.NextInt64(10_000_000_000_000, 100_000_000_000_000).ToString();

// Orden 1 covers days 1 to 15 of the period, orden 2 the 16th to the month's end; the report is
// due 8 days after.
static void SetValidity(FECAEARespuesta caea, string fecProceso)
{
    var start = new DateTime(caea.Periodo / 100, caea.Periodo % 100, caea.Orden == 1 ? 1 : 16);
    var end = caea.Orden == 1 ? start.AddDays(14) : new DateTime(start.Year, start.Month, DateTime.DaysInMonth(start.Year, start.Month));
    caea.VigDesde = start.ToString("yyyyMMdd");
    caea.VigHasta = end.ToString("yyyyMMdd");
    caea.FecTope = end.AddDays(8).ToString("yyyyMMdd");
    caea.FecProceso = fecProceso;
    caea.Resultado = true;
}

record Mensaje(int Id, string Cuit, string Clave, string Descripcion, DateTime Fecha);

record Data(List<PtoVenta> PuntosVenta, List<Constancia> Contribuyentes, List<string> Cuentas, List<FECAEARespuesta> CAEAs,
    List<Versiones> Versiones, List<Mensaje> Mensajes);
