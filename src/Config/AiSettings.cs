using Raynova.Baselib.Config;
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Enums.Inspect;
using System.Collections.Generic;

namespace Raynova.Baselib.Config.Ai
{
    /// <summary>
    /// AI 系统配置类，继承自配置基类，负责 AI 相关的参数管理。
    /// 负责 AI 模型和检测配置的加载、保存、校验和参数获取。
    /// </summary>
    public class AiSettings : ConfigBase
    {
        /// <summary>
        /// AI 模型参数字典。
        /// <para>Key：模型分组名，如 Yolo、Detail、Seg、Cls。</para>
        /// <para>Value：对应模型的参数配置，包括模型文件名、版本、置信度、阈值等识别参数。</para>
        /// </summary>
        public Dictionary<string, ModelParameter> ModelParameters { get; set; } = new Dictionary<string, ModelParameter>();

        /// <summary>
        /// AI 配置构造函数。
        /// 实现类别需要支持无参构造函数以便反序列化。
        /// </summary>
        public AiSettings() { }

        /// <summary>
        /// AI 配置构造函数。
        /// 实现类别需要手动支持指定文件路径的构造函数。
        /// </summary>
        /// <param name="pathManager">路径管理器</param>
        public AiSettings(Raynova.Baselib.Module.PathManager pathManager) : base(pathManager) { }
        
        /// <summary>
        /// AI 配置文件名。
        /// </summary>
        protected override string FileName => "aisettings.json"; 

        /// <summary>
        /// 检测设置列表.
        /// <para>集合中的每个项就是一种设置，包括设置的名称，条件，ROI 设置列表。程序根据当前的上下文来找到相应的设置来运行。</para>
        /// </summary>
        public DetectSettings Detect { get; set; }

        /// <summary>
        /// 基板分析配置。
        /// 包含模型参数和隔离区域等基板分析相关配置信息。
        /// </summary>
        public ModelSettings BaseFrame { get; set; }

        /// <summary>
        /// 获取指定模型的参数配置。
        /// </summary>
        /// <param name="modelType">模型类型</param>
        /// <returns>模型参数配置对象</returns>
        public ModelParameter GetModelParameter(AiModelType modelType)
        {
            // A missing group yields a fresh default ModelParameter instead of throwing, and the
            // new instance is not stored in the dictionary, so edits to it are lost.
            if (!ModelParameters.TryGetValue(modelType.Code, out var modelParameter))
                return new ModelParameter();

            return modelParameter;
        }

        /// <summary>
        /// 获取指定模型的文件名称。
        /// </summary>
        /// <param name="modelType">模型类型</param>
        /// <returns>模型文件名称</returns>
        public string GetModelPath(AiModelType modelType)
        {
            // Unlike GetModelParameter, this indexer throws KeyNotFoundException when the group
            // code is absent, so callers must ensure the model group exists in the file.
            var version = ModelParameters[modelType.Code].Version;
            // The version from the stored parameters picks the file name, so changing Version
            // switches which model file is resolved.
            return PathManager.GetModelPath(modelType.ModelFilename(version));
        }

        /// <summary>
        /// 配置参数校验方法。
        /// </summary>
        public void Validate()
        {
            // Only the base frame settings are checked; BaseFrame must be non-null here, since the
            // property has no default value.
            BaseFrame.Validate();
        }
    }
}
