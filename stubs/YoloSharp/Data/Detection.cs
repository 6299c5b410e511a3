// Replacement for the Compunet.YoloSharp types this program uses (the package is not served here):
// only the members the program calls, written from its callers.
using Compunet.YoloSharp.Metadata;
using SixLabors.ImageSharp;

namespace Compunet.YoloSharp.Data;

/// <summary>
/// One detected box: its class, confidence and bounds in image pixels.
/// </summary>
public class Detection
{
    public YoloName Name { get; init; }

    public float Confidence { get; init; }

    public Rectangle Bounds { get; init; }
}
