/*
 * Checks that the OpenCL preprocessors give the same tensors and letterbox geometry as the CPU
 * ones. The inputs are seeded random frames, so every run sees the same bytes. It covers BGR and
 * Mono8 YOLO preprocessing, the Raynova GPU preprocessor fed Mono8, BGR and RGB frames, a
 * normalizer used from two threads, and the YoloSharp BGR-to-RGB conversion. It ends with a full
 * inspection run on a station, once with CPU and once with GPU preprocessing. AssertSame compares
 * the letterbox fields exactly and the tensor elements within 1e-5.
 */
using ObveTor.Core.Ai.Normalizer;
using ObveTor.Core.Ai.Preprocess;
using ObveTor.Core.Ai.Preprocess.Cpu;
using ObveTor.Core.Ai.Preprocess.factory;
using ObveTor.Core.Ai.Preprocess.Gpu;
using ObveTor.Tests.Support;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Model.Inspect;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace ObveTor.Tests;

/// <summary>
/// OpenCL 预处理（PoCL）：GPU 张量与 letterbox 与 CPU 预处理一致。
/// 与其他用 OpenCL 的测试不并行：进程内两个线程同时首次初始化 OpenCL 时会找不到设备。
/// </summary>
[Collection("Station")]
public class GpuPreprocessTests
{
    /// <summary>
    /// Both sides of every CPU/GPU pair get the same mean and std, so any difference comes from the
    /// pipeline, not the parameters.
    /// </summary>
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];

    /// <summary>
    /// The 50 by 90 frame is not square, so keeping or dropping the aspect ratio gives different
    /// resize sizes and padding, and both sides must agree on them.
    /// </summary>
    [Theory]
    [InlineData(true, 1 / 255f)]
    [InlineData(false, 1 / 255f)]
    [InlineData(true, 1 / 128f)]
    public void BgrGpu_GivesTheCpuTensorAndLetterbox(bool keepAspectRatio, float normalizeScale)
    {
        using var gpu = new BgrYoloPreprocessGpu(32, 32, Mean, Std, normalizeScale, keepAspectRatio: keepAspectRatio);
        var cpu = new BgrYoloPreprocessCpu(32, 32, Mean, Std, normalizeScale, keepAspectRatio: keepAspectRatio);
        var frame = Noise(50 * 90 * 3, 2);

        AssertSame(cpu.Process(frame, 50, 90), gpu.Process(frame, 50, 90));
    }

    [Fact]
    public void RaynovaPreprocessorGpu_NormalizesMono8AndBgrFrames()
    {
        var raynova = new RaynovaPreprocessorGpu(64, true, Mean, Std);
        var cpu = new Mono8YoloPreprocessCpu(64, 64, Mean, Std);

        // 2x2 blocks of one grey value: halving by nearest neighbour and by bilinear give the same.
        var mono = new byte[128 * 64];
        var blocks = Noise(64 * 32, 3);
        // The mono frame is 128 wide and 64 high, and blocks is 64 by 32. i / 128 / 2 picks the
        // block row and i % 128 / 2 the block column. For example, i = 130 (row 1, column 2) reads
        // blocks[0 * 64 + 1].
        for (var i = 0; i < mono.Length; i++)
            mono[i] = blocks[i / 128 / 2 * 64 + i % 128 / 2];
        var (tensor, letterbox) = raynova.Process(mono, PixelType.Mono8, 128, 64);
        // ToArray turns the GPU tensor into the float[] that AssertSame takes.
        AssertSame(cpu.Process(mono, 128, 64), (tensor.ToArray(), letterbox));

        // A grey BGR frame at model size gives the tensor of the same Mono8 frame.
        var square = Noise(64 * 64, 4);
        // Each grey byte is repeated as B, G and R, so channel order cannot matter and the result
        // must match the Mono8 tensor.
        var bgr = square.SelectMany(v => new[] { v, v, v }).ToArray();
        var bgrResult = raynova.Process(bgr, PixelType.Bgr8Packed, 64, 64);
        AssertSame(cpu.Process(square, 64, 64), (bgrResult.tensor.ToArray(), bgrResult.letterbox));

        // An RGB frame gives the tensor of the same colours in BGR order.
        var colour = Noise(64 * 64 * 3, 6);
        var fromBgr = raynova.Process(colour, PixelType.Bgr8Packed, 64, 64).tensor.ToArray();
        // Chunk(3) splits the bytes into pixels and each triple is reversed, so the same colours
        // arrive in RGB order. The tensors must then be exactly equal, with no tolerance.
        var rgb = colour.Chunk(3).SelectMany(p => new[] { p[2], p[1], p[0] }).ToArray();
        Assert.Equal(fromBgr, raynova.Process(rgb, PixelType.Rgb8Packed, 64, 64).tensor.ToArray());
    }

    [Fact]
    public void NormalizerGpu_KeepsEachThreadsResultWhenAnotherThreadConverts()
    {
        // The constructor's warm-up binds the shared kernel to this thread's buffers.
        using var normalizer = new NormalizerGpu(16, Mean, Std, true);
        var frame = Noise(16 * 16, 5);
        float[] expected = [];
        // The other thread converts and is joined before this thread converts the same frame.
        // ToArray copies its result, so later conversions cannot change it.
        var other = new Thread(() => expected = normalizer.Convert(frame, 16, 16).ToArray());
        other.Start();
        other.Join();

        Assert.Equal(expected, normalizer.Convert(frame, 16, 16));
    }

    [Fact]
    public void YoloSharpPreprocessor_TurnsABgrFrameIntoRgb()
    {
        byte[] bgr = [10, 20, 30, 40, 50, 60];
        // A 2x1 frame: bytes 10, 20, 30 are B, G, R of pixel 0, so it reads back as RGB (30, 20,
        // 10).
        using var image = new YoloSharpPreprocessor().Process(bgr, PixelType.Bgr8Packed, 2, 1);
        Assert.Equal(new Rgb24(30, 20, 10), image[0, 0]);
        Assert.Equal(new Rgb24(60, 50, 40), image[1, 0]);
    }

    [Fact]
    public async Task Inspection_OnTheGpuPath_GivesTheCpuResult()
    {
        // A disk on a textured background, so every pixel of the tensors counts.
        var frame = new byte[640 * 640];
        // A radius-32 disk of 255 centred at (320, 300), on a background of (x*7 + y*13) % 60,
        // which is in 0..59. For example, (1, 1) gives 20.
        for (var y = 0; y < 640; y++)
            for (var x = 0; x < 640; x++)
                frame[y * 640 + x] = (x - 320) * (x - 320) + (y - 300) * (y - 300) <= 32 * 32
                    ? (byte)255
                    : (byte)((x * 7 + y * 13) % 60);

        var results = new List<InspectionResultMessage>();
        // A fresh station is started and disposed for each mode, so only one station exists while
        // InspectAsync runs.
        foreach (var preprocess in new[] { "CPU", "GPU" })
        {
            await using var station = await AiStation.StartAsync(preprocess: preprocess);
            var processor = station.Get<YoloPreprocessorProvider>().Get(AiModelType.CircleCutFront);
            // The provider must hand out the GPU Mono8 preprocessor exactly when the station runs
            // in GPU mode.
            Assert.Equal(preprocess == "GPU", processor is Mono8YoloPreprocessGpu);
            results.Add(Assert.Single(await AiStation.InspectAsync(frame, SurfaceType.Front)));
        }

        var (cpu, gpu) = (results[0], results[1]);
        Assert.NotEmpty(cpu.Result);
        Assert.Equal((cpu.Width, cpu.Height), (gpu.Width, gpu.Height));
        Assert.Equal(cpu.Image, gpu.Image);
        // Names and bounds must match exactly, while confidences may differ by less than 1e-4.
        Assert.Equal(cpu.Result.Select(d => (d.Name.Name, d.Bounds)), gpu.Result.Select(d => (d.Name.Name, d.Bounds)));
        Assert.Equal(cpu.Result.Select(d => d.Confidence), gpu.Result.Select(d => d.Confidence),
            (a, b) => Math.Abs(a - b) < 1e-4f);
    }

    /// <summary>
    /// The same seed gives the same bytes, so CPU and GPU see identical input.
    /// </summary>
    private static byte[] Noise(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Scale is compared exactly like the integer fields. Tensor elements get a 1e-5 tolerance, and
    /// a failure names the first differing index.
    /// </summary>
    private static void AssertSame((float[] Tensor, LetterboxInfo Letterbox) expected,
        (float[] Tensor, LetterboxInfo Letterbox) actual)
    {
        Assert.Equal(
            (expected.Letterbox.Scale, expected.Letterbox.PadLeft, expected.Letterbox.PadTop,
                expected.Letterbox.ResizeWidth, expected.Letterbox.ResizeHeight),
            (actual.Letterbox.Scale, actual.Letterbox.PadLeft, actual.Letterbox.PadTop,
                actual.Letterbox.ResizeWidth, actual.Letterbox.ResizeHeight));
        Assert.Equal(expected.Tensor.Length, actual.Tensor.Length);
        for (var i = 0; i < expected.Tensor.Length; i++)
            Assert.True(Math.Abs(expected.Tensor[i] - actual.Tensor[i]) < 1e-5f,
                $"tensor[{i}]: {expected.Tensor[i]} != {actual.Tensor[i]}");
    }
}
