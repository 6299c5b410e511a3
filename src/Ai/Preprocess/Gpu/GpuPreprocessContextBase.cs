/*
 * Holds one OpenCL kernel and one in-order command queue built from a shared program, plus device
 * buffers for one input image and one float output. Subclasses call EnsureBuffers to size the
 * buffers, set the kernel arguments, then call ExecuteKernel, which blocks until the queue is
 * done. Buffers and the host OutputTensor are reused until a size changes. Dispose releases the
 * buffers, kernel and queue once.
 */
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Inspect;
using Silk.NET.OpenCL;
using System;
using System.Collections.Generic;
using System.Linq;
using ObveTor.Core.Utils;
namespace ObveTor.Core.Ai.Preprocess.Gpu
{
    public abstract class GpuPreprocessContextBase : IDisposable
    {
        protected readonly OpenClHelper OpenCl;

        /// <summary>
        /// Both are created in the constructor and released by Dispose.
        /// </summary>
        protected readonly IntPtr Queue;
        protected readonly IntPtr Kernel;

        /// <summary>
        /// Device buffer handles; zero means not allocated, which both EnsureBuffers and the
        /// release methods check.
        /// </summary>
        protected IntPtr InputBuffer = IntPtr.Zero;
        protected IntPtr OutputBuffer = IntPtr.Zero;

        protected int LastInputSize;
        protected int LastOutputSize;

        /// <summary>
        /// Host array that the output buffer is read into; it is assigned only together with a new
        /// output buffer.
        /// </summary>
        protected float[] OutputTensor = default!;


        protected GpuPreprocessContextBase(
            OpenClHelper openCl,
            IntPtr program,
            string kernelName)
        {
            OpenCl = openCl ?? throw new ArgumentNullException(nameof(openCl));

            Kernel = OpenCl.CreateKernelFromProgram(program, kernelName);
            if (Kernel == IntPtr.Zero)
                throw new InvalidOperationException(
                    "Create kernel failed:" + kernelName);

            // No properties gives an in-order queue, so the write, the kernel run and the read
            // below run in the order they are enqueued.
            Queue = OpenCl.CreateCommandQueue(
                CommandQueueProperties.None);

            if (Queue == IntPtr.Zero)
                throw new InvalidOperationException("Create command queue failed");
        }

        protected abstract void SetKernelArgs(in KernelContext ctx);

        /// <summary>
        /// inputSize is in bytes and outputSize in floats; each buffer is recreated only when
        /// missing or when its size differs.
        /// </summary>
        protected void EnsureBuffers(int inputSize, int outputSize)
        {
            if (InputBuffer == IntPtr.Zero || LastInputSize != inputSize)
            {
                ReleaseInputBuffer();

                // ReadOnly and WriteOnly describe the kernel's access: the kernel reads the input
                // and writes the output.
                InputBuffer = OpenCl.CreateBuffer(
                    MemFlags.ReadOnly,
                    (ulong)inputSize);

                LastInputSize = inputSize;
            }

            if (OutputBuffer != IntPtr.Zero && LastOutputSize == outputSize)
                return;

            ReleaseOutputBuffer();

            OutputBuffer = OpenCl.CreateBuffer(
                MemFlags.WriteOnly,
                (ulong)(outputSize * sizeof(float)));

            // A new host array is made with each output buffer, so its length always equals
            // outputSize.
            OutputTensor = new float[outputSize];

            LastOutputSize = outputSize;
        }

        /// <summary>
        /// Work-group size, computed on the first ExecuteKernel from that call's global size and
        /// reused by later calls.
        /// </summary>
        private nuint[] _localSize;

        protected void ExecuteKernel(nuint[] global)
        {
            if (_localSize == null)
            {
                _localSize = GetLocalSize(OpenCl, Kernel, global);
            }

            OpenCl.ExecuteKernel(Queue, Kernel, global, _localSize);
            // Finish blocks until the queue is empty, so results can be read right after this
            // returns.
            OpenCl.Finish(Queue);
        }


        protected static nuint[] GetLocalSize(
            OpenClHelper cl,
            nint kernel,
            nuint[] global)
        {
            // device max workgroup
            var maxWorkGroup =
                cl.GetMaxWorkGroupSize(kernel);

            // 最大 2D block
            nuint block = 8;

            // Finds the largest power-of-two square block within the kernel's limit: a limit of 32
            // halves 8 to 4, since 64 exceeds 32 and 16 does not.
            while (block * block > maxWorkGroup)
                block >>= 1;

            // The first dimension gets 1; each other dimension gets the block size, capped by its
            // global size.
            return
            [
                1,
                Math.Min(block, global[1]),
                Math.Min(block, global[2])
            ];
        }

        private bool _disposed;
        private void ReleaseInputBuffer()
        {
            if (InputBuffer == IntPtr.Zero)
                return;

            OpenCl.ReleaseMemObject(
                InputBuffer);

            InputBuffer = IntPtr.Zero;
        }

        private void ReleaseOutputBuffer()
        {
            if (OutputBuffer == IntPtr.Zero)
                return;

            OpenCl.ReleaseMemObject(
                OutputBuffer);

            OutputBuffer = IntPtr.Zero;
        }

        public virtual void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // A failure is logged, not thrown, and any release after the failing one in this block
            // is skipped.
            try
            {
                ReleaseInputBuffer();
                ReleaseOutputBuffer();

                if (Kernel != 0)
                    OpenCl.ReleaseKernel(Kernel);

                if (Queue != 0)
                    OpenCl.ReleaseCommandQueue(Queue);
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    "GPU Context Dispose failed:" + ex.Message);
            }
        }
    }
}
