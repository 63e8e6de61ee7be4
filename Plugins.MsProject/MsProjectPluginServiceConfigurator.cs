using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.MsProject
{
    /// <summary>
    /// The class configures plugin's services.
    /// </summary>
    public class MsProjectPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        ///   Called during plugin loading to register services 
        ///   which should be available for example in PluginContext.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();
        }
    }
}
