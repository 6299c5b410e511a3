/*
 * Holds images waiting to be saved in a byte-budgeted queue. Producers call TryEnqueue and a saver
 * thread calls Take, all under one lock. NG items sit in their own list and are always taken
 * first. OK and full images share a second list; NG arrivals evict from its oldest end, and
 * DrainOthers can empty it. SaveBufferStats keeps per-category counters indexed by
 * SaveCategory.Index, labelled by Snapshot as 0 NG, 1 OK, 2 full.
 */
using System.Collections.Concurrent;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Save;

namespace ObveTor.Core.Save;

/// <summary>Drop 统计（规格：每类型 weightMiss 与 overflowDrop 独立计数）。</summary>
public sealed class SaveBufferStats
{
	public readonly long[] Enqueued = new long[3];

	/// <summary>权重采样丢弃（首批定额内，计入 samples）</summary>
	public readonly long[] WeightMissed = new long[3];

	/// <summary>超限丢弃（兜底，不计入 samples —— 避免 verification 分母被大量超限场景膨胀）</summary>
	public readonly long[] Dropped = new long[3];

	public readonly long[] Evicted = new long[3];
	public readonly long[] Saved = new long[3];
	public long NgForceOverflow;
	/// <summary>
	/// Updated only by Take; Snapshot formats the value it is passed instead.
	/// </summary>
	public long CurrentBytes;

	public string Snapshot(long currentBytes)
	{
		return $"buffer={currentBytes >> 20}MB enq(Ng={Enqueued[0]},Ok={Enqueued[1]},Full={Enqueued[2]}) " +
		       $"weightMiss={WeightMissed[0]}/{WeightMissed[1]}/{WeightMissed[2]} " +
		       $"overflowDrop={Dropped[0]}/{Dropped[1]}/{Dropped[2]} " +
		       $"evicted={Evicted[0]}/{Evicted[1]}/{Evicted[2]} " +
		       $"saved={Saved[0]}/{Saved[1]}/{Saved[2]} ngForceOverflow={NgForceOverflow}";
	}
}

/// <summary>单池字节预算 + NG 优先驱逐（规格 §5.5）。OK 满则丢弃，NG 满时驱逐最老的 OK（超额不死锁）。</summary>
public sealed class ImageSaveBuffer
{
	/// <summary>字节预算。</summary>
	private long _budget;

	private readonly object _sync;
	private readonly LinkedList<SaveItem> _ng; // 优先出队
	private readonly LinkedList<SaveItem> _others; // Ok 与 Full 同池（规格：驱逐时当作 Ok 对待，只丢原图）
	private long _bytes;
	public readonly SaveBufferStats Stats;

	public ImageSaveBuffer(long bytesBudget)
	{
		_budget = bytesBudget;
		_sync = new object();
		_ng = new LinkedList<SaveItem>();
		_others = new LinkedList<SaveItem>();
		Stats = new SaveBufferStats();
	}

	/// <summary>换用新的字节预算（设置热更新）。</summary>
	public void SetBudget(long bytesBudget)
	{
		lock (_sync)
			_budget = bytesBudget;
	}

	/// <summary>入队：OK 满丢弃 / NG 驱逐最老的 OK / 无 OK 可驱逐时 NG 超额入队</summary>
	public bool TryEnqueue(SaveItem item)
	{
		lock (_sync)
		{
			if (item.Category == SaveCategory.Ng)
			{
				// Example: budget 100 MB, 95 MB held, a 10 MB NG item; evicting a 4 MB OK leaves
				// 91 + 10 > 100, so a second victim goes before it fits.
				while (_bytes + item.Bytes > _budget)
				{
					var victim = _others.First; // 最老的 OK/Full（Ok 与 Full 统一池）
					if (victim == null)
					{
						Stats.NgForceOverflow++;
						// Logs on the 1st, 11th, 21st and every tenth overflow after that.
						if (Stats.NgForceOverflow % 10 == 1)
						{
							Logger.Error($"[SaveBuffer] 纯NG超预算 still enqueue tray={item.TrayId} idx={item.WorkpieceIndex} " +
							             $"bytes={_bytes >> 20}MB/{_budget >> 20}MB（保存线程跟不上，检查磁盘）");
						}

						break;
					}

					_bytes -= victim.Value.Bytes;
					_others.RemoveFirst();
					Stats.Evicted[victim.Value.Category.Index]++;
				}

				Stats.Enqueued[SaveCategory.Ng.Index]++;
				_ng.AddLast(item);
				_bytes += item.Bytes;
				Monitor.Pulse(_sync);
				return true;
			}

			// Ok 与 Full：同池，OK 级满则丢弃
			if (_bytes + item.Bytes > _budget)
			{
				Stats.Dropped[item.Category.Index]++;
				return false;
			}

			Stats.Enqueued[item.Category.Index]++;
			_others.AddLast(item);
			_bytes += item.Bytes;
			// Wakes one thread blocked in Take.
			Monitor.Pulse(_sync);
			return true;
		}
	}

	public SaveItem? Take(int waitMs)
	{
		lock (_sync)
		{
			while (true)
			{
				var ngNode = _ng.First;
				if (ngNode != null)
				{
					var item = ngNode.Value;
					_ng.RemoveFirst();
					_bytes -= item.Bytes;
					Stats.CurrentBytes = _bytes;
					return item;
				}

				var otherNode = _others.First;
				if (otherNode != null)
				{
					var item = otherNode.Value;
					_others.RemoveFirst();
					_bytes -= item.Bytes;
					Stats.CurrentBytes = _bytes;
					return item;
				}

				// Wait returns false on timeout, giving null; a wake-up that finds both lists
				// empty, e.g. because another taker got the item, waits a fresh waitMs.
				if (!Monitor.Wait(_sync, waitMs))
				{
					return null;
				}
			}
		}
	}

	/// <summary>消费者卡顿兜底：清空 OK/全图池（保留 NG）。返回清掉的张数。</summary>
	public int DrainOthers()
	{
		lock (_sync)
		{
			var drained = 0;
			while (true)
			{
				var node = _others.First;
				if (node == null)
				{
					break;
				}

				_bytes -= node.Value.Bytes;
				_others.RemoveFirst();
				// Drained items count as evicted, not as dropped.
				Stats.Evicted[node.Value.Category.Index]++;
				drained++;
			}

			return drained;
		}
	}

	public long CurrentBytes
	{
		get
		{
			lock (_sync)
			{
				return _bytes;
			}
		}
	}

	/// <summary>当前缓冲是否含 NG 项（锁内快照，InflateSink 用来判断是否触发撤退）</summary>
	public bool HasNg
	{
		get
		{
			lock (_sync)
			{
				return _ng.Count > 0;
			}
		}
	}
}
