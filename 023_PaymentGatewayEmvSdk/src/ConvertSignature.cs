using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PaymentGateway.EmvSdk
{
    public static class ConvertSignature
    {
        /// <summary>
        /// The terminal's signature is a run of points, three ASCII characters a point, each
        /// character carrying 6 bits above 0x30: 18 bits, x the high 9 and y the low 9. A point of
        /// all ones lifts the pen. Consecutive points are joined by lines on a 512 x 256 white image,
        /// returned as the hex of its PNG file; no points give "".
        /// </summary>
        public static string From3ByteACIIToPNG(byte[] ascii3Byte)
        {
            if (ascii3Byte.Length < 3)
            {
                return "";
            }
            using (Bitmap image = new Bitmap(512, 256))
            using (Graphics graphics = Graphics.FromImage(image))
            using (MemoryStream png = new MemoryStream())
            {
                graphics.Clear(Color.White);
                Point? last = null;
                for (int i = 0; i + 2 < ascii3Byte.Length; i += 3)
                {
                    int v = ((ascii3Byte[i] - 0x30) << 12) | ((ascii3Byte[i + 1] - 0x30) << 6) | (ascii3Byte[i + 2] - 0x30);
                    if (v == 0x3FFFF)
                    {
                        last = null;
                        continue;
                    }
                    Point point = new Point(v >> 9, v & 0x1FF);
                    if (last.HasValue)
                    {
                        graphics.DrawLine(Pens.Black, last.Value, point);
                    }
                    last = point;
                }
                image.Save(png, ImageFormat.Png);
                return BinaryUtil.ByteArrayToHexString(png.ToArray());
            }
        }
    }
}
