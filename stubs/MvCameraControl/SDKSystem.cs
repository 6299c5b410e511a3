// Stand-in for the Hikrobot camera SDK (MvCameraControl): its cameras are the subfolders of the
// folder named by the environment variable MVS_SIM_DIR (see DeviceEnumerator).
namespace MvCameraControl;

/// <summary>
/// SDK 初始化与终止
/// </summary>
public static class SDKSystem
{
    internal static bool IsInitialized { get; private set; }

    public static string GetSDKVersion() => "MvCameraControl stand-in 1.0";

    public static int Initialize()
    {
        IsInitialized = true;
        return ErrorCode.Ok;
    }

    public static int Finalize()
    {
        IsInitialized = false;
        return ErrorCode.Ok;
    }
}
