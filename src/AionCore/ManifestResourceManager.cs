/*
 * Loads an assembly embedded as a manifest resource of the running assembly, copying the resource
 * stream into memory and passing its bytes to Assembly.Load.
 */
using System.IO;
using System.Reflection;

namespace AionCore.Resources
{
    static class ManifestResourceManager
    {
        public static Assembly Load(string name)
        {
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var buffer = new MemoryStream())
            {
                resource.CopyTo(buffer);
                return Assembly.Load(buffer.ToArray());
            }
        }
    }
}
