/*
 * Raises Changed when one file path is changed, created, deleted or renamed, or when the folder
 * holding it is renamed. The constructor splits the path into the file name, its folder and that
 * folder's parent. Start first clears any earlier watchers through Stop, then watches the parent
 * tree twice: once filtered by file name, and once for renames. Both handlers compare paths
 * case-insensitively before raising the event. Start, Stop and the file handler share one lock,
 * and failures while starting are logged rather than thrown.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    private readonly object _syncRoot = new object();
    private FileSystemWatcher _fileWatcher;
    private FileSystemWatcher _parentDirectoryWatcher;
    private readonly string _path;

    private readonly string _filenameToWatch;
    private readonly string _pathToWatch;
    private readonly string _pathToWatchParentDirectory;

    public CustomTitleFileWatcher(string path)
    {
        _path = path;

        _filenameToWatch = Path.GetFileName(path);
        _pathToWatch = Path.GetDirectoryName(path);

        // For a file directly in a root folder this is null, so creating the watchers in Start
        // throws and is only logged.
        _pathToWatchParentDirectory = Path.GetDirectoryName(_pathToWatch);
    }

    public event EventHandler Changed = (s, e) => { };

    public void Start()
    {
        lock (_syncRoot)
        {
            // The lock is reentrant, so calling Stop while already holding it does not block.
            Stop();

            try
            {
                // Watching from the folder's parent with subdirectories lets the filter match the
                // name at any depth. For C:\a\b\t.txt it watches C:\a for t.txt, so an event for
                // C:\a\c\t.txt reaches the handler but is dropped there.
                _fileWatcher = new FileSystemWatcher(_pathToWatchParentDirectory, _filenameToWatch);
                _fileWatcher.IncludeSubdirectories = true;
                _fileWatcher.Changed += fileSystemWatcher_handler;
                _fileWatcher.Created += fileSystemWatcher_handler;
                _fileWatcher.Renamed += fileSystemWatcher_handler;
                _fileWatcher.Deleted += fileSystemWatcher_handler;

                _fileWatcher.EnableRaisingEvents = true;

                // Watch for renames of the folder that holds the file
                _parentDirectoryWatcher = new FileSystemWatcher(_pathToWatchParentDirectory);
                _parentDirectoryWatcher.IncludeSubdirectories = true;

                // On renames: check if the file's folder was renamed
                _parentDirectoryWatcher.Renamed += parentDirectoryWatcher_handler;

                _parentDirectoryWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }

    public void Stop()
    {
        lock (_syncRoot)
        {
            // Stop old watcher if exists
            if (_fileWatcher != null)
            {
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Dispose();
                _fileWatcher.Changed -= fileSystemWatcher_handler;
                _fileWatcher.Deleted -= fileSystemWatcher_handler;
                _fileWatcher.Created -= fileSystemWatcher_handler;
                _fileWatcher.Renamed -= fileSystemWatcher_handler;
                _fileWatcher = null;
            }

            // Stop old parent watcher if exists
            if (_parentDirectoryWatcher != null)
            {
                _parentDirectoryWatcher.EnableRaisingEvents = false;
                _parentDirectoryWatcher.Dispose();
                _parentDirectoryWatcher.Renamed -= parentDirectoryWatcher_handler;
                _parentDirectoryWatcher = null;
            }
        }
    }

    private void fileSystemWatcher_handler(object sender, FileSystemEventArgs e)
    {
        lock (_syncRoot)
        {
            // Events already queued when Stop cleared the watcher are ignored.
            if (_fileWatcher != null)
            {
                if (string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    raiseChanged();
                }
            }
        }
    }

    private void parentDirectoryWatcher_handler(object sender, RenamedEventArgs e)
    {
        // Fires in three cases: the folder was renamed away and the file exists under the new
        // name; a folder was renamed into the watched folder's path and the file exists there; or
        // the file itself was renamed away.
        if (string.Compare(e.OldFullPath, _pathToWatch, StringComparison.OrdinalIgnoreCase) == 0
            && File.Exists(Path.Combine(e.FullPath, _filenameToWatch))
            || string.Compare(e.FullPath, _pathToWatch, StringComparison.OrdinalIgnoreCase) == 0
            && File.Exists(Path.Combine(e.FullPath, _filenameToWatch))
            || string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
        {
            raiseChanged();
        }
    }

    /// <summary>
    /// The event starts with an empty handler, so it can be invoked without a null check.
    /// </summary>
    private void raiseChanged() => Changed(this, EventArgs.Empty);
}
