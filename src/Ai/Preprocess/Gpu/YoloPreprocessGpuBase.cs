/*
 * Owns the OpenCL setup that every thread's preprocessing context shares: the constructor
 * initializes a GPU helper, builds the kernel program once and prepares a per-thread context
 * factory. A thread's first use of Context creates its own TContext from that program, so
 * subclasses can forward Process without locking. Dispose releases every created context, then the
 * program, then the helper.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using Raynova.Baselib.Model.Inspect;
using Silk.NET.OpenCL;
using ObveTor.Core.Utils;
using Raynova.Baselib.Logs;
namespace ObveTor.Core.Ai.Preprocess.Gpu
{
    /// <summary>
    /// GPU 预处理
    /// 通用基类
    /// 负责：
    /// 1. OpenCL 初始化
    /// 2. Kernel program 生命周期
    /// 3. 每线程独立 OpenCL Context
    /// 4. buffer / kernel / queue 自动管理
    /// 5. Dispose 统一释放
    /// </summary>
    public abstract class YoloPreprocessGpuBase<TContext>
        : YoloPreprocessBase, IDisposable
        where TContext : GpuPreprocessContextBase
    {
        protected readonly OpenClHelper OpenCl;
        protected readonly IntPtr Program;

        /// <summary>
        /// trackAllValues keeps every thread's context reachable through Values, so Dispose can
        /// release them all.
        /// </summary>
        private readonly ThreadLocal<TContext>
            _threadContexts;

        protected bool Disposed;

        protected YoloPreprocessGpuBase(
            int inputWidth,
            int inputHeight,
            float[] mean,
            float[] std,
            float normalizeScale,
            float padValue,
            bool keepAspectRatio,
            string kernelName,
            Func<OpenClHelper, nint, string, TContext> contextFactory)
            : base(
                inputWidth,
                inputHeight,
                mean,
                std,
                normalizeScale,
                padValue,
                keepAspectRatio)
        {
            OpenCl =
                new OpenClHelper(
                    Silk.NET.OpenCL.DeviceType.Gpu);

            OpenCl.Initialize();

            #region 先用exe目录运行
            // Resolved against the application base directory, not the working directory.
            var filePath= Path.Combine(
                AppContext.BaseDirectory,
                "Kernels",
                "yolo_normalizer.cl");
            #endregion


            // The requested normalize scale replaces the kernel file's default 1/255; the constructor
            // returns no object on a failed build, so the helper's context is released here.
            try
            {
                Program =
                    OpenCl.BuildProgram(filePath,
                        string.Create(CultureInfo.InvariantCulture, $"-DNORMALIZE_SCALE={normalizeScale}f"));
            }
            catch
            {
                OpenCl.Dispose();
                throw;
            }

            // Contexts are created lazily, so no kernel or queue exists until a thread reads
            // Context.
            _threadContexts =
                new ThreadLocal<TContext>(
                    () =>
                        contextFactory(
                            OpenCl,
                            Program,
                            kernelName),
                    trackAllValues: true);
            Logger.Information(
                                $"YOLO GPU initialized\n"+
                                OpenCl.GetFullDeviceInfo());
        }

        protected TContext Context
        {
            get
            {
                // The first access on a thread runs the factory, and any exception from it reaches
                // the caller here.
                var context =
                    _threadContexts.Value;

                // Guards against a factory that returns null.
                if (context == null)
                    throw new InvalidOperationException(
                        "GPU context not initialized");

                return context;
            }
        }


        public abstract override (float[] Tensor, LetterboxInfo Letterbox) Process(byte[] image, int width, int height);

        /// <summary>
        /// Warmup uses a source the same size as the model input; failures are logged as warnings
        /// and not rethrown.
        /// </summary>
        public virtual void Warmup()
        {
            try
            {
                var image =
                    CreateWarmupImage();

                Process(
                    image,
                    InputWidth,
                    InputHeight);

                Logger.Debug(
                    $"{GetType().Name} warmup completed");
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    $"{GetType().Name} warmup failed:{ex.Message}");
            }
        }
        protected abstract byte[] CreateWarmupImage();

        public virtual void Dispose()
        {
            if (Disposed)
                return;

            Disposed = true;

            // Contexts are released first, since their kernels come from the program released
            // below.
            foreach (var ctx in _threadContexts.Values)
            {
                ctx.Dispose();
            }

            _threadContexts.Dispose();

            if (Program != IntPtr.Zero)
                OpenCl.ReleaseProgram(Program);

            // The helper is released last, after everything created through it.
            OpenCl.Dispose();

            Logger.Information(
                $"{GetType().Name} disposed");
        }
    }
}
