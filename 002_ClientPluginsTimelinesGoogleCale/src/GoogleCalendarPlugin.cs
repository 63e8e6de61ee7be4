using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
	public const string SourceTypeName = "ManicTime/GoogleCalendar";
	public const string TimelineTypeName = "ManicTime/GoogleCalendar";
	private const string PluginNameKey = "ManicTime.Plugin.GoogleCalendar.Name";
}
