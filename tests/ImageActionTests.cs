/*
 * Checks the file-name round trip: every field BuildName writes, Parse reads back. Malformed names
 * give null, and StripResolution removes only a trailing size tag.
 */
using Xunit;

namespace ClickVideoWpf.Tests
{
    public class ImageActionTests
    {
        [Fact]
        public void BuildNameThenParseGivesEveryValueBack()
        {
            string file = ImageAction.BuildName("播放_按钮", 2, -5, 7, 3, "视频", 150, "1920x1080", ".png");
            Assert.Equal("播放_按钮_1920x1080_2_-5_7_3_视频_150dpi.png", file);
            var a = ImageAction.Parse(System.IO.Path.Combine("images", file));
            // The resolution stays inside Name after parsing, joined by underscores like the rest
            // of the name.
            Assert.Equal("播放_按钮_1920x1080", a.Name);
            Assert.Equal(2, a.Click);
            Assert.Equal(-5, a.OffsetX);
            Assert.Equal(7, a.OffsetY);
            Assert.Equal(3, a.Wait);
            Assert.Equal("视频", a.Keyword);
            Assert.Equal(150, a.CaptureDpi);

            // A dpi of -1 writes no suffix, so CaptureDpi comes back null.
            var plain = ImageAction.Parse(ImageAction.BuildName("关闭", 1, 0, 0, 5, "0", -1, null, ".jpg"));
            Assert.Equal("关闭", plain.Name);
            Assert.Null(plain.CaptureDpi);
        }

        /// <summary>
        /// The first name has too few parts, and the second has x where OffsetX must be a number.
        /// </summary>
        [Theory]
        [InlineData("photo.png")]
        [InlineData("a_1_x_0_5_0.png")]
        public void NameNotInTheFormGivesNull(string file)
        {
            Assert.Null(ImageAction.Parse(file));
        }

        [Fact]
        public void StripResolutionDropsOnlyTheTrailingTag()
        {
            Assert.Equal("播放_按钮", ImageAction.StripResolution("播放_按钮_1920x1080"));
            Assert.Equal("播放_按钮", ImageAction.StripResolution("播放_按钮"));
        }
    }
}
