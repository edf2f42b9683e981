using System.Drawing;
using System.Runtime.InteropServices;

namespace Brarafen.Video;

/// <summary>
/// BGRA and NV12 conversion on the CPU, for adapters without a video processor. NV12 here is
/// BT.709 at studio range (16-235), the colour space the video processor path uses.
/// </summary>
public static class CpuConvert
{
    /// <summary>Scales a BGRA picture (nearest pixel) to <paramref name="width"/>×<paramref name="height"/> NV12, packed at that width.</summary>
    public static void BgraToNv12(IntPtr source, int pitch, int sourceWidth, int sourceHeight, byte[] nv12, int width, int height)
    {
        var row = new byte[sourceWidth * 4];
        var rows = new byte[2][];
        int uv = width * height;
        for (int y = 0; y < height; y++)
        {
            Marshal.Copy(source + (int)((long)y * sourceHeight / height) * pitch, row, 0, row.Length);
            var line = rows[y & 1] ??= new byte[width * 4];
            for (int x = 0; x < width; x++)
            {
                int s = (int)((long)x * sourceWidth / width) * 4;
                byte b = row[s], g = row[s + 1], r = row[s + 2];
                Buffer.BlockCopy(row, s, line, x * 4, 4);
                nv12[y * width + x] = (byte)((47 * r + 157 * g + 16 * b + 128 >> 8) + 16);
            }
            if ((y & 1) == 0) continue;
            // Chroma from each 2×2 block.
            for (int x = 0; x < width; x += 2)
            {
                int b = 0, g = 0, r = 0;
                foreach (var l in rows)
                    for (int k = x * 4; k < x * 4 + 8; k += 4) { b += l[k]; g += l[k + 1]; r += l[k + 2]; }
                b /= 4; g /= 4; r /= 4;
                int at = uv + (y / 2) * width + x;
                nv12[at] = Clamp((-26 * r - 87 * g + 112 * b + 128 >> 8) + 128);
                nv12[at + 1] = Clamp((112 * r - 102 * g - 10 * b + 128 >> 8) + 128);
            }
        }
    }

    /// <summary>
    /// Draws the visible <paramref name="width"/>×<paramref name="height"/> of an NV12 frame, scaled
    /// (nearest pixel) into <paramref name="rect"/> of a BGRA buffer; the rest of the buffer is black.
    /// </summary>
    public static void Nv12ToBgra(Nv12Frame f, int width, int height, IntPtr target, int pitch, int bufferWidth, int bufferHeight, Rectangle rect)
    {
        var line = new byte[bufferWidth * 4];
        int uvBase = f.Stride * f.UvRow;
        for (int y = 0; y < bufferHeight; y++)
        {
            Array.Clear(line, 0, line.Length);
            if (y >= rect.Top && y < rect.Bottom && rect.Width > 0)
            {
                int sy = (int)((long)(y - rect.Top) * height / rect.Height);
                for (int x = Math.Max(0, rect.Left); x < Math.Min(bufferWidth, rect.Right); x++)
                {
                    int sx = (int)((long)(x - rect.Left) * width / rect.Width);
                    int c = 298 * (f.Data[sy * f.Stride + sx] - 16);
                    int at = uvBase + (sy / 2) * f.Stride + (sx & ~1);
                    int d = f.Data[at] - 128, e = f.Data[at + 1] - 128;
                    line[x * 4] = Clamp(c + 541 * d + 128 >> 8);
                    line[x * 4 + 1] = Clamp(c - 55 * d - 136 * e + 128 >> 8);
                    line[x * 4 + 2] = Clamp(c + 459 * e + 128 >> 8);
                    line[x * 4 + 3] = 255;
                }
            }
            Marshal.Copy(line, 0, target + y * pitch, line.Length);
        }
    }

    static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
}
