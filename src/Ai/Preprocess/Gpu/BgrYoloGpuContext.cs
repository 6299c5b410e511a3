/*
 * Turns one packed BGR image (3 bytes per pixel) into a normalized, letterboxed float tensor in
 * CHW order with an OpenCL kernel. Process checks the image size, makes sure the device buffers
 * are large enough, computes the letterbox geometry, binds the kernel arguments, uploads the
 * image, runs the kernel over every output element and reads the floats back. SetKernelArgs must
 * run before ExecuteKernel, and its argument order must match the kernel's parameter list. The
 * kernel, queue and buffers come from GpuPreprocessContextBase.
 */
using ObveTor.Core.Utils;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Inspect;

namespace ObveTor.Core.Ai.Preprocess.Gpu;

/// <summary>
/// BGR 24bit YOLO GPU 预处理上下文
/// </summary>
public sealed class BgrYoloGpuContext : GpuPreprocessContextBase
{
    private readonly int _inputWidth;
    private readonly int _inputHeight;

    /// <summary>
    /// Per-channel normalization values, always exactly three; the constructor rejects any other
    /// length.
    /// </summary>
    private readonly float[] _mean;
    private readonly float[] _std;
    private readonly float _padValue;

    private readonly bool _keepAspectRatio;

    public BgrYoloGpuContext(
        OpenClHelper openCl,
        nint program,
        string kernelName,
        int inputWidth,
        int inputHeight,
        float[] mean,
        float[] std,
        float padValue,
        bool keepAspectRatio = true
    )
        : base(openCl, program, kernelName)
    {
        if (mean.Length != 3)
            throw new ArgumentException("mean length must be 3");

        if (std.Length != 3)
            throw new ArgumentException("std length must be 3");

        _inputWidth = inputWidth;
        _inputHeight = inputHeight;

        // ToArray copies the caller's arrays, so later changes to them do not change what the
        // kernel receives.
        _mean = mean.ToArray();
        _std = std.ToArray();

        _padValue = padValue;

        _keepAspectRatio = keepAspectRatio;
    }

    public (float[] Tensor, LetterboxInfo Letterbox) Process(
        byte[] image,
        int srcWidth,
        int srcHeight
    )
    {
        ArgumentNullException.ThrowIfNull(image);

        // Bytes expected for a tightly packed BGR frame, e.g. 1920x1080 gives 1920*1080*3 =
        // 6,220,800.
        var sourceBufferSize = srcWidth * srcHeight * 3;

        if (image.Length != sourceBufferSize)
            throw new ArgumentException(
                $"BGR image size invalid {image.Length}, expect {sourceBufferSize}"
            );

        // Float count of the CHW output, e.g. a 640x640 input gives 3*640*640 = 1,228,800.
        var outBufferSize = 3 * _inputWidth * _inputHeight;

        // Buffers must be sized before the kernel arguments are bound, because SetKernelArgs
        // passes InputBuffer and OutputBuffer.
        EnsureBuffers(sourceBufferSize, outBufferSize);

        var letterbox = LetterboxInfo.Calculate(
            srcWidth,
            srcHeight,
            _inputWidth,
            _inputHeight,
            _keepAspectRatio
        );

        try
        {
            KernelContext ctx = new(srcWidth, srcHeight, _inputWidth, _inputHeight, letterbox);

            // Arguments are bound again on every call because source size and letterbox values can
            // change from frame to frame.
            SetKernelArgs(in ctx);

            // The write is blocking (true), so the image is on the device before the kernel is
            // queued.
            OpenCl.WriteBuffer<byte>(
                Queue,
                InputBuffer,
                image,
                0,
                sourceBufferSize,
                true,
                UIntPtr.Zero
            );

            // Global size [3, H, W] starts one work item for each channel, row and column of the
            // CHW output.
            ExecuteKernel([3, (nuint)_inputHeight, (nuint)_inputWidth]);

            // Blocking read of outBufferSize floats into the base's OutputTensor array, which is
            // the array returned; it is not newly allocated here.
            OpenCl.ReadBuffer<float>(
                Queue,
                OutputBuffer,
                OutputTensor,
                0,
                outBufferSize,
                true,
                UIntPtr.Zero
            );

            return (OutputTensor, letterbox);
        }
        catch (Exception ex)
        {
            Logger.Error(
                ex,
                $"SingleDetect GPU preprocess failed {srcWidth}x{srcHeight}->{_inputWidth}x{_inputHeight}"
            );

            // Rethrowing with throw; keeps the original stack trace after logging.
            throw;
        }
    }

    /// <summary>
    /// Binds 18 arguments by position: the two buffers, source and destination sizes, scale, left
    /// and top padding, resized width and height, three means, three stds and the pad value. Adding
    /// or reordering one shifts every later index.
    /// </summary>
    protected override void SetKernelArgs(in KernelContext ctx)
    {
        uint index = 0;

        OpenCl.SetKernelArg(Kernel, index++, InputBuffer);
        OpenCl.SetKernelArg(Kernel, index++, OutputBuffer);

        OpenCl.SetKernelArg(Kernel, index++, ctx.SrcWidth);
        OpenCl.SetKernelArg(Kernel, index++, ctx.SrcHeight);

        OpenCl.SetKernelArg(Kernel, index++, ctx.DstWidth);
        OpenCl.SetKernelArg(Kernel, index++, ctx.DstHeight);

        var letterbox = ctx.Letterbox;

        OpenCl.SetKernelArg(Kernel, index++, letterbox.Scale);

        OpenCl.SetKernelArg(Kernel, index++, letterbox.PadLeft);
        OpenCl.SetKernelArg(Kernel, index++, letterbox.PadTop);
        OpenCl.SetKernelArg(Kernel, index++, letterbox.ResizeWidth);
        OpenCl.SetKernelArg(Kernel, index++, letterbox.ResizeHeight);

        // mean
        OpenCl.SetKernelArg(Kernel, index++, _mean[0]);
        OpenCl.SetKernelArg(Kernel, index++, _mean[1]);
        OpenCl.SetKernelArg(Kernel, index++, _mean[2]);

        // std
        OpenCl.SetKernelArg(Kernel, index++, _std[0]);
        OpenCl.SetKernelArg(Kernel, index++, _std[1]);
        OpenCl.SetKernelArg(Kernel, index++, _std[2]);

        OpenCl.SetKernelArg(Kernel, index++, _padValue);
    }
}
