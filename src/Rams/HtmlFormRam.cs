namespace TalroNix.OnePassword.Rams
{
    /// <summary>
    /// Plain record of an HTML form's name, method, id and action.
    /// </summary>
    public sealed class HtmlFormRam
    {
        public string Name;
        public string Method;
        public string Id;
        public string Action;
    }
}
