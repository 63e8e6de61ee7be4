using Finkit.ManicTime.Shared.Helpers;

namespace ManicTime.Office365Calendar.Common;

public static class Office365DefaultCalendarColor
{
    /// <summary>The colour (ARGB) of a calendar that has none of its own.</summary>
    public static int Get() => "#0078d7".ToArgb();
}
