/*
 * Holds one thread's OpenCL state for the normalizer: a command queue, a device buffer of raw
 * input bytes, a device buffer of output floats and a reusable host array. Convert validates the
 * image and computes letterbox scale and padding. It reallocates device buffers when sizes change,
 * then uploads the image. Under a lock shared by all instances, it binds the kernel arguments and
 * enqueues the kernel, then reads the result back. Buffers persist between calls until Dispose,
 * and the instance has no locking of its own outside the kernel step, so NormalizerGpu gives each
 * thread its own.
 */
using ObveTor.Core.Utils;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Utils.Inspection;
using Silk.NET.OpenCL;

namespace ObveTor.Core.Ai.Normalizer;

internal class NormalizerGpuContext : IDisposable
{
    private readonly nint _queue; // cl_command_queue
    private readonly OpenClHelper _openCl;
    private nint _inputBuffer = IntPtr.Zero; // cl_mem
    private nint _outputBufferMemObject = IntPtr.Zero; // cl_mem

    // --- 当前分配大小（字节数）---
    private int _lastInputSize;

    /// <summary>
    /// Despite the label above, this field holds the element count 3*N*N rather than a byte count.
    /// The device output buffer is four times this many bytes.
    /// </summary>
    private int _lastOutputSize;

    // --- Host 输出缓冲区（避免重复分配）---
    private float[] _hostOutputBuffer;

    // --- Kernel 参数缓存 ---
    // The kernel is shared by every thread's context: its arguments are bound and the kernel is
    // enqueued under one lock, and a context rebinds them unless its own queue bound them last.
    private static readonly object KernelArgsLock = new();

    /// <summary>
    /// The field is static, so it records whose queue, across all threads, did the most recent
    /// binding. A different queue forces a rebind even when this context's cached values all match.
    /// </summary>
    private static nint _kernelArgsQueue;

    private bool _kernelArgsInitialized;

    private int _lastWidth;

    private int _lastHeight;

    private float _lastInvScale;

    private int _lastPadLeft;

    private int _lastPadTop;

    // --- 缓存 local size ---
    private nuint[] _cachedLocalSize;

    public NormalizerGpuContext(OpenClHelper openCl)
    {
        _openCl = openCl ?? throw new ArgumentNullException(nameof(openCl));
        _queue = _openCl.CreateCommandQueue();
        if (_queue == IntPtr.Zero)
        {
            throw new InvalidOperationException("无法创建 OpenCL CommandQueue");
        }
    }

    /// <summary>
    /// Buffer release and queue release sit in separate try blocks, so a buffer failure still lets
    /// the queue be released. A failure on the input buffer skips the output buffer.
    /// </summary>
    public void Dispose()
    {
        // 优先释放设备缓冲区
        try
        {
            if (_inputBuffer != IntPtr.Zero)
            {
                _openCl.ReleaseMemObject(_inputBuffer);
            }

            if (_outputBufferMemObject != IntPtr.Zero)
            {
                _openCl.ReleaseMemObject(_outputBufferMemObject);
            }
        }
        catch (Exception)
        {
            Logger.Warning("释放设备缓冲区失败");
        }

        // 释放 command queue
        try
        {
            if (_queue != IntPtr.Zero)
            {
                _openCl.ReleaseCommandQueue(_queue);
            }
        }
        catch (Exception)
        {
            Logger.Warning($"释放 command queue 失败");
        }
    }

    public unsafe float[] Convert(byte[] monoImage, int width, int height,
        int modelInputSize, bool keepAspectRatio, float[] mean, float[] std, float padValue, nint kernel)
    {
        ArgumentNullException.ThrowIfNull(monoImage);
        var inputSize = width * height;
        if (monoImage.Length != inputSize)
        {
            throw new ArgumentException($"图像像素数量({monoImage.Length}) != width * height ({inputSize})");
        }
        // Holds one float per channel per output pixel. For modelInputSize 640 this is 3*640*640 =
        // 1,228,800 floats, about 4.9 MB on the device.
        var outputSize = 3 * modelInputSize * modelInputSize;

        // The host array only grows. If a smaller output follows a larger one, the returned array
        // is longer than outputSize and only its first outputSize entries are written.
        if (_hostOutputBuffer == null || _hostOutputBuffer.Length < outputSize)
        {
            _hostOutputBuffer = new float[outputSize];
        }

        // 计算 letterbox 参数
        var (scale, padLeft, padTop) = YoloUtils.CalculateScaleAndPadding(width, height, modelInputSize, keepAspectRatio);
        var invScale = 1.0f / scale;
        try
        {
            // 重新创建或复用 input buffer
            var inputChanged = false;
            // The device buffer is replaced whenever the pixel count differs from the last call,
            // and the old handle is released first. The flag set below forces the kernel to be
            // rebound to the new handle.
            if (_inputBuffer == IntPtr.Zero || _lastInputSize != inputSize)
            {
                if (_inputBuffer != IntPtr.Zero)
                {
                    _openCl.ReleaseMemObject(_inputBuffer);
                }

                _inputBuffer = _openCl.CreateBuffer(MemFlags.ReadOnly, (nuint)inputSize);
                if (_inputBuffer == IntPtr.Zero)
                {
                    throw new InvalidOperationException("OpenCL 创建 input buffer 失败");
                }

                _lastInputSize = inputSize;
                inputChanged = true;
            }

            // 重新创建或复用 output buffer
            var outputChanged = false;
            if (_outputBufferMemObject == IntPtr.Zero || _lastOutputSize != outputSize)
            {
                if (_outputBufferMemObject != IntPtr.Zero)
                {
                    _openCl.ReleaseMemObject(_outputBufferMemObject);
                }

                _outputBufferMemObject = _openCl.CreateBuffer(MemFlags.ReadWrite, (nuint)(outputSize * sizeof(float)));
                if (_outputBufferMemObject == IntPtr.Zero)
                {
                    throw new InvalidOperationException("OpenCL 创建 output buffer 失败");
                }

                _lastOutputSize = outputSize;
                outputChanged = true;
            }

            // 阻塞写入图像数据到 GPU
            _openCl.WriteBuffer(_queue, _inputBuffer, monoImage, true);

            lock (KernelArgsLock)
            {
                // 判断是否需要重新设置 kernel 参数
                var argsChanged = !_kernelArgsInitialized ||
                                  _lastWidth != width ||
                                  _lastHeight != height ||
                                  !_lastInvScale.Equals(invScale) ||
                                  _lastPadLeft != padLeft ||
                                  _lastPadTop != padTop ||
                                  _kernelArgsQueue != _queue;

                // A new buffer handle forces a rebind even when every cached scalar matches,
                // because otherwise the kernel would still hold the released buffer.
                if (!_kernelArgsInitialized || inputChanged || outputChanged || argsChanged)
                {
                    // 按 kernel 签名顺序设置参数
                    var argIndex = 0u;
                    // Arguments are set by position, so this order must match the kernel's
                    // parameter list, and mean and std need at least three entries each.
                    // modelInputSize, mean, std and padValue are not in the change check, so new
                    // values take effect only when some other change triggers a rebind.
                    _openCl.SetKernelArg(kernel, argIndex++, _inputBuffer);
                    _openCl.SetKernelArg(kernel, argIndex++, _outputBufferMemObject);
                    _openCl.SetKernelArg(kernel, argIndex++, width);
                    _openCl.SetKernelArg(kernel, argIndex++, height);
                    _openCl.SetKernelArg(kernel, argIndex++, modelInputSize);
                    _openCl.SetKernelArg(kernel, argIndex++, invScale);
                    _openCl.SetKernelArg(kernel, argIndex++, padLeft);
                    _openCl.SetKernelArg(kernel, argIndex++, padTop);
                    _openCl.SetKernelArg(kernel, argIndex++, mean[0]);
                    _openCl.SetKernelArg(kernel, argIndex++, mean[1]);
                    _openCl.SetKernelArg(kernel, argIndex++, mean[2]);
                    _openCl.SetKernelArg(kernel, argIndex++, std[0]);
                    _openCl.SetKernelArg(kernel, argIndex++, std[1]);
                    _openCl.SetKernelArg(kernel, argIndex++, std[2]);
                    _openCl.SetKernelArg(kernel, argIndex++, padValue);

                    // 缓存当前参数
                    _lastWidth = width;
                    _lastHeight = height;
                    _lastInvScale = invScale;
                    _lastPadLeft = padLeft;
                    _lastPadTop = padTop;
                    _kernelArgsInitialized = true;
                    _kernelArgsQueue = _queue;
                }

                var global = new nuint[] { 3, (nuint)modelInputSize, (nuint)modelInputSize };
                var local = _cachedLocalSize ?? (_cachedLocalSize = GetLocalSize(_openCl, kernel, global));

                // The kernel is enqueued inside the lock because OpenCL captures argument values
                // at enqueue time. After that, another thread may rebind them.
                _openCl.ExecuteKernel(_queue, kernel, global, local);
            }

            // 阻塞读取
            _openCl.ReadBuffer(_queue, _outputBufferMemObject, _hostOutputBuffer, 0, outputSize, true);

            // The array is returned without copying, so the caller can rely on its contents only
            // until the next Convert on this context.
            return _hostOutputBuffer;
        }
        catch (Exception e)
        {
            Logger.Error(e,
                $"GPU 归一化失败: {width}x{height}->{modelInputSize}x{modelInputSize}, " +
                $"InputSize: {inputSize}, OutputSize: {outputSize}, " +
                $"InputBuffer: {_inputBuffer}, OutputBuffer: {_outputBufferMemObject}");
            throw;
        }
    }

    /// <summary>
    /// Picks a square tile for the two spatial dimensions: starting at 8, the side is halved until
    /// its square fits the kernel's maximum work-group size. A maximum of 256 keeps 8 (64 ≤ 256),
    /// and a maximum of 32 gives 4 (16 ≤ 32). The channel dimension gets 1, and each spatial side
    /// is capped at its global size.
    /// </summary>
    private static nuint[] GetLocalSize(OpenClHelper cl, nint kernel, nuint[] global)
    {
        var maxWgSize = cl.GetMaxWorkGroupSize(kernel);
        nuint local = 8;
        while (local * local > maxWgSize)
        {
            local >>= 1;
        }

        return [1, Math.Min(local, global[1]), Math.Min(local, global[2])];
    }
}
