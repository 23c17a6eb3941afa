/*
 * Finds where a small image (the template) appears inside a larger one and returns its top-left
 * pixel with a normalized cross-correlation score between 0 and 1. Both bitmaps are first reduced
 * to grayscale byte arrays. A cheap sum-of-absolute-differences pass over every other row and
 * column keeps the 64 lowest-cost positions, and full-resolution NCC then re-scores those
 * positions and their neighbours. The multi-scale entry point resizes the template to a set of
 * DPI-derived scales. It coarse-scans a half-size copy of each image before refining at full
 * resolution, and it keeps the scale with the highest score.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace ClickVideoWpf
{
    /// <summary>
    /// 模板匹配（手写 NCC，分数取值 [0,1]）。
    /// 管线：灰度化 → 粗层步长 2 子采样 SAD 取 Top-K 候选 → 全分辨率 NCC 精修。
    /// </summary>
    internal static class ImageMatcher
    {
        // 候选保留个数。
        private const int CandidateCount = 64;

        // 常见 DPI 缩放比
        private static readonly int[] CommonDpis = { 100, 125, 150, 175, 200, 225, 250, 275, 300 };

        // ==================================================================================
        // 对外入口
        // ==================================================================================

        /// <summary>单尺度匹配（全图 1:1，不缩放模板）。</summary>
        public static Point? Locate(Bitmap haystack, Bitmap needle, double confidence,
                                    out double bestScore, out string note)
        {
            // Out parameters are assigned before the early return so callers always get score 0
            // and a null note when the template is too small.
            bestScore = 0;
            note = null;
            if (needle.Width < 2 || needle.Height < 2) return null;

            int hStride, nStride;
            byte[] hay = ToGray(haystack, out hStride);
            byte[] ndl = ToGray(needle, out nStride);
            // The returned point is non-null only when the best NCC reaches confidence, but
            // bestScore is reported either way.
            return MatchCoreGray(hay, hStride, haystack.Width, haystack.Height,
                                 ndl, nStride, needle.Width, needle.Height,
                                 confidence, out bestScore, out note);
        }

        /// <summary>多尺度匹配：DPI 缩放环境下尝试 0.4~2.5 倍模板，取最高分。</summary>
        public static Point? LocateMultiScale(Bitmap haystack, Bitmap needle,
                                              double confidence, int currentDpi, int? capturedDpi,
                                              out double bestScore, out string note, out double bestScale)
        {
            bestScore = 0;
            note = null;
            bestScale = 1.0;

            int nW0 = needle.Width, nH0 = needle.Height;
            if (nW0 < 2 || nH0 < 2) return null;

            // Scales come back sorted ascending. Because of the strict greater-than at the score
            // comparison, the smaller scale wins a tie.
            List<double> scales = BuildScales(currentDpi, capturedDpi);

            int hStride;
            byte[] hayGray = ToGray(haystack, out hStride);   // 每张图只转一次灰度
            int hayW = haystack.Width, hayH = haystack.Height;

            Point? bestPt = null;
            double best = -1;
            double bestS = 1.0;
            string bestNote = null;

            // —— 图像金字塔：L1 固定 2×2 缩小，粗扫描在 L1 上做 ——
            // 各尺度模板在 L1 上的尺寸不同，L1 模板过小的尺度逐个回退全分辨率路径。
            int hayL1Stride, hayL1W, hayL1H;
            // The half-resolution haystack is built once and shared by every scale; only the
            // template is re-derived per scale.
            byte[] hayL1 = DownsampleGray(hayGray, hStride, hayW, hayH, out hayL1Stride, out hayL1W, out hayL1H);

            foreach (double s in scales)
            {
                // Example: a 40×20 template at scale 1.25 becomes 50×25 pixels.
                int tw = (int)Math.Round(nW0 * s);
                int th = (int)Math.Round(nH0 * s);
                // Scales whose template would be degenerate or larger than the full haystack are
                // skipped entirely and contribute no score.
                if (tw < 2 || th < 2 || tw > hayW || th > hayH) continue;

                // At scale 1.0 the original bitmap is reused instead of resampled, which is why
                // disposal below checks reference identity.
                Bitmap scaled = Math.Abs(s - 1.0) < 1e-6 ? needle : Resize(needle, tw, th);

                int nStrideS;
                byte[] nGray = ToGray(scaled, out nStrideS);
                int needL1Stride, needL1W, needL1H;
                byte[] needL1 = DownsampleGray(nGray, nStrideS, scaled.Width, scaled.Height,
                                               out needL1Stride, out needL1W, out needL1H);

                double sc;
                string nt;
                Point? pt;
                // The half-size template needs at least 2 pixels per side. A template 3 pixels
                // wide gives a width of 1 here and falls back to the full-resolution matcher.
                if (needL1W >= 2 && needL1H >= 2)
                {
                    // 在 L1 上粗扫描取候选，再回到全分辨率精修
                    var cands = CoarseScan(hayL1, hayL1Stride, hayL1W, hayL1H, needL1, needL1Stride, needL1W, needL1H, CandidateCount);
                    // Unlike the fallback branch, this path does not apply confidence itself; the
                    // overall best score is compared with confidence after the loop.
                    pt = RefineCandidates(hayGray, hStride, hayW, hayH,
                                          nGray, nStrideS, scaled.Width, scaled.Height,
                                          cands, out sc, out nt);
                }
                else
                {
                    // L1 模板过小 → 该尺度回退全分辨率路径
                    pt = MatchCoreGray(hayGray, hStride, hayW, hayH,
                                       nGray, nStrideS, scaled.Width, scaled.Height,
                                       confidence, out sc, out nt);
                }

                // Only bitmaps created by Resize are disposed; the caller's template stays alive.
                if (!ReferenceEquals(scaled, needle)) scaled.Dispose();

                // Score, scale and note are tracked together so that a failed search can still
                // report the best score found and the note of that attempt.
                if (sc > best)
                {
                    best = sc; bestS = s; bestNote = nt;
                    if (pt != null) bestPt = pt;
                }
            }

            // best starts at -1 so the first evaluated scale always replaces it. If no scale was
            // usable, the reported score clamps to 0.
            bestScore = Math.Max(0, best);
            if (best >= confidence && bestPt != null)
            {
                bestScale = bestS;
                // The note is set only on success at a scale other than about 1. It reports the
                // chosen scale, the capture DPI (or a placeholder when unknown) and the current
                // DPI.
                if (Math.Abs(bestS - 1.0) > 0.02)
                    note = string.Format("多尺度命中 {0:0.00}×（截图{1}DPI → 当前{2}DPI）",
                                         bestS, capturedDpi == null ? "未知" : capturedDpi.Value.ToString(),
                                         currentDpi);
                return bestPt;
            }
            // On failure the caller still learns which scale scored best and that attempt's note,
            // such as the flat-template message.
            bestScale = bestS;
            note = bestNote;
            return null;
        }

        // ==================================================================================
        // 多尺度
        // ==================================================================================

        private static List<double> BuildScales(int currentDpi, int? capturedDpi)
        {
            // Builds the list of template scale factors to try, derived from the ratio of current
            // DPI to capture DPI.
            var raw = new List<double>();
            if (capturedDpi.HasValue && capturedDpi.Value > 0)
            {
                // Example: current 144 and captured 96 give k = 1.5, which expands to 1.38, 1.44,
                // 1.5, 1.56 and 1.62. A ratio within 0.02 of 1 tries only 1.0.
                double k = (double)currentDpi / capturedDpi.Value;
                if (Math.Abs(k - 1.0) < 0.02) raw.Add(1.0);
                else
                {
                    // The spread of plus or minus 4% and 8% covers rounding between the nominal
                    // ratio and the actual rendered size.
                    double[] frac = { 0.92, 0.96, 1.0, 1.04, 1.08 };
                    foreach (var f in frac) raw.Add(k * f);
                }
            }
            else
            {
                // Without a valid capture DPI, the method guesses that the screenshot was taken at
                // one of the common settings.
                foreach (int d in CommonDpis)
                    if (d > 0) raw.Add((double)currentDpi / d);
            }

            // 夹到 [0.4, 2.5] 并去重
            var unique = new List<double>();
            foreach (var r in raw)
            {
                double v = r;
                // Each value is clamped to [0.4, 2.5]. Several out-of-range ratios can therefore
                // collapse onto the same bound and be removed as duplicates.
                if (v < 0.4) v = 0.4; else if (v > 2.5) v = 2.5;
                // A value within 0.01 of one already kept is dropped, so the first of two nearby
                // ratios wins.
                if (!unique.Exists(x => Math.Abs(x - v) < 0.01)) unique.Add(v);
            }
            // Ascending order decides which scale wins a tie in LocateMultiScale.
            unique.Sort();
            return unique;
        }

        /// <summary>
        /// Produces a new 24-bit bitmap of the requested size using high-quality bicubic
        /// resampling; the caller owns and must dispose it.
        /// </summary>
        private static Bitmap Resize(Bitmap src, int w, int h)
        {
            var dst = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(dst))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, w, h);
            }
            return dst;
        }

        // ==================================================================================
        // 图像金字塔：L1 固定 2×2 均值缩小（floor）。
        // ==================================================================================

        /// <summary>2×2 均值缩小（floor）：dstW=srcW/2, dstH=srcH/2；行/列多余像素丢弃。</summary>
        private static byte[] DownsampleGray(byte[] src, int sStride, int sW, int sH,
                                             out int dStride, out int dW, out int dH)
        {
            // Odd trailing rows or columns are dropped. Example: 7×5 becomes 3×2, and source
            // column 6 and row 4 are ignored.
            dW = sW / 2;
            dH = sH / 2;
            dStride = dW;
            var dst = new byte[dH * dStride];
            // A source narrower or shorter than 2 yields an empty array and zero dimensions, which
            // the callers treat as too small to scan.
            if (dW == 0 || dH == 0) return dst;
            for (int dy = 0; dy < dH; dy++)
            {
                int sy0 = 2 * dy;
                int dOffRow = dy * dStride;
                for (int dx = 0; dx < dW; dx++)
                {
                    int sx0 = 2 * dx;
                    int sum = 0, cnt = 0;
                    for (int oy = 0; oy < 2; oy++)
                    {
                        int sy = sy0 + oy;
                        if (sy >= sH) continue;
                        int sOffRow = sy * sStride;
                        for (int ox = 0; ox < 2; ox++)
                        {
                            int sx = sx0 + ox;
                            if (sx >= sW) continue;
                            sum += src[sOffRow + sx];
                            cnt++;
                        }
                    }
                    dst[dOffRow + dx] = (byte)(sum / cnt);   // cnt ≥ 1 恒成立（sx0<sW 且 sy0<sH）
                }
            }
            return dst;
        }

        /// <summary>L1 粗扫描：以步长 2 子采样计算 SAD，保留最优 topK（按 SAD 升序）；返回坐标在 L1 单位。</summary>
        private static unsafe List<(int X, int Y)> CoarseScan(byte[] hay, int hStride, int hayW, int hayH,
                                                          byte[] ndl, int nStride, int nW, int nH, int topK)
        {
            // Returned coordinates are in half-resolution units; RefineCandidates doubles them.
            var result = new List<(int X, int Y)>();
            if (nW < 2 || nH < 2 || nW > hayW || nH > hayH) return result;

            // The inclusive limits allow every window position where the template fits wholly
            // inside the haystack.
            int maxX = hayW - nW;
            int maxY = hayH - nH;

            var sad = new long[topK];   // 升序（第 0 位最小 SAD）
            var cx = new int[topK];
            var cy = new int[topK];
            int cnt = 0;

            fixed (byte* hPtr = hay, nPtr = ndl)
            {
                for (int y = 0; y <= maxY; y++)
                {
                    for (int x = 0; x <= maxX; x++)
                    {
                        // The early exit works only once the list is full. Before that, worst is
                        // MaxValue and every position is fully summed and inserted.
                        long worst = cnt < topK ? long.MaxValue : sad[cnt - 1];
                        long c = 0;

                        for (int ny = 0; ny < nH; ny += 2)
                        {
                            byte* hRow = hPtr + (y + ny) * hStride + x;
                            byte* nRow = nPtr + ny * nStride;
                            for (int nx = 0; nx < nW; nx += 2)
                            {
                                int d = hRow[nx] - nRow[nx];
                                c += d < 0 ? -d : d;
                            }
                            if (c > worst) break;   // 提前终止：已超过当前第 K 名的 SAD
                        }

                        // A position enters when the list is not full or when it beats the current
                        // last entry. Equal cost is rejected, so earlier positions win ties.
                        // Example: with costs [3,7,9] full and c = 5, the last slot is
                        // overwritten, 7 shifts right, and 5 lands at index 1, giving [3,5,7].
                        if (cnt < topK || c < sad[cnt - 1])
                        {
                            // 插入并保持升序
                            int insertAt = cnt < topK ? cnt : (cnt - 1);
                            while (insertAt > 0 && sad[insertAt - 1] > c)
                            {
                                sad[insertAt] = sad[insertAt - 1];
                                cx[insertAt] = cx[insertAt - 1];
                                cy[insertAt] = cy[insertAt - 1];
                                insertAt--;
                            }
                            sad[insertAt] = c;
                            cx[insertAt] = x;
                            cy[insertAt] = y;
                            if (cnt < topK) cnt++;
                        }
                    }
                }
            }

            // Candidates are emitted in ascending cost order. RefineCandidates relies on this when
            // it skips later candidates from an already evaluated block.
            for (int i = 0; i < cnt; i++)
                if (sad[i] < long.MaxValue) result.Add((cx[i], cy[i]));
            return result;
        }

        /// <summary>对粗扫描返回的候选坐标（L1）换算到全分辨率后，在 ±5 像素范围内做精扫描（全分辨率 NCC），
        /// 取最优作为本尺度得分；去重避免相近候选的窗口重复计算。</summary>
        private static unsafe Point? RefineCandidates(byte[] hay, int hStride, int hayW, int hayH,
                                                      byte[] ndl, int nStride, int nW, int nH,
                                                      List<(int X, int Y)> cands, out double bestScore, out string note)
        {
            // Returns the best NCC position around the coarse candidates without applying any
            // confidence threshold; the caller decides acceptance.
            bestScore = 0;
            note = null;
            if (nW < 2 || nH < 2 || nW > hayW || nH > hayH) return null;

            // 模板统计量（同 MatchCoreGray）
            long sumN = 0, sumN2 = 0;
            for (int ny = 0; ny < nH; ny++)
            {
                for (int nx = 0; nx < nW; nx++)
                {
                    int v = ndl[ny * nStride + nx];
                    sumN += v;
                    sumN2 += (long)v * v;
                }
            }
            int n = nW * nH;
            // dN is the template's sum of squared deviations from its mean. Example: a 2×2
            // template of all 100 gives 40000 - 400·400/4 = 0, so it is rejected as textureless.
            double dN = sumN2 - (double)sumN * sumN / n;
            if (dN < 1.0) { note = "模板图像接近纯色（无纹理），无法可靠定位"; return null; }

            var evaluated = new HashSet<int>();   // 标记已精扫描的区域；key = (x>>2)<<16 ^ (y>>2)

            fixed (byte* hPtr = hay, nPtr = ndl)
            {
                double bestRawAll = -1;
                int bestXAll = -1, bestYAll = -1;

                foreach (var cand in cands)
                {
                    // Doubling maps a half-resolution position back to full resolution; the true
                    // position may be off by a pixel or more, which the ±5 window covers.
                    int cx0 = cand.X * 2;   // L1 → 精扫坐标系
                    int cy0 = cand.Y * 2;
                    int key = (((cx0 >> 2) << 16) ^ (cy0 >> 2));   // 同一 4×4 区域的候选 key 相同
                    // Only the lowest-cost candidate per 4×4 block is refined. Example: candidate
                    // (10,7) maps to (20,14), giving key (5<<16)^3.
                    if (!evaluated.Add(key)) continue;

                    // Each surviving candidate costs up to 11×11 = 121 NCC evaluations; offsets
                    // that would push the window outside the haystack are skipped.
                    for (int dy = -5; dy <= 5; dy++)
                    {
                        int refY = cy0 + dy;
                        if (refY < 0 || refY > hayH - nH) continue;
                        for (int dx = -5; dx <= 5; dx++)
                        {
                            int refX = cx0 + dx;
                            if (refX < 0 || refX > hayW - nW) continue;
                            double raw = NccAt(hPtr, hStride, refX, refY,
                                               nPtr, nStride, nW, nH,
                                               sumN, sumN2, n, dN);
                            if (raw > bestRawAll)
                            {
                                bestRawAll = raw;
                                bestXAll = refX;
                                bestYAll = refY;
                            }
                        }
                    }
                }

                bestScore = Math.Max(0, bestRawAll);
                // NccAt never returns a negative value, so bestRawAll stays -1 only when no window
                // was evaluated, for example with an empty candidate list.
                if (bestRawAll < 0 || bestXAll < 0) return null;
                return new Point(bestXAll, bestYAll);
            }
        }

        // ==================================================================================
        // 核心算法
        // ==================================================================================

        /// <summary>全分辨率「灰度 + 粗 SAD 候选 + NCC 精修」。</summary>
        private static unsafe Point? MatchCoreGray(byte[] hay, int hStride, int hayW, int hayH,
                                                   byte[] ndl, int nStride, int nW, int nH,
                                                   double confidence,
                                                   out double bestScore, out string note)
        {
            // Single-scale full-resolution search: a coarse SAD scan over all positions, then NCC
            // on the 64 best candidates, then a local 5×5 polish around the winner.
            bestScore = 0;
            note = null;
            if (nW < 2 || nH < 2 || nW > hayW || nH > hayH) return null;

            // —— 模板统计量 ——
            long sumN = 0, sumN2 = 0;
            for (int y = 0; y < nH; y++)
                for (int x = 0; x < nW; x++)
                {
                    int v = ndl[y * nStride + x];
                    sumN += v;
                    sumN2 += (long)v * v;
                }
            int n = nW * nH;
            // The template statistics are computed once and passed to every NccAt call so that
            // only the haystack sums are recomputed per window.
            double dN = sumN2 - (double)sumN * sumN / n;
            if (dN < 1.0) { note = "模板图像接近纯色（无纹理），无法可靠定位"; return null; }

            int maxX = hayW - nW;
            int maxY = hayH - nH;

            // ---- 第一层（粗找）：步长 2 子采样 SAD，保留 Top-64 个 SAD 最小的窗口 ----
            var sad = new long[CandidateCount];     // 升序（最满时末位最大）
            var cx = new int[CandidateCount];
            var cy = new int[CandidateCount];
            int cnt = 0;

            fixed (byte* hPtr = hay, nPtr = ndl)
            {
                for (int y = 0; y <= maxY; y++)
                {
                    for (int x = 0; x <= maxX; x++)
                    {
                        long worst = cnt < CandidateCount ? long.MaxValue : sad[cnt - 1];
                        long c = 0;

                        // The cost uses only every second row and column of the template, about a
                        // quarter of the pixels. The running total is compared with the current
                        // worst kept cost after each sampled row.
                        for (int ny = 0; ny < nH; ny += 2)
                        {
                            byte* hRow = hPtr + (y + ny) * hStride + x;
                            byte* nRow = nPtr + ny * nStride;
                            for (int nx = 0; nx < nW; nx += 2)
                            {
                                int d = hRow[nx] - nRow[nx];
                                c += d < 0 ? -d : d;
                            }
                            if (c > worst) break;   // 提前终止
                        }

                        // The same ascending insertion as in CoarseScan, but coordinates here are
                        // full-resolution positions.
                        if (cnt < CandidateCount || c < sad[cnt - 1])
                        {
                            // 插入并保持升序
                            int insertAt = cnt < CandidateCount ? cnt : (cnt - 1);
                            while (insertAt > 0 && sad[insertAt - 1] > c)
                            {
                                sad[insertAt] = sad[insertAt - 1];
                                cx[insertAt] = cx[insertAt - 1];
                                cy[insertAt] = cy[insertAt - 1];
                                insertAt--;
                            }
                            sad[insertAt] = c;
                            cx[insertAt] = x;
                            cy[insertAt] = y;
                            if (cnt < CandidateCount) cnt++;
                        }
                    }
                }
                // cnt is zero only if no position was scanned. The size check above guarantees at
                // least one, so this is defensive.
                if (cnt == 0) return null;

                // ---- 第二层（精修）：候选逐个算全分辨率 NCC 取最优，再在最优点周围 5×5 精扫 ----
                double bestRawAll = -1;
                int bestXAll = -1, bestYAll = -1;

                // Every candidate is scored by exact NCC, so the final choice does not depend on
                // the SAD ordering.
                for (int i = 0; i < cnt; i++)
                {
                    double raw = NccAt(hPtr, hStride, cx[i], cy[i], nPtr, nStride, nW, nH,
                                       sumN, sumN2, n, dN);
                    if (raw > bestRawAll) { bestRawAll = raw; bestXAll = cx[i]; bestYAll = cy[i]; }
                }

                // Polishes only around the single best candidate, within ±2 pixels, skipping the
                // centre already scored. This recovers positions that the step-2 sampling ranked
                // too low.
                for (int dy = -2; dy <= 2; dy++)
                {
                    int ry = bestYAll + dy;
                    if (ry < 0 || ry > maxY) continue;
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        int rx = bestXAll + dx;
                        if (rx < 0 || rx > maxX) continue;
                        if (dx == 0 && dy == 0) continue;
                        double raw = NccAt(hPtr, hStride, rx, ry, nPtr, nStride, nW, nH,
                                           sumN, sumN2, n, dN);
                        if (raw > bestRawAll) { bestRawAll = raw; bestXAll = rx; bestYAll = ry; }
                    }
                }

                bestScore = Math.Max(0, bestRawAll);
                // Below confidence the method returns null, but bestScore still carries the best
                // value for diagnostics.
                if (bestRawAll >= confidence) return new Point(bestXAll, bestYAll);
            }
            return null;
        }

        /// <summary>指定窗口起点的 NCC 分数（夹到 [0,1]）。</summary>
        private static unsafe double NccAt(byte* hPtr, int hStride, int x, int y,
                                           byte* nPtr, int nStride, int nW, int nH,
                                           long sumN, long sumN2, int n, double dN)
        {
            // Accumulates the window's sum, sum of squares and cross product with the template in
            // 64-bit integers to avoid overflow on large templates.
            long sumH = 0, sumH2 = 0, sumHN = 0;
            for (int ny = 0; ny < nH; ny++)
            {
                byte* hRow = hPtr + (y + ny) * hStride + x;
                byte* nRow = nPtr + ny * nStride;
                for (int nx = 0; nx < nW; nx++)
                {
                    int h = hRow[nx];
                    sumH += h;
                    sumH2 += (long)h * h;
                    sumHN += (long)h * nRow[nx];
                }
            }
            // num over den is the Pearson correlation of window and template pixels. It is 1 for
            // an exact match and invariant to uniform brightness and contrast changes.
            double dH = sumH2 - (double)sumH * sumH / n;
            double num = sumHN - (double)sumH * sumN / n;
            double den = Math.Sqrt(dH * dN);
            // A nearly uniform window has no defined correlation and is scored 0 rather than
            // dividing by a tiny number.
            if (dH < 1.0 || den < 1e-6) return 0.0;
            double raw = num / den;
            // Negative correlation (inverted patterns) is treated as no match; the upper clamp
            // absorbs floating-point rounding above 1.
            if (raw < 0) raw = 0;
            if (raw > 1.0) raw = 1.0;
            return raw;
        }

        // ==================================================================================
        // 灰度化（Lock 后逐像素 R*0.299+G*0.587+B*0.114，整数近似 29/150/77 >> 8）
        // ==================================================================================

        private static unsafe byte[] ToGray(Bitmap bmp, out int stride)
        {
            // Locks the bitmap as 24-bit, so any source format is converted on read. Pixels are
            // stored in memory in blue, green, red order.
            int w = bmp.Width, h = bmp.Height;
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h),
                                           ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                stride = data.Stride;
                // The gray buffer reuses the 24-bit stride as its row pitch, so about two thirds
                // of each row is unused padding. Callers must index rows by this stride rather
                // than by the width.
                var gray = new byte[h * stride];

                byte* src = (byte*)data.Scan0;
                for (int y = 0; y < h; y++)
                {
                    byte* row = src + y * stride;
                    int gOffRow = y * stride;
                    for (int x = 0; x < w; x++)
                    {
                        int bi = x * 3;
                        // The weights 29, 150 and 77 apply to blue, green and red and sum to 256,
                        // so the shift by 8 keeps the result within 0 to 255.
                        gray[gOffRow + x] = (byte)((row[bi] * 29 + row[bi + 1] * 150 + row[bi + 2] * 77) >> 8);
                    }
                }
                return gray;
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }
    }
}
