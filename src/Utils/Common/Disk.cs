using System;
using System.IO;

namespace PELDEBEX.Utils.Common
{
    public static class Disk
    {
        /// <summary>
        /// A new unique file name in the folder, e.g. c:/temp/guid.pdf for the extension ".pdf".
        /// </summary>
        public static string GetTempFileNameWithFullPath(string folder, string extension)
        {
            return Path.Combine(folder, Guid.NewGuid() + extension);
        }

        public static bool IsFileExists(string path)
        {
            return File.Exists(path);
        }
    }
}
