namespace Brarafen.Core;

/// <summary>
/// Rolling Canvas: a region of the frame may arrive rolled vertically, so that a scroll is sent as
/// a change of <see cref="CanvasRegion.Offset"/> instead of new pixels. Row y of the region is
/// stored at row (y + Offset) mod Height; unrolling puts every row back in place, in the luma plane
/// and in the half-height chroma plane of NV12 that starts at row <c>uvRow</c>.
/// </summary>
public static class CanvasUnroll
{
    public static void Apply(byte[] nv12, int stride, int uvRow, IReadOnlyList<CanvasRegion> canvas)
    {
        foreach (var c in canvas)
        {
            if (c.Offset == 0) continue;
            Unroll(nv12, stride, 0, c.X, c.Y, c.Width, c.Height, c.Offset);
            // Chroma rows are half as many; the interleaved UV pairs keep the luma byte columns.
            Unroll(nv12, stride, uvRow, c.X & ~1, c.Y / 2, (c.Width + 1) & ~1, c.Height / 2, c.Offset / 2);
        }
    }

    static void Unroll(byte[] plane, int stride, int firstRow, int x, int y, int width, int height, int offset)
    {
        if (height <= 0 || offset % height == 0) return;
        width = Math.Min(width, stride - x);
        var rows = new byte[height * width];
        for (int r = 0; r < height; r++)
        {
            int stored = (firstRow + y + (r + offset) % height) * stride + x;
            if (stored + width > plane.Length) return;
            Buffer.BlockCopy(plane, stored, rows, r * width, width);
        }
        for (int r = 0; r < height; r++)
            Buffer.BlockCopy(rows, r * width, plane, (firstRow + y + r) * stride + x, width);
    }
}
