/*
 * Turns a single punctuation or space character string into its spoken name for display; any other
 * value, including null or a non-string, is returned unchanged.
 */
namespace TalroNix.OnePassword
{
    internal sealed class CharNameConverter : ValueConverter
    {
        protected override object Convert(object value, object parameter)
        {
            switch ((value as string))
            {
                case "-":
                    return "Hyphen";
                case " ":
                    return "Space";
                case ".":
                    return "Period";
                case ",":
                    return "Comma";
                case "_":
                    return "Underscore";
                default:
                    return value;
            }
        }
    }
}
