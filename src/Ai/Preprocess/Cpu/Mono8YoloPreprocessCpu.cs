/*
 * Performs the same letterbox resize as the BGR path, but for one byte per pixel, writing the
 * interpolated gray value into all three planes of the planar float tensor. Process validates the
 * byte count, gets the letterbox from the base and pads the output. It then reads per-column and
 * per-row sample positions from the lookup tables that EnsureCache keeps. Unlike the BGR version,
 * the tables are keyed on source size, resized size and scale, and a non-positive scale is
 * rejected. The tables and their key fields are instance state reused across calls.
 */
using Raynova.Baselib.Model.Inspect;
using System;
using System.Runtime.CompilerServices;

namespace ObveTor.Core.Ai.Preprocess.Cpu
{
    public sealed class Mono8YoloPreprocessCpu(
        int inputWidth,
        int inputHeight,
        float[] mean,
        float[] std,
        float normalizeScale = 0.003921569f,
        float padValue = 114,
        bool keepAspectRatio = true) : YoloPreprocessCpuBase(
            inputWidth,
            inputHeight,
            mean,
            std,
            normalizeScale,
            padValue,
            keepAspectRatio)
    {
        // 双线性插值 LUT
        private int[]? _x0;
        /// <summary>
        /// Right-neighbour column for each resized column, paired with _x0 and with the right-side
        /// weight in _xf.
        /// </summary>
        private int[]? _x1;
        private float[]? _xf;

        /// <summary>
        /// Row tables: upper row, lower row and lower-row weight, with one entry per resized row.
        /// </summary>
        private int[]? _y0;
        private int[]? _y1;
        private float[]? _yf;

        // 当前缓存尺寸
        private int _lastSrcWidth;
        /// <summary>
        /// Together with the resize size and scale below, these form the key that EnsureCache
        /// compares; all start at zero, so the first real call builds the tables.
        /// </summary>
        private int _lastSrcHeight;

        private int _lastResizeWidth;
        private int _lastResizeHeight;

        private float _lastScale;

        public override (float[] Tensor, LetterboxInfo Letterbox)
            Process(
                byte[] image,
                int width,
                int height)
        {
            ArgumentNullException.ThrowIfNull(image);

            // Exactly one byte per pixel with no row padding, so 1280x1024 needs 1310720 bytes.
            if (image.Length != width * height)
            {
                throw new ArgumentException(
                    $"Mono8 size error {image.Length}!={width}*{height}");
            }

            var letterbox =
                CalculateLetterbox(width, height);

            int planeOffset =
                InputWidth * InputHeight;

            // Padding comes before the loop because only the resized rectangle is written
            // afterwards, which leaves the pad border intact.
            FillPad();

            EnsureCache(
                width,
                height,
                letterbox.ResizeWidth,
                letterbox.ResizeHeight,
                letterbox.Scale);

            // Output rows are the model input width long; source rows use width instead.
            int stride = InputWidth;

            for (
                int y = 0;
                y < letterbox.ResizeHeight;
                y++)
            {
                int dstY =
                    y + letterbox.PadTop;

                int srcY0 = _y0![y];
                int srcY1 = _y1![y];
                float fy = _yf![y];

                // The source has one byte per pixel, so a row starts at row * width.
                int row0 = srcY0 * width;
                int row1 = srcY1 * width;

                for (
                    int x = 0;
                    x < letterbox.ResizeWidth;
                    x++)
                {
                    int srcX0 = _x0![x];
                    int srcX1 = _x1![x];
                    float fx = _xf![x];

                    // Four neighbours: p00 and p01 on the upper row and p10 and p11 on the lower
                    // row, left and right.
                    byte p00 =
                        image[row0 + srcX0];

                    byte p01 =
                        image[row0 + srcX1];

                    byte p10 =
                        image[row1 + srcX0];

                    byte p11 =
                        image[row1 + srcX1];

                    // Scaled once here and reused for all three planes; with a scale near 1/255, a
                    // gray value of 255 becomes 1.0.
                    float gray =
                        Bilinear(
                            p00,
                            p01,
                            p10,
                            p11,
                            fx,
                            fy)
                        * NormalizeScale;

                    int dstX =
                        x + letterbox.PadLeft;

                    // Example: stride 640, PadTop 0, PadLeft 80, y 2 and x 0 give dstIndex 2 * 640
                    // + 80 = 1360.
                    int dstIndex =
                        dstY * stride + dstX;

                    if (SimpleNormalize)
                    {
                        // 单通道拷贝
                        OutputBuffer[dstIndex] =
                            gray;

                        // planar 复制
                        OutputBuffer[
                            planeOffset +
                            dstIndex] =
                                gray;

                        OutputBuffer[
                            planeOffset * 2 +
                            dstIndex] =
                                gray;
                    }
                    else
                    {
                        // The same gray value goes through each channel's normalizer, so the
                        // planes can differ only by what those normalizers do.
                        OutputBuffer[dstIndex] =
                            NormalizeR(gray);

                        OutputBuffer[
                            planeOffset +
                            dstIndex] =
                                NormalizeG(gray);

                        OutputBuffer[
                            planeOffset * 2 +
                            dstIndex] =
                                NormalizeB(gray);
                    }
                }
            }

            // Returns the base's OutputBuffer itself.
            return (
                OutputBuffer,
                letterbox);
        }

        // ==========================================
        // 双线性插值 LUT
        // ==========================================

        private void EnsureCache(
            int srcW,
            int srcH,
            int dstW,
            int dstH,
            float scale)
        {
            // Rejects a zero or negative scale before 1f / scale is taken.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
                scale);

            // Any change in either size, or a scale difference of 1e-6 or more, rebuilds every
            // table.
            if (_lastSrcWidth == srcW &&
                _lastSrcHeight == srcH &&
                _lastResizeWidth == dstW &&
                _lastResizeHeight == dstH &&
                Math.Abs(
                        _lastScale -
                        scale)
                    < 1e-6f)
            {
                return;
            }

            _lastSrcWidth = srcW;
            _lastSrcHeight = srcH;

            _lastResizeWidth = dstW;
            _lastResizeHeight = dstH;

            _lastScale = scale;

            _x0 = new int[dstW];
            _x1 = new int[dstW];
            _xf = new float[dstW];

            _y0 = new int[dstH];
            _y1 = new int[dstH];
            _yf = new float[dstH];

            // The source coordinate of a destination pixel centre is (dst + 0.5) / scale - 0.5.
            float invScale =
                1f / scale;

            // ===== X LUT =====

            for (
                int x = 0;
                x < dstW;
                x++)
            {
                // Example with scale 0.5: x 3 maps to 3.5 * 2 - 0.5 = 6.5, so x0 is 6, fx is 0.5
                // and x1 is 7.
                float srcX =
                    (x + 0.5f)
                    * invScale
                    - 0.5f;

                int x0 =
                    (int)MathF.Floor(srcX);

                float fx =
                    srcX - x0;

                // When enlarging, the first columns map to negative positions; scale 2 gives -0.25
                // at x 0, which is clamped to column 0 with weight 0, so only the edge pixel is
                // used.
                if (x0 < 0)
                {
                    x0 = 0;
                    fx = 0;
                }

                // Right neighbour, clamped to the last column so the lookup never leaves the row.
                int x1 = x0 + 1;

                if (x1 >= srcW)
                    x1 = srcW - 1;

                _x0[x] = x0;
                _x1[x] = x1;
                _xf[x] = fx;
            }

            // ===== Y LUT =====

            for (
                int y = 0;
                y < dstH;
                y++)
            {
                // Rows use the same mapping and clamping as columns.
                float srcY =
                    (y + 0.5f)
                    * invScale
                    - 0.5f;

                int y0 =
                    (int)MathF.Floor(srcY);

                float fy =
                    srcY - y0;

                if (y0 < 0)
                {
                    y0 = 0;
                    fy = 0;
                }

                int y1 = y0 + 1;

                // At the bottom edge y1 falls back to srcH - 1, so both sampled rows can be the
                // same row.
                if (y1 >= srcH)
                    y1 = srcH - 1;

                _y0[y] = y0;
                _y1[y] = y1;
                _yf[y] = fy;
            }
        }

        [MethodImpl(
            MethodImplOptions.AggressiveInlining)]
        static float Bilinear(
            byte p00,
            byte p01,
            byte p10,
            byte p11,
            float fx,
            float fy)
        {
            // Differences use int arithmetic on the promoted bytes, so negative slopes work: p00
            // 200, p01 100 and fx 0.5 give 150.
            float top =
                p00 +
                (p01 - p00) * fx;

            float bottom =
                p10 +
                (p11 - p10) * fx;

            // Final blend between the two rows by fy.
            return
                top +
                (bottom - top) * fy;
        }
    }
}
