// Stand-in for the CMS: the CMS's service locator, over the host's service provider.
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

public class ServiceLocator
{
    private readonly IServiceProvider _provider;

    private ServiceLocator(IServiceProvider provider) => _provider = provider;

    public static ServiceLocator Current { get; private set; } = null!;

    public static void SetServiceProvider(IServiceProvider provider) => Current = new ServiceLocator(provider);

    public T GetInstance<T>() where T : notnull => _provider.GetRequiredService<T>();
}
