// Stand-in for the Gma.QrCodeNet.Encoding library, which no registry serves: only the members
// CalreNo calls. The symbol itself is encoded by QRCoder.
using System;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel { L, M, Q, H }

    /// <summary>
    /// The symbol's modules, true for dark, without any quiet zone.
    /// </summary>
    public class BitMatrix
    {
        private readonly bool[,] modules;

        internal BitMatrix(bool[,] modules)
        {
            this.modules = modules;
        }

        public int Width => modules.GetLength(0);

        public bool this[int x, int y] => modules[x, y];
    }

    public class QrCode
    {
        public BitMatrix Matrix { get; internal set; }
    }

    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel level;

        public QrEncoder(ErrorCorrectionLevel level)
        {
            this.level = level;
        }

        public bool TryEncode(string content, out QrCode qrCode)
        {
            qrCode = new QrCode();
            try
            {
                var ecc = (QRCodeGenerator.ECCLevel)Enum.Parse(typeof(QRCodeGenerator.ECCLevel), level.ToString());
                using (QRCodeData data = QRCodeGenerator.GenerateQrCode(content, ecc))
                {
                    // QRCoder's matrix holds a quiet zone of 4 modules on each side; it is left out here.
                    const int quiet = 4;
                    int width = data.ModuleMatrix.Count - 2 * quiet;
                    var modules = new bool[width, width];
                    for (int y = 0; y < width; y++)
                        for (int x = 0; x < width; x++)
                            modules[x, y] = data.ModuleMatrix[y + quiet][x + quiet];
                    qrCode.Matrix = new BitMatrix(modules);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
