using System;
using System.Runtime.CompilerServices;

namespace ObveTor.Core.Ai.Preprocess.Cpu
{
    /// <summary>
    /// Common part of the CPU preprocessors: the reusable planar output tensor, the pad fill and the
    /// per-channel mean/std normalization.
    /// </summary>
    public abstract class YoloPreprocessCpuBase : YoloPreprocessBase
    {
        protected YoloPreprocessCpuBase(
            int inputWidth,
            int inputHeight,
            float[] mean,
            float[] std,
            float normalizeScale,
            float padValue,
            bool keepAspectRatio)
            : base(
                inputWidth,
                inputHeight,
                mean,
                std,
                normalizeScale,
                padValue,
                keepAspectRatio)
        {
            OutputBuffer = new float[Channels * inputWidth * inputHeight];

            // Mean 0 and std 1 on every channel make normalization a no-op, so it is skipped.
            SimpleNormalize =
                mean[0] == 0 && mean[1] == 0 && mean[2] == 0 &&
                std[0] == 1 && std[1] == 1 && std[2] == 1;
        }

        /// <summary>
        /// The tensor returned by Process; it is reused and overwritten by the next call.
        /// </summary>
        protected float[] OutputBuffer { get; }

        /// <summary>
        /// True when mean is 0 and std is 1 on every channel.
        /// </summary>
        protected bool SimpleNormalize { get; }

        /// <summary>
        /// Fills every plane with the pad value, scaled and normalized like a pixel of that value.
        /// </summary>
        protected void FillPad()
        {
            int plane = InputWidth * InputHeight;
            float pad = PadValue * NormalizeScale;

            OutputBuffer.AsSpan(0, plane).Fill(SimpleNormalize ? pad : NormalizeR(pad));
            OutputBuffer.AsSpan(plane, plane).Fill(SimpleNormalize ? pad : NormalizeG(pad));
            OutputBuffer.AsSpan(plane * 2, plane).Fill(SimpleNormalize ? pad : NormalizeB(pad));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected float NormalizeR(float value) => (value - Mean[0]) / Std[0];

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected float NormalizeG(float value) => (value - Mean[1]) / Std[1];

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected float NormalizeB(float value) => (value - Mean[2]) / Std[2];
    }
}
