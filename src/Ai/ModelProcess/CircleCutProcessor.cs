/*
 * Picks the tray circle nearest the image center from a detection result, crops a square image
 * around it and returns a result holding only that detection. A recipe tray template's diameter,
 * when present, overrides the configured one for the search filter. Any failure is logged and
 * yields null, a zero-filled buffer the size of the input and a target size of 0.
 */
using Compunet.YoloSharp.Data;

using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Enums.Core;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Utils.Images;
using Raynova.Baselib.Utils.Inspection;

using SixLabors.ImageSharp;

using System;
using System.Linq;

namespace ObveTor.Core.Ai.ModelProcess
{
	public class CircleCutProcessor
	{
		private readonly AiSettings _aiSettings;
		private readonly ObveTor.Core.manager.RecipeManage _recipeManage;
		private readonly Raynova.Baselib.Utils.Optics.TelecentricLensCalibrator _calibrator;
		public CircleCutProcessor(AiSettings aiSettings,
			ObveTor.Core.manager.RecipeManage recipeManage,
			Raynova.Baselib.Utils.Optics.TelecentricLensCalibrator calibrator)
		{
			this._aiSettings = aiSettings;
			this._recipeManage = recipeManage;
			this._calibrator = calibrator;
		}


		// 裁剪与标注的核心算法过程
		public YoloResult<Detection> Process(byte[] imageBytes, PixelType pixelType, int width, int height, YoloResult<Detection> detections, out int targetSize, out byte[] croppedImage)
		{
			foreach (var item in detections)
			{
				Logger.Debug($"检测到 {item.Name.Name}/{item.Confidence}");
			}


			try
			{
				// Half this diameter (e.g. 20 mm gives 10 mm) is converted to pixels below and
				// widened by 10%, so 400 px becomes 440 px.
				double expectedTrayDiameterMm = _aiSettings.Detect.Diameter;
				if (_recipeManage.Current?.TrayTemplate != null)
				{
					expectedTrayDiameterMm = _recipeManage.Current.TrayTemplate.Diameter;
				}

				// 通过光学标定参数把托盘半径换算成像素距离，并放宽10%作为中心圆的筛选范围
				var filterDiameter = _calibrator.ToPixelSize(expectedTrayDiameterMm / 2.0) * 1.1;
				
				// 找中心圆
				var centerCircle = CircleDetectUtils.FindCenteredDetection(detections, filterDiameter);
				if (centerCircle == null)
				{
					// Thrown so the catch below produces the failure outputs.
					throw new Exception($"找不到合适的中心圆");
				}
				// 先试试看解析出缺陷类型
				var type = BaseEnum.OfCode<DefectType>(centerCircle.Name.Name);
				// 如果最中心的圆被判定为其他缺陷了，那么现在以圆为准了，圆周围不存在缺陷
				if (type != DefectType.Circle)
				{
					// First detection labelled Circle whose box overlaps the central one; if none
					// overlaps, the non-circle detection is kept.
					var overlappingCircle = detections.FirstOrDefault(d => BaseEnum.OfCode<DefectType>(d.Name.Name) == DefectType.Circle && d.Bounds.IntersectsWith(centerCircle.Bounds));
					if (overlappingCircle != null)
					{
						Logger.Warning($"最中心检测为 {type}，但发现重叠的圆标签，以圆为准");
						centerCircle = overlappingCircle;
					}
				}
				// 裁剪获取出来的正方形区域
				targetSize = Math.Max(centerCircle.Bounds.Width, centerCircle.Bounds.Height);
				// Side is the larger box side, e.g. a 180×200 box gives 200, centered on the box
				// center.
				croppedImage = ImageCutUtils.CropCircle(imageBytes, pixelType, width, height, Rectangle.Center(centerCircle.Bounds), targetSize);
				// 封装裁剪后的图像的标注结果
				return new YoloResult<Detection>([centerCircle])
				{
					ImageSize = new(targetSize, targetSize),
					Speed = detections.Speed
				};

			}
			catch (Exception ex)
			{
				Logger.Error(ex, "在图像中裁剪中心圆或空位失败");
				croppedImage = new byte[imageBytes.Length];
				targetSize = 0;
				return null;
			}
		}
	}
}
