/*
 * Declares three module hooks in call order. Only Register sees the IServiceCollection; the later
 * two receive the built provider.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Raynova.Baselib.Module;

/// <summary>
/// 功能模块：先注册服务，容器建好后初始化，再后台懒加载。
/// </summary>
public interface IModule
{
    void Register(IServiceCollection services);

    Task Initialize(IServiceProvider sp);

    Task LazyLoadAsync(IServiceProvider sp);
}
