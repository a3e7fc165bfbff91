namespace TalroNix.OnePassword
{
    /// <summary>
    /// A named setting; the name is the key, so each name is stored once.
    /// </summary>
    public class ConfigRow
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
