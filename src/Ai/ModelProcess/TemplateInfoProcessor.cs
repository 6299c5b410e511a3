/*
 * Derives a tray's grid layout from circle detections. Tray dimensions are converted to pixels
 * once at construction. Each call then measures circle diameter and centers, computes the pixel
 * pitch, and from that the column and row counts.
 */
using Compunet.YoloSharp.Data;

using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Model.TrayInfo;
using Raynova.Baselib.Utils.Images;
using Raynova.Baselib.Utils.Inspection;
using Raynova.Baselib.Utils.Optics;


namespace ObveTor.Core.Ai.ModelProcess
{
	public class TemplateInfoProcessor
	{
		private readonly double _defaultDiameter;

		private readonly double _trayInnerHeight;
		private readonly double _trayInnerWidth;
		private readonly double _unitPixelSize;
		private readonly double _xTolerance;
		private readonly double _yTolerance;

		public TemplateInfoProcessor(AiSettings settings, CommonSettings commonSettings, TelecentricLensCalibrator calibrator)
		{
			this._unitPixelSize = calibrator.UnitPixelSize;
			this._xTolerance = settings.Detect.XTolerance;
			this._yTolerance = settings.Detect.YTolerance;

			// Dividing by the size of one pixel converts tray dimensions to pixels, e.g. 100 /
			// 0.05 = 2000 px.
			_trayInnerWidth = commonSettings.Tray.InnerWidth / _unitPixelSize;
			_trayInnerHeight = commonSettings.Tray.InnerHeight / _unitPixelSize;
			_defaultDiameter = commonSettings.Tray.Diameter / _unitPixelSize;
		}


		// 更新创建基准图片
		public TemplateInfo GetTemplateInfo(YoloResult<Detection> detections)
		{
			// 计算平均直径
			var avgDiameter = (int)CircleDetectUtils.CalculateAverageDiameter(detections);
			// Truncated to int; zero or less falls back to the configured diameter in pixels,
			// which only feeds the pitch, since TemplateInfo receives avgDiameter itself.
			var diameter = avgDiameter > 0 ? avgDiameter : _defaultDiameter;

			var centers = CircleDetectUtils.GetCenterPoints(detections);
			// 像素距
			var (pitchX, pitchY) = HoneycombHelper.ComputePitch(centers, (int)diameter, _xTolerance);
			// 盘的格数
			var (gridCols, gridRows) = HoneycombHelper.ComputeGridSize(_trayInnerWidth, _trayInnerHeight, pitchX, pitchY);

			return new TemplateInfo(gridCols, gridRows, avgDiameter, pitchX, pitchY, _unitPixelSize);
		}
	}
}
