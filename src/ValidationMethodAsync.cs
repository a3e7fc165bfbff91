/*
 * Delegate shapes for string validators, one returning the string directly and one returning a
 * task.
 */
using System.Threading.Tasks;

namespace TalroNix.OnePassword
{
    public delegate string ValidationMethod(string value);

    public delegate Task<string> ValidationMethodAsync(string value);
}
