using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ObveTor.Tests.Support;

/// <summary>
/// Cameras for the MvCameraControl stand-in: each subfolder of MVS_SIM_DIR is a camera (folder name =
/// serial number) whose PNG files, in name order, are its frames.
/// </summary>
public static class SimCameras
{
    /// <summary>
    /// Makes camera <paramref name="serial"/> under <paramref name="dir"/> with one uniform
    /// size×size frame per gray value, and points MVS_SIM_DIR at <paramref name="dir"/>.
    /// </summary>
    public static string Create(string dir, string serial, int size, params byte[] grays)
    {
        var folder = Directory.CreateDirectory(Path.Combine(dir, serial)).FullName;
        for (var i = 0; i < grays.Length; i++)
        {
            using var image = new Image<L8>(size, size, new L8(grays[i]));
            image.SaveAsPng(Path.Combine(folder, $"frame{i}.png"));
        }

        Environment.SetEnvironmentVariable("MVS_SIM_DIR", dir);
        return folder;
    }
}
