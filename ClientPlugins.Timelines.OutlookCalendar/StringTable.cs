namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>Strings that the code hides. They stay hidden: this class holds no values.</summary>
    internal static class StringTable
    {
        public static string GetString(int id) => default;
    }
}
