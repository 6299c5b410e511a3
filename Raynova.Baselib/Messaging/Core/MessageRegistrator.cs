/*
 * Scans an assembly's concrete, non-generic-definition classes and adds them to an
 * IServiceCollection. Message services are registered as themselves, and handler classes are
 * registered under each IAsyncMessageHandler<T> or IRequestHandler<,> they implement. TryAdd and
 * TryAddEnumerable skip descriptors that are already present, so rescanning adds nothing.
 * BroadcastHandlerTypes reads the registrations back for MessageDispatcher.Initialize.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Core.RequestResponse;

namespace Raynova.Baselib.Messaging.Core;

/// <summary>
/// 扫描程序集，注册消息服务与消息处理器。重复扫描同一程序集不会重复注册。
/// </summary>
public static class MessageRegistrator
{
    /// <summary>
    /// 注册程序集中每个实现 IMessageService 的具体类。
    /// </summary>
    public static void RegisterServices(IServiceCollection services, ServiceLifetime lifetime, Assembly assembly)
    {
        // TryAdd skips a service type that already has any registration, so the first registration
        // of a class keeps its lifetime.
        foreach (var type in ConcreteTypes(assembly).Where(typeof(IMessageService).IsAssignableFrom))
            services.TryAdd(ServiceDescriptor.Describe(type, type, lifetime));
    }

    /// <summary>
    /// 注册程序集中每个 IAsyncMessageHandler&lt;T&gt; 与 IRequestHandler&lt;TReq,TResp&gt;。
    /// </summary>
    public static void RegisterHandlers(IServiceCollection services, ServiceLifetime lifetime, Assembly assembly)
    {
        // TryAddEnumerable allows many implementations per handler interface but skips a repeated
        // service/implementation pair. A class implementing two handler interfaces is registered
        // under both.
        foreach (var type in ConcreteTypes(assembly))
        foreach (var handlerInterface in type.GetInterfaces().Where(IsHandlerInterface))
            services.TryAddEnumerable(ServiceDescriptor.Describe(handlerInterface, type, lifetime));
    }

    /// <summary>
    /// 已注册的广播处理器接口类型，MessageDispatcher 据此订阅总线。
    /// </summary>
    internal static IEnumerable<Type> BroadcastHandlerTypes(IServiceCollection services) =>
        services.Select(d => d.ServiceType)
            .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IAsyncMessageHandler<>))
            .Distinct();

    /// <summary>
    /// Compares generic definitions, so only closed forms of the two handler interfaces match and
    /// other generic interfaces are ignored.
    /// </summary>
    private static bool IsHandlerInterface(Type type) =>
        type.IsGenericType &&
        (type.GetGenericTypeDefinition() == typeof(IAsyncMessageHandler<>) ||
         type.GetGenericTypeDefinition() == typeof(IRequestHandler<,>));

    /// <summary>
    /// Open generic classes are excluded because the container cannot build them without type
    /// arguments.
    /// </summary>
    private static IEnumerable<Type> ConcreteTypes(Assembly assembly) =>
        assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false });
}
