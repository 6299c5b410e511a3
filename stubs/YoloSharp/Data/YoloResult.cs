// Replacement for the Compunet.YoloSharp types this program uses (the package is not served here):
// only the members the program calls, written from its callers.
using System.Collections;
using SixLabors.ImageSharp;

namespace Compunet.YoloSharp.Data;

/// <summary>
/// The detections of one inference, with the size of the image they refer to and the time taken.
/// </summary>
public class YoloResult<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public YoloResult(T[] items)
    {
        _items = items;
    }

    /// <summary>
    /// Size of the image the boxes are given in.
    /// </summary>
    public Size ImageSize { get; init; }

    /// <summary>
    /// Preprocess, inference and postprocess times.
    /// </summary>
    public SpeedResult Speed { get; init; }

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
