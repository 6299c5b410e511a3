/*
 * Queues detection tasks from any thread and runs them through a registered async handler on two
 * background consumer loops, with a two-slot semaphore bounding concurrent handler calls.
 * EnqueueAndWait attaches a TaskCompletionSource, puts the task in the bounded queue and awaits
 * it, while a consumer dequeues it, takes a slot, calls the handler and completes that source with
 * the result or exception. SetDetectHandler must be called before tasks arrive, and Dispose stops
 * intake and lets consumers drain.
 */
using Compunet.YoloSharp.Data;

using ObveTor.Core.Ai.Models;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObveTor.Core.Ai.Manager
{
	/// <summary>
	/// YOLO 多模型异步推理调度器
	/// 1. 多路相机共享一个全局任务队列 最大容量320 待推理
	/// 2. 全局GPU信号量：限制同一时刻使用GPU推理的任务数
	/// </summary>
	public class DetectionManager : IDisposable
	{
		/// <summary>
		/// 全局共享推理队列(线程安全)
		/// </summary>
		private readonly BlockingCollection<DetectTaskModel> _taskQueue;
		private readonly SemaphoreSlim _gpuSemaphore;
		private bool _disposed;
		// YOLO推理处理函数
		private Func<DetectTaskModel, Task<YoloResult<Detection>>> _detectProcessHandler;
		public int MaxQueueCapacity { get; } // 队列最大容量
		public int MaxGpuConcurrent { get; } // GPU同时只允许2路
		public int TaskTimeoutMs { get; } // 15s 任务超时
												  // 后台工作线程集合
		private readonly List<Task> _workerTasks = [];
		private readonly CancellationTokenSource _globalCts = new();

		public DetectionManager(int taskTimeoutMs = 15000)
		{
			// 4 * 20 * 4 = 320 pending tasks; when full, EnqueueAndWait blocks up to TaskTimeoutMs
			// before failing the task.
			MaxQueueCapacity = 4 * 20 * 4;
			MaxGpuConcurrent = 2;
			TaskTimeoutMs = taskTimeoutMs;
			_taskQueue = new BlockingCollection<DetectTaskModel>(MaxQueueCapacity);
			// 初始化GPU信号量，支持同时2个任务
			_gpuSemaphore = new SemaphoreSlim(MaxGpuConcurrent, MaxGpuConcurrent);
			// 启动调度线程
			for (int i = 0; i < MaxGpuConcurrent; i++)
			{
				// Two consumers and two slots mean each consumer holds at most one slot at a time.
				var worker = Task.Run(ConsumeLoop);
				_workerTasks.Add(worker);
			}
		}

		/// <summary>
		/// 【外部唯一推理入口】
		/// 多路相机/任意线程 调用此方法，带超时入队 + 异步等待推理结果
		/// </summary>
		public async Task<YoloResult<Detection>> EnqueueAndWait(DetectTaskModel task)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(nameof(DetectionManager));
			}
			// 包装异步结果
			task.Tcs = new TaskCompletionSource<YoloResult<Detection>>();

			// 带超时入队，防止线程被锁死
			bool added = _taskQueue.TryAdd(task, TaskTimeoutMs);
			// A rejected task is failed through its own source, so the await below throws instead
			// of hanging.
			if (!added)
			{
				task.Tcs.SetException(new InvalidOperationException($"任务队列已满({MaxQueueCapacity})，入队超时丢弃"));
			}
			// 异步等待结果，不阻塞调用线程
			return await task.Tcs.Task;
		}

		// 注册YOLO推理回调
		public void SetDetectHandler(Func<DetectTaskModel, Task<YoloResult<Detection>>> handler)
		{
			lock (_workerTasks)
			{
				this._detectProcessHandler = handler;
			}
		}

		// 多线程阻塞队列消费者
		private async Task ConsumeLoop()
		{
			foreach (var task in _taskQueue.GetConsumingEnumerable(_globalCts.Token))
			{
				bool lockGpu = false;
				try
				{
					// Read once per task; if no handler was registered, the call below throws and
					// that exception reaches the caller.
					var handler = _detectProcessHandler;

					// 异步占用GPU
					lockGpu = await _gpuSemaphore.WaitAsync(TaskTimeoutMs, _globalCts.Token);
					if (!lockGpu)
					{
						task.Tcs?.TrySetException(new TimeoutException("等待GPU推理资源席位超时"));
						continue;
					}
					// 执行推理
					var result = await handler(task);

					// 结果回写
					task.Result = result;
					// TrySet methods leave an already-completed source unchanged rather than
					// throwing.
					task.Tcs?.TrySetResult(result);
				}
				catch (OperationCanceledException oce)
				{
					task.Tcs?.TrySetException(new OperationCanceledException("调度器释放，任务中断", oce));
				}
				catch (Exception ex)
				{
					task.Tcs?.TrySetException(ex);
				}
				finally
				{
					// Dispose disposes the semaphore only once every consumer loop has ended, so the
					// slot is returned after dispose too.
					if (lockGpu)
					{
						_gpuSemaphore.Release();
					}
				}
			}
		}

		// 监控队列情况
		public int CurrentQueueCount => _taskQueue.Count;
		public int AvailableGpuSlot => _gpuSemaphore.CurrentCount;

		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			// After CompleteAdding, consumers finish the items still queued and their loops end;
			// EnqueueAndWait rejects new calls because it checks _disposed first.
			_taskQueue.CompleteAdding();
			// 等待后台线程优雅退出 5秒超时；超时仍在运行的线程继续消费队列，队列与信号量留给它们
			if (Task.WaitAll([.. _workerTasks], 5000))
			{
				_taskQueue.Dispose();
				_gpuSemaphore.Dispose();
			}
			_workerTasks.Clear();
		}
	}
}
