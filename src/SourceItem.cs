namespace Robosync
{
    /// <summary>
    /// One source folder of a task; a phone folder starts with Catalog.MTP_PREFIX.
    /// </summary>
    public class SourceItem
    {
        public string Path { get; set; }

        // for XmlSerializer
        public SourceItem()
        {
        }

        public SourceItem(string path)
        {
            Path = path;
        }
    }
}
