using Raynova.Baselib.Config.Motion;
using Raynova.Baselib.Model.Motion;

namespace ObveTor.Core.Motion.Axes
{
	// 运控卡抽象接口
	public interface IMotionCard
	{
		// 初始化运动控制器，加载配置
		bool Initialize(MotionSettings settings);

		// 运动到指定位置
		bool MoveTo(int axisId, double position, double speed);

		// 停止轴运动
		bool StopAxis(int axisId);

		// 获取轴当前位置
		double GetPosition(int axisId);

		// 查询轴状态
		AxisStatus GetAxisStatus(int axisId);

		// 释放资源
		void Dispose();

		/// <summary>
		/// 轴回零
		/// </summary>
		/// <param name="axisId">轴号</param>
		/// <returns></returns>
		bool HomeAxis(int axisId);
	}
}
