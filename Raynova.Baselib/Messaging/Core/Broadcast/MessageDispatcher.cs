/*
 * Routes broadcast messages through ReactiveUI's MessageBus.Current and hands requests to handlers
 * resolved from the container. Initialize must run before Request. It resolves every registered
 * IAsyncMessageHandler<T> and subscribes each one to the bus for its T. Each incoming message goes
 * to Dispatch, and the resulting task stays in _running until it ends, so WhenHandledAsync can
 * await everything in flight. Send returns without awaiting any handler task.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Messaging.Core.RequestResponse;
using ReactiveUI;

namespace Raynova.Baselib.Messaging.Core.Broadcast;

/// <summary>
/// 消息派发：消息发到 ReactiveUI 的 MessageBus.Current；容器建好后，
/// 每个已注册的 IAsyncMessageHandler&lt;T&gt; 订阅总线上的 T，请求交给对应的 IRequestHandler。
/// </summary>
public class MessageDispatcher
{
    /// <summary>
    /// Holds the subscriptions from the latest Initialize. The list is also the lock object, so one
    /// re-initialization cannot interleave with another.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = [];
    private IServiceProvider? _provider;
    /// <summary>
    /// Used as a concurrent set of handler tasks that are still running; the byte value is never
    /// read.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte> _running = new();

    public static MessageDispatcher Current { get; } = new();

    /// <summary>
    /// 把容器交给派发器，订阅所有已注册的广播处理器；再次调用时先退订上一次的处理器。
    /// </summary>
    public void Initialize(IServiceProvider provider, IServiceCollection services)
    {
        lock (_subscriptions)
        {
            // Disposing the previous subscriptions first stops a second Initialize from leaving
            // each handler subscribed twice, which would deliver every message twice.
            _subscriptions.ForEach(s => s.Dispose());
            _subscriptions.Clear();
            _provider = provider;
            foreach (var handlerType in MessageRegistrator.BroadcastHandlerTypes(services))
            {
                // Subscribe<T> is a private generic method, so reflection closes it over the
                // handler's message type. For example, IAsyncMessageHandler<SnapshotMessage>
                // yields Subscribe<SnapshotMessage>.
                var subscribe = typeof(MessageDispatcher)
                    .GetMethod(nameof(Subscribe), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .MakeGenericMethod(handlerType.GetGenericArguments()[0]);
                subscribe.Invoke(this, [provider]);
            }
        }
    }

    /// <summary>
    /// 发送广播消息
    /// </summary>
    public void Send<T>(T message)
    {
        MessageBus.Current.SendMessage(message);
    }

    /// <summary>
    /// 等到此刻正在处理的广播消息都处理完（启动程序逐条执行命令时用）。
    /// </summary>
    public Task WhenHandledAsync() => Task.WhenAll(_running.Keys);

    /// <summary>
    /// 发送请求，返回处理器的响应。
    /// </summary>
    public Task<TResponse> Request<TRequest, TResponse>(TRequest request)
    {
        // Throws until Initialize has stored a provider. GetRequiredService also throws when no
        // handler is registered for the request/response pair.
        var provider = _provider ?? throw new InvalidOperationException("消息派发器尚未初始化");
        return provider.GetRequiredService<IRequestHandler<TRequest, TResponse>>().Handle(request);
    }

    private void Subscribe<T>(IServiceProvider provider)
    {
        // Handlers are resolved once, here, so each subscription reuses the same instance for
        // every message whatever its registered lifetime. Each handler class for a T gets its own
        // subscription and receives every T.
        foreach (var handler in provider.GetServices<IAsyncMessageHandler<T>>())
            _subscriptions.Add(MessageBus.Current.Listen<T>().Subscribe(message => Track(Dispatch(handler, message))));
    }

    private void Track(Task task)
    {
        // The task is added before the continuation is attached, so a task that has already
        // finished is still removed.
        _running.TryAdd(task, 0);
        // TaskScheduler.Default runs the removal on the thread pool rather than on whatever
        // scheduler is current.
        task.ContinueWith(t => _running.TryRemove(t, out _), TaskScheduler.Default);
    }

    private static async Task Dispatch<T>(IAsyncMessageHandler<T> handler, T message)
    {
        // Exceptions are logged and swallowed here. A failing handler therefore leaves the bus
        // subscription alive and never faults a task awaited by WhenHandledAsync.
        try
        {
            await handler.Handle(message);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"处理消息 {typeof(T).Name} 失败（{handler.GetType().Name}）");
        }
    }
}
