/*
 * Wires up shared application services. These include settings objects that load themselves when
 * created through PathManager, Serilog-backed logging, login and password services over the common
 * user list, and message services and handlers found in this assembly. It also registers the
 * camera factory and a telecentric lens calibrator built from optics settings. Initialize then
 * points PathManager at the configured image root and format, and LazyLoadAsync loads recipes and
 * opens cameras when a CameraManager can be resolved.
 */
using System.Reflection;
using ObveTor.Core.Common;
using ObveTor.Core.Factory;
using ObveTor.Core.manager;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Config.Motion;
using Raynova.Baselib.Enums.Motion;
using Raynova.Baselib.Messaging.Core;
using Raynova.Baselib.Module;
using Raynova.Baselib.Service;
using Raynova.Baselib.Utils.Optics;
using Serilog;
using OpticsSettings = Raynova.Baselib.Config.Optics.OpticsSettings;

namespace ObveTor.Core.Register
{
    public class BaseModule:IModule
    {
        public void Register(IServiceCollection services)
        {
            // Factory singletons run on first resolution, so each settings object calls Load once,
            // when something first asks for it, and any load failure surfaces at that point.
            services.AddSingleton(sp =>
            {
                var pathManager = sp.GetRequiredService<PathManager>();
                var commonSetting = new CommonSettings(pathManager);
                commonSetting.Load();
                return commonSetting;
            });
            services.AddSingleton(sp =>
            {
                var pathManager = sp.GetRequiredService<PathManager>();
                var aiSettings = new AiSettings(pathManager);
                aiSettings.Load();
                return aiSettings;
            });
            services.AddSingleton(sp =>
            {
                var pathManager = sp.GetRequiredService<PathManager>();
                var motionSettings = new MotionSettings(pathManager);
                motionSettings.Load();
                return motionSettings;
            });

        
            services.AddLogging(loggingBuilder =>
            {
                // Removes the default providers so log output goes only to the global Serilog
                // logger; dispose: true lets disposing the provider also dispose that logger.
                loggingBuilder.ClearProviders();
                loggingBuilder.AddSerilog(Serilog.Log.Logger, dispose: true);
            });

            services.AddSingleton<IEncryptor, Encryptor>();
            // Login and password services share the same encryptor and the same Users collection
            // from CommonSettings.
            services.AddSingleton(sp =>
            {
                var commonSettings = sp.GetRequiredService<CommonSettings>();
                var encryptor = sp.GetRequiredService<IEncryptor>();
                return new LoginService(encryptor, commonSettings.Users);
            });
            services.AddSingleton(sp =>
            {
                var commonSettings = sp.GetRequiredService<CommonSettings>();
                var encryptor = sp.GetRequiredService<IEncryptor>();
                return new PasswordService(encryptor,commonSettings.Users,"superuser");
            });
            services.AddSingleton<GlobalVar>();
            services.AddSingleton<RecipeManage>();
           
            // Both calls scan only the executing assembly, so message services and handlers must
            // be declared there to be picked up, and all of them become singletons.
            MessageRegistrator.RegisterServices(services, ServiceLifetime.Singleton, Assembly.GetExecutingAssembly());
            MessageRegistrator.RegisterHandlers(services, ServiceLifetime.Singleton, Assembly.GetExecutingAssembly());
            services.AddSingleton<ICameraFactory, CameraFactory>();
     
            
           

            
        
            // OpticsSettings comes from OpticsModule's registration; the calibrator reads lens
            // magnification, sensor size and pixel resolution from it once, at first resolution.
            services.AddSingleton(sp =>
            {
                // 从设置中获取必要参数
                var opticsSettings = sp.GetRequiredService<OpticsSettings>();
                double magnification = opticsSettings.Lens.Magnification;
                double sensorWidth = opticsSettings.Camera.SensorWidth;
                double sensorHeight = opticsSettings.Camera.SensorHeight;
                int resolutionWidth = opticsSettings.Camera.ResolutionWidth;
                int resolutionHeight = opticsSettings.Camera.ResolutionHeight;

                return new TelecentricLensCalibrator(
                    magnification,
                    sensorWidth,
                    sensorHeight,
                    resolutionWidth,
                    resolutionHeight);
            });
        }

        public Task Initialize(IServiceProvider sp)
        {
            var pathManager = sp.GetRequiredService<PathManager>();
            var commonSettings = sp.GetRequiredService<CommonSettings>();
            // Image root and format come from CommonSettings, which this call causes to load if
            // nothing has resolved it yet.
            pathManager.SetImageConfig(commonSettings.System.ImageRoot,commonSettings.System.ImageFormat);
            return Task.CompletedTask;
        }

        public async Task LazyLoadAsync(IServiceProvider sp)
        {
            var recipeManage = sp.GetRequiredService<RecipeManage>();
            await recipeManage.LoadAsync();
            // GetService rather than GetRequiredService lets startup continue without a
            // CameraManager. Recipes are always loaded first, and cameras are initialised before
            // they are opened.
            var cameraManager = sp.GetService<CameraManager>();
            cameraManager?.Initialize();
            if (cameraManager != null)
                await cameraManager.OpenAllAsync();

        }

    }
}
