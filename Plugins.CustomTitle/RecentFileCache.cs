using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>Keeps the document found for each application while its window title stays the same.</summary>
    public class RecentFileCache
    {
        private const int MaxJumpListFileRetries = 3;

        private readonly Dictionary<(string, int?), (string WindowTitle, DocumentInfo Document)> documents = [];
        private string? retriedWindowTitle;
        private int jumpListFileRetries;

        public DocumentInfo? GetOrClearFromCache(ApplicationInfo application)
        {
            var key = (application.ProcessName, application.ProcessId);
            if (documents.TryGetValue(key, out var cached))
            {
                if (cached.WindowTitle == application.WindowTitle)
                {
                    return cached.Document;
                }

                documents.Remove(key);
            }

            if (retriedWindowTitle != application.WindowTitle)
            {
                retriedWindowTitle = application.WindowTitle;
                jumpListFileRetries = 0;
            }

            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo document)
        {
            documents[(application.ProcessName, application.ProcessId)] = (application.WindowTitle, document);
        }

        /// <summary>Counts a jump-list look-up of the current window that found no file.</summary>
        /// <returns>Whether the look-ups are too many to try again.</returns>
        public bool CheckJumpListFileRetryExceeded(bool increment)
        {
            if (increment)
            {
                jumpListFileRetries++;
            }

            return jumpListFileRetries >= MaxJumpListFileRetries;
        }
    }
}
