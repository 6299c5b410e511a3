using ObveTor.Core.Extensions.Hik;
using MvCameraControl;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.Camera;

namespace ObveTor.Core.Cameras.Hik;

/// <summary>
///     海康图像基础类
/// </summary>
public class HikImageBase : IImageBase
{
    /// <summary>
    /// Every property forwards to this SDK image, so it must stay undisposed while this wrapper is
    /// in use.
    /// </summary>
    private readonly IImage _image;

    #region Constructors

    /// <summary>
    ///     构造
    /// </summary>
    /// <param name="image">海康原始图像</param>
    public HikImageBase(IImage image)
    {
        _image = image;
    }

    #endregion

    #region Properties

    /// <summary>
    ///     图像像素指针
    /// </summary>
    public nint PixelDataPtr => _image.PixelDataPtr;

    /// <summary>
    ///     图像像素数据数组
    /// </summary>
    public byte[] PixelData => _image.PixelData;

    /// <summary>
    ///     图像宽度
    /// </summary>
    public uint Width => _image.Width;

    /// <summary>
    ///     图像高度
    /// </summary>
    public uint Height => _image.Height;

    /// <summary>
    ///     图像像素类型
    /// </summary>
    public PixelType PixelType => _image.PixelType.ToRaynova();

    /// <summary>
    ///     图像大小
    /// </summary>
    public ulong ImageSize => _image.ImageSize;

    #endregion

    #region Methods

    /// <summary>
    ///     克隆当前图像基础类
    /// </summary>
    /// <returns>克隆的新图像基础类</returns>
    public object Clone()
    {
        // Clone wraps a clone of the SDK image, so the copy and the original each need their own
        // Dispose.
        return new HikImageBase((IImage)_image.Clone());
    }

    /// <summary>
    ///     释放图像资源
    /// </summary>
    public void Dispose()
    {
        // Dispose releases the wrapped image, so reading any property after this depends on how
        // the SDK handles a disposed image.
        _image.Dispose();
    }

    #endregion
}
