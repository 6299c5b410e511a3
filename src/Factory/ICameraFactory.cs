/*
 * Factory contract that builds the camera set keyed by integer.
 */
using Raynova.Baselib.Model.Camera;
using System.Collections.Generic;

namespace ObveTor.Core.Factory
{
	public interface ICameraFactory
	{
		// 创建多个相机对象
		Dictionary<int, ICamera> CreateCameras();
	}
}
