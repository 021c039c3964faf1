using System;
using System.Diagnostics;
using System.IO;
using dradaria.agent.util;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// File operations on local paths and on shares; a share's WNetConnection, when given, is connected
    /// by the caller and makes its paths reachable.
    /// </summary>
    public static class FileIOHelper
    {
        /// <summary>The file's version resource; null when the file does not exist.</summary>
        public static string FileVersion(string path)
        {
            return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;
        }

        public static bool DirectoryExists(WNetConnection connection, string path)
        {
            return Directory.Exists(path);
        }

        public static void CreateDiretory(WNetConnection connection, string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void Copy(WNetConnection connection, string source, string destination)
        {
            File.Copy(source, destination, true);
        }
    }
}
