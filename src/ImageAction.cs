/*
 * Encodes click instructions in image file names and reads them back. BuildName writes
 * name_click_offsetX_offsetY_wait_keyword with an optional _{dpi}dpi part and the extension. Parse
 * reads the fields from the right end, so the name itself may contain underscores, and it returns
 * null instead of throwing when a name does not fit. StripResolution removes a trailing _WxH tag
 * from a name.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace ClickVideoWpf
{
    /// <summary>
    /// 图片文件名中的动作参数：{Name}_{Click}_{OffsetX}_{OffsetY}_{Wait}_{Keyword}[_{dpi}dpi]{ext}
    /// </summary>
    public class ImageAction
    {
        public string Name { get; set; }
        public int Click { get; set; }        // -1=右键, 0=原地不动, 1=左键, 2=双击, 3=仅移动
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public int Wait { get; set; }         // 秒
        public string Keyword { get; set; }   // "0"=无
        public int? CaptureDpi { get; set; }  // 截图时的缩放百分比（100=96dpi）

        /// <summary>
        /// Matches a whole part such as 150dpi; it ignores case, so 150DPI also counts.
        /// </summary>
        private static readonly Regex DpiPart = new Regex(@"^\d+dpi$", RegexOptions.IgnoreCase);
        private static readonly Regex ResolutionTag = new Regex(@"_\d+x\d+$");

        /// <summary>从文件名解析参数，格式不符返回 null</summary>
        public static ImageAction Parse(string path)
        {
            string[] parts = Path.GetFileNameWithoutExtension(path).Split('_');
            int n = parts.Length;
            int? dpi = null;
            // 末段为 DPI 时先取出
            int d;
            // The dpi part is only taken when at least seven parts exist, which leaves six for the
            // name, four numbers and the keyword. For example, a_1_0_0_5_0_150dpi gives dpi 150, n
            // becomes 6, and the name is a.
            if (n >= 7 && DpiPart.IsMatch(parts[n - 1])
                && int.TryParse(parts[n - 1].Substring(0, parts[n - 1].Length - 3), out d))
            {
                dpi = d;
                n--;
            }
            if (n < 6) return null;
            int click, offX, offY, wait;
            // Fields are indexed from the end, and everything before parts[n-5] is rejoined as the
            // name. The keyword is never checked and may be any text.
            if (!int.TryParse(parts[n - 5], out click) || !int.TryParse(parts[n - 4], out offX)
                || !int.TryParse(parts[n - 3], out offY) || !int.TryParse(parts[n - 2], out wait))
                return null;
            return new ImageAction
            {
                Name = string.Join("_", parts, 0, n - 5),
                Click = click,
                OffsetX = offX,
                OffsetY = offY,
                Wait = wait,
                Keyword = parts[n - 1],
                CaptureDpi = dpi
            };
        }

        /// <summary>组合文件名；resolution 非 null 时追加到名称后，dpi&lt;=0 不写 DPI</summary>
        public static string BuildName(string name, int click, int offsetX, int offsetY, int wait,
                                       string keyword, int dpi, string resolution, string ext)
        {
            // The resolution becomes part of the name, so Parse later returns it inside Name
            // rather than as its own field.
            if (resolution != null) name = name + "_" + resolution;
            string s = string.Format("{0}_{1}_{2}_{3}_{4}_{5}", name, click, offsetX, offsetY, wait, keyword);
            if (dpi > 0) s += string.Format("_{0}dpi", dpi);
            return s + ext;
        }

        /// <summary>去掉名称末尾的 _{W}x{H} 分辨率标记</summary>
        public static string StripResolution(string name)
        {
            return ResolutionTag.Replace(name, "");
        }
    }
}
