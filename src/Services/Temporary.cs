/*
 * Keeps scratch data under a hidden .tmp folder in the working directory, created on the class's
 * first use. GetPath maps a relative name into that folder and by default creates the path as a
 * directory. Clean empties .tmp item by item and skips any item that fails to delete.
 */
using System.IO;

namespace AionClientManager.Services
{
    static class Temporary
    {
        static Temporary() => Directory.CreateDirectory(".tmp").Attributes |= FileAttributes.Hidden;

        static public string GetPath(string path, bool autoCreateDirectory = true) 
        {
            string fullPath = Path.GetFullPath(Path.Combine(".tmp", path));
            if (autoCreateDirectory) Directory.CreateDirectory(fullPath);
            return fullPath;
        }

        /// <summary>
        /// Passing false keeps GetPath from creating a directory under the file's name.
        /// </summary>
        static public void CleanFile(string path) => File.Delete(GetPath(path, false));
        static public void Clean()
        {
            foreach (var pDir in Directory.GetDirectories(".tmp"))
                try
                {
                    Directory.Delete(pDir, true);
                }
                catch { }

            foreach (var pFile in Directory.GetFiles(".tmp"))
                try
                {
                    File.Delete(pFile);
                }
                catch { }
        }
    }
}
