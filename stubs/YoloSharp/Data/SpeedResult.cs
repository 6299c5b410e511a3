// Replacement for the Compunet.YoloSharp types this program uses (the package is not served here):
// only the members the program calls, written from its callers.
namespace Compunet.YoloSharp.Data;

/// <summary>
/// Time spent in each stage of one inference.
/// </summary>
public readonly struct SpeedResult(TimeSpan preprocess, TimeSpan inference, TimeSpan postprocess)
{
    public TimeSpan Preprocess { get; } = preprocess;

    public TimeSpan Inference { get; } = inference;

    public TimeSpan Postprocess { get; } = postprocess;
}
