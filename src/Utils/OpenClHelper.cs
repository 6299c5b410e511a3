/*
 * Wraps the Silk.NET OpenCL API around one context and device. Initialize builds an OpenClInfo;
 * each other call checks for that, calls the API and turns a non-success code into
 * InvalidOperationException through CheckError. A typical run is Initialize, CreateCommandQueue,
 * CompileKernel, buffer creation and writes, SetKernelArg, ExecuteKernel, then Finish or a
 * blocking ReadBuffer. Queues, buffers, programs and kernels belong to the caller and are released
 * through the matching Release methods; Dispose releases only the context.
 */
using System.Text;
using Silk.NET.OpenCL;

namespace ObveTor.Core.Utils;

public sealed class OpenClHelper : IDisposable
{
	private readonly CL _api;
	private readonly DeviceType _deviceType;
	private OpenClInfo? _clInfo;
	private bool _disposed;
	private bool _isInitialized;

	public OpenClHelper(DeviceType preferredDeviceType = DeviceType.Gpu)
	{
		_deviceType = preferredDeviceType;
		_api = CL.GetApi();
	}

	public void Dispose()
	{
		if (_disposed)
			return;

		// Only the context is released; other objects made through this helper are released by the
		// caller.
		if (_clInfo != null && _clInfo.Context != nint.Zero)
			_api.ReleaseContext(_clInfo.Context);

		_disposed = true;
	}

	public void Initialize()
	{
		if (_isInitialized)
			return;

		_clInfo = new OpenClInfo(_api, _deviceType);
		_isInitialized = true;
	}

	private void EnsureInitialized()
	{
		if (!_isInitialized)
			throw new InvalidOperationException("OpenCL 未初始化。请先调用 Initialize() 方法");
	}

	public unsafe nint CreateBuffer(MemFlags flags, ulong size)
	{
		EnsureInitialized();

		if (size == 0)
			throw new ArgumentException("缓冲区大小必须大于0", nameof(size));

		Span<int> err = stackalloc int[1];
		var buffer = _api.CreateBuffer(_clInfo!.Context, flags, (nuint)size, null, err);
		CheckError(err[0], "创建缓冲区");
		return buffer;
	}

	public unsafe nint CreateBuffer(MemFlags flags, ulong size, nint hostPtr)
	{
		EnsureInitialized();

		if (size == 0)
			throw new ArgumentException("缓冲区大小必须大于0", nameof(size));

		Span<int> err = stackalloc int[1];
		// Per the OpenCL standard, hostPtr is read only with CopyHostPtr or UseHostPtr in flags,
		// and with UseHostPtr the memory must stay valid for the buffer's life.
		var buffer = _api.CreateBuffer(_clInfo!.Context, flags, (nuint)size, (void*)hostPtr, err);
		CheckError(err[0], $"创建缓冲区(带数据, {size} bytes)");
		return buffer;
	}

	public unsafe nint CreateBuffer<T>(MemFlags flags, T[] data) where T : unmanaged
	{
		EnsureInitialized();

		// The array is pinned only during this call, so the buffer keeps the data only if flags
		// make OpenCL copy it at creation; an empty array gives size 0, which OpenCL rejects with
		// an error code that CheckError throws on.
		fixed (T* ptr = data)
		{
			Span<int> err = stackalloc int[1];
			var buffer = _api.CreateBuffer(_clInfo!.Context, flags, (nuint)(data.Length * sizeof(T)), ptr, err);
			CheckError(err[0], "创建缓冲区(带数据)");
			return buffer;
		}
	}

	public nint CreateCommandQueue(CommandQueueProperties properties = CommandQueueProperties.None)
	{
		EnsureInitialized();

		Span<int> err = stackalloc int[1];
		var queue = _api.CreateCommandQueue(_clInfo!.Context, _clInfo.Device, properties, err);
		CheckError(err[0], "创建 Command Queue");
		return queue;
	}

	public void ReleaseCommandQueue(nint queue)
	{
		if (queue == nint.Zero)
		{
			return;
		}

		var err = _api.ReleaseCommandQueue(queue);
		CheckError(err, "释放 Command Queue");
	}

	public unsafe void WriteBuffer<T>(nint queue, nint buffer, T[] data, bool blocking = true, nuint offset = 0)
		where T : unmanaged
	{
		EnsureInitialized();

		if (queue == nint.Zero)
			throw new ArgumentNullException(nameof(queue));
		if (buffer == nint.Zero)
			throw new ArgumentNullException(nameof(buffer));

		// Pinning ends when the method returns, so the write always blocks: a non-blocking write
		// would read the array after it is unpinned and maybe moved.
		fixed (T* dataPtr = data)
		{
			var size = (nuint)(data.Length * sizeof(T));
			var err = _api.EnqueueWriteBuffer(
				queue,
				buffer,
				true,
				offset,
				size,
				dataPtr,
				0,
				null,
				null);
			CheckError(err, "写入缓冲区");
		}
	}

	public unsafe void WriteBuffer<T>(nint queue, nint buffer, T[] data, int startIndex, int count,
		bool blocking = true, nuint offset = 0)
		where T : unmanaged
	{
		EnsureInitialized();

		if (queue == nint.Zero)
			throw new ArgumentNullException(nameof(queue));
		if (buffer == nint.Zero)
			throw new ArgumentNullException(nameof(buffer));
		ArgumentNullException.ThrowIfNull(data);
		// Example: with 10 elements, start 8 and count 2 pass, but count 3 (8 + 3 > 10) throws,
		// and an empty array fails the start check; offset counts bytes into the device buffer,
		// not elements.
		if (startIndex < 0 || startIndex >= data.Length)
			throw new ArgumentOutOfRangeException(nameof(startIndex));
		if (count <= 0 || startIndex + count > data.Length)
			throw new ArgumentOutOfRangeException(nameof(count));

		fixed (T* basePtr = &data[startIndex])
		{
			var size = (nuint)(count * sizeof(T));
			var err = _api.EnqueueWriteBuffer(
				queue,
				buffer,
				true, // blocking: the array is pinned only inside this call
				offset,
				size,
				basePtr,
				0,
				null,
				null);
			CheckError(err, $"写入缓冲区 (count={count}, offset={offset})");
		}
	}

	public unsafe void ReadBuffer<T>(nint queue, nint buffer, T[] data, bool blocking = true, nuint offset = 0)
		where T : unmanaged
	{
		EnsureInitialized();

		if (queue == nint.Zero)
			throw new ArgumentNullException(nameof(queue));
		if (buffer == nint.Zero)
			throw new ArgumentNullException(nameof(buffer));

		// As with the write, the read always blocks: a non-blocking read would land in an array that
		// is no longer pinned once this returns.
		fixed (T* dataPtr = data)
		{
			var size = (nuint)(data.Length * sizeof(T));
			var err = _api.EnqueueReadBuffer(
				queue,
				buffer,
				true,
				offset,
				size,
				dataPtr,
				0,
				null,
				null);
			CheckError(err, "读取缓冲区");
		}
	}

	public unsafe void ReadBuffer<T>(nint queue, nint buffer, T[] data, int startIndex, int count,
		bool blocking = true, nuint offset = 0)
		where T : unmanaged
	{
		EnsureInitialized();

		if (queue == nint.Zero)
			throw new ArgumentNullException(nameof(queue));
		if (buffer == nint.Zero)
			throw new ArgumentNullException(nameof(buffer));
		ArgumentNullException.ThrowIfNull(data);
		// Same bounds as the partial write: elements startIndex through startIndex + count - 1
		// must lie inside data.
		if (startIndex < 0 || startIndex >= data.Length)
			throw new ArgumentOutOfRangeException(nameof(startIndex));
		if (count <= 0 || startIndex + count > data.Length)
			throw new ArgumentOutOfRangeException(nameof(count));

		fixed (T* basePtr = &data[startIndex])
		{
			var size = (nuint)(count * sizeof(T));
			var err = _api.EnqueueReadBuffer(
				queue,
				buffer,
				true, // blocking: the array is pinned only inside this call
				offset,
				size,
				basePtr,
				0,
				null,
				null);
			CheckError(err, $"读取缓冲区 (count={count}, offset={offset})");
		}
	}

	/// <summary>
	/// 用 4 字节位模式从开头填充 CL buffer（常用于清零）。
	/// </summary>
	/// <param name="queue">命令队列</param>
	/// <param name="buffer">目标buffer</param>
	/// <param name="pattern">填充位模式</param>
	/// <param name="size">字节数</param>
	public unsafe void EnqueueFillBuffer(nint queue, nint buffer, uint pattern, ulong size)
	{
		EnsureInitialized();
		// Enqueued without waiting; OpenCL takes the pattern at enqueue time, so the parameter's
		// address is enough, and the standard requires size to be a multiple of the 4-byte
		// pattern.
		var err = _api.EnqueueFillBuffer(
			queue,
			buffer,
			&pattern,
			(nuint)4, // pattern 固定 4 字节（pack of uchar4）
			(nuint)0, // 填充起点 = buffer 开头
			(nuint)size, // 填充字节数
			0,
			null,
			null);
		CheckError(err, "清零缓冲区");
	}

	public nint CompileKernel(string kernelFilename, string kernelName, string buildOptions = "")
	{
		EnsureInitialized();
		// The program is released in finally whether or not kernel creation succeeds; an OpenCL
		// kernel keeps its program alive, so the returned kernel stays usable.
		var program = BuildProgram(kernelFilename, buildOptions);

		try
		{
			return CreateKernelFromProgram(program, kernelName);
		}
		finally
		{
			_api.ReleaseProgram(program);
		}
	}

	public unsafe nint BuildProgram(string kernelFilename, string buildOptions = "")
	{
		EnsureInitialized();
		// Sources are read from a Kernels folder in the application's base directory.
		var kernelPath = Path.Combine(AppContext.BaseDirectory, "Kernels", kernelFilename);
		var kernelSource = File.ReadAllText(kernelPath);
		// The NUL is appended for C callers while the length passed excludes it: a 3-byte source
		// yields 4 bytes and a length of 3.
		var sourceBytes = Encoding.UTF8.GetBytes(kernelSource + "\0");

		fixed (byte* sourcePtr = sourceBytes)
		{
			byte** lines = stackalloc byte*[1];
			lines[0] = sourcePtr;
			nuint* lengths = stackalloc nuint[1];
			lengths[0] = (nuint)(sourceBytes.Length - 1);

			int err;
			var program = _api.CreateProgramWithSource(_clInfo!.Context, 1, lines, lengths, &err);
			CheckError(err, "创建程序");

			var device = _clInfo.Device;
			var devicePtr = &device;
			// Build options go in as a NUL-terminated C string; an empty string yields just the
			// terminator.
			var optionsBytes = Encoding.UTF8.GetBytes(buildOptions + "\0");
			fixed (byte* optionsPtr = optionsBytes)
			{
				err = _api.BuildProgram(program, 1, devicePtr, optionsPtr, null, null);
			}

			// The log is read from the program, so it is fetched before the program is released.
			if (err != (int)ErrorCodes.Success)
			{
				var log = GetProgramBuildLog(program, _clInfo.Device);
				_api.ReleaseProgram(program);
				throw new InvalidOperationException($"OpenCL 内核编译失败:\n{log}");
			}

			// The caller owns the returned program and releases it with ReleaseProgram.
			return program;
		}
	}

	public unsafe nint CreateKernelFromProgram(nint program, string kernelName)
	{
		EnsureInitialized();

		if (program == nint.Zero)
			throw new ArgumentException("program 不能为空", nameof(program));

		// The kernel name must match a __kernel function in the built program, or CreateKernel
		// returns an error that CheckError throws on.
		var nameBytes = Encoding.UTF8.GetBytes(kernelName + "\0");
		fixed (byte* namePtr = nameBytes)
		{
			int err;
			var kernel = _api.CreateKernel(program, namePtr, &err);
			CheckError(err, "创建内核");
			return kernel;
		}
	}

	public void ReleaseProgram(nint program)
	{
		if (program == nint.Zero)
		{
			return;
		}

		_api.ReleaseProgram(program);
	}

	public void ReleaseKernel(nint kernel)
	{
		_api.ReleaseKernel(kernel);
	}

	/// <summary>
	/// 查询 kernel 在当前设备上的最大可用 work-group 大小。
	/// 用于保守选择 localSize，避免硬编码 64 把低配 GPU（Intel UHD）直接打挂导致 heap 失效闪退。
	/// </summary>
	public unsafe nuint GetMaxWorkGroupSize(nint kernel)
	{
		EnsureInitialized();
		nuint size = 0;
		// The value is specific to this kernel on this device and can be smaller than the
		// device-wide maximum.
		var err = _api.GetKernelWorkGroupInfo(kernel, _clInfo!.Device, KernelWorkGroupInfo.WorkGroupSize,
			new nuint((uint)sizeof(nuint)), &size, null);
		CheckError(err, "获取 kernel 最大 work group size");
		return size;
	}

	public unsafe void SetKernelArg(nint kernel, uint argIndex, nint value)
	{
		// For memory-object handles: a nint argument binds to this overload rather than the
		// generic one, and the kernel receives pointer-size bytes.
		var err = _api.SetKernelArg(kernel, argIndex, (nuint)sizeof(nint), &value);
		CheckError(err, $"设置内核参数 {argIndex} (nint)");
	}

	public unsafe void SetKernelArg<T>(nint kernel, uint argIndex, T value) where T : unmanaged
	{
		// sizeof(T) must equal the size of the kernel parameter, e.g. int for a kernel int and
		// float for float.
		var err = _api.SetKernelArg(kernel, argIndex, (nuint)sizeof(T), &value);
		CheckError(err, $"设置内核参数 {argIndex} ({typeof(T)})");
	}

	/// <summary>
	/// Enqueues the kernel over global.Length dimensions with the given local size; does not wait.
	/// </summary>
	public unsafe void ExecuteKernel(nint queue, nint kernel, nuint[] global, nuint[] local)
	{
		EnsureInitialized();

		// fixed over a null array gives a null pointer, so passing null for local lets OpenCL
		// choose the work-group size; a non-null local must have global.Length entries.
		fixed (nuint* globalPtr = global)
		fixed (nuint* localPtr = local)
		{
			var err = _api.EnqueueNdrangeKernel(queue, kernel, (uint)global.Length, null, globalPtr, localPtr, 0,
				null, null);
			CheckError(err, "执行内核");
		}
	}

	public void Finish(nint queue)
	{
		EnsureInitialized();

		if (queue == nint.Zero)
			throw new ArgumentNullException(nameof(queue));

		// Blocks until every command queued on this queue has finished, including non-blocking
		// kernels and fills.
		var err = _api.Finish(queue);
		CheckError(err, "等待队列完成");
	}

	public string GetFullDeviceInfo()
	{
		EnsureInitialized();
		return _clInfo!.GetFullDeviceInfo();
	}

	public void ReleaseMemObject(nint buffer)
	{
		_api.ReleaseMemObject(buffer);
	}

	private unsafe string GetProgramBuildLog(nint program, nint device)
	{
		nuint logSize = 0;
		// Two-call pattern: the first call asks only for the log's byte size, and the second fills
		// a buffer of that size.
		var err = _api.GetProgramBuildInfo(program, device, ProgramBuildInfo.BuildLog, 0, null, &logSize);
		CheckError(err, "获取程序构建信息大小");
		if (logSize == 0)
		{
			return "无编译日志";
		}

		var logBytes = new byte[(int)logSize];
		fixed (byte* ptr = logBytes)
		{
			_api.GetProgramBuildInfo(program, device, ProgramBuildInfo.BuildLog, logSize, ptr, &logSize);
			CheckError(err, "获取程序构建日志");
			// The log ends with a NUL terminator, trimmed here.
			return Encoding.UTF8.GetString(logBytes).TrimEnd('\0');
		}
	}

	public static void CheckError(int error, string operation)
	{
		// Public and static, so a raw status code obtained elsewhere can be checked the same way.
		if (error != (int)ErrorCodes.Success)
			throw new InvalidOperationException($"OpenCL错误 [{operation}]: {error}");
	}
}

internal sealed partial class OpenClInfo
{
	private readonly CL _api;

	public OpenClInfo(CL api, DeviceType deviceType)
	{
		_api = api;
		Initialize(deviceType);
	}

	public nint Context { get; set; }
	public nint Device { get; set; }

	public string GetFullDeviceInfo()
	{
		var deviceName = GetDeviceInfoString(DeviceInfo.Name);
		var deviceVendor = GetDeviceInfoString(DeviceInfo.Vendor);
		return $"Device: {deviceName} ({deviceVendor})";
	}

	private unsafe string GetDeviceInfoString(DeviceInfo paramName)
	{
		nuint size = 0;
		// Asks for the byte size first; a size of 0 returns an empty string.
		_api.GetDeviceInfo(Device, paramName, UIntPtr.Zero, null, &size);

		if (size == UIntPtr.Zero)
			return string.Empty;

		// One byte beyond the reported size is allocated; only the returned size is decoded and a
		// trailing NUL trimmed.
		var buffer = new byte[size.ToUInt64() + 1];
		fixed (byte* ptr = buffer)
		{
			_api.GetDeviceInfo(Device, paramName, new UIntPtr((ulong)buffer.Length), ptr, &size);
		}

		return Encoding.UTF8.GetString(buffer, 0, (int)size.ToUInt64()).TrimEnd('\0');
	}
}
