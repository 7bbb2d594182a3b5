/*
 * Exercises the key-screen steps in the order a capture uses them. Grid shrinks a padded BGRA
 * frame to a grid of cell brightnesses. KeyScreenPicker.Offer decides, from successive grids and
 * their times, whether a frame is kept. PageCrop picks the part of a window to capture.
 */
using Evnenex.Core;
using Xunit;

namespace Evnenex.Tests;

// Job 6: key screens of the call's window.
public class KeyScreenTests
{
    // A BGRA image of one colour per half, with padding at each row's end.
    static byte[] Image(int w, int h, int stride, (byte B, byte G, byte R) left, (byte B, byte G, byte R) right)
    {
        // Rows are stride bytes apart, so the bytes past w*4 in each row stay zero as padding, and
        // the alpha byte is never written.
        var px = new byte[stride * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (b, g, r) = x < w / 2 ? left : right;
                px[y * stride + x * 4] = b; px[y * stride + x * 4 + 1] = g; px[y * stride + x * 4 + 2] = r;
            }
        return px;
    }

    [Fact]
    public void TheGridHoldsEachCellsMeanBrightness()
    {
        // A 64x36 image gives a 32x18 grid, so each cell covers a 2x2 block; the 264-byte stride
        // adds 8 padding bytes per row that Grid has to skip.
        var grid = KeyScreenPicker.Grid(Image(64, 36, 64 * 4 + 8, (255, 255, 255), (0, 0, 255)), 64, 36, 64 * 4 + 8);
        Assert.Equal(32 * 18, grid.Length);
        Assert.Equal(255, grid[0]);
        Assert.Equal(255, grid[15]);
        // Cell 16 is the first in the right half; pure red gives 76 rather than 255, so the
        // channels are weighted, not maximised.
        Assert.Equal(76, grid[16]);
        Assert.Equal(76, grid[17 * 32 + 31]);
    }

    [Fact]
    public void ASettledScreenAfterAChangeIsKeptOutsideTheGap()
    {
        var picker = new KeyScreenPicker();
        var a = new byte[576];
        var b = Enumerable.Repeat((byte)200, 576).ToArray();
        var c = Enumerable.Repeat((byte)100, 576).ToArray();
        // The first grid is only a baseline; the identical grid offered next counts as settled and
        // is kept.
        Assert.False(picker.Offer(a, 0));
        Assert.True(picker.Offer(a, 1));
        Assert.False(picker.Offer(b, 2));   // moving
        Assert.False(picker.Offer(b, 3));   // settled, but within the gap
        Assert.True(picker.Offer(b, 10));
        Assert.False(picker.Offer(b, 20));  // nothing changed since the last one kept
        Assert.False(picker.Offer(c, 21));
        // c changed at 21 and settled at 22, twelve time units after the keep at 10.
        Assert.True(picker.Offer(c, 22));
    }

    [Fact]
    public void ABrowsersPageIsCroppedFromItsWindow()
    {
        var window = new Box(100, 50, 1000, 800);
        // The process name matches regardless of case, and the expected rect depends on the 1.5
        // scale and the 1500x1200 pixel size passed with the window.
        Assert.Equal(new Box(12, 117, 1476, 1071), PageCrop.FallbackRect("Chrome.exe", new Box(100, 50, 1500, 1200), 1.5, 1500, 1200, false));
        // A process that is not a browser gets no fallback, and a browser gets none when the last
        // flag is set.
        Assert.Null(PageCrop.FallbackRect("notepad.exe", window, 1, 1000, 800, false));
        Assert.Null(PageCrop.FallbackRect("chrome.exe", window, 1, 1000, 800, true));
        // A page smaller than the least the crop keeps is refused.
        Assert.Null(PageCrop.PixelRect(new Box(100, 50, 150, 800), window, 1000, 800));
        Assert.Null(PageCrop.PixelRect(new Box(100, 50, 400, 500), window, 1000, 800));
        // A page larger than the window is clamped to the window's 1000x800 pixels from the
        // origin.
        Assert.Equal(new Box(0, 0, 1000, 800), PageCrop.PixelRect(new Box(0, 0, 2000, 2000), window, 1000, 800));
    }
}
