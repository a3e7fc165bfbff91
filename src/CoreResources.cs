/*
 * Reads resources embedded in the assembly that declares CoreResources, returning them as raw
 * bytes, as one string, or line by line through a callback.
 */
using System;
using System.IO;
using System.Reflection;

namespace TalroNix.OnePassword
{
    public static class CoreResources
    {
        public static byte[] ReadBytes(string name)
        {
            // The name must be the full manifest resource name, such as the namespace-prefixed
            // public suffix resource used elsewhere.
            using (var stream = typeof(CoreResources).GetTypeInfo().Assembly.GetManifestResourceStream(name)) {
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        public static string ReadString(string name)
        {
            using (var stream = typeof(CoreResources).GetTypeInfo().Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Hands the resource's lines one by one to readLine.
        /// </summary>
        public static void ReadString(string name, Action<string> readLine)
        {
            using (var stream = typeof(CoreResources).GetTypeInfo().Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream)) {
                string line;
                // ReadLine strips line endings and returns null only at the end, so readLine
                // receives every line, empty ones included, without terminators.
                while ((line = reader.ReadLine()) != null) {
                    readLine(line);
                }
            }
        }
    }
}
