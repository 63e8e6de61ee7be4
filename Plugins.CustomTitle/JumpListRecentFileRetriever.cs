/*
 * Looks for a recent file whose name appears in a window title, searching the
 * automatic-destination jump-list files under the roaming AppData folder. Files are visited newest
 * first by last write time. Each parsed jump list is cached by path together with the write time
 * it was loaded at, so a file is parsed again only after it changes. The search stops at the first
 * matching entry. The lock keeps callers from reading and filling the cache at the same time.
 */
namespace Plugins.CustomTitle
{
    /// <summary>Finds the full path of a recent file in the user's automatic-destination jump lists.</summary>
    public class JumpListRecentFileRetriever
    {
        private readonly object syncRoot = new();
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = [];

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool isEnabled)
        {
            IsEnabled = isEnabled;
        }

        /// <returns>The full path of the most recent file whose name the title holds, or null; and whether
        /// every jump list it read was loaded before and is unchanged since.</returns>
        public (string? path, bool pathFromCache) GetRecentFilePathDocument(string title, int processId)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            // Stays true only if every file visited up to the match was served from the cache.
            // Parsing any one of them, even a file before the match, makes it false.
            var pathFromCache = true;
            if (!Directory.Exists(directory))
            {
                return (null, pathFromCache);
            }

            lock (syncRoot)
            {
                foreach (var (file, timestamp) in Directory.EnumerateFiles(directory, "*.automaticDestinations-ms")
                             .Select(file => (file, timestamp: File.GetLastWriteTimeUtc(file)))
                             .OrderByDescending(entry => entry.timestamp))
                {
                    // The write times must be exactly equal for a cached list to be reused.
                    if (!jumpLists.TryGetValue(file, out var jumpList) || jumpList.Timestamp != timestamp)
                    {
                        jumpList = new AutomaticDestinationWithTimestamp(JumpList.JumpList.LoadAutoJumplist(file), timestamp);
                        jumpLists[file] = jumpList;
                        pathFromCache = false;
                    }

                    // Entries are checked in list order, and the first whose bare file name occurs
                    // in the title, ignoring case, wins. For example, C:\docs\report.docx matches
                    // the title "Report.docx - Word".
                    var path = jumpList.AutomaticDestination.DestListEntries
                        .Select(entry => entry.Path)
                        .FirstOrDefault(entryPath => !string.IsNullOrEmpty(entryPath) &&
                            title.Contains(Path.GetFileName(entryPath), StringComparison.OrdinalIgnoreCase));
                    if (path != null)
                    {
                        return (path, pathFromCache);
                    }
                }
            }

            return (null, pathFromCache);
        }
    }
}
