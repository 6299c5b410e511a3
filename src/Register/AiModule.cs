/*
 * Wires the AI inspection stack into dependency injection and prepares it at startup. Register
 * adds managers, processors, models, services, postprocessing, preprocessing, the predictor
 * factory and message handlers, all as singletons, so each type has one shared instance per
 * container. Initialize validates AI settings when they are registered, and LazyLoadAsync warms up
 * three inference services on a pool thread.
 */
using ObveTor.Core.Ai.Factory;
using ObveTor.Core.Ai.Manager;
using ObveTor.Core.Ai.ModelProcess;
using ObveTor.Core.Ai.Models;
using ObveTor.Core.Ai.Postprocess;
using ObveTor.Core.Ai.Preprocess.factory;
using ObveTor.Core.Ai.Service;
using ObveTor.Core.manager;
using Microsoft.Extensions.DependencyInjection;
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Messaging.Core;
using Raynova.Baselib.Module;
using Raynova.Baselib.Utils.Optics;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace ObveTor.Core.Register;

public class AiModule : IModule
{
    public void Register(IServiceCollection services)
    {
        // ---- Manager -----------------------------------
        services.AddSingleton<DetectionResultManager>();
        services.AddSingleton<DetectionManager>();

        // ---- Processor -----------------------------------
        services.AddSingleton<CircleCutProcessor>();
        // A factory lambda resolves the three dependencies explicitly, and GetRequiredService
        // throws on the first resolution of TemplateInfoProcessor if any of them is not registered
        // in the container.
        services.AddSingleton<TemplateInfoProcessor>(provider =>
        {
            var aiSettings = provider.GetRequiredService<AiSettings>();
            var commonSettings = provider.GetRequiredService<CommonSettings>();
            var calibrator = provider.GetRequiredService<TelecentricLensCalibrator>();
            return new TemplateInfoProcessor(aiSettings, commonSettings, calibrator);
        });

        // ---- Model -----------------------------------
        services.AddSingleton<SingleDetectFrontModel>();
        services.AddSingleton<SingleDetectBackModel>();
        services.AddSingleton<TemplateInfoModel>();
        services.AddSingleton<CircleCutFrontModel>(); //圆形擦切
        services.AddSingleton<CircleCutBackModel>(); //圆形擦切

        // ---- Service -----------------------------------
        services.AddSingleton<RoiExtractorService>();
        services.AddSingleton<TemplateInfoService>();
        services.AddSingleton<SingleDefectDetectionService>();

        // ---- Postprocess ---------------------------------
        services.AddSingleton<DetectionFilter>();

        // ---- Preprocessor --------------------------------
        services.AddSingleton<YoloPreprocessorProvider>();

        // ---- Factory -----------------------------------
        services.AddSingleton<IRaynovaPredictorFactory, RaynovaPredictorFactory>();

        // ---- MessageHandler -----------------------------------
        // 扫描当前程序集注册消息处理器
        MessageRegistrator.RegisterServices(
            services,
            ServiceLifetime.Singleton,
            Assembly.GetExecutingAssembly() // 扫描当前程序集
        );
    }

    public Task Initialize(IServiceProvider sp)
    {
        // 校验 AI 配置
        var aiSettings = sp.GetService<AiSettings>();
        // GetService returns null when AiSettings is not registered, and validation is then
        // skipped instead of failing startup; Validate runs synchronously before the completed
        // task is returned.
        aiSettings?.Validate();
        return Task.CompletedTask;
    }

    public async Task LazyLoadAsync(IServiceProvider sp)
    {
        // 后台预热各推理入口，避免首次检测时的同步冷加载，不阻塞 UI
        await Task.Run(() =>
        {
            // The warmups run one after another on a single pool thread. A service that is not
            // registered is skipped by the null-conditional call, while an exception thrown by a
            // warmup faults the awaited task.
            sp.GetService<SingleDefectDetectionService>()?.WarmupModel();
            sp.GetService<RoiExtractorService>()?.WarmupModel();
            sp.GetService<TemplateInfoService>()?.WarmupModel();
        });
    }
}
