using System.IO;
using System.Reflection;

namespace ResourceHelper
{
    internal static class AssemblyResources
    {
        /// <summary>
        /// Gets the stream of a resource embedded in the assembly under the given name.
        /// </summary>
        internal static Stream GetStream(Assembly assembly, string name)
        {
            return assembly.GetManifestResourceStream(name);
        }
    }
}
