/*
 * Builds the jump-list retriever and the title retriever by hand, giving the title retriever the
 * plugin's assembly and content directories and the jump-list retriever. It then registers these
 * exact instances as singletons.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            var customTitleRetreiver =
                new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir,
                    jumpListRecentFileRetriever);

            // One instance is registered under both the interface and its concrete type, so both
            // resolve to the same object that the plugin class receives.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
            services.AddSingleton(customTitleRetreiver);
            services.AddSingleton(jumpListRecentFileRetriever);
        }
    }
}
