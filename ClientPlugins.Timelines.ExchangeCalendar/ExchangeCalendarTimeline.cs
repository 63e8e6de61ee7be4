/*
 * Timeline subclass whose settings are typed views over the base Properties dictionary. Each
 * getter reads the entry keyed by the property's own name through GetPropertyValueOrDefault, and
 * each setter overwrites that entry. No value is held in a field, so the settings persist only as
 * far as Properties does.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;


namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color { get { return GetPropertyValueOrDefault<int>(nameof(Color)); } set { Properties[nameof(Color)] = value; } }
        public string AccessToken { get { return GetPropertyValueOrDefault<string>(nameof(AccessToken)); } set { Properties[nameof(AccessToken)] = value; } }
        /// <summary>
        /// Kept as int[], whereas Office365Authentication handles the serialized cache as byte[].
        /// </summary>
        public int[] SerializedTokenCache { get { return GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache)); } set { Properties[nameof(SerializedTokenCache)] = value; } }
        /// <summary>
        /// Stored as text rather than DateTime, so readers have to parse it.
        /// </summary>
        public string ValidUntilUtc { get { return GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc)); } set { Properties[nameof(ValidUntilUtc)] = value; } }
        /// <summary>
        /// Names the encoding of SerializedTokenCache; the authentication code passes along the tag
        /// MsalV3.
        /// </summary>
        public string SerializedTokenCacheFormat { get { return GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat)); } set { Properties[nameof(SerializedTokenCacheFormat)] = value; } }
        public string ExchangeCalendarId { get { return GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId)); } set { Properties[nameof(ExchangeCalendarId)] = value; }}
        public string[] SelectedCalendars { get { return GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars)); } set { Properties[nameof(SelectedCalendars)] = value; } }

        /// <summary>
        /// Adds no state of its own and forwards every argument unchanged to Timeline.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
