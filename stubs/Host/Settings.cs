// Stand-in for the host application's settings: a snapshot returns what was set; subscribers hear of each change.
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
        DayStartShift GetDayStartShift();
    }

    public class GlobalAppSettings
    {
        public const string DataDirKey = "DataDir";
        public const string DayStartShiftKey = "DayStartShift";

        private readonly object _sync = new();
        private Snapshot _snapshot = new(new Dictionary<string, object>());
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public DayStartShift DayStartShift => _snapshot.GetDayStartShift();

        public IGlobalAppSettingsSnapshot GetSnapshot(object scope = null, bool refresh = false) => _snapshot;

        public void Set(string key, object value)
        {
            Snapshot snapshot;
            lock (_sync)
                _snapshot = snapshot = new Snapshot(new Dictionary<string, object>(_snapshot.Values) { [key] = value });
            Changed?.Invoke(snapshot);
        }

        /// <summary>Subscribes to changes; a subscriber that throws is logged and the others still hear of it.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            void Safe(IGlobalAppSettingsSnapshot snapshot)
            {
                try { onChanged(snapshot); }
                catch (Exception ex) { ApplicationLog.WriteError(ex); }
            }

            Changed += Safe;
            return new Subscription(() => Changed -= Safe);
        }

        private sealed class Subscription(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }

        private sealed record Snapshot(IReadOnlyDictionary<string, object> Values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => Values.TryGetValue(key, out var value) && value is T typed ? typed : default;

            public string DataDir() => Get<string>(DataDirKey)
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            public DayStartShift GetDayStartShift() => new(Get<int?>(DayStartShiftKey) ?? 0);
        }
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>How many minutes after midnight a day starts.</summary>
    public readonly struct DayStartShift(int minutes)
    {
        public int IntValue => minutes;

        public static implicit operator TimeSpan(DayStartShift shift) => TimeSpan.FromMinutes(shift.IntValue);
    }
}
