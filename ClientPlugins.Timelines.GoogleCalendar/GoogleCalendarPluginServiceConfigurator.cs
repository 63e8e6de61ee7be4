/*
 * Registers the plugin's services in the container. One shared calendar service reads from the
 * plugin's content directory, and the importer, fetcher and day-view loader are singletons. The
 * wizard view model is transient, so each request gets a new instance.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
  private readonly PluginContext pluginContext = pluginContext;

  public void ConfigureServices(IServiceCollection services)
  {
    services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
    services.AddSingleton<GoogleCalendarImporter>();
    services.AddSingleton<GoogleCalendarActivityFetcher>();
    services.AddSingleton<GoogleCalendarDayViewLoader>();
    services.AddTransient<AddGoogleCalendarTimelineViewModel>();
  }
}
