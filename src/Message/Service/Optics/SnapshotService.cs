/*
 * Saves a snapshot image to a generated path together with camera metadata, optionally cropping a
 * centred circle first. The exposure in the metadata comes from the current recipe for that camera
 * when a recipe is loaded, and from the optics settings otherwise.
 */
using ObveTor.Core.manager;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core;
using Raynova.Baselib.Module;
using Raynova.Baselib.Utils.Images;
using Raynova.Baselib.Utils.Optics;

namespace ObveTor.Core.Message.Service.Optics;

/// <summary>
/// 截图消息服务
/// </summary>
public class SnapshotService(
    OpticsSettings opticsSettings,
    PathManager pathManager,
    RecipeManage recipeManage,
    TelecentricLensCalibrator calibrator) : IMessageService
{

    /// <summary>
    /// 截图保存
    /// </summary>
    /// <param name="cameraId"></param>
    /// <param name="image"></param>
    /// <param name="pixelType"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="isRoi"></param>
    public async Task OnSnapshot(int cameraId, byte[]? image, PixelType pixelType, int width, int height, bool isRoi)
    {
        // 获取相机元数据
        var metaData = opticsSettings.GetCameraMetaData(cameraId);

        // 配方不为空则从配方菜取曝光时间
        if (recipeManage.Current != null)
            metaData.ExposureTime = recipeManage.Current.CameraRecipes[cameraId].ExposureTime;

        // 生成需保存的文件路径
        var imagePath = pathManager.GenerateSnapshotPath(cameraId);

        if (isRoi)
        {
            // 使用标定器计算 ROI 对应的像素尺寸，以图像中心裁剪圆形区域
            var target = (int)calibrator.ToPixelSize(opticsSettings.Optics.Roi);
            // The ROI size is converted to pixels and truncated by the int cast, so 511.8 becomes
            // 511. The centre uses integer division, so a 1921-wide image centres at 960.
            image = ImageCutUtils.CropCircle(image, pixelType, width, height, new(width / 2, height / 2), target);
            // The saved dimensions must match the cropped buffer, so both become the crop side.
            width = target;
            height = target;
        }

        //保存文件
        await Task.Run(() =>
        {
            // Writing runs on the thread pool and is awaited, so OnSnapshot completes only after
            // the file is saved.
            ImageFileUtils.SaveToFile(image, pixelType, width, height, imagePath, metaData);
        });
    }
}
