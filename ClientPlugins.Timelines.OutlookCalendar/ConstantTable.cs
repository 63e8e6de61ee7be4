namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>Numbers that the code hides. They stay hidden: this class holds no values.</summary>
    internal static class ConstantTable
    {
        public static int GetInt(int id) => default;
    }
}
