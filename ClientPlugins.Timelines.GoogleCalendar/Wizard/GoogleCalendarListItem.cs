/*
 * This file holds a bindable row of the Google calendar wizard list, plus the wizard's text
 * constants.
 */
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>A calendar in the wizard's list.</summary>
    public class GoogleCalendarListItem
    {
        public bool IsChecked { get; set; }
        public string Summary { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// A brush, so XAML can bind it directly as a background.
        /// </summary>
        public SolidColorBrush BackgroundColor { get; set; }
    }

    /// <summary>
    /// The first two hold dotted key names, and the third holds readable message text.
    /// </summary>
    public static class Constants
    {
        public const string DisplayName = "Wizards.GoogleCalendar.DisplayName";
        public const string TimelineNameDefault = "Wizards.GoogleCalendar.TimelineNameDefault";
        public const string ChooseCalendar = "Choose at least one calendar.";
    }
}
