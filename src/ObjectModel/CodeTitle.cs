/*
 * An immutable pairing of a code with its title, both stored exactly as given.
 */
namespace TalroNix.OnePassword.ObjectModel
{
    public sealed class CodeTitle
    {
        public CodeTitle(string code, string title)
        {
            Code = code;
            Title = title;
        }

        public string Code { get; }
        public string Title { get; }
    }
}
