/*
 * Tests ImageMatcher on synthetic textures. An exact crop must be found at its own position, and a
 * one-colour needle must be refused with a note. A needle drawn one and a half times larger must
 * be found by the multi-scale search, which must also report that scale.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Xunit;

namespace ClickVideoWpf.Tests
{
    public class ImageMatcherTests
    {
        // 随机色块纹理
        private static Bitmap Textured(int w, int h, int block, int seed)
        {
            // Seeded, so each texture is the same on every run; blocks of random colour give the
            // matcher distinct detail to match against.
            var rnd = new Random(seed);
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
                for (int y = 0; y < h; y += block)
                    for (int x = 0; x < w; x += block)
                        using (var b = new SolidBrush(Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256))))
                            g.FillRectangle(b, x, y, block, block);
            return bmp;
        }

        [Fact]
        public void LocateFindsACutPatchAtItsPlace()
        {
            // Cropping from the haystack makes the needle an exact copy, so the match must land at
            // (90,50) with a score above 0.99.
            using (var hay = Textured(240, 160, 3, 1))
            using (var needle = hay.Clone(new Rectangle(90, 50, 40, 30), PixelFormat.Format24bppRgb))
            {
                var pt = ImageMatcher.Locate(hay, needle, 0.8, out double score, out string note);
                Assert.Equal(new Point(90, 50), pt);
                Assert.True(score > 0.99);
            }
        }

        [Fact]
        public void LocateGivesNullWithANoteForAOneColourNeedle()
        {
            using (var hay = Textured(120, 80, 3, 2))
            using (var needle = new Bitmap(20, 20, PixelFormat.Format24bppRgb))
            {
                // A cleared bitmap has no variation at all, which the matcher must refuse with a
                // note about solid colour.
                using (var g = Graphics.FromImage(needle)) g.Clear(Color.Gray);
                Assert.Null(ImageMatcher.Locate(hay, needle, 0.8, out double score, out string note));
                Assert.Contains("纯色", note);
            }
        }

        [Fact]
        public void LocateMultiScaleFindsANeedleDrawnLarger()
        {
            using (var hay = Textured(300, 200, 5, 3))
            using (var needle = Textured(40, 30, 4, 4))
            {
                using (var g = Graphics.FromImage(hay))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Draws the 40x30 needle at 60x45, a factor of 1.5, matching the current DPI
                    // of 150 and capture DPI of 100 passed below.
                    g.DrawImage(needle, 120, 70, 60, 45);
                }
                var pt = ImageMatcher.LocateMultiScale(hay, needle, 0.8, 150, 100,
                                                       out double score, out string note, out double scale);
                Assert.NotNull(pt);
                // Bicubic resampling blurs the edges, so a position one pixel off either way is
                // accepted.
                Assert.InRange(pt.Value.X, 119, 121);
                Assert.InRange(pt.Value.Y, 69, 71);
                Assert.Equal(1.5, scale, 2);
            }
        }
    }
}
