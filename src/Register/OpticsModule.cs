/*
 * Registers the optics and motion services. These are the optics settings, brand-dependent camera,
 * enumerator and SDK factories, capture and camera managers, the image source, the lens axis, and
 * the exposure and detection components. Every brand check accepts only Hikrobot and throws
 * InvalidOperationException for any other brand. LazyLoadAsync starts the motion controller from
 * MotionSettings.
 */
using ObveTor.Core.Cameras.Hik;
using ObveTor.Core.manager;
using ObveTor.Core.Motion.Axes;
using ObveTor.Core.Optics;
using Microsoft.Extensions.DependencyInjection;
using Raynova.Baselib.Config.Motion;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums.Motion;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.Devices;
using Raynova.Baselib.Model.Motion;
using Raynova.Baselib.Model.Optics;
using Raynova.Baselib.Module;

namespace ObveTor.Core.Register;

public class OpticsModule:IModule
{
    public void Register(IServiceCollection services)
    {
        services.AddSingleton(sp =>
        {
            var pathManager = sp.GetRequiredService<PathManager>();
            var settings=new OpticsSettings(pathManager);
            settings.Load();
            return settings;
        });
        // The container keeps one delegate. Each call resolves settings and builds a new camera
        // for the given id and device info, so a wrong brand only fails when a camera is created.
        services.AddSingleton<Func<int,IBaseDeviceInfo,ICamera>>(sp => (cameraId,deviceInfo) =>
        {
            // 先加载光学配置文件
            var settings = sp.GetRequiredService<OpticsSettings>();
            var brand = settings.Camera.Brand;
            if (brand == CameraBrand.Hikrobot)
            {
                return new HikCamera(cameraId, deviceInfo, settings.Camera);
            }
            throw new InvalidOperationException($"无法创建品牌[{brand.Desc}]的相机实例");
        });
        
        // Checked at first resolution; HikSdkSystem receives this enumerator, so resolving the SDK
        // system also triggers this brand check.
        services.AddSingleton<ICameraEnumerator, HikCameraEnumerator>(sp =>
        {
            var settings = sp.GetRequiredService<OpticsSettings>();
            var brand = settings.Camera.Brand;
            if (brand == CameraBrand.Hikrobot)
            {
                return new HikCameraEnumerator();
            }
            throw new InvalidOperationException($"找不到品牌[{brand.Desc}]的枚举器");
        });
        services.AddSingleton<ISdkSystem, HikSdkSystem>(sp =>
        {
            var settings=sp.GetRequiredService<OpticsSettings>();
            var enumerator=sp.GetRequiredService<ICameraEnumerator>();
            var brand = settings.Camera.Brand;
            if (brand == CameraBrand.Hikrobot)
            {
                return new HikSdkSystem(enumerator);
            }
            throw new InvalidOperationException($"找不到品牌[{brand.Desc}]的 SDK 工具包");
        });
        
      
       
        services.AddSingleton<CaptureSequenceManager>();
        services.AddSingleton<CameraManager>();
        // ExposureEvaluator's IImageSource resolves to this single OpticalDetectImageSource.
        services.AddSingleton<IImageSource, OpticalDetectImageSource>();
        services.AddSingleton<MotionManager>();
        // 物距扫描用的镜头轴，轴号与速度取自运动控制配置
        services.AddSingleton<IAxis>(sp => new MotionAxis(
            sp.GetRequiredService<MotionManager>(),
            sp.GetRequiredService<MotionSettings>().AxisPoint(DalrezaAxesType.Lens)));
        services.AddSingleton<TargetMeanCalculator>();
        services.AddSingleton<ExposureEvaluator>();
        services.AddSingleton<ExposureScanner>();
        
        services.AddSingleton<OpticsAutoDetector>();
        
     
    }

    public Task Initialize(IServiceProvider sp)
    {
        return Task.CompletedTask;
    }

    public Task LazyLoadAsync(IServiceProvider sp)
    {
        // 以加载的运动控制配置启动运控卡
        var motionManager = sp.GetRequiredService<MotionManager>();
        // A failed initialisation is only logged and LazyLoadAsync still completes normally.
        if (!motionManager.Initialize(sp.GetRequiredService<MotionSettings>()))
            Logger.Error("运控卡初始化失败");
        return Task.CompletedTask;
    }
}
