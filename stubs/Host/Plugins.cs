// Stand-in for the host application's plug-in API: what a part implements or is handed when the host loads it.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class that the host creates once the part's services are registered.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public string AssemblyDir { get; init; }
        public string ContentDir { get; init; }
        public object Spec { get; init; }
    }
}
