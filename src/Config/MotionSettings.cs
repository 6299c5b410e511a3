using Raynova.Baselib.Config.Motion;
using Raynova.Baselib.Config;
using Raynova.Baselib.Enums.Motion;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Raynova.Baselib.Config.Motion
{
    /// <summary>
    /// 运动控制配置类，继承自配置基类，负责运动控制相关的参数管理。
    /// 负责运动平台配置的加载、保存和获取。
    /// </summary>
    public class MotionSettings : ConfigBase
    {
        /// <summary>
        /// 轴参数列表。
        /// </summary>
        public List<AxisPointSettings> AxisPoints { get; set; } = new List<AxisPointSettings>();

        /// <summary>
        /// 运动控制构造函数。
        /// 实现类别需要支持无参构造函数以便反序列化。
        /// </summary>
        public MotionSettings() { }
        
        /// <summary>
        /// 运动控制构造函数。
        /// 实现类别需要手动支持指定文件路径的构造函数。
        /// </summary>
        /// <param name="pathManager">路径管理器</param>
        public MotionSettings(Raynova.Baselib.Module.PathManager pathManager) : base(pathManager) { }

        /// <summary>
        /// 运动控制配置文件名。
        /// </summary>
        protected override string FileName => "motionsettings.json";

        /// <summary>
        /// 卡 ID。
        /// </summary>
        public int CardId { get; set; }

        /// <summary>
        /// 轴数量。
        /// </summary>
        [JsonIgnore]
        public int AxisCount => AxisPoints.Count;

        /// <summary>
        /// 获取指定轴类型的轴参数。
        /// </summary>
        /// <param name="axisType">轴类型</param>
        /// <returns>对应的轴参数设置</returns>
        public AxisPointSettings AxisPoint(DalrezaAxesType axisType)
        {
            // First throws InvalidOperationException when no axis has a matching code; with
            // duplicate codes, the earliest entry in the list wins.
            return AxisPoints.First(a => a.Info.Code == axisType.Code);
        }
        
        /// <summary>
        /// 克隆运动控制设置。
        /// </summary>
        /// <returns>克隆的运动控制设置对象</returns>
        public MotionSettings Clone()
        {
            // MemberwiseClone copies CardId and inherited base fields such as the path manager,
            // but AxisPoints would still point at the original list.
            var clone = (MotionSettings)MemberwiseClone();
            // Each axis is cloned separately, so edits to the clone's axes don't reach the
            // original. AxisCount then follows the new list.
            clone.AxisPoints = AxisPoints.Select(axis => axis.Clone()).ToList();
            return clone;
        }
    }
}
