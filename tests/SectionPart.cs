// Test stand-in for SectionPart, which domain.cs's IFromSection names; the real one needs the
// category and item screens. Only the name is read.
namespace TalroNix.OnePassword
{
    sealed class SectionPart
    {
    }
}
