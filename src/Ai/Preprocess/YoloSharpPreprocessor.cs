/*
 * Converts raw camera bytes of the given pixel type and size into an ImageSharp Rgb24 image
 * through the ToImage extension, without resizing or normalizing them here.
 */
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Extensions.Images;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ObveTor.Core.Ai.Preprocess;

public interface IYoloSharpPreprocessor
{
    Image<Rgb24> Process(byte[] imageBytes, PixelType pixelType, int width, int height);
}

public class YoloSharpPreprocessor : IYoloSharpPreprocessor
{
    public Image<Rgb24> Process(byte[] imageBytes, PixelType pixelType, int width, int height)
    {
        return imageBytes.ToImage<Rgb24>(pixelType, width, height);
    }
}
