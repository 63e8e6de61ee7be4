/*
 * Pairs a jump-list automatic destination with a timestamp in an immutable holder whose two values
 * are fixed by the constructor.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
    public AutomaticDestinationWithTimestamp(
        AutomaticDestination automaticDestination, DateTime timestamp)
    {
        this.AutomaticDestination = automaticDestination;
        this.Timestamp = timestamp;
    }

    public AutomaticDestination AutomaticDestination { get; }
    public DateTime Timestamp { get; }
}
