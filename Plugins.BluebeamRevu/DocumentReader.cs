namespace Plugins.BluebeamRevu;

internal static class DocumentReader
{
    /// <summary>
    /// Deserializes a number of recently used file list items.
    /// </summary>
    /// <param name="binary">Binary stream encoded with UTF8 contianing lookup file list items.</param>
    /// <returns>The recently used file list items read from the stream.</returns>
    public static DocumentEntry[] ReadDocumentEntries(BinaryReader binary)
    {
        binary.ReadUInt32();
        binary.ReadInt64();
        uint count = binary.ReadUInt32();
        return Enumerable.Range(1, (int)count).Select(_ =>
        {
            binary.ReadInt64();
            binary.ReadBoolean();
            return ParseSerializedBluebeamRevuRecentFileListItem(binary);
        }).ToArray();
    }

    private static DocumentEntry ParseSerializedBluebeamRevuRecentFileListItem(
        BinaryReader binary)
    {
        var directory = binary.ReadString();
        var fileName = binary.ReadString();
        var lastWriteTime = new DateTime(binary.ReadInt64());
        var id = binary.ReadInt32();
        var title = binary.ReadString();
        var subtitle = binary.ReadString().Trim();

        return new DocumentEntry(
            directory, fileName, lastWriteTime, id, title, subtitle);
    }
}
