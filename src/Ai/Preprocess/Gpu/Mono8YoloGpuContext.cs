/*
 * Runs a mono8 letterbox kernel in one thread's OpenCL context. Process checks the image size,
 * sizes the device buffers, computes the letterbox and binds all kernel arguments. It then uploads
 * the image, runs the kernel over three channels by every output row and column, and reads the
 * planar float tensor back. SetKernelArgs binds arguments by position, so its order must match the
 * kernel's parameter list. Mean and std are copied at construction, and the normalize scale is not
 * among the arguments bound here.
 */
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Inspect;
using System;
using System.Collections.Generic;
using System.Linq;
using ObveTor.Core.Utils;

namespace ObveTor.Core.Ai.Preprocess.Gpu
{
    public sealed class Mono8YoloGpuContext
        : GpuPreprocessContextBase
    {
        /// <summary>
        /// Model input size; the output tensor holds 3 * _inputWidth * _inputHeight floats.
        /// </summary>
        private readonly int _inputWidth;
        private readonly int _inputHeight;
        private readonly float[] _mean;
        private readonly float[] _std;
        private readonly float _padValue;
        private readonly bool _keepAspectRatio;

        public Mono8YoloGpuContext(
            OpenClHelper openCl,
            nint program,
            string kernelName,
            int inputWidth,
            int inputHeight,
            float[] mean,
            float[] std,
            float padValue,
            bool keepAspectRatio)
            : base(openCl, program, kernelName)
        {
            // Exactly three values each, one per output channel, because SetKernelArgs passes
            // indices 0 to 2.
            if (mean.Length != 3)
                throw new ArgumentException(
                    "mean length must be 3");

            if (std.Length != 3)
                throw new ArgumentException(
                    "std length must be 3");

            _inputWidth = inputWidth;
            _inputHeight = inputHeight;

            // Copies, so later changes to the caller's arrays do not reach the kernel.
            _mean = mean.ToArray();
            _std = std.ToArray();

            _padValue = padValue;
            _keepAspectRatio = keepAspectRatio;
        }

        public (float[] Tensor,
            LetterboxInfo Letterbox)
            Process(
                byte[] image,
                int srcWidth,
                int srcHeight)
        {
            ArgumentNullException.ThrowIfNull(image);

            // One byte per pixel, so 640x512 needs 327680 bytes.
            if (image.Length != srcWidth * srcHeight)
                throw new ArgumentException(
                    $"image size invalid {image.Length}");

            int inputSize =
                srcWidth * srcHeight;

            // Three planes of model-input size.
            int outputSize =
                3 * _inputWidth * _inputHeight;

            // Buffers are set up before the arguments are bound, because a size change replaces
            // the buffer handles that SetKernelArgs binds.
            EnsureBuffers(inputSize, outputSize);

            var letterbox =
                LetterboxInfo.Calculate(
                    srcWidth,
                    srcHeight,
                    _inputWidth,
                    _inputHeight,
                    _keepAspectRatio);

            try
            {
                var ctx = new KernelContext(
                    srcWidth,
                    srcHeight,
                    _inputWidth,
                    _inputHeight,
                    letterbox);

                // Arguments are rebound on every call, so new buffers and a new letterbox always
                // reach the kernel.
                SetKernelArgs(ctx);

                // Blocking write, so the image is on the device before the kernel is enqueued.
                OpenCl.WriteBuffer(
                    Queue,
                    InputBuffer,
                    image,
                    blocking: true);

                // red / green / blue
                var global =
                    new nuint[]
                    {
                        3,
                        (nuint)_inputHeight,
                        (nuint)_inputWidth
                    };

                // With this global size, the local size becomes 1 in the channel dimension and at
                // most 8 by 8 across rows and columns.
                ExecuteKernel(global);

                // Reads all outputSize floats into OutputTensor; the same array is returned here
                // and refilled by the next call on this context.
                OpenCl.ReadBuffer<float>(
                    Queue,
                    OutputBuffer,
                    OutputTensor,
                    startIndex: 0,
                    count: outputSize,
                    blocking: true);

                return (
                    OutputTensor,
                    letterbox
                );
            }
            catch (Exception ex)
            {
                // Errors are logged with the source size, then rethrown unchanged.
                Logger.Error(
                    ex,
                    $"YOLO GPU preprocess failed {srcWidth}x{srcHeight}");
                throw;
            }
        }

        protected override void SetKernelArgs(
            in KernelContext ctx)
        {
            // Positions start at 0 and rise by one per call; this method sets 18 arguments, at
            // positions 0 to 17.
            uint index = 0;

            // ========= image buffers =========

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                InputBuffer);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                OutputBuffer);

            // ========= source size =========

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                ctx.SrcWidth);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                ctx.SrcHeight);

            // ========= dst size =========

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                ctx.DstWidth);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                ctx.DstHeight);

            // ========= letterbox =========

            var lb = ctx.Letterbox;

            // Letterbox values in order: scale, left and top padding, then the resized width and
            // height.
            OpenCl.SetKernelArg(
                Kernel,
                index++,
                lb.Scale);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                lb.PadLeft);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                lb.PadTop);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                lb.ResizeWidth);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                lb.ResizeHeight);

            // ========= normalize =========

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                _mean[0]);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                _mean[1]);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                _mean[2]);

            // The three std values follow the three means, and the pad value comes last, at
            // position 17.
            OpenCl.SetKernelArg(
                Kernel,
                index++,
                _std[0]);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                _std[1]);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                _std[2]);

            OpenCl.SetKernelArg(
                Kernel,
                index++,
                _padValue);
        }
    }
}
