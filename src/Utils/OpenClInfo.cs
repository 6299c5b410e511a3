/*
 * Chooses an OpenCL device, preferring the requested device type and falling back to any type, and
 * creates a single-device context on it, stored in Device and Context.
 */
using Silk.NET.OpenCL;

namespace ObveTor.Core.Utils;

internal sealed partial class OpenClInfo
{
	/// <summary>
	/// 选第一个带有首选类型设备的平台；没有则取任意平台的第一个设备，并在其上创建上下文。
	/// </summary>
	private unsafe void Initialize(DeviceType deviceType)
	{
		uint platformCount = 0;
		// Two-call pattern: the first call only asks for the count, and the second fills an array
		// of that size.
		OpenClHelper.CheckError(_api.GetPlatformIDs(0, null, &platformCount), "获取平台数量");
		if (platformCount == 0)
			throw new InvalidOperationException("未找到 OpenCL 平台");

		var platforms = new nint[platformCount];
		// fixed pins the managed array so its address can be passed to the native call.
		fixed (nint* platformPtr = platforms)
		{
			OpenClHelper.CheckError(_api.GetPlatformIDs(platformCount, platformPtr, null), "获取平台");
		}

		// The preferred type first, then any device.
		Device = FindDevice(platforms, deviceType);
		if (Device == nint.Zero)
			Device = FindDevice(platforms, DeviceType.All);
		if (Device == nint.Zero)
			throw new InvalidOperationException("未找到 OpenCL 设备");

		var device = Device;
		int err;
		// Device is copied to a local because the address of a property cannot be taken; the count
		// of 1 makes the context cover just that device.
		Context = _api.CreateContext(null, 1, &device, null, null, &err);
		OpenClHelper.CheckError(err, "创建上下文");
	}

	private unsafe nint FindDevice(nint[] platforms, DeviceType deviceType)
	{
		foreach (var platform in platforms)
		{
			uint deviceCount = 0;
			// A platform without a device of this type answers DeviceNotFound; it is skipped.
			if (_api.GetDeviceIDs(platform, deviceType, 0, null, &deviceCount) != (int)ErrorCodes.Success || deviceCount == 0)
				continue;

			nint device;
			// Only the first device of the platform is asked for, so with several matching devices
			// on one platform the first listed wins.
			if (_api.GetDeviceIDs(platform, deviceType, 1, &device, null) == (int)ErrorCodes.Success)
				return device;
		}

		// Zero means no platform had a device of this type; Initialize then retries with All or
		// throws.
		return nint.Zero;
	}
}
