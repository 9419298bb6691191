/*
 * Checks that CAEQRCode writes the invoice QR as a bitmap file and returns its path, by decoding
 * the image back to its JSON payload, and that a non-numeric CUIT gives an empty string.
 */
using System;
using System.Drawing;
using System.Text;
using System.Text.Json;
using CalreNo;
using Xunit;
using ZXing;

namespace CalreNo.Tests
{
    public class QRCodeTests
    {
        [Fact]
        public void CAEQRCode_WritesA120PixelBitmapHoldingTheInvoiceQr()
        {
            string path = new Main().CAEQRCode("2026-11-05", "20123456786", "3", "1", "42", "1210.50", "PES", "1", "80", "30712345678", "71234567890123", 42);

            // The file name is the last argument, 42, zero-padded to 10 digits.
            Assert.EndsWith("0000000042.bmp", path);
            using (var image = new Bitmap(path))
            {
                Assert.Equal(120, image.Width);
                Assert.Equal(120, image.Height);
                // PureBarcode tells ZXing the image holds only the code, so it does not search the
                // image for it.
                var reader = new BarcodeReader { Options = { PureBarcode = true } };
                string text = reader.Decode(image).Text;
                const string prefix = "https://www.afip.gob.ar/fe/qr/?p=";
                Assert.StartsWith(prefix, text);
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(text.Substring(prefix.Length)));
                // Numeric fields are written without quotes. importe keeps the text it was given,
                // trailing zero included. tipoCodAut is E for a CAE.
                Assert.Equal("{\"ver\":1,\"fecha\":\"2026-11-05\",\"cuit\":20123456786,\"ptoVta\":3,\"tipoCmp\":1,\"nroCmp\":42,"
                    + "\"importe\":1210.50,\"moneda\":\"PES\",\"ctz\":1,\"tipoDocRec\":80,\"nroDocRec\":30712345678,"
                    + "\"tipoCodAut\":\"E\",\"codAut\":71234567890123}", json);
            }
        }

        [Fact]
        public void CAEQRCode_NonNumericCuitGivesEmpty()
        {
            Assert.Equal(string.Empty, new Main().CAEQRCode("2026-11-05", "no", "3", "1", "42", "1", "PES", "1", "80", "1", "1", 43));
        }
    }
}
