/*
 * Wraps a GPU normalization step. The constructor opens an OpenCL GPU device, compiles one kernel
 * from yolo_normalizer.cl and runs a warm-up conversion. After that, Convert turns a
 * single-channel byte image into a float tensor holding three planes of modelInputSize squared
 * values. Each calling thread gets its own NormalizerGpuContext (a command queue and buffers)
 * through a ThreadLocal, while every context shares the compiled kernel and the OpenCL helper. If
 * any setup step throws, the error is logged and the object is still constructed, holding only the
 * fields set before the failure.
 */
using System.Diagnostics;
using ObveTor.Core.Utils;
using Raynova.Baselib.Logs;
using Silk.NET.OpenCL;

namespace ObveTor.Core.Ai.Normalizer;

public class NormalizerGpu : IDisposable
{
    private readonly bool _keepAspectRatio;
    private readonly nint _kernel;
    private readonly float[] _mean;
    private readonly int _modelInputSize;
    private readonly OpenClHelper _openCl;
    private readonly float[] _std;
    private readonly float _padValue;
    /// <summary>
    /// Values are created lazily per thread on the first access to Value, and each one owns its own
    /// command queue.
    /// </summary>
    private readonly ThreadLocal<NormalizerGpuContext> _threadCtx;
    private bool _disposed;

    public NormalizerGpu(int modelInputSize, float[] mean, float[] std, bool keepAspectRatio, float padValue = 114f)
    {
        _modelInputSize = modelInputSize;
        _mean = mean;
        _std = std;
        _keepAspectRatio = keepAspectRatio;
        _padValue = padValue;

        try
        {
            _openCl = new OpenClHelper(DeviceType.Gpu);
            _openCl.Initialize();

            _kernel = _openCl.CompileKernel("yolo_normalizer.cl", "mono8_to_yolo_channel");
            _threadCtx = new ThreadLocal<NormalizerGpuContext>(() => new NormalizerGpuContext(_openCl), trackAllValues: true);
            
            // Prewarm runs only after the kernel and the thread contexts exist, because it calls
            // Convert. It warms only the constructing thread's context.
            Prewarm();
            
            Logger.Information("OpenCL 设备信息:\n" + _openCl.GetFullDeviceInfo());
        }
        catch (Exception)
        {
            Logger.Error("OpenCL 初始化失败，降级为 CPU 预处理");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first, so a second call returns at once and any later Convert throws
        // ObjectDisposedException.
        _disposed = true;
        if (_kernel != IntPtr.Zero)
        {
            _openCl.ReleaseKernel(_kernel);
        }

        // Disposing the ThreadLocal does not dispose its values, so every thread's queue and buffers
        // are released here.
        foreach (var ctx in _threadCtx?.Values ?? [])
        {
            ctx.Dispose();
        }

        _threadCtx?.Dispose();
        _openCl?.Dispose();

        Logger.Information($"NormalizerGpu 已释放");
    }

    public float[] Convert(byte[] monoImage, int width, int height)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NormalizerGpu));
        }

        // The buffer must hold exactly one byte per pixel, so a longer buffer is rejected just
        // like a shorter one.
        if (monoImage.Length != width * height)
        {
            throw new ArgumentException($"monoImage length ({monoImage.Length}) != width * height ({width * height})");
        }

        var ctx = _threadCtx.Value;
        // The returned array is this thread's reusable host buffer, so the next call on the same
        // thread overwrites it.
        return ctx.Convert(monoImage, width, height, _modelInputSize, _keepAspectRatio, _mean, _std, _padValue, _kernel);
    }

    private void Prewarm()
    {
        try
        {
            var dummyImage = new byte[_modelInputSize * _modelInputSize];
            new Random().NextBytes(dummyImage);
            Convert(dummyImage, _modelInputSize, _modelInputSize);
            Logger.Debug("OpenCL 预热完成");
        }
        catch (Exception)
        {
            Logger.Warning("OpenCL 预热失败（可忽略）");
        }
    }
}
