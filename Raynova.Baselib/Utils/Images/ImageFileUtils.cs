/*
 * Encodes a raw pixel buffer with ImageSharp and writes it to disk, choosing the encoder from the
 * file extension. The buffer is wrapped according to the camera pixel-format code, and camera
 * metadata is added as EXIF tags. Missing directories are created before writing. Unsupported
 * pixel formats or extensions throw NotSupportedException, the latter only after the directory has
 * been created.
 */
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.Optics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;

namespace Raynova.Baselib.Utils.Images;

/// <summary>
/// 图像文件工具
/// </summary>
public static class ImageFileUtils
{
    /// <summary>
    /// 把原始像素数据按路径扩展名（.jpg/.jpeg/.png/.bmp/.tif/.tiff）编码保存，并把相机元数据写入 EXIF。
    /// 目录不存在时自动创建。
    /// </summary>
    /// <param name="image">原始像素数据</param>
    /// <param name="pixelType">像素格式（Mono8、RGB8/BGR8/BGRA8 Packed）</param>
    /// <param name="width">宽</param>
    /// <param name="height">高</param>
    /// <param name="path">保存路径</param>
    /// <param name="metaData">相机元数据，可为空</param>
    public static void SaveToFile(byte[] image, PixelType pixelType, int width, int height, string path,
        CameraMetaData? metaData)
    {
        using Image img = pixelType.Code switch
        {
            "PixelType_Gvsp_Mono8" => Image.LoadPixelData<L8>(image, width, height),
            "PixelType_Gvsp_RGB8_Packed" => Image.LoadPixelData<Rgb24>(image, width, height),
            "PixelType_Gvsp_BGR8_Packed" => Image.LoadPixelData<Bgr24>(image, width, height),
            "PixelType_Gvsp_BGRA8_Packed" => Image.LoadPixelData<Bgra32>(image, width, height),
            _ => throw new NotSupportedException($"不支持保存的像素格式: {pixelType.Code}")
        };

        // EXIF must be on the image before encoding, since every encoder writes metadata from the
        // Image it saves.
        ApplyExif(img, metaData);

        // A bare file name has no directory part, so nothing is created and the file goes to the
        // working directory.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The extension check is case-insensitive, so ".JPG" and ".jpg" behave the same. Each
        // encoder runs with ImageSharp's default settings.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".jpg":
            case ".jpeg":
                img.SaveAsJpeg(path);
                return;
            case ".png":
                img.SaveAsPng(path);
                return;
            case ".bmp":
                img.SaveAsBmp(path);
                return;
            case ".tif":
            case ".tiff":
                // TIFF 编码器写入的是根帧的 EXIF
                img.Frames.RootFrame.Metadata.ExifProfile = img.Metadata.ExifProfile;
                img.SaveAsTiff(path);
                return;
            default:
                // Reaching here means the pixels were already decoded and the directory already
                // created, but no file is written.
                throw new NotSupportedException($"不支持的图像扩展名: {Path.GetExtension(path)}");
        }
    }

    /// <summary>
    /// 写入相机/镜头相关的 EXIF 标签（与保存线程写入的标签相同，时间取拍摄时间）。
    /// </summary>
    private static void ApplyExif(Image img, CameraMetaData? p)
    {
        // Without metadata the image keeps whatever EXIF profile it already has.
        if (p == null) return;
        var exif = img.Metadata.ExifProfile ?? new ExifProfile();
        if (p.ExposureTime > 0)
            exif.SetValue(ExifTag.ExposureTime, new Rational((uint)p.ExposureTime, 1_000_000));
        if (p.FocalLength > 0)
            exif.SetValue(ExifTag.FocalLength, new Rational((uint)(p.FocalLength * 10), 10));
        if (p.Aperture > 0)
            exif.SetValue(ExifTag.FNumber, new Rational((uint)(p.Aperture * 10), 10));
        if (!string.IsNullOrEmpty(p.CameraBrand))
            exif.SetValue(ExifTag.Make, p.CameraBrand);
        if (!string.IsNullOrEmpty(p.CameraModel))
            exif.SetValue(ExifTag.Model, p.CameraModel);
        if (!string.IsNullOrEmpty(p.LensBrand))
            exif.SetValue(ExifTag.LensMake, p.LensBrand);
        if (!string.IsNullOrEmpty(p.LensModel))
            exif.SetValue(ExifTag.LensModel, p.LensModel);
        if (!string.IsNullOrEmpty(p.CameraSn))
            exif.SetValue(ExifTag.SerialNumber, p.CameraSn);
        if (p.Iso > 0)
            exif.SetValue(ExifTag.ISOSpeedRatings, new ushort[] { (ushort)p.Iso });
        // Flash 固定写 1
        exif.SetValue(ExifTag.Flash, (ushort)1);
        // Object distance has no numeric tag here, so it is stored as text, e.g.
        // "SubjectDistance=300mm".
        exif.SetValue(ExifTag.UserComment, $"SubjectDistance={p.ObjectDistance}mm");
        // EXIF DateTime uses colons in the date part, as in "yyyy:MM:dd HH:mm:ss".
        exif.SetValue(ExifTag.DateTime, p.CaptureDate.ToString("yyyy:MM:dd HH:mm:ss"));
        img.Metadata.ExifProfile = exif;
    }
}
