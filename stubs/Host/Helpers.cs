// Stand-in for the host application's shared helpers, log, clock and day-start-shift arithmetic.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringHelper
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
    }

    public static class IOHelper
    {
        private const int Attempts = 3;

        /// <summary>Runs a file action again when another process holds the file for a moment.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < Attempts)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ => work());
    }

    /// <summary>Colours are ints: 0xRRGGBB, or 0xAARRGGBB where the name says Argb.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => red << 16 | green << 8 | blue;

        /// <summary>"#rrggbb" to 0xRRGGBB.</summary>
        public static int ToRgb(string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber) & 0xFFFFFF;

        /// <summary>"#rrggbb" to an opaque 0xAARRGGBB.</summary>
        public static int ToArgb(this string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked at random, the same one each time for the same name.</summary>
        public static int GetRandomColor(string seed)
        {
            var random = new Random(seed.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return ColorHelper.RgbValuesToColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's log; this stand-in writes to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

        public static void WriteError(string message, Exception exception = null) =>
            Write("ERROR", exception == null ? message : $"{message} {exception}");

        /// <summary>Writes a message whose {placeholders} take the arguments in order.</summary>
        public static void WriteInfo(string messageTemplate, params object[] args)
        {
            var next = 0;
            Write("INFO", Regex.Replace(messageTemplate, @"\{[^}]+\}", m => next < args.Length ? $"{args[next++]}" : m.Value));
        }

        private static void Write(string level, string text) => Console.Error.WriteLine($"{DateTime.Now:O} {level} {text}");
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;

        public static DateTime ToClockLocalTime(this DateTime time) => time.ToLocalTime();
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>A day runs from its midnight plus the day-start shift to the next day's.</summary>
    public static class DayStartShiftHelper
    {
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time + dayStartShift;

        /// <summary>The date of the day that the time falls in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }

    /// <summary>Reports name a date by its day number: whole days since 0001-01-01.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            new DateTime(date * TimeSpan.TicksPerDay) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => (date + 1).AsStartDateTime(dayStartShift);
    }

    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;

        public static int ToDayNumber(DateTime date) => (int)(date.Ticks / TimeSpan.TicksPerDay);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityDescriptionHelper
    {
        public static string GetPluginDetailsDescription(this string displayName, string text) =>
            string.IsNullOrEmpty(text) ? displayName : text;

        public static string GetPluginTooltipDescription(this string displayName, string text) =>
            string.IsNullOrEmpty(text) || text == displayName ? displayName : displayName + Environment.NewLine + text;
    }
}
