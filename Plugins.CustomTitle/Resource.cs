namespace Plugins.CustomTitle
{
    public static class Resource
    {
        /// <summary>Where earlier versions kept the rules file: this name in the data dir.</summary>
        public const string EmptyYamlPath = ".CustomTitle-settings";

        /// <summary>The text of a new rules file.</summary>
        public const string EmptyYamlContent =
@"# Custom Title rules: one rule a line, its fields separated by tabs, in this order:
#   process name, title pattern, then optionally document pattern, document replacement, title replacement.
# The patterns are regular expressions matched against the window title of that process.
# Without a replacement, the first non-empty capture group names the title (or the document);
# with one, each match is replaced by it ($1 stands for the first group), and a rule whose pattern
# does not match is skipped. Without a document pattern the document is named as the title.
# Lines that start with # are comments. Example (the two fields separated by a tab):
# notepad	(.+) - Notepad
";
    }
}
