// Stand-in for the Gma.QrCodeNet.Encoding library's renderer: draws a BitMatrix with System.Drawing.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public enum QuietZoneModules { Zero = 0, Two = 2, Four = 4 }

    /// <summary>
    /// The image's side in pixels, whatever the number of modules, and the light margin in modules.
    /// </summary>
    public class FixedCodeSize
    {
        public FixedCodeSize(int qrCodeWidth, QuietZoneModules quietZoneModules)
        {
            QrCodeWidth = qrCodeWidth;
            QuietZoneModules = quietZoneModules;
        }

        public int QrCodeWidth { get; }

        public QuietZoneModules QuietZoneModules { get; }
    }

    public class GraphicsRenderer
    {
        private readonly FixedCodeSize size;
        private readonly Brush darkBrush;
        private readonly Brush lightBrush;

        public GraphicsRenderer(FixedCodeSize size, Brush darkBrush, Brush lightBrush)
        {
            this.size = size;
            this.darkBrush = darkBrush;
            this.lightBrush = lightBrush;
        }

        public void WriteToStream(BitMatrix matrix, ImageFormat imageFormat, Stream stream)
        {
            int pixels = size.QrCodeWidth;
            int quiet = (int)size.QuietZoneModules;
            // Every module gets the same whole number of pixels, at least one, and the code is
            // centred in the image, the pixels left over staying light.
            int unit = System.Math.Max(1, pixels / (matrix.Width + 2 * quiet));
            int offset = (pixels - unit * matrix.Width) / 2;
            using (var bitmap = new Bitmap(pixels, pixels))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.FillRectangle(lightBrush, 0, 0, pixels, pixels);
                    for (int y = 0; y < matrix.Width; y++)
                        for (int x = 0; x < matrix.Width; x++)
                            if (matrix[x, y])
                                g.FillRectangle(darkBrush, offset + x * unit, offset + y * unit, unit, unit);
                }
                bitmap.Save(stream, imageFormat);
            }
        }
    }
}
