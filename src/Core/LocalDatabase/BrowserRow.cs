namespace TalroNix.OnePassword
{
    /// <summary>
    /// A browser that has connected, keyed for lookups by its extension id.
    /// </summary>
    public class BrowserRow
    {
        public long Id { get; set; }
        public string ExtUuid { get; set; }
        public string FileName { get; set; }
        public byte[] Icon { get; set; }
        public string Name { get; set; }
        public byte[] Pairing { get; set; }
        public string Publisher { get; set; }
    }
}
