namespace Evnenex.Core;

/// <summary>Picks settled screen moments that follow a change, from coarse brightness grids.</summary>
public sealed class KeyScreenPicker
{
    /// <summary>
    /// A cell counts as changed only when its brightness differs by more than 10 of 255.
    /// </summary>
    public const int Cols = 32, Rows = 18, CellThreshold = 10;
    /// <summary>
    /// Changed is the share of cells that must differ from the last kept grid. Settled is the most
    /// that may differ from the grid just before. Gap is in seconds.
    /// </summary>
    public const double Changed = 0.25, Settled = 0.06, Gap = 8;

    /// <summary>The share of cells whose brightness differs by more than the threshold; 1 when the grids differ in size or are empty.</summary>
    public static double Share(byte[] a, byte[] b)
    {
        if (a.Length != b.Length || a.Length == 0)
            return 1;
        int n = 0;
        for (int i = 0; i < a.Length; i++)
            if (Math.Abs(a[i] - b[i]) > CellThreshold)
                n++;
        return (double)n / a.Length;
    }

    private byte[]? previous;
    private byte[]? kept;
    private double keptAt;

    /// <param name="grid">A <see cref="Grid" />.</param>
    /// <param name="at">Seconds since the clock started: only comparisons are made with it.</param>
    /// <returns>Whether the evaluation becomes the new candidate. A still screen that follows
    /// fresh change, with a gap since the last keep, is the only kind of arrival that counts.</returns>
    public bool Offer(byte[] grid, double at)
    {
        // Updated before any return, so each grid is compared with the one directly before it,
        // whether or not that one was kept.
        var last = previous;
        previous = grid;
        // The first grid is never kept. A size change makes Share return 1 and counts as motion.
        if (last is null || Share(last, grid) > Settled)
            return false;
        // With nothing kept yet, the first settled grid is accepted without the gap or change
        // test.
        if (kept is not null && (at - keptAt < Gap || Share(kept, grid) < Changed))
            return false;
        kept = grid;
        keptAt = at;
        return true;
    }

    /// <returns>32×18 cell means of the BT.601 luma: the gate's notion of brightness.</returns>
    public static byte[] Grid(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        var sum = new long[Cols * Rows];
        var n = new long[Cols * Rows];
        for (int py = 0; py < height; py++)
        {
            // Rows map proportionally: at height 1080, pixel rows 0..59 fall in cell row 0. Max(1,
            // …) avoids dividing by zero.
            int r = Math.Min(Rows - 1, py * Rows / Math.Max(1, height));
            // stride may exceed width*4 because of padding. Slice throws if the buffer is shorter
            // than the rows it claims.
            var row = bgra.Slice(py * stride, width * 4);
            for (int px = 0; px < width; px++)
            {
                int c = Math.Min(Cols - 1, px * Cols / Math.Max(1, width));
                // BGRA order puts red at +2 and blue at +0. The weights sum to 1000, so the result
                // stays within 0..255.
                int y = (row[px * 4 + 2] * 299 + row[px * 4 + 1] * 587 + row[px * 4] * 114) / 1000;
                sum[r * Cols + c] += y;
                n[r * Cols + c]++;
            }
        }
        var g = new byte[Cols * Rows];
        for (int i = 0; i < g.Length; i++)
            g[i] = (byte)(n[i] == 0 ? 0 : sum[i] / n[i]);
        return g;
    }
}
