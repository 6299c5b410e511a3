// YOLO 预处理内核：8 位图像 -> 3 个平面的 float 张量 (CHW)。
// 每个工作项写一个输出值：get_global_id(0) = 通道，(1) = 行，(2) = 列。
// 与 CPU 预处理 (Mono8YoloPreprocessCpu / BgrYoloPreprocessCpu) 逐步同算：
// letterbox 双线性缩放，边框为 padValue，归一化 (pixel * scale - mean) / std。

// No fused multiply-add, so every step rounds as the CPU code does.
#pragma OPENCL FP_CONTRACT OFF

// The GPU preprocessors set their normalize scale as a build option; 1/255 otherwise.
#ifndef NORMALIZE_SCALE
#define NORMALIZE_SCALE (1.0f / 255.0f)
#endif

// The arguments both letterbox kernels take, in the order the GPU contexts set them.
#define LETTERBOX_PARAMS \
    __global const uchar* input, __global float* output, \
    int srcWidth, int srcHeight, int dstWidth, int dstHeight, \
    float scale, int padLeft, int padTop, int resizeWidth, int resizeHeight, \
    float mean0, float mean1, float mean2, float std0, float std1, float std2, float padValue
#define LETTERBOX_ARGS \
    input, output, srcWidth, srcHeight, dstWidth, dstHeight, scale, padLeft, padTop, resizeWidth, resizeHeight, \
    mean0, mean1, mean2, std0, std1, std2, padValue

inline float select_channel(int c, float v0, float v1, float v2)
{
    return c == 0 ? v0 : (c == 1 ? v1 : v2);
}

// Source tap pair and weight for one output coordinate, as the CPU lookup tables build them.
inline void bilinear_tap(int d, float invScale, int srcSize, int* i0, int* i1, float* f)
{
    float s = (d + 0.5f) * invScale - 0.5f;
    int p0 = (int)floor(s);
    float w = s - p0;

    if (p0 < 0)
    {
        p0 = 0;
        w = 0.0f;
    }

    *i0 = p0;
    *i1 = min(p0 + 1, srcSize - 1);
    *f = w;
}

inline float bilinear(float p00, float p01, float p10, float p11, float fx, float fy)
{
    float top = p00 + (p01 - p00) * fx;
    float bottom = p10 + (p11 - p10) * fx;
    return top + (bottom - top) * fy;
}

// One output value of the letterbox from an image of `channels` bytes per pixel: Mono8 (1) puts its
// grey value into all three planes; packed BGR (3) gives planes in R, G, B order.
inline void letterbox_value(int channels, LETTERBOX_PARAMS)
{
    int c = get_global_id(0);
    int y = get_global_id(1);
    int x = get_global_id(2);

    if (c >= 3 || y >= dstHeight || x >= dstWidth)
        return;

    float mean = select_channel(c, mean0, mean1, mean2);
    float std = select_channel(c, std0, std1, std2);

    int rx = x - padLeft;
    int ry = y - padTop;

    float value;
    if (rx < 0 || ry < 0 || rx >= resizeWidth || ry >= resizeHeight)
    {
        value = padValue * NORMALIZE_SCALE;
    }
    else
    {
        float invScale = 1.0f / scale;
        int x0, x1, y0, y1;
        float fx, fy;
        bilinear_tap(rx, invScale, srcWidth, &x0, &x1, &fx);
        bilinear_tap(ry, invScale, srcHeight, &y0, &y1, &fy);

        // Plane 0 of a BGR image is red, the third byte of its pixel.
        int byteOffset = channels == 3 ? 2 - c : 0;
        int i00 = (y0 * srcWidth + x0) * channels + byteOffset;
        int i01 = (y0 * srcWidth + x1) * channels + byteOffset;
        int i10 = (y1 * srcWidth + x0) * channels + byteOffset;
        int i11 = (y1 * srcWidth + x1) * channels + byteOffset;

        value = bilinear(input[i00], input[i01], input[i10], input[i11], fx, fy) * NORMALIZE_SCALE;
    }

    output[c * dstWidth * dstHeight + y * dstWidth + x] = (value - mean) / std;
}

__kernel void mono8_to_yolo_letterbox(LETTERBOX_PARAMS)
{
    letterbox_value(1, LETTERBOX_ARGS);
}

__kernel void bgr_to_yolo_letterbox(LETTERBOX_PARAMS)
{
    letterbox_value(3, LETTERBOX_ARGS);
}

// NormalizerGpu: nearest-neighbour letterbox onto a square modelInputSize, as
// RaynovaPreprocessorGpu samples; outside the image the pixel is padValue.
__kernel void mono8_to_yolo_channel(
    __global const uchar* input,
    __global float* output,
    int width,
    int height,
    int modelInputSize,
    float invScale,
    int padLeft,
    int padTop,
    float mean0,
    float mean1,
    float mean2,
    float std0,
    float std1,
    float std2,
    float padValue)
{
    int c = get_global_id(0);
    int y = get_global_id(1);
    int x = get_global_id(2);

    if (c >= 3 || y >= modelInputSize || x >= modelInputSize)
        return;

    float mean = select_channel(c, mean0, mean1, mean2);
    float std = select_channel(c, std0, std1, std2);

    int sx = (int)floor((x - padLeft) * invScale);
    int sy = (int)floor((y - padTop) * invScale);

    float pixel = (sx < 0 || sy < 0 || sx >= width || sy >= height)
        ? padValue
        : (float)input[sy * width + sx];

    output[c * modelInputSize * modelInputSize + y * modelInputSize + x] = (pixel * NORMALIZE_SCALE - mean) / std;
}
