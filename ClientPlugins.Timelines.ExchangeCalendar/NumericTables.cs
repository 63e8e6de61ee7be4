namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>Numbers that the code hides. They stay hidden: this class holds no values.</summary>
internal static class NumericTables
{
    public static double GetDouble(int id) => default;

    public static int GetInt(int id) => default;
}
