// Stand-in for the JumpList library, which NuGet does not serve here: only the members that the Custom Title
// part calls. In place of the compound-file format of Windows' *.automaticDestinations-ms files it reads a
// plain stand-in format: UTF-8 text holding the full path of one recent file per line, most recent first.
namespace JumpList
{
    public static class JumpList
    {
        public static Automatic.AutomaticDestination LoadAutoJumplist(string autoJumplistFile) =>
            new(File.ReadAllLines(autoJumplistFile)
                .Where(line => line.Length > 0)
                .Select(line => new Automatic.AutoDestList(line))
                .ToList());
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination(List<AutoDestList> destListEntries)
    {
        public List<AutoDestList> DestListEntries => destListEntries;
    }

    public class AutoDestList(string path)
    {
        public string Path => path;
    }
}
