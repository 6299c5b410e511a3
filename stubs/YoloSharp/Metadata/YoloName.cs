// Replacement for the Compunet.YoloSharp types this program uses (the package is not served here):
// only the members the program calls, written from its callers.
namespace Compunet.YoloSharp.Metadata;

/// <summary>
/// A class of the model: its id and its name.
/// </summary>
public class YoloName(int id, string name)
{
    public int Id { get; } = id;

    public string Name { get; } = name;
}
