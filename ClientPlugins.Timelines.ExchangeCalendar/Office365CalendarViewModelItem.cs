/*
 * Holds the id, name, WPF colour and tick state that one row of the calendar list binds to.
 */
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>A calendar in the wizard's list.</summary>
public class Office365CalendarViewModelItem
{
    public string Id { get; set; }
    public string Name { get; set; }
    public bool IsChecked { get; set; }
    public Color CalendarColor { get; set; }
}
