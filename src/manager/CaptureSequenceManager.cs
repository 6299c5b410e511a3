/*
 * Keeps a per-camera counter of the next capture number, guarded by one lock. Initialize must run
 * first; it resets the counters for the given cameras. TryAllocateSequence then hands out 0, 1, 2
 * and so on for each camera, while TryGetNextSequence reads the next number without advancing it.
 */
namespace ObveTor.Core.manager;

/// <summary>
/// 维护并分配相机抓拍编号，保证工位检测按拍照顺序处理图像。
/// </summary>
public sealed class CaptureSequenceManager
{
    private readonly Dictionary<int, int> _nextSequences = [];
    private readonly object _sync = new();

    /// <summary>
    /// 使用当前启用的相机初始化抓拍编号。
    /// </summary>
    public void Initialize(IEnumerable<int> cameraIds)
    {
        ArgumentNullException.ThrowIfNull(cameraIds);

        // Duplicate IDs collapse here, so Add below cannot throw on a repeated camera.
        var ids = cameraIds.Distinct().ToArray();
        if (ids.Length == 0)
            throw new ArgumentException("参与拍照的相机列表不能为空。", nameof(cameraIds));

        lock (_sync)
        {
            // Clearing drops cameras missing from the new list and restarts every counter at zero.
            _nextSequences.Clear();

            foreach (var id in ids)
                _nextSequences.Add(id, 0);
        }
    }

    /// <summary>
    /// 查询指定相机下一个待分配的抓拍编号。
    /// </summary>
    public bool TryGetNextSequence(int cameraId, out int sequence)
    {
        lock (_sync)
            return _nextSequences.TryGetValue(cameraId, out sequence);
    }

    /// <summary>
    /// 为指定相机分配下一个抓拍编号。
    /// </summary>
    public bool TryAllocateSequence(int cameraId, out int sequence)
    {
        lock (_sync)
        {
            // An unknown camera returns false with sequence -1.
            sequence = -1;
            
            if (!_nextSequences.TryGetValue(cameraId, out var currentSequence))
                return false;

            sequence = currentSequence;
            // If the counter is 3, this returns 3 and stores 4; checked throws on overflow instead
            // of wrapping to a negative number.
            _nextSequences[cameraId] = checked(currentSequence + 1);
            return true;
        }
    }
}
