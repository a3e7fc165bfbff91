/*
 * Asynchronous form of ValidationMethod, returning its string result as a task.
 */
using System;
using System.Threading.Tasks;

namespace TalroNix.OnePassword.UI.Primitives {
    public delegate Task<String> ValidationMethodAsync(String value);
}
