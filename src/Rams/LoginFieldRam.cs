namespace TalroNix.OnePassword.Rams
{
    /// <summary>
    /// Plain record of one login field's name, value, type and designation.
    /// </summary>
    public sealed class LoginFieldRam
    {
        public string Name;
        public string Value;
        public string Type;
        public string Designation;
    }
}
