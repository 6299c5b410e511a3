/*
 * Groups the optics, camera, lens and light parameter sets, stored in opticssettings.json through
 * ConfigBase. The camera ids in Optics.CameraSns drive both default-recipe builders. Each id gets
 * a camera recipe from Camera, with its object distance taken from the lens nominal value, and a
 * light recipe from Light under the same id. GetCameraMetaData joins the camera and lens brand and
 * model with one camera's serial. Clone replaces all four parameter sets with their own clones.
 */
using Raynova.Baselib.Config;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Model.Optics;
using Raynova.Baselib.Model.RecipeInfo;
using System;
using System.Collections.Generic;

namespace Raynova.Baselib.Config.Optics
{
    /// <summary>
    /// 光学系统配置类，继承自配置基类，负责光学系统相关的参数管理。
    /// 负责相机、镜头、光源等光学系统配置的加载、保存和获取。
    /// </summary>
    public class OpticsSettings : ConfigBase
    {
        /// <summary>
        /// 光学参数设置列表。
        /// </summary>
        public OpticsParameterSettings Optics { get; set; } = new OpticsParameterSettings();

        /// <summary>
        /// 相机参数设置列表。
        /// </summary>
        public CameraParameterSettings Camera { get; set; } = new CameraParameterSettings();

        /// <summary>
        /// 镜头参数设置列表。
        /// </summary>
        public LensParameterSettings Lens { get; set; } = new LensParameterSettings();

        /// <summary>
        /// 光源参数设置列表。
        /// </summary>
        public LightParameterSettings Light { get; set; } = new LightParameterSettings();

        /// <summary>
        /// 光学系统参数配置构造函数。
        /// 实现类别需要支持无参构造函数以便反序列化。
        /// </summary>
        public OpticsSettings() { }

        /// <summary>
        /// 光学系统参数配置构造函数。
        /// 实现类别需要手动支持指定文件路径的构造函数。
        /// </summary>
        /// <param name="pathManager">路径管理器</param>
        public OpticsSettings(Raynova.Baselib.Module.PathManager pathManager) : base(pathManager) { }

        /// <summary>
        /// 光学系统配置文件名。
        /// </summary>
        protected override string FileName => "opticssettings.json";

        /// <summary>
        /// 获取默认的相机配方。
        /// </summary>
        /// <returns>相机配方字典</returns>
        public Dictionary<int, CameraRecipe> GetDefaultCameraRecipes()
        {
            // Holds one entry per entry in Optics.CameraSns; an empty serial map yields an empty
            // dictionary.
            var result = new Dictionary<int, CameraRecipe>();
            
            // 为每个相机 SN 创建默认配方
            foreach (var kvp in Optics.CameraSns)
            {
                var cameraId = kvp.Key;
                var recipe = Camera.GetDefaultRecipe(cameraId);
                // Overrides the distance in the default recipe, so every camera starts at the lens
                // nominal value; for example, a nominal 300 gives 300 in every recipe.
                recipe.ObjectDistance = Lens.ObjectDistanceNominal; // 使用镜头标称物距
                result.Add(cameraId, recipe);
            }
            
            return result;
        }
        
        /// <summary>
        /// 获取默认的光源配方。
        /// </summary>
        /// <returns>光源配方字典</returns>
        public Dictionary<int, LightRecipe> GetDefaultLightRecipes()
        {
            var result = new Dictionary<int, LightRecipe>();

            // 为每个相机 SN 创建光源配方（与相机关联）
            foreach (var kvp in Optics.CameraSns)
            {
                var cameraId = kvp.Key;
                // Keyed by the same camera id as the camera recipes, so the two dictionaries match
                // key for key.
                var recipe = Light.GetDefaultRecipe(cameraId);
                result.Add(cameraId, recipe);
            }

            return result;
        }

        /// <summary>
        /// 克隆光学系统参数配置。
        /// </summary>
        /// <returns>克隆的光学系统参数配置对象</returns>
        public OpticsSettings Clone()
        {
            // MemberwiseClone copies every field shallowly. The following lines swap in each
            // parameter set's Clone result, so the copy no longer holds the original's set
            // objects.
            var clone = (OpticsSettings)MemberwiseClone();
            clone.Camera = Camera.Clone();
            clone.Light = Light.Clone();
            clone.Lens = Lens.Clone();
            clone.Optics = Optics.Clone();
            return clone;
        }

        /// <summary>
        /// 从此配置类转换到 CameraMetaData，得到指定相机的信息。
        /// </summary>
        public CameraMetaData GetCameraMetaData(int cameraId)
        {
            // cameraId must be present in Optics.CameraSns. CaptureDate is the local time of this
            // call.
            return new CameraMetaData
            {
                CameraBrand = Camera.Brand.Desc,
                CameraModel = Camera.Model,
                LensBrand = Lens.Brand.Desc,
                LensModel = Lens.Model,
                CaptureDate = DateTime.Now,
                CameraSn = Optics.CameraSns[cameraId],
            };
        }
    }
}
