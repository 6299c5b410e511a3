/*
 * Hands out mono8 YOLO preprocessors per model type, choosing GPU or CPU from the settings'
 * Preprocess string. In GPU mode the constructor builds one processor for each of five model
 * types, and Get shares it across threads, relying on the GPU processor's own per-thread contexts.
 * In CPU mode Get builds one processor per model type per thread on first use. Validate checks a
 * model type without creating anything, and Dispose releases every processor either map holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Enums.Core;
using Raynova.Baselib.Enums.Inspect;
using ObveTor.Core.Ai.Preprocess.Gpu;
using ObveTor.Core.Ai.Preprocess.Cpu;

namespace ObveTor.Core.Ai.Preprocess.factory
{
    public sealed class YoloPreprocessorProvider
        : IDisposable
    {
        /// <summary>
        /// Kept for the CPU path, where processors are created later inside Get.
        /// </summary>
        private readonly AiSettings _settings;
        /// <summary>
        /// Fixed at construction; Get branches on it, and Create repeats the same test.
        /// </summary>
        private readonly bool _useGpu;

        // CPU
        private readonly
        ConcurrentDictionary<
            AiModelType,
            ThreadLocal<IYoloPreprocess>>
            _threadProcessors = new();

        // GPU
        private readonly
        Dictionary<
            AiModelType,
            IYoloPreprocess>?
            _sharedProcessors;

        public YoloPreprocessorProvider(AiSettings settings)
        {
            _settings = settings;

            // Case-insensitive match, so "gpu" also selects the GPU path; any other value selects
            // CPU.
            _useGpu = settings.BaseFrame.Preprocess
                .Equals(
                    "GPU",
                    StringComparison.OrdinalIgnoreCase
                );

            if (_useGpu)
            {
                // Built eagerly, so a missing model parameter or an OpenCL failure surfaces in the
                // constructor.
                _sharedProcessors =
                new Dictionary<
                    AiModelType,
                    IYoloPreprocess>
                {
                    [
                        AiModelType
                        .DalrezaSingleDetectFront
                    ] =
                        Create(
                            settings,
                            AiModelType
                            .DalrezaSingleDetectFront
                        ),

                    [
                        AiModelType
                        .DalrezaSingleDetectBack
                    ] =
                        Create(
                            settings,
                            AiModelType
                            .DalrezaSingleDetectBack
                        ),
                    [
                        AiModelType
                        .CircleCutFront
                    ] =
                        Create(
                            settings,
                            AiModelType
                            .CircleCutFront
                        ),
                    [
                        AiModelType
                        .CircleCutBack
                    ] =
                        Create(
                            settings,
                            AiModelType
                            .CircleCutBack
                        ),
                    [
                        AiModelType
                        .TrayTemplateInfo
                    ] =
                        Create(
                            settings,
                            AiModelType
                            .TrayTemplateInfo
                        ),
                };
            }
        }

        public IYoloPreprocess Get(
            AiModelType modelType)
        {
            if (_useGpu)
            {
                // In GPU mode only these five model types are available, and any other throws
                // NotSupportedException.
                if (_sharedProcessors!
                    .TryGetValue(
                        modelType,
                        out var processor))
                {
                    return processor;
                }

                throw new NotSupportedException(
                    $"未找到模型 {modelType} 对应的预处理器"
                );
            }

            // GetOrAdd keeps one ThreadLocal per model type; its Value builds a processor the
            // first time each thread asks.
            var threadProcessor =
                _threadProcessors.GetOrAdd(
                    modelType,
                    _ =>
                        new ThreadLocal<IYoloPreprocess>(
                            () =>
                                Create(
                                    _settings,
                                    modelType
                                ),
                            trackAllValues: true
                        )
                );

            // The null check guards against a factory that returns null.
            return
                threadProcessor.Value
                ?? throw new InvalidOperationException(
                    $"预处理器创建失败: {modelType}"
                );
        }

        public void Validate(
            AiModelType modelType)
        {
            // Accepts the same five model types that the GPU map holds.
            if (modelType != AiModelType.DalrezaSingleDetectFront &&
                modelType != AiModelType.DalrezaSingleDetectBack &&
                modelType != AiModelType.CircleCutBack &&
                modelType != AiModelType.CircleCutFront &&
                modelType != AiModelType.TrayTemplateInfo)
            {
                throw new NotSupportedException(
                    $"未找到模型 {modelType} 对应的预处理器1"
                );
            }

            // The Code string must also be one of the five names.
            switch (modelType.Code)
            {
                case "DalrezaSingleDetectFront":
                case "DalrezaSingleDetectBack":
                case "CircleCutBack":
                case "CircleCutFront":
                case "TrayTemplateInfo":
                    break;
                default:
                    throw new NotSupportedException(
                        "未找到模型 " + modelType.Code + " 对应的预处理器"
                    );
            }

            // The lookup result is discarded; a missing parameter entry makes Validate fail the
            // way Create would.
            _ = _settings.ModelParameters[
                modelType.Code
            ];
        }

        private static IYoloPreprocess Create(
            AiSettings settings,
            AiModelType modelType)
        {
            var modelParameter =
                settings.ModelParameters[
                    modelType.Code
                ];

            // Width and height both come from ModelInputSize, so the model input is square.
            int inputWidth =
                modelParameter.ModelInputSize;

            int inputHeight =
                modelParameter.ModelInputSize;

            float[] mean =
                settings.BaseFrame.Mean;

            float[] std =
                settings.BaseFrame.Std;

            // Same string test as the constructor, so GPU mode always builds the GPU type.
            if (settings.BaseFrame.Preprocess
                .Equals(
                    "GPU",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Both variants get a 1/255 scale, pad value 114 and an aspect-preserving
                // letterbox; the GPU variant turns the scale into a build define.
                return
                    new Mono8YoloPreprocessGpu(
                        inputWidth,
                        inputHeight,
                        mean,
                        settings.BaseFrame.Std,
                        normalizeScale: 1 / 255f,
                        padValue: 114,
                        keepAspectRatio: true
                    );
            }

            return new Mono8YoloPreprocessCpu(
                inputWidth,
                inputHeight,
                mean,
                std,
                normalizeScale: 1 / 255f,
                padValue: 114,
                keepAspectRatio: true
            );
        }

        public void Dispose()
        {
            // CPU
            foreach (var threadLocal in
                     _threadProcessors.Values)
            {
                // Every thread's processor is reached through Values, which trackAllValues
                // enables, and only disposable ones are disposed.
                foreach (var p in
                         threadLocal.Values)
                {
                    if (p is IDisposable d)
                        d.Dispose();
                }

                threadLocal.Dispose();
            }

            // After clearing, a later CPU-mode Get starts a new ThreadLocal for its model type.
            _threadProcessors.Clear();

            // GPU
            if (_sharedProcessors != null)
            {
                foreach (var p in
                         _sharedProcessors.Values)
                {
                    if (p is IDisposable d)
                        d.Dispose();
                }

                // With the map cleared, a later GPU-mode Get throws NotSupportedException for
                // every type.
                _sharedProcessors.Clear();
            }
        }
    }
}
