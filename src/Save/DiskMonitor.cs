/*
 * Runs a low-priority background thread that deletes old images under the save root. When free
 * space on that drive falls below a threshold, it first runs a deeper pass that removes OK and
 * full images but keeps NG ones. Each pass derives the root from PathManager, checks free space,
 * then walks dated day directories: whole trees are deleted where allowed, otherwise files are
 * judged one by one by last-write time. Start must be called once after construction. Dispose only
 * sets a flag that the loop checks while waiting.
 */
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Module;

namespace ObveTor.Core.Save;

/// <summary>磁盘监控：低速巡检到期清理 + 剩余空间门限触发临时清理（只清 OK/全图，应对 OK 暴增）。</summary>
public sealed class DiskMonitor : IDisposable
{
	private readonly PathManager _pathManager;
	private readonly SaveSettings _settings;
	private readonly Thread _thread;
	/// <summary>
	/// Volatile so the monitor thread sees a Dispose call made on another thread.
	/// </summary>
	private volatile bool _stop;

	public DiskMonitor(PathManager pathManager, SaveSettings settings)
	{
		_pathManager = pathManager;
		_settings = settings;
		// A background thread does not keep the process alive at exit; Thread.Start throws on a
		// second call, so Start may be called only once.
		_thread = new Thread(Run)
		{
			IsBackground = true,
			Priority = ThreadPriority.BelowNormal,
			Name = "DiskMonitor"
		};
	}

	public void Start()
	{
		_thread.Start();
	}

	public void Dispose()
	{
		_stop = true;
	}

	private void Run()
	{
		if (!_settings.Cleanup.Enabled)
		{
			return;
		}

		// 启动先睡一轮，避免和撤退/启动清理争用
		Thread.Sleep(30_000);

		while (!_stop)
		{
			try
			{
				MonitorOnce();
			}
			catch (Exception ex)
			{
				Logger.Error($"[DiskMonitor] 巡检异常: {ex.Message}");
			}

			// The 60_000L literal keeps the product 64-bit; e.g. IntervalMin 5 gives 300 000 ms,
			// waited out in 2 s steps so a stop request is seen within about 2 s.
			var intervalMs = _settings.Cleanup.IntervalMin * 60_000L;
			var end = Environment.TickCount64 + intervalMs;
			while (!_stop && Environment.TickCount64 < end)
			{
				Thread.Sleep(2000); // 短间隔 sleep 便于停止
			}
		}
	}

	private void MonitorOnce()
	{
		var root = GetSavingRoot();
		if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
		{
			return;
		}

		CheckSpace(root);

		var sw = System.Diagnostics.Stopwatch.StartNew();
		var (files, bytes) = CleanupExpired(root);
		if (files > 0)
		{
			Logger.Debug($"[DiskMonitor] 到期清理: 删除 {files} 文件 / {bytes >> 20}MB / {sw.ElapsedMilliseconds}ms " +
			             $"(保留期 全图{_settings.Cleanup.Retention.Full}h OK{_settings.Cleanup.Retention.Ok}d NG{_settings.Cleanup.Retention.Ng}d)");
		}
	}

	/// <summary>剩余空间不足时，临时深度清理：只清 OK/全图（保当天，NG 永不动）。</summary>
	private void CheckSpace(string root)
	{
		if (!_settings.Cleanup.Enabled)
		{
			return;
		}

		var rootPath = Path.GetPathRoot(Path.GetFullPath(root));
		if (string.IsNullOrEmpty(rootPath))
		{
			return;
		}

		// Shifting by 30 gives whole GiB, truncated: 9.9 GiB counts as 9.
		var freeGb = new DriveInfo(rootPath).AvailableFreeSpace >> 30;
		if (freeGb >= _settings.Cleanup.MinFreeGb)
		{
			return;
		}

		Logger.Warning($"[DiskMonitor] 保存盘 {rootPath} 剩余 {freeGb}GB < 阈值 {_settings.Cleanup.MinFreeGb}GB，触发临时清理（只清 OK/全图）");
		var (files, bytes) = CleanupExpired(root, true);

		// 清一轮仍不够 → 告警供运维排查（扩盘或收 OK 保存门限）
		var freeAfter = new DriveInfo(rootPath).AvailableFreeSpace >> 30;
		// The error level is half the trigger: with MinFreeGb 20, the pass starts below 20 GiB and
		// this logs when under 10.
		if (freeAfter < _settings.Cleanup.MinFreeGb / 2)
		{
			Logger.Error($"[DiskMonitor] 清理后仍仅 {freeAfter}GB，停存 OK/全图（NG 照存）。");
		}
	}

	/// <summary>按时间轮清理：只清保留期外的旧目录/文件，绝不动当天目录。返回 (删除数, 释放 bytes)</summary>
	private (int files, long bytes) CleanupExpired(string root, bool okOnly = false)
	{
		var now = DateTime.Now;
		var delFiles = 0;
		long delBytes = 0;

		string[] dirs;
		try
		{
			dirs = Directory.GetDirectories(root);
		}
		catch (Exception ex)
		{
			Logger.Error($"[DiskMonitor] 扫描根目录失败 {root}: {ex.Message}");
			return (0, 0);
		}

		foreach (var dir in dirs)
		{
			var name = Path.GetFileName(dir);
			// Only directories named as an eight-digit date parse; the date is taken at midnight,
			// so dirAge grows from 0 at the start of that day.
			if (!DateTime.TryParseExact(name, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var day))
			{
				// 非日期命名的目录不动
				continue;
			}

			var dirAge = now - day;
			var dayExceedsOk = dirAge > TimeSpan.FromDays(_settings.Cleanup.Retention.Ok);
			// Whole-directory deletion is skipped in the low-space pass and for any day holding an
			// NG file, since NG files have their own retention; such days fall through to the
			// per-file pass.
			if (dayExceedsOk && !okOnly)
			{
				// 整天都超 OK 保留期且不含 NG → 递归删整个日期目录（消除几万个 Directory 枚举器）
				if (!DirHasNg(dir))
				{
					var (nf, nb) = TryDeleteTree(dir);
					delFiles += nf;
					delBytes += nb;
					continue;
				}
			}

			// Today's directory is always younger than a day and is left alone; yesterday's passes
			// 24 h at today's midnight and gets per-file treatment.
			if (dirAge > TimeSpan.FromDays(1))
			{
				// 昨天及以更早目录：逐文件按 mtime 判断
				var (nf, nb) = CleanupDir(dir, now, okOnly, delFiles, delBytes);
				delFiles = nf;
				delBytes = nb;
			}
			// 当天（<=1天）目录不动
		}

		return (delFiles, delBytes);
	}

	private (int files, long bytes) CleanupDir(string dayDir, DateTime now, bool okOnly, int delFiles, long delBytes)
	{
		var okCutoff = now - TimeSpan.FromDays(_settings.Cleanup.Retention.Ok);
		var ngCutoff = now - TimeSpan.FromDays(_settings.Cleanup.Retention.Ng);

		// Only per-file failures are caught below; an error while enumerating the tree leaves this
		// method and is logged by the catch in Run.
		foreach (var f in Directory.EnumerateFiles(dayDir, "*", SearchOption.AllDirectories))
		{
			try
			{
				var fi = new FileInfo(f);
				if ((fi.Attributes & FileAttributes.ReadOnly) != 0)
				{
					continue; // 读-删互斥
				}

				var fileName = Path.GetFileName(f);
				// An NG file is recognised by "_d." in its name, matching the "*_d.*" pattern in
				// DirHasNg, or by the "<name>.txt" YOLO result that SaveWorker writes beside an NG
				// original only (the result file itself included).
				var isNg = fileName.Contains("_d.", StringComparison.Ordinal) || File.Exists(Path.ChangeExtension(f, ".txt"));
				// The low-space pass (okOnly) removes OK/full images still inside their retention.
				var expired = isNg ? fi.LastWriteTime < ngCutoff : okOnly || fi.LastWriteTime < okCutoff;
				if (!expired)
				{
					continue;
				}

				if (okOnly && isNg)
				{
					continue; // 暴增自救只清 OK/全图
				}

				var len = fi.Length;
				fi.Delete();
				delFiles++;
				delBytes += len;
			}
			catch (Exception ex)
			{
				Logger.Error($"[DiskMonitor] 删除失败 {f}: {ex.Message}");
			}
		}

		return (delFiles, delBytes);
	}

	/// <summary>整目录删除：优先 Directory.Delete(recursive)；失败降级逐文件。</summary>
	private (int files, long bytes) TryDeleteTree(string dayDir)
	{
		try
		{
			// Sizes are summed before the delete because they cannot be read afterwards; the count
			// half of the result is 0.
			var totalBytes = Directory.EnumerateFiles(dayDir, "*", SearchOption.AllDirectories)
				.Sum(f => new FileInfo(f).Length);

			Directory.Delete(dayDir, true);
			return (0, totalBytes);
		}
		catch (Exception ex)
		{
			Logger.Error($"[DiskMonitor] 整目录删除失败 {dayDir}: {ex.Message}，降级逐文件");
			// The fallback still applies per-file retention with okOnly false, so files newer than
			// the OK cutoff survive.
			return CleanupDir(dayDir, DateTime.Now, false, 0, 0);
		}
	}

	/// <summary>检查目录下是否有 NG 图（遍历整个子树）</summary>
	private bool DirHasNg(string dayDir)
	{
		try
		{
			return Directory.EnumerateFiles(dayDir, "*_d.*", SearchOption.AllDirectories).Any();
		}
		catch (Exception)
		{
			return true; // 检查失败保守不删
		}
	}

	/// <summary>反推保存根目录 E:\RelayVision\SavingImage：复用 PathManager 生成单张路径，逆数 4 层目录</summary>
	private string GetSavingRoot()
	{
		// A path with fewer than four parents above the file's directory makes the Parent chain
		// below throw, and Run's catch logs it.
		var probe = _pathManager.GetSavingImagePath(1, "probe", 0, SurfaceType.Front, false);
		var info = new DirectoryInfo(Path.GetDirectoryName(probe)!);

		// root ← 设备 ← 日期 ← 产品 ← <surface>
		return info.Parent!.Parent!.Parent!.Parent!.FullName;
	}
}
