/*
 * Maps each camera SDK pixel type to a BaseEnum instance that also records two numbers: its whole
 * bytes per pixel and its interleaved channel count. A zero marks what the format cannot serve.
 * Zero bytes makes BytesPerPixel throw. Zero channels makes GetMatInfo throw. GetMatInfo, which
 * MatExtensions.ToMat calls to size and type a Mat, divides bytes by channels to pick an OpenCV
 * depth. For 4-byte channels it uses the description to choose between float and signed integer,
 * so Desc text matters for those entries.
 */
using OpenCvSharp;
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 像素格式。编码即相机 SDK 的像素类型名（如 "PixelType_Gvsp_Mono8"）。
/// </summary>
public class PixelType : BaseEnum
{
    /// <summary>
    /// Undefined carries zero bytes and zero channels, so both BytesPerPixel and GetMatInfo throw
    /// for it.
    /// </summary>
    public static readonly PixelType Undefined = new("PixelType_Gvsp_Undefined", 0, "Undefined", 0, 0);
    /// <summary>
    /// Sub-byte mono formats are recorded as 0, 0 and are unsupported by both members.
    /// </summary>
    public static readonly PixelType Mono1P = new("PixelType_Gvsp_Mono1p", 1, "Mono1p", 0, 0);
    public static readonly PixelType Mono2P = new("PixelType_Gvsp_Mono2p", 2, "Mono2p", 0, 0);
    public static readonly PixelType Mono4P = new("PixelType_Gvsp_Mono4p", 3, "Mono4p", 0, 0);
    /// <summary>
    /// Mono8 is 1 byte over 1 channel: 1 / 1 = 1 selects CV_8U, so GetMatInfo returns (1, CV_8UC1).
    /// </summary>
    public static readonly PixelType Mono8 = new("PixelType_Gvsp_Mono8", 4, "Mono8", 1, 1);
    /// <summary>
    /// The depth switch looks only at the byte count, so this entry also yields CV_8UC1.
    /// </summary>
    public static readonly PixelType Mono8Signed = new("PixelType_Gvsp_Mono8_Signed", 5, "Mono8_Signed", 1, 1);
    /// <summary>
    /// The 10, 12, 14 and 16-bit mono entries use 2 bytes: 2 / 1 = 2 selects CV_16U, giving
    /// CV_16UC1.
    /// </summary>
    public static readonly PixelType Mono10 = new("PixelType_Gvsp_Mono10", 6, "Mono10", 2, 1);
    /// <summary>
    /// Packed mono variants are recorded as 0, 0, so both BytesPerPixel and GetMatInfo throw for
    /// them.
    /// </summary>
    public static readonly PixelType Mono10Packed = new("PixelType_Gvsp_Mono10_Packed", 7, "Mono10_Packed", 0, 0);
    public static readonly PixelType Mono12 = new("PixelType_Gvsp_Mono12", 8, "Mono12", 2, 1);
    public static readonly PixelType Mono12Packed = new("PixelType_Gvsp_Mono12_Packed", 9, "Mono12_Packed", 0, 0);
    public static readonly PixelType Mono14 = new("PixelType_Gvsp_Mono14", 10, "Mono14", 2, 1);
    public static readonly PixelType Mono16 = new("PixelType_Gvsp_Mono16", 11, "Mono16", 2, 1);
    /// <summary>
    /// Bayer entries count as one channel: the 8-bit ones give CV_8UC1, and the 10 to 16-bit ones
    /// below give CV_16UC1.
    /// </summary>
    public static readonly PixelType BayerGr8 = new("PixelType_Gvsp_BayerGR8", 12, "BayerGR8", 1, 1);
    public static readonly PixelType BayerRg8 = new("PixelType_Gvsp_BayerRG8", 13, "BayerRG8", 1, 1);
    public static readonly PixelType BayerGb8 = new("PixelType_Gvsp_BayerGB8", 14, "BayerGB8", 1, 1);
    public static readonly PixelType BayerBg8 = new("PixelType_Gvsp_BayerBG8", 15, "BayerBG8", 1, 1);
    public static readonly PixelType BayerRbgg8 = new("PixelType_Gvsp_BayerRBGG8", 16, "BayerRBGG8", 1, 1);
    public static readonly PixelType BayerGr10 = new("PixelType_Gvsp_BayerGR10", 17, "BayerGR10", 2, 1);
    public static readonly PixelType BayerRg10 = new("PixelType_Gvsp_BayerRG10", 18, "BayerRG10", 2, 1);
    public static readonly PixelType BayerGb10 = new("PixelType_Gvsp_BayerGB10", 19, "BayerGB10", 2, 1);
    public static readonly PixelType BayerBg10 = new("PixelType_Gvsp_BayerBG10", 20, "BayerBG10", 2, 1);
    public static readonly PixelType BayerGr12 = new("PixelType_Gvsp_BayerGR12", 21, "BayerGR12", 2, 1);
    public static readonly PixelType BayerRg12 = new("PixelType_Gvsp_BayerRG12", 22, "BayerRG12", 2, 1);
    public static readonly PixelType BayerGb12 = new("PixelType_Gvsp_BayerGB12", 23, "BayerGB12", 2, 1);
    public static readonly PixelType BayerBg12 = new("PixelType_Gvsp_BayerBG12", 24, "BayerBG12", 2, 1);
    public static readonly PixelType BayerGr16 = new("PixelType_Gvsp_BayerGR16", 25, "BayerGR16", 2, 1);
    public static readonly PixelType BayerRg16 = new("PixelType_Gvsp_BayerRG16", 26, "BayerRG16", 2, 1);
    public static readonly PixelType BayerGb16 = new("PixelType_Gvsp_BayerGB16", 27, "BayerGB16", 2, 1);
    public static readonly PixelType BayerBg16 = new("PixelType_Gvsp_BayerBG16", 28, "BayerBG16", 2, 1);
    /// <summary>
    /// Packed Bayer entries are 0, 0 like packed mono and fail in both members.
    /// </summary>
    public static readonly PixelType BayerGr10Packed = new("PixelType_Gvsp_BayerGR10_Packed", 29, "BayerGR10_Packed", 0, 0);
    public static readonly PixelType BayerRg10Packed = new("PixelType_Gvsp_BayerRG10_Packed", 30, "BayerRG10_Packed", 0, 0);
    public static readonly PixelType BayerGb10Packed = new("PixelType_Gvsp_BayerGB10_Packed", 31, "BayerGB10_Packed", 0, 0);
    public static readonly PixelType BayerBg10Packed = new("PixelType_Gvsp_BayerBG10_Packed", 32, "BayerBG10_Packed", 0, 0);
    public static readonly PixelType BayerGr12Packed = new("PixelType_Gvsp_BayerGR12_Packed", 33, "BayerGR12_Packed", 0, 0);
    public static readonly PixelType BayerRg12Packed = new("PixelType_Gvsp_BayerRG12_Packed", 34, "BayerRG12_Packed", 0, 0);
    public static readonly PixelType BayerGb12Packed = new("PixelType_Gvsp_BayerGB12_Packed", 35, "BayerGB12_Packed", 0, 0);
    public static readonly PixelType BayerBg12Packed = new("PixelType_Gvsp_BayerBG12_Packed", 36, "BayerBG12_Packed", 0, 0);
    /// <summary>
    /// 3 bytes over 3 channels gives CV_8UC3. A Mat type records no channel order, so the RGB and
    /// BGR entries map to the same type.
    /// </summary>
    public static readonly PixelType Rgb8Packed = new("PixelType_Gvsp_RGB8_Packed", 37, "RGB8_Packed", 3, 3);
    public static readonly PixelType Bgr8Packed = new("PixelType_Gvsp_BGR8_Packed", 38, "BGR8_Packed", 3, 3);
    /// <summary>
    /// 4 bytes over 4 channels gives CV_8UC4 for both RGBA and BGRA.
    /// </summary>
    public static readonly PixelType Rgba8Packed = new("PixelType_Gvsp_RGBA8_Packed", 39, "RGBA8_Packed", 4, 4);
    public static readonly PixelType Bgra8Packed = new("PixelType_Gvsp_BGRA8_Packed", 40, "BGRA8_Packed", 4, 4);
    /// <summary>
    /// 6 bytes over 3 channels is 2 bytes per channel, so the 10, 12 and 16-bit RGB and BGR entries
    /// all map to CV_16UC3.
    /// </summary>
    public static readonly PixelType Rgb10Packed = new("PixelType_Gvsp_RGB10_Packed", 41, "RGB10_Packed", 6, 3);
    public static readonly PixelType Bgr10Packed = new("PixelType_Gvsp_BGR10_Packed", 42, "BGR10_Packed", 6, 3);
    public static readonly PixelType Rgb12Packed = new("PixelType_Gvsp_RGB12_Packed", 43, "RGB12_Packed", 6, 3);
    public static readonly PixelType Bgr12Packed = new("PixelType_Gvsp_BGR12_Packed", 44, "BGR12_Packed", 6, 3);
    public static readonly PixelType Rgb16Packed = new("PixelType_Gvsp_RGB16_Packed", 45, "RGB16_Packed", 6, 3);
    public static readonly PixelType Bgr16Packed = new("PixelType_Gvsp_BGR16_Packed", 46, "BGR16_Packed", 6, 3);
    /// <summary>
    /// 8 bytes over 4 channels is 2 per channel, giving CV_16UC4.
    /// </summary>
    public static readonly PixelType Rgba16Packed = new("PixelType_Gvsp_RGBA16_Packed", 47, "RGBA16_Packed", 8, 4);
    public static readonly PixelType Bgra16Packed = new("PixelType_Gvsp_BGRA16_Packed", 48, "BGRA16_Packed", 8, 4);
    /// <summary>
    /// These entries have whole bytes per pixel but 0 channels, so BytesPerPixel returns 4 while
    /// GetMatInfo throws.
    /// </summary>
    public static readonly PixelType Rgb10V1Packed = new("PixelType_Gvsp_RGB10V1_Packed", 49, "RGB10V1_Packed", 4, 0);
    public static readonly PixelType Rgb10V2Packed = new("PixelType_Gvsp_RGB10V2_Packed", 50, "RGB10V2_Packed", 4, 0);
    public static readonly PixelType Rgb12V1Packed = new("PixelType_Gvsp_RGB12V1_Packed", 51, "RGB12V1_Packed", 4, 0);
    /// <summary>
    /// 2 bytes per pixel with 0 channels: BytesPerPixel works here, but GetMatInfo does not.
    /// </summary>
    public static readonly PixelType Rgb565Packed = new("PixelType_Gvsp_RGB565_Packed", 52, "RGB565_Packed", 2, 0);
    public static readonly PixelType Bgr565Packed = new("PixelType_Gvsp_BGR565_Packed", 53, "BGR565_Packed", 2, 0);
    /// <summary>
    /// GetMatInfo handles only interleaved layouts, so planar entries carry 0 channels and throw
    /// there. BytesPerPixel still returns their total, e.g. 3 for RGB8 planar.
    /// </summary>
    public static readonly PixelType Rgb8Planar = new("PixelType_Gvsp_RGB8_Planar", 54, "RGB8_Planar", 3, 0);
    public static readonly PixelType Rgb10Planar = new("PixelType_Gvsp_RGB10_Planar", 55, "RGB10_Planar", 6, 0);
    public static readonly PixelType Rgb12Planar = new("PixelType_Gvsp_RGB12_Planar", 56, "RGB12_Planar", 6, 0);
    public static readonly PixelType Rgb16Planar = new("PixelType_Gvsp_RGB16_Planar", 57, "RGB16_Planar", 6, 0);
    /// <summary>
    /// Recorded as 0, 0, so neither member supports it.
    /// </summary>
    public static readonly PixelType Yuv411Packed = new("PixelType_Gvsp_YUV411_Packed", 58, "YUV411_Packed", 0, 0);
    /// <summary>
    /// The YUV and YCbCr 4:2:2 entries give 2 bytes per pixel and the 4:4:4-style ones give 3. All
    /// have 0 channels, so only BytesPerPixel works for them.
    /// </summary>
    public static readonly PixelType Yuv422Packed = new("PixelType_Gvsp_YUV422_Packed", 59, "YUV422_Packed", 2, 0);
    public static readonly PixelType Yuv422YuyvPacked = new("PixelType_Gvsp_YUV422_YUYV_Packed", 60, "YUV422_YUYV_Packed", 2, 0);
    public static readonly PixelType Yuv444Packed = new("PixelType_Gvsp_YUV444_Packed", 61, "YUV444_Packed", 3, 0);
    /// <summary>
    /// NV12 and NV21 are 0, 0 and unsupported by both members, as are the 4:1:1 YCbCr entries
    /// below.
    /// </summary>
    public static readonly PixelType Yuv420SpNv12 = new("PixelType_Gvsp_YUV420SP_NV12", 62, "YUV420SP_NV12", 0, 0);
    public static readonly PixelType Yuv420SpNv21 = new("PixelType_Gvsp_YUV420SP_NV21", 63, "YUV420SP_NV21", 0, 0);
    public static readonly PixelType Ycbcr8Cbycr = new("PixelType_Gvsp_YCBCR8_CBYCR", 64, "YCBCR8_CBYCR", 3, 0);
    public static readonly PixelType Ycbcr4228 = new("PixelType_Gvsp_YCBCR422_8", 65, "YCBCR422_8", 2, 0);
    public static readonly PixelType Ycbcr4228Cbycry = new("PixelType_Gvsp_YCBCR422_8_CBYCRY", 66, "YCBCR422_8_CBYCRY", 2, 0);
    public static readonly PixelType Ycbcr4118Cbyycryy = new("PixelType_Gvsp_YCBCR411_8_CBYYCRYY", 67, "YCBCR411_8_CBYYCRYY", 0, 0);
    public static readonly PixelType Ycbcr6018Cbycr = new("PixelType_Gvsp_YCBCR601_8_CBYCR", 68, "YCBCR601_8_CBYCR", 3, 0);
    public static readonly PixelType Ycbcr6014228 = new("PixelType_Gvsp_YCBCR601_422_8", 69, "YCBCR601_422_8", 2, 0);
    public static readonly PixelType Ycbcr6014228Cbycry = new("PixelType_Gvsp_YCBCR601_422_8_CBYCRY", 70, "YCBCR601_422_8_CBYCRY", 2, 0);
    public static readonly PixelType Ycbcr6014118Cbyycryy = new("PixelType_Gvsp_YCBCR601_411_8_CBYYCRYY", 71, "YCBCR601_411_8_CBYYCRYY", 0, 0);
    public static readonly PixelType Ycbcr7098Cbycr = new("PixelType_Gvsp_YCBCR709_8_CBYCR", 72, "YCBCR709_8_CBYCR", 3, 0);
    public static readonly PixelType Ycbcr7094228 = new("PixelType_Gvsp_YCBCR709_422_8", 73, "YCBCR709_422_8", 2, 0);
    public static readonly PixelType Ycbcr7094228Cbycry = new("PixelType_Gvsp_YCBCR709_422_8_CBYCRY", 74, "YCBCR709_422_8_CBYCRY", 2, 0);
    public static readonly PixelType Ycbcr7094118Cbyycryy = new("PixelType_Gvsp_YCBCR709_411_8_CBYYCRYY", 75, "YCBCR709_411_8_CBYYCRYY", 0, 0);
    /// <summary>
    /// JPEG has no per-pixel size recorded, so both members throw.
    /// </summary>
    public static readonly PixelType Jpeg = new("PixelType_Gvsp_Jpeg", 76, "Jpeg", 0, 0);
    /// <summary>
    /// 4 bytes in 1 channel reaches the 4-byte arm. Float32 does not end in 'f', so it is matched
    /// by name to get CV_32FC1.
    /// </summary>
    public static readonly PixelType Float32 = new("PixelType_Gvsp_Float32", 77, "Float32", 4, 1);
    /// <summary>
    /// 12 bytes over 3 channels is 4 per channel. Coord3D_ABC32f ends in 'f', so GetMatInfo returns
    /// (3, CV_32FC3).
    /// </summary>
    public static readonly PixelType Coord3DAbc32F = new("PixelType_Gvsp_Coord3D_ABC32f", 78, "Coord3D_ABC32f", 12, 3);
    /// <summary>
    /// The planar 3D layouts carry 0 channels and throw in GetMatInfo.
    /// </summary>
    public static readonly PixelType Coord3DAbc32FPlanar = new("PixelType_Gvsp_Coord3D_ABC32f_Planar", 79, "Coord3D_ABC32f_Planar", 12, 0);
    public static readonly PixelType Coord3DAc32F = new("PixelType_Gvsp_Coord3D_AC32f", 80, "Coord3D_AC32f", 8, 2);
    /// <summary>
    /// Depth plus mask is 0, 0 and unsupported by both members.
    /// </summary>
    public static readonly PixelType Coord3DDepthPlusMask = new("PixelType_Gvsp_COORD3D_DEPTH_PLUS_MASK", 81, "COORD3D_DEPTH_PLUS_MASK", 0, 0);
    /// <summary>
    /// Without a trailing 'f', a 4-byte channel maps to CV_32S, so this entry gives CV_32SC3 and
    /// the AB32 and AC32 entries give CV_32SC2.
    /// </summary>
    public static readonly PixelType Coord3DAbc32 = new("PixelType_Gvsp_Coord3D_ABC32", 82, "Coord3D_ABC32", 12, 3);
    public static readonly PixelType Coord3DAb32F = new("PixelType_Gvsp_Coord3D_AB32f", 83, "Coord3D_AB32f", 8, 2);
    public static readonly PixelType Coord3DAb32 = new("PixelType_Gvsp_Coord3D_AB32", 84, "Coord3D_AB32", 8, 2);
    public static readonly PixelType Coord3DAc32FPlanar = new("PixelType_Gvsp_Coord3D_AC32f_Planar", 85, "Coord3D_AC32f_Planar", 8, 0);
    public static readonly PixelType Coord3DAc32 = new("PixelType_Gvsp_Coord3D_AC32", 86, "Coord3D_AC32", 8, 2);
    /// <summary>
    /// Single-channel 32-bit coordinates give CV_32FC1 when the description ends in 'f' and
    /// CV_32SC1 otherwise.
    /// </summary>
    public static readonly PixelType Coord3Da32F = new("PixelType_Gvsp_Coord3D_A32f", 87, "Coord3D_A32f", 4, 1);
    public static readonly PixelType Coord3Da32 = new("PixelType_Gvsp_Coord3D_A32", 88, "Coord3D_A32", 4, 1);
    public static readonly PixelType Coord3Dc32F = new("PixelType_Gvsp_Coord3D_C32f", 89, "Coord3D_C32f", 4, 1);
    public static readonly PixelType Coord3Dc32 = new("PixelType_Gvsp_Coord3D_C32", 90, "Coord3D_C32", 4, 1);
    /// <summary>
    /// 6 bytes over 3 channels is 2 per channel, giving CV_16UC3. The C16 entry below gives
    /// CV_16UC1.
    /// </summary>
    public static readonly PixelType Coord3DAbc16 = new("PixelType_Gvsp_Coord3D_ABC16", 91, "Coord3D_ABC16", 6, 3);
    public static readonly PixelType Coord3Dc16 = new("PixelType_Gvsp_Coord3D_C16", 92, "Coord3D_C16", 2, 1);
    /// <summary>
    /// Every HB entry from here on is 0, 0, so both BytesPerPixel and GetMatInfo throw for each of
    /// them.
    /// </summary>
    public static readonly PixelType HbMono8 = new("PixelType_Gvsp_HB_Mono8", 93, "HB_Mono8", 0, 0);
    public static readonly PixelType HbMono10 = new("PixelType_Gvsp_HB_Mono10", 94, "HB_Mono10", 0, 0);
    public static readonly PixelType HbMono10Packed = new("PixelType_Gvsp_HB_Mono10_Packed", 95, "HB_Mono10_Packed", 0, 0);
    public static readonly PixelType HbMono12 = new("PixelType_Gvsp_HB_Mono12", 96, "HB_Mono12", 0, 0);
    public static readonly PixelType HbMono12Packed = new("PixelType_Gvsp_HB_Mono12_Packed", 97, "HB_Mono12_Packed", 0, 0);
    public static readonly PixelType HbMono16 = new("PixelType_Gvsp_HB_Mono16", 98, "HB_Mono16", 0, 0);
    public static readonly PixelType HbBayerGr8 = new("PixelType_Gvsp_HB_BayerGR8", 99, "HB_BayerGR8", 0, 0);
    public static readonly PixelType HbBayerRg8 = new("PixelType_Gvsp_HB_BayerRG8", 100, "HB_BayerRG8", 0, 0);
    public static readonly PixelType HbBayerGb8 = new("PixelType_Gvsp_HB_BayerGB8", 101, "HB_BayerGB8", 0, 0);
    public static readonly PixelType HbBayerBg8 = new("PixelType_Gvsp_HB_BayerBG8", 102, "HB_BayerBG8", 0, 0);
    public static readonly PixelType HbBayerRbgg8 = new("PixelType_Gvsp_HB_BayerRBGG8", 103, "HB_BayerRBGG8", 0, 0);
    public static readonly PixelType HbBayerGr10 = new("PixelType_Gvsp_HB_BayerGR10", 104, "HB_BayerGR10", 0, 0);
    public static readonly PixelType HbBayerRg10 = new("PixelType_Gvsp_HB_BayerRG10", 105, "HB_BayerRG10", 0, 0);
    public static readonly PixelType HbBayerGb10 = new("PixelType_Gvsp_HB_BayerGB10", 106, "HB_BayerGB10", 0, 0);
    public static readonly PixelType HbBayerBg10 = new("PixelType_Gvsp_HB_BayerBG10", 107, "HB_BayerBG10", 0, 0);
    public static readonly PixelType HbBayerGr12 = new("PixelType_Gvsp_HB_BayerGR12", 108, "HB_BayerGR12", 0, 0);
    public static readonly PixelType HbBayerRg12 = new("PixelType_Gvsp_HB_BayerRG12", 109, "HB_BayerRG12", 0, 0);
    public static readonly PixelType HbBayerGb12 = new("PixelType_Gvsp_HB_BayerGB12", 110, "HB_BayerGB12", 0, 0);
    public static readonly PixelType HbBayerBg12 = new("PixelType_Gvsp_HB_BayerBG12", 111, "HB_BayerBG12", 0, 0);
    public static readonly PixelType HbBayerGr10Packed = new("PixelType_Gvsp_HB_BayerGR10_Packed", 112, "HB_BayerGR10_Packed", 0, 0);
    public static readonly PixelType HbBayerRg10Packed = new("PixelType_Gvsp_HB_BayerRG10_Packed", 113, "HB_BayerRG10_Packed", 0, 0);
    public static readonly PixelType HbBayerGb10Packed = new("PixelType_Gvsp_HB_BayerGB10_Packed", 114, "HB_BayerGB10_Packed", 0, 0);
    public static readonly PixelType HbBayerBg10Packed = new("PixelType_Gvsp_HB_BayerBG10_Packed", 115, "HB_BayerBG10_Packed", 0, 0);
    public static readonly PixelType HbBayerGr12Packed = new("PixelType_Gvsp_HB_BayerGR12_Packed", 116, "HB_BayerGR12_Packed", 0, 0);
    public static readonly PixelType HbBayerRg12Packed = new("PixelType_Gvsp_HB_BayerRG12_Packed", 117, "HB_BayerRG12_Packed", 0, 0);
    public static readonly PixelType HbBayerGb12Packed = new("PixelType_Gvsp_HB_BayerGB12_Packed", 118, "HB_BayerGB12_Packed", 0, 0);
    public static readonly PixelType HbBayerBg12Packed = new("PixelType_Gvsp_HB_BayerBG12_Packed", 119, "HB_BayerBG12_Packed", 0, 0);
    public static readonly PixelType HbYuv422Packed = new("PixelType_Gvsp_HB_YUV422_Packed", 120, "HB_YUV422_Packed", 0, 0);
    public static readonly PixelType HbYuv422YuyvPacked = new("PixelType_Gvsp_HB_YUV422_YUYV_Packed", 121, "HB_YUV422_YUYV_Packed", 0, 0);
    public static readonly PixelType HbRgb8Packed = new("PixelType_Gvsp_HB_RGB8_Packed", 122, "HB_RGB8_Packed", 0, 0);
    public static readonly PixelType HbBgr8Packed = new("PixelType_Gvsp_HB_BGR8_Packed", 123, "HB_BGR8_Packed", 0, 0);
    public static readonly PixelType HbRgba8Packed = new("PixelType_Gvsp_HB_RGBA8_Packed", 124, "HB_RGBA8_Packed", 0, 0);
    public static readonly PixelType HbBgra8Packed = new("PixelType_Gvsp_HB_BGRA8_Packed", 125, "HB_BGRA8_Packed", 0, 0);
    public static readonly PixelType HbRgb16Packed = new("PixelType_Gvsp_HB_RGB16_Packed", 126, "HB_RGB16_Packed", 0, 0);
    public static readonly PixelType HbBgr16Packed = new("PixelType_Gvsp_HB_BGR16_Packed", 127, "HB_BGR16_Packed", 0, 0);
    public static readonly PixelType HbRgba16Packed = new("PixelType_Gvsp_HB_RGBA16_Packed", 128, "HB_RGBA16_Packed", 0, 0);
    public static readonly PixelType HbBgra16Packed = new("PixelType_Gvsp_HB_BGRA16_Packed", 129, "HB_BGRA16_Packed", 0, 0);

    /// <summary>
    /// Whole bytes per pixel, or 0 when the format has none. BytesPerPixel throws
    /// NotSupportedException on 0 instead of returning it.
    /// </summary>
    private readonly int _bytesPerPixel;
    /// <summary>
    /// Interleaved channel count used for the Mat type, or 0 when GetMatInfo must reject the
    /// format.
    /// </summary>
    private readonly int _channels;

    /// <summary>
    /// Private, so the fields above are the only instances, and each entry states both numbers
    /// explicitly.
    /// </summary>
    private PixelType(string code, int value, string desc, int bytesPerPixel, int channels) : base(code, value, desc)
    {
        _bytesPerPixel = bytesPerPixel;
        _channels = channels;
    }

    /// <summary>
    /// 每像素字节数；压缩、打包等非整字节格式不支持。
    /// </summary>
    public int BytesPerPixel => _bytesPerPixel > 0
        ? _bytesPerPixel
        : throw new NotSupportedException($"像素格式 {Desc} 每像素不是整字节");

    /// <summary>
    /// 对应的 OpenCV 通道数与 Mat 类型；只支持逐像素交错、每通道 8/16/32 位的格式。
    /// </summary>
    public (int channel, MatType matType) GetMatInfo()
    {
        // Rejects zero channels before the division, which also prevents a divide by zero. Also
        // rejects sizes that do not split evenly, e.g. 6 bytes over 4 channels.
        if (_channels == 0 || _bytesPerPixel % _channels != 0)
            throw new NotSupportedException($"像素格式 {Desc} 没有对应的 Mat 类型");

        // Bytes per channel pick the depth: 1 is CV_8U, 2 is CV_16U, and 4 is CV_32F when Desc
        // ends in lower-case 'f' or equals Float32, otherwise CV_32S. Any other size, such as 3,
        // throws.
        var depth = (_bytesPerPixel / _channels) switch
        {
            1 => MatType.CV_8U,
            2 => MatType.CV_16U,
            4 when Desc.EndsWith("f") || Desc == "Float32" => MatType.CV_32F,
            4 => MatType.CV_32S,
            _ => throw new NotSupportedException($"像素格式 {Desc} 没有对应的 Mat 类型")
        };
        // MakeType combines depth and channel count, e.g. CV_16U with 3 channels gives CV_16UC3.
        // The channel count is also returned on its own.
        return (_channels, MatType.MakeType(depth, _channels));
    }
}
