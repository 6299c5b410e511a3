/*
 * Resizes a packed 3-byte-per-pixel image into a letterboxed, planar float tensor of the model's
 * input size on the CPU. Process checks the byte count, gets the letterbox geometry from the base,
 * pads the output buffer, then samples each resized pixel bilinearly with Bilinear. Sample
 * positions come from the per-column and per-row lookup tables that EnsureCache builds. Bytes at
 * offsets 0, 1 and 2 of a pixel go to the third, second and first output planes, so the channel
 * order is reversed on the way out. The tables, and the source size they were built for, are
 * instance state shared between calls.
 */
using Raynova.Baselib.Model.Inspect;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ObveTor.Core.Ai.Preprocess.Cpu
{
    public sealed class BgrYoloPreprocessCpu(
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
        /// <summary>
        /// Per destination column: the left source column, the right source column and the weight
        /// of the right one, with one entry per resized column.
        /// </summary>
        private int[]? _x0;
        private int[]? _x1;
        private float[]? _xf;

        /// <summary>
        /// The same three tables for destination rows: upper source row, lower source row and the
        /// lower row's weight.
        /// </summary>
        private int[]? _y0;
        private int[]? _y1;
        private float[]? _yf;

        /// <summary>
        /// Source size the tables were built for; both start at zero, so the first call with a
        /// non-empty image builds them.
        /// </summary>
        private int _lastWidth;
        private int _lastHeight;

        public override (float[] Tensor, LetterboxInfo Letterbox) Process(byte[] image, int width, int height)
        {
            ArgumentNullException.ThrowIfNull(image);

            // Three bytes per pixel with no row padding, so a 640x480 image must be exactly 921600
            // bytes.
            if (
                image.Length !=
                width * height * 3)
            {
                throw new ArgumentException(
                    $"BGR size error {image.Length}" +
                    $"!={width}*{height}*3");
            }

            var letterbox =
                CalculateLetterbox(
                    width,
                    height);

            // Padding fills the whole output first; the loop below overwrites only the resized
            // area, so the border keeps the pad value.
            FillPad();

            // The tables must exist before the loop dereferences them with the null-forgiving
            // operator.
            EnsureCache(
                width,
                height,
                letterbox.ResizeWidth,
                letterbox.ResizeHeight,
                letterbox.Scale);

            // Size of one output plane; channel c of a pixel lives at c * planeOffset + dstIndex.
            int planeOffset =
                InputWidth * InputHeight;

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

                // Byte offset of the start of a source row, at three bytes per pixel.
                int row0 =
                    srcY0 * width * 3;

                int row1 =
                    srcY1 * width * 3;

                for (
                    int x = 0;
                    x < letterbox.ResizeWidth;
                    x++)
                {
                    int srcX0 = _x0![x];
                    int srcX1 = _x1![x];
                    float fx = _xf![x];

                    // i00 and i01 are the left and right neighbours on the upper row, and i10 and
                    // i11 on the lower row; each points at the pixel's first byte.
                    int i00 =
                        row0 + srcX0 * 3;

                    int i01 =
                        row0 + srcX1 * 3;

                    int i10 =
                        row1 + srcX0 * 3;

                    int i11 =
                        row1 + srcX1 * 3;

                    // BGR !!!

                    float b =
                        Bilinear(
                            image[i00],
                            image[i01],
                            image[i10],
                            image[i11],
                            fx,
                            fy);

                    float g =
                        Bilinear(
                            image[i00 + 1],
                            image[i01 + 1],
                            image[i10 + 1],
                            image[i11 + 1],
                            fx,
                            fy);

                    float r =
                        Bilinear(
                            image[i00 + 2],
                            image[i01 + 2],
                            image[i10 + 2],
                            image[i11 + 2],
                            fx,
                            fy);

                    // With NormalizeScale near 1/255, a byte of 255 becomes 1.0 and 0 stays 0.
                    r *= NormalizeScale;
                    g *= NormalizeScale;
                    b *= NormalizeScale;
                    int dstX =
                        x + letterbox.PadLeft;

                    // Example: InputWidth 640, PadTop 80, PadLeft 0, y 0 and x 5 give dstY 80 and
                    // dstIndex 80 * 640 + 5 = 51205.
                    int dstIndex =
                        dstY * InputWidth
                        + dstX;

                    // When the base's SimpleNormalize flag is set, the scaled values are stored as
                    // they are; otherwise each channel passes through its base normalizer.
                    if (SimpleNormalize)
                    {
                        // Plane 0 receives the byte at offset 2, and plane 2 the byte at offset 0.
                        OutputBuffer[dstIndex] = r;
                        OutputBuffer[
                            planeOffset +
                            dstIndex] =
                                g;

                        OutputBuffer[
                            planeOffset * 2 +
                            dstIndex] =
                                b;
                    }
                    else
                    {
                        OutputBuffer[dstIndex] =
                            NormalizeR(r);

                        OutputBuffer[
                            planeOffset +
                            dstIndex] =
                                NormalizeG(g);

                        OutputBuffer[
                            planeOffset * 2 +
                            dstIndex] =
                                NormalizeB(b);
                    }
                }
            }

            // The returned tensor is the base's OutputBuffer, not a copy made here.
            return (
                OutputBuffer,
                letterbox);
        }

        private void EnsureCache(
            int srcW,
            int srcH,
            int dstW,
            int dstH,
            float scale)
        {
            // Tables are rebuilt only when the source width or height changes; destination size
            // and scale are not compared.
            if (_lastWidth == srcW &&
                _lastHeight == srcH)
            {
                return;
            }

            _lastWidth = srcW;
            _lastHeight = srcH;

            _x0 = new int[dstW];
            _x1 = new int[dstW];
            _xf = new float[dstW];

            _y0 = new int[dstH];
            _y1 = new int[dstH];
            _yf = new float[dstH];

            // Destination pixel centres map back to source coordinates as (dst + 0.5) / scale -
            // 0.5.
            float invScale = 1f / scale;

            for (int x = 0; x < dstW; x++)
            {
                // Example with scale 0.5 (invScale 2): x 0 gives 0.5, so x0 is 0 and fx is 0.5; x
                // 1 gives 2.5, so x0 is 2 and fx is 0.5.
                float sx =
                    (x + 0.5f) * invScale -
                    0.5f;

                int x0 =
                    (int)MathF.Floor(sx);

                float fx =
                    sx - x0;

                // When enlarging, the first pixels map left of the image: scale 2 and x 0 give
                // -0.25 and a floor of -1, which is clamped to column 0 with weight 0.
                if (x0 < 0)
                {
                    x0 = 0;
                    fx = 0;
                }

                // Clamps the right neighbour at the last column; with srcW 4, scale 2 and x 7, sx
                // is 3.25, x0 is 3 and x1 stays 3, so both samples are the edge pixel.
                int x1 =
                    Math.Min(
                        x0 + 1,
                        srcW - 1);

                _x0[x] = x0;
                _x1[x] = x1;
                _xf[x] = fx;
            }

            for (int y = 0; y < dstH; y++)
            {
                // Rows use the same mapping and clamping as the columns above.
                float sy =
                    (y + 0.5f) * invScale -
                    0.5f;

                int y0 =
                    (int)MathF.Floor(sy);

                float fy =
                    sy - y0;

                if (y0 < 0)
                {
                    y0 = 0;
                    fy = 0;
                }

                int y1 =
                    Math.Min(
                        y0 + 1,
                        srcH - 1);

                _y0[y] = y0;
                _y1[y] = y1;
                _yf[y] = fy;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static float Bilinear(
            byte p00,
            byte p01,
            byte p10,
            byte p11,
            float fx,
            float fy)
        {
            // Byte differences are computed in int, so a falling edge gives a negative step: p00
            // 10, p01 30 and fx 0.25 give 15, while p00 30 and p01 10 give 25.
            float top =
                p00 +
                (p01 - p00) * fx;

            float bottom =
                p10 +
                (p11 - p10) * fx;

            // Blends the two rows by fy, giving a value within the range of the four input bytes.
            return
                top +
                (bottom - top) * fy;
        }
    }
}
