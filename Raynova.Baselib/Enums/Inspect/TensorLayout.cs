namespace Raynova.Baselib.Enums.Inspect;

/// <summary>
/// 模型输入张量的内存布局
/// </summary>
public enum TensorLayout
{
    /// <summary>
    /// 平面排列：先一个通道的全部像素，再下一个通道
    /// </summary>
    Chw
}
