/*
 * Holds the groups available to calendar items: category groups added by the importer plus one
 * current default group. It resolves an item's category string to one of these groups.
 * SetDefaultGroup must run before GetGroup, which falls back to the default when an item has no
 * category or its first category matches no group. MapOutlookColorToColor turns an Outlook
 * category color index into a color built from constant-table RGB values.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookGroups : List<Group>
{
    /// <summary>
    /// Null until SetDefaultGroup is first called. The current default is also kept as an entry of
    /// the list.
    /// </summary>
    public Group DefaultGroup { get; private set; }

    /// <summary>
    /// The previous default's first occurrence is removed and the new default is appended, so
    /// switching calendars drops the earlier calendar's default. On the first call, Contains(null)
    /// finds nothing to remove.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
        if (Contains(DefaultGroup))
        {
            Remove(DefaultGroup);
        }

        DefaultGroup = defaultGroup;

        Add(DefaultGroup);
    }

    /// <summary>
    /// Accepts indices 0 through 25, each mapped to an RGB triple read from ConstantTable, with
    /// some triples sharing entries. Any other index throws ArgumentOutOfRangeException, which the
    /// importer's COMException handler does not catch, so it propagates out of GetEvents.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        return outlookColor switch
        {
            0 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(4), (byte)ConstantTable.GetInt(5), (byte)ConstantTable.GetInt(6)),
            1 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(7), (byte)ConstantTable.GetInt(8), (byte)ConstantTable.GetInt(9)),
            2 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(10), (byte)ConstantTable.GetInt(11), (byte)ConstantTable.GetInt(12)),
            3 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(13), (byte)ConstantTable.GetInt(14), (byte)ConstantTable.GetInt(15)),
            4 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(16), (byte)ConstantTable.GetInt(17), (byte)ConstantTable.GetInt(18)),
            5 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(19), (byte)ConstantTable.GetInt(20), (byte)ConstantTable.GetInt(21)),
            6 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(22), (byte)ConstantTable.GetInt(23), (byte)ConstantTable.GetInt(24)),
            7 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(25), (byte)ConstantTable.GetInt(26), (byte)ConstantTable.GetInt(27)),
            8 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(28), (byte)ConstantTable.GetInt(29), (byte)ConstantTable.GetInt(30)),
            9 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(31), (byte)ConstantTable.GetInt(8), (byte)ConstantTable.GetInt(32)),
            10 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(33), (byte)ConstantTable.GetInt(34), (byte)ConstantTable.GetInt(35)),
            11 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(33), (byte)ConstantTable.GetInt(36), (byte)ConstantTable.GetInt(23)),
            12 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(37), (byte)ConstantTable.GetInt(38), (byte)ConstantTable.GetInt(39)),
            13 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(40), (byte)ConstantTable.GetInt(40), (byte)ConstantTable.GetInt(40)),
            14 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(41), (byte)ConstantTable.GetInt(41), (byte)ConstantTable.GetInt(41)),
            15 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(42), (byte)ConstantTable.GetInt(42), (byte)ConstantTable.GetInt(42)),
            16 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(43), (byte)ConstantTable.GetInt(44), (byte)ConstantTable.GetInt(45)),
            17 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(32), (byte)ConstantTable.GetInt(46), (byte)ConstantTable.GetInt(47)),
            18 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(48), (byte)ConstantTable.GetInt(49), (byte)ConstantTable.GetInt(50)),
            19 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(51), (byte)ConstantTable.GetInt(52), 0),
            20 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(53), (byte)ConstantTable.GetInt(15), (byte)ConstantTable.GetInt(54)),
            21 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(55), (byte)ConstantTable.GetInt(56), (byte)ConstantTable.GetInt(57)),
            22 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(58), (byte)ConstantTable.GetInt(59), (byte)ConstantTable.GetInt(60)),
            23 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(61), (byte)ConstantTable.GetInt(62), (byte)ConstantTable.GetInt(63)),
            24 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(64), (byte)ConstantTable.GetInt(65), (byte)ConstantTable.GetInt(66)),
            25 => ColorHelper.RgbValuesToColor((byte)ConstantTable.GetInt(67), (byte)ConstantTable.GetInt(68), (byte)ConstantTable.GetInt(37)),
            _ => throw new System.ArgumentOutOfRangeException("unknown outlook color"),
        };
    }

    /// <summary>
    /// Throws when no default group has been set yet. A null or empty category string returns the
    /// default group.
    /// </summary>
    public Group GetGroup(string categories)
    {
        var outlookGroup = DefaultGroup;

        if (outlookGroup is null)
        {
            throw new System.Exception("Default group not defined yet");
        }

        if (string.IsNullOrEmpty(categories))
        {
            return outlookGroup;
        }

        // Only the first comma-separated category counts, so "Travel, Work" resolves by "Travel".
        // The match is an exact, case-sensitive comparison on DisplayName, and the first match in
        // list order wins.
        var categoryName = categories.Split(',').First().Trim();

        var foundGroup = this.FirstOrDefault(g => g.DisplayName == categoryName);
        if (foundGroup is null)
        {
            foundGroup = outlookGroup;
        }

        return foundGroup;
    }
}
