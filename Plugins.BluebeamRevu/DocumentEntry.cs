/*
 * Holds one recent-files list item as DocumentReader parses it: directory, file name, write time,
 * id, title and subtitle, set once in the constructor and exposed read-only.
 */
namespace Plugins.BluebeamRevu;

internal class DocumentEntry(
    string directory,string fileName,DateTime lastWriteTimeUtc,int id,string title,string subtitle)
{
    private readonly string _directory = directory;
    private readonly string _fileName = fileName;
    private readonly DateTime _lastWriteTimeUtc = lastWriteTimeUtc;
    private readonly int _id = id;
    private readonly string _title = title;
    private readonly string _subtitle = subtitle;

    public string Directory => _directory;
    public string FileName => _fileName;
    /// <summary>
    /// Decides which entry wins when several share a name.
    /// </summary>
    public DateTime LastWriteTimeUtc => _lastWriteTimeUtc;
    public int Id => _id;
    public string Title => _title;
    public string Subtitle => _subtitle;
}
